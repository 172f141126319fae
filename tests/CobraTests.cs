/*
 * Exercises Obreno's primary in a staged scene stepped one sixtieth of a second at a time. It
 * covers Spitting Cobra shots, the ReloadController and its CobraReload state with the Snake Toss,
 * stun fatigue, the two Wekonos talents, the manual R reload and the monster AI. Obreno stages the
 * scene and aims straight down +z. Enemy spawns a sturdy Commando on that line. Until advances
 * frames until a condition holds. Results are read from health lost, brand and fatigue counts, the
 * Body machine's StunState and the Weapon machine's state.
 */
using System.Collections.Generic;
using System.Linq;
using DorriZo.Components;
using DorriZo.Modules;
using DorriZo.SkillStates;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    // Jobs 5, 6 and 13: Spitting Cobra, the reload with its Snake Toss, and the AI pilot.
    public class CobraTests
    {
        const float Frame = 1f / 60f;

        static CharacterBody Enemy(float z)
        {
            CharacterBody e = Host.Commando(new Vector3(0f, 1f, z));
            // Huge health, no regen and a full heal mean Lost counts exactly the damage taken and
            // no shot kills the body.
            e.baseMaxHealth = 1e5f; e.baseRegen = 0f; e.RecalculateStats();
            e.healthComponent.Heal(1e5f, default);
            return e;
        }

        static EntityStateMachine Machine(CharacterBody b, string name) => EntityStateMachine.FindByCustomName(b.gameObject, name);
        static bool Reloading(CharacterBody b) => Machine(b, "Weapon").state is CobraReload;
        static GenericSkill Primary(CharacterBody b) => b.skillLocator.primary;
        static float Lost(CharacterBody e) => e.healthComponent.fullHealth - e.healthComponent.health;
        /// <summary>
        /// Gives zero whenever the Body machine is not in StunState.
        /// </summary>
        static float Stun(CharacterBody e) => (Machine(e, "Body").state as StunState)?.stunDuration ?? 0f;

        // Frame by frame until done; returns the time taken.
        static float Until(System.Func<bool> done, float limit)
        {
            float t = 0f;
            // Stops at the limit and then asserts, so a condition that is never met fails instead
            // of looping forever. The time returned is a whole number of frames; for example, 30
            // frames give 0.5 s.
            for (; !done() && t < limit; t += Frame) Host.Step(Frame);
            Assert.True(done());
            return t;
        }

        static void Shoot(CharacterBody obreno)
        {
            // Holds primary only until the stock drops below its starting value, for at most 1 s.
            int stock = Primary(obreno).stock;
            obreno.inputBank.skill1.down = true;
            Until(() => Primary(obreno).stock < stock, 1f);
            obreno.inputBank.skill1.down = false;
        }

        // Aimed level along z at the enemies' cores (the crosshair ray ignores trigger hurt boxes).
        static CharacterBody Obreno(string talent = null)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(new Vector3(0f, 1f, 0f), talent);
            Host.Step(0.1f);
            Host.Aim(obreno, obreno.inputBank.aimOrigin + Vector3.forward);
            return obreno;
        }

        // A reload on a full magazine: the Snake Toss flies at once.
        static void Toss(CharacterBody obreno) =>
            Machine(obreno, "Weapon").SetInterruptState(new CobraReload(), InterruptPriority.PrioritySkill);

        [Fact]
        public void HoldingPrimaryFiresBrandingShotsUntilTheMagazineRunsOutThenReloads()
        {
            CharacterBody obreno = Obreno();
            CharacterBody enemy = Enemy(15f);
            obreno.inputBank.skill1.down = true;
            var shots = new List<float>();
            // With primary held, steps until the stock reaches 0 and records the time of each
            // frame on which the stock fell. n caps the loop at 600 frames, which is 10 s.
            for (int stock = Primary(obreno).stock, n = 0; stock > 0 && n++ < 600; stock = Primary(obreno).stock)
            {
                Host.Step(Frame);
                if (Primary(obreno).stock < stock) shots.Add(Time.time);
            }
            Assert.Equal(Tuning.PrimaryMaxStock.Value, shots.Count);
            float interval = SpittingCobraFire.BaseFireInterval / obreno.attackSpeed;
            // Shots must be BaseFireInterval / attackSpeed apart. Half a frame early and 2.5
            // frames late are allowed, since shots fall on frame boundaries.
            for (int i = 1; i < shots.Count; i++) Assert.InRange(shots[i] - shots[i - 1], interval - Frame / 2, interval + 2.5f * Frame);
            // The last shot hands over to the reload, primary still held.
            Host.Step(interval + 2f * Frame);
            Assert.True(Reloading(obreno));
            obreno.inputBank.skill1.down = false;
            // Every shot hit: the damage equals the number of shots times damage times the Cobra
            // coefficient, with one brand per shot.
            Assert.Equal(shots.Count * obreno.damage * Projectiles.CobraDamageCoefficient, Lost(enemy), 1);
            Assert.Equal(shots.Count, Buffs.GetSerpentBrand(enemy));
            // Each brand has its own timer: only the first hit's is gone a little after BrandDuration.
            Host.Step(shots[0] + Buffs.SerpentBrandDuration + 0.4f - Time.time);
            Assert.Equal(shots.Count - 1, Buffs.GetSerpentBrand(enemy));
        }

        [Fact]
        public void AfterTheGraceTheReloadRefillsTheMagazineAndTheSnakeTossStuns()
        {
            CharacterBody obreno = Obreno();
            CharacterBody enemy = Enemy(15f);
            Shoot(obreno);
            float toReload = Until(() => Reloading(obreno), 2f);
            // toReload is counted from the last shot; the reload must begin GracePeriod later,
            // within three frames.
            Assert.InRange(toReload, ReloadController.GracePeriod, ReloadController.GracePeriod + 3f * Frame);
            float toFull = toReload + Until(() => Primary(obreno).stock == Primary(obreno).maxStock, 3f);
            float reload = ReloadController.ReloadTime / obreno.attackSpeed;
            // The magazine is full ReloadTime / attackSpeed after the reload begins, allowing one
            // frame early and three frames late.
            Assert.InRange(toFull, reload - Frame, reload + 3f * Frame);
            float before = Lost(enemy);
            Until(() => Stun(enemy) > 0f, 1f);
            SnakeTossProjectile toss = Object.FindObjectsOfType<SnakeTossProjectile>().Single();
            var ghost = toss.GetComponent<RoR2.Projectile.ProjectileController>().ghost.GetComponent<ChildLocator>();
            // The first stun runs at full base length, and it adds one stun fatigue stack.
            Assert.Equal(Tuning.SnakeTossStunBase.Value, Stun(enemy), 3);
            Assert.Equal(obreno.damage * Projectiles.SnakeTossDamageCoefficient, Lost(enemy) - before, 2);
            Assert.Equal(1, Buffs.GetStunFatigue(enemy));
            // The snake's ghost keeps the wyrm's first 8 segments; the retract draws them to the Head.
            var segments = ghost.GetComponent<RoR2.Projectile.ProjectileWormGhostController>().transforms;
            Assert.Equal(8, segments.Length);
            float spread = 0f;
            // Steps while the toss still exists (a destroyed Unity object tests false) and tracks
            // the largest distance from a segment to the Head. On its last frame that distance
            // must be under 0.05.
            for (; toss; Host.Step(Frame))
                spread = segments.Max(s => Vector3.Distance(ghost.FindChild(s.childName).position, ghost.FindChild("Head").position));
            Assert.InRange(spread, 0f, 0.05f);
        }

        [Fact]
        public void TheMonsterMastersObrenoShootsTheNearestEnemy()
        {
            Host.Stage();
            // Spawns Obreno from the monster master so that its AI drives him. The two Commandos
            // are moved to the player team to act as its enemies, 12 m ahead and 25 m behind.
            GameObject prefab = ContentManager.masterPrefabs.Single(m => m.name == "ObrenoMonsterMaster");
            CharacterMaster master = Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            master.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
            CharacterBody near = Enemy(12f), far = Enemy(-25f);
            near.teamComponent.teamIndex = far.teamComponent.teamIndex = TeamIndex.Player;
            // The AI's first brand must land on the near body within 2 s, while the far body takes
            // no damage.
            Until(() => Buffs.GetSerpentBrand(near) > 0, 2f);
            Assert.Equal(0f, Lost(far));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WekonosCurseBrandsTwicePerHitUpToTheCap(bool nearCap)
        {
            CharacterBody obreno = Obreno("ObrenoWekonosCurse");
            CharacterBody enemy = Enemy(15f);
            // nearCap starts one stack below SerpentBrandMaxStacks, so the second brand from the
            // hit is cut off by the cap. Otherwise the count goes 0 + 2 = 2.
            int before = nearCap ? Buffs.SerpentBrandMaxStacks - 1 : 0;
            Buffs.AddSerpentBrand(enemy, before);
            Shoot(obreno);
            Until(() => Lost(enemy) > 0f, 1f);
            Assert.Equal(System.Math.Min(before + 2, Buffs.SerpentBrandMaxStacks), Buffs.GetSerpentBrand(enemy));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(1, true)]
        [InlineData(3, false)]
        public void StunFatigueShortensTheTossStunDownToTheFloor(int earlierStuns, bool champion)
        {
            CharacterBody obreno = Obreno();
            CharacterBody enemy = Enemy(10f);
            enemy.isChampion = champion;
            for (int i = 0; i < earlierStuns; i++) Buffs.AddStunFatigue(enemy);
            Toss(obreno);
            Until(() => Stun(enemy) > 0f, 1f);
            // Expected stun is the base, times StunFatigueBaseMultiplier once per earlier stun,
            // times the champion multiplier for champions. It is never less than StunFatigueFloor.
            // With 3 earlier stuns this is base · multiplier³.
            float stun = Tuning.SnakeTossStunBase.Value * Mathf.Pow(Buffs.StunFatigueBaseMultiplier, earlierStuns)
                * (champion ? Buffs.StunFatigueChampionMultiplier : 1f);
            Assert.Equal(Mathf.Max(Buffs.StunFatigueFloor, stun), Stun(enemy), 3);
            Assert.Equal(earlierStuns + 1, Buffs.GetStunFatigue(enemy));
        }

        [Fact]
        public void WekonosWrathTossIsFasterAndPiercesFourEnemiesHarderAndShorter()
        {
            CharacterBody obreno = Obreno("ObrenoWekonosWrath");
            // Five enemies stand 4 m apart, from 6 m to 22 m; the toss should pierce only the
            // first four.
            CharacterBody[] line = Enumerable.Range(0, 5).Select(i => Enemy(6f + 4f * i)).ToArray();
            Toss(obreno);
            Host.Step(2f * Frame);
            Assert.Equal(Projectiles.SnakeTossSpeed * CobraReload.WrathSpeedMultiplier,
                Object.FindObjectsOfType<SnakeTossProjectile>().Single().GetComponent<Rigidbody>().velocity.magnitude, 0);
            var stun = new float[line.Length];
            // For 60 frames, records the longest stun seen on each enemy.
            for (int f = 0; f < 60; f++, Host.Step(Frame))
                for (int i = 0; i < line.Length; i++) stun[i] = Mathf.Max(stun[i], Stun(line[i]));
            for (int i = 0; i < 4; i++)
            {
                // Each earlier pierce adds 25% damage and removes 20% of the stun. The fourth body
                // takes 1.75× damage and 0.4× the base stun, or the floor if that is larger.
                Assert.Equal(obreno.damage * CobraReload.WrathDamageCoefficient * (1f + 0.25f * i), Lost(line[i]), 1);
                Assert.Equal(Mathf.Max(Buffs.StunFatigueFloor, Tuning.SnakeTossStunBase.Value * (1f - 0.2f * i)), stun[i], 3);
            }
            // The fifth body is neither hurt nor stunned.
            Assert.Equal(0f, Lost(line[4]) + stun[4]);
        }

        [Fact]
        public void RReloadsByHandNotWhileIncorporealAndAnInterruptedReloadResumes()
        {
            CharacterBody obreno = Obreno();
            CharacterBody enemy = Enemy(15f);
            obreno.GetComponent<ReloadController>().mode = ReloadMode.Manual; // no automatic reload
            Assert.False(PressR(obreno)); // nothing fired yet
            Shoot(obreno);
            Host.Step(SpittingCobraFire.BaseFireInterval);
            // R is first tried during a 0.1 s Incorporeal buff and must not start a reload. Once
            // the buff has expired, the same press does start one.
            obreno.AddTimedBuff(Buffs.Incorporeal, 0.1f);
            Assert.False(PressR(obreno));
            Host.Step(0.1f);
            Assert.True(PressR(obreno));
            Shoot(obreno); // primary cuts the reload
            // Even in Manual mode, the cut reload comes back on its own.
            Until(() => Reloading(obreno), 1f);
            Until(() => Stun(enemy) > 0f, 3f); // refilled: the toss flew
        }

        /// <summary>
        /// Holds R for two frames through Input, then reports whether the Weapon machine entered
        /// CobraReload.
        /// </summary>
        static bool PressR(CharacterBody obreno)
        {
            Input.SetKey(KeyCode.R, true);
            Host.Step(2f * Frame);
            Input.SetKey(KeyCode.R, false);
            return Reloading(obreno);
        }
    }
}
