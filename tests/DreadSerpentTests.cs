/*
 * Exercises the Dread Serpent special on a fresh stage per test. A first special press launches a
 * serpent vessel and swaps the special to a detonate skill, and a second press (or the vessel
 * striking the ground) replaces the vessel with a fear zone. The tests then read buffs, AI
 * targets, positions and health after fixed time steps to check who is feared, for how long, and
 * how much extra damage over time a feared body takes.
 */
using DorriZo.Components;
using DorriZo.Modules;
using DorriZo.SkillStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class DreadSerpentTests
    {
        /// <summary>
        /// One 60 Hz frame; Press and the polling loops advance time in these units.
        /// </summary>
        const float Frame = 1f / 60f;

        /// <summary>
        /// Spawned through its master rather than as a bare body, so the body has a BaseAI whose
        /// target and inputs the first test can inspect.
        /// </summary>
        static CharacterBody Monster(Vector3 position)
        {
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            return Object.Instantiate(prefab).GetComponent<CharacterMaster>().SpawnBody(position, Quaternion.identity);
        }

        /// <summary>
        /// Holds the special for one frame, then releases it for another, so a following Press
        /// starts from the released state.
        /// </summary>
        static void Press(CharacterBody body)
        {
            body.inputBank.skill4.down = true;
            Host.Step(Frame);
            body.inputBank.skill4.down = false;
            Host.Step(Frame);
        }

        /// <summary>
        /// Distance on the ground plane. a and b are struct copies, so the callers' vectors keep
        /// their heights; for (0,5,0) and (3,0,4) it gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        [Fact]
        public void SerpentFliesDetonateOpensFearZoneAndEnemiesInSightFlee()
        {
            Host.Stage();
            // The wall spans x -4 to -3, y 0 to 6 and z 4 to 24. The line from Obreno near the
            // origin to the monster at (-7,1,12) crosses x = -3.5 near z = 6, inside the wall,
            // while the line to (5,1,12) meets nothing.
            Host.Box("Wall", new Vector3(-3.5f, 3f, 14f), new Vector3(1f, 6f, 20f));
            CharacterBody obreno = Host.Obreno(Vector3.up, special: "ObrenoDreadSerpent");
            CharacterBody inSight = Monster(new Vector3(5f, 1f, 12f));
            CharacterBody behindWall = Monster(new Vector3(-7f, 1f, 12f));
            BaseAI ai = inSight.master.GetComponent<BaseAI>();
            GenericSkill special = obreno.skillLocator.special;
            var serpentDef = special.skillDef;
            // Checking that the in-sight AI has locked onto Obreno first is what gives meaning to
            // its later loss of target.
            Host.Step(0.2f);
            Assert.Equal(obreno.gameObject, ai.currentEnemy.gameObject);

            Host.Aim(obreno, obreno.inputBank.aimOrigin + Vector3.forward);
            Press(obreno);
            DreadSerpentVessel vessel = obreno.GetComponent<DreadSerpentController>().activeVessel;
            Assert.NotNull(vessel);
            Assert.Same(DreadSerpent.detonateSkillDef, special.skillDef);
            // After 0.2 s of flight along +z the vessel must be over 5 m out, and its position is
            // kept to compare with where the zone opens.
            Host.Step(0.2f);
            Vector3 before = vessel.transform.position;
            Assert.True(before.z > 5f, $"serpent at {before}");

            Press(obreno);
            FearZone zone = Object.FindObjectOfType<FearZone>();
            Assert.NotNull(zone);
            // A destroyed Unity object compares as false, so this checks that detonation removed
            // the vessel.
            Assert.False(vessel);
            Assert.True(Vector3.Distance(before, zone.transform.position) < 2f, $"{before} -> {zone.transform.position}");
            Assert.Same(serpentDef, special.skillDef);
            // The launch spent the charge, and swapping the skill back does not refund it.
            Assert.Equal(0, special.stock);

            Host.Step(0.3f);
            Assert.True(inSight.HasBuff(Buffs.Feared));
            Assert.True(inSight.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.Null(ai.currentEnemy.gameObject);
            Assert.False(inSight.inputBank.skill1.down);
            Assert.False(behindWall.HasBuff(Buffs.Feared));
            // Only horizontal distance counts, so falling or hopping cannot pass for fleeing; it
            // must grow by more than 1 m in one second.
            float start = Flat(inSight.corePosition, zone.transform.position);
            Host.Step(1f);
            Assert.True(Flat(inSight.corePosition, zone.transform.position) > start + 1f);
        }

        // The serpent's own impact opens the zone; Harvest widens it and lengthens zone and fear;
        // a champion's fear is half; when fear ends its slow goes too.
        [Theory]
        [InlineData(null)]
        [InlineData(TalentSystem.WekonosHarvestSkillName)]
        public void ImpactOpensZoneWhoseFearEndsOnTime(string talent)
        {
            bool harvest = talent != null;
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, talent, "ObrenoDreadSerpent");
            // The aim point is on the floor 4 m ahead, so the serpent strikes the ground by itself
            // and no second press is made.
            Host.Aim(obreno, new Vector3(0f, 0f, 4f));
            Press(obreno);
            FearZone zone = null;
            // Polls for up to 120 frames (2 s) until the impact opens a zone.
            for (int i = 0; i < 120 && !zone; i++) { Host.Step(Frame); zone = Object.FindObjectOfType<FearZone>(); }
            Assert.NotNull(zone);
            Assert.Null(obreno.GetComponent<DreadSerpentController>().activeVessel);
            Assert.True(zone.transform.position.y < 0.5f, $"zone at {zone.transform.position}");

            float fear = FearZone.FearDuration + (harvest ? 1f : 0f);
            Vector3 c = zone.transform.position;
            CharacterBody near = Host.Commando(c + new Vector3(3f, 1f, 0f));
            CharacterBody champion = Host.Commando(c + new Vector3(-3f, 1f, 0f));
            champion.isChampion = true;
            foreach (var b in new[] { near, champion }) { b.baseMoveSpeed = 0f; b.RecalculateStats(); } // rooted: they stay in the zone
            // At 1.15 times the plain radius, this body is reached only when Harvest widens the
            // zone.
            CharacterBody rim = Host.Commando(c + new Vector3(0f, 1f, FearZone.DefaultRadius * 1.15f));
            Host.Step(0.15f);
            Assert.True(near.HasBuff(Buffs.Feared) && champion.HasBuff(Buffs.Feared));
            Assert.Equal(harvest, rim.HasBuff(Buffs.Feared));

            // The 0.15 s already stepped count toward the zone's age. The loop then steps frame by
            // frame until the zone is gone, so age is its lifetime to within one frame.
            float age = 0.15f;
            while (zone) { Host.Step(Frame); age += Frame; }
            float duration = FearZone.DefaultDuration + (harvest ? 1f : 0f);
            Assert.InRange(age, duration - 0.2f, duration + 0.1f);

            // These waits are timed from the zone's end. At half the fear plus 0.1 s the
            // champion's halved fear has run out while the other body's has not, and at the full
            // fear plus 0.1 s both have ended.
            Host.Step(fear * 0.5f + 0.1f);
            Assert.False(champion.HasBuff(Buffs.Feared));
            Assert.True(near.HasBuff(Buffs.Feared));
            Host.Step(fear * 0.5f);
            Assert.False(near.HasBuff(Buffs.Feared));
            Assert.False(near.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.Null(near.GetComponent<FearController>());
        }

        // Damage over time on a feared enemy is raised by the Terror bonus, more with Harvest.
        [Theory]
        [InlineData(null, FearSystem.TerrorDoTBonus)]
        [InlineData(TalentSystem.WekonosHarvestSkillName, FearSystem.EnhancedTerrorDoTBonus)]
        public void DotOnFearedEnemyIsRaised(string talent, float bonus)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, talent);
            CharacterBody feared = Host.Commando(new Vector3(20f, 1f, 0f));
            CharacterBody calm = Host.Commando(new Vector3(-20f, 1f, 0f));
            // Only one body is feared, for 10 s, which covers the second of poison measured below.
            FearSystem.ApplyFear(feared, obreno.gameObject, 10f);
            foreach (var b in new[] { feared, calm })
            {
                // Regen is zeroed so that the health lost is the poison alone, and each body gets
                // the same poison from Obreno.
                b.baseRegen = 0f;
                b.RecalculateStats();
                DotController.InflictDot(b.gameObject, obreno.gameObject, b.mainHurtBox, DotController.DotIndex.Poison, 2f);
            }
            Host.Step(1f);
            float lostFeared = feared.healthComponent.fullHealth - feared.healthComponent.health;
            float lostCalm = calm.healthComponent.fullHealth - calm.healthComponent.health;
            // A nonzero calm loss keeps the ratio defined. With a bonus of 0.25, a calm loss of 40
            // means the feared body must have lost 50, to three decimals.
            Assert.True(lostCalm > 0f);
            Assert.Equal(1f + bonus, lostFeared / lostCalm, 3);
        }
    }
}
