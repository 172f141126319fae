/*
 * Drives a staged scene through Host to check how Serpent Brand stacks turn a Spitting Cobra hit,
 * and an enemy's death, into effects on other bodies. Each test stages afresh and places Obreno at
 * the origin. Enemy places Commando bodies that carry brand stacks. Time is stepped so the buffs
 * settle. The test then fires Cobra or calls Kill and reads health lost, brand counts and Obreno's
 * curse stacks and armor. The talent argument, null or Curse, is what switches the Wekonos Curse
 * off or on.
 */
using System.Linq;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class BrandTests
    {
        const string Curse = "ObrenoWekonosCurse";

        // Bodies regenerate baseRegen per second; a hit is read a frame or two after it lands.
        static float Lost(CharacterBody b) => b.healthComponent.fullHealth - b.healthComponent.health;
        /// <summary>
        /// Accepts a value within 0.05 of the expected one, so a little regen between the hit and
        /// the read does not fail a check.
        /// </summary>
        static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.05f, expected + 0.05f);

        /// <summary>
        /// Places a Commando body at the given point and team, already carrying the given brand
        /// stacks; tests pass 0 for bodies meant to be unbranded.
        /// </summary>
        static CharacterBody Enemy(Vector3 at, int brand, TeamIndex team = TeamIndex.Monster)
        {
            CharacterBody body = Host.Commando(at, team);
            Buffs.AddSerpentBrand(body, brand);
            return body;
        }

        // Holds Spitting Cobra at the target until its shot lands; returns the damage the target took.
        static float Cobra(CharacterBody obreno, CharacterBody target)
        {
            Host.Aim(obreno, target.corePosition);
            obreno.inputBank.skill1.down = true;
            // Steps at 60 frames a second for at most 120 frames (two seconds), stopping once the
            // target has lost at least 1 health.
            for (int i = 0; i < 120 && Lost(target) < 1f; i++) Host.Step(1f / 60f);
            obreno.inputBank.skill1.down = false;
            return Lost(target);
        }

        /// <summary>
        /// The fraction of the hit that each sharing enemy takes: 2%, plus 0.2% per brand stack on
        /// the hit target, plus 4% with the Curse. At 10 stacks this is 0.02 + 0.02 = 4%, or 8%
        /// with the Curse.
        /// </summary>
        static float Share(int stacks, bool curse) => 0.02f + 0.002f * stacks + (curse ? 0.04f : 0f);

        [Fact]
        public void CobraHitOnBrandedEnemySharesWithTwoNearestEnemies()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.zero);
            Vector3 at = new Vector3(0f, 1f, 20f);
            CharacterBody target = Enemy(at, 10);
            // The closest body, 4 m from the target, is on the player team, so it must take
            // nothing.
            CharacterBody ally = Enemy(at + new Vector3(4f, 0f, 0f), 0, TeamIndex.Player);
            CharacterBody a = Enemy(at + new Vector3(6f, 0f, 0f), 5);   // branded: its shared hit must not share on
            CharacterBody b = Enemy(at + new Vector3(-9f, 0f, 0f), 0);
            // The third-nearest enemy, 11 m away, is left out because 10 stacks allow two targets.
            CharacterBody third = Enemy(at + new Vector3(11f, 0f, 0f), 0);
            Host.Step(0.1f);

            float hit = Cobra(obreno, target);

            // The range allows one to two shots' worth of damage, because Cobra only stops once it
            // sees a hit.
            Assert.InRange(hit, obreno.damage * Projectiles.CobraDamageCoefficient - 0.05f, 2f * obreno.damage * Projectiles.CobraDamageCoefficient + 0.05f);
            Near(hit * Share(10, false), Lost(a));
            Near(hit * Share(10, false), Lost(b));
            Near(0f, Lost(third));
            Near(0f, Lost(ally));
            Near(0f, Lost(obreno));
            // Each shared hit spawns a VoidSurvivorBeamImpact effect whose hurt box reference
            // resolves to the body it fed. Exactly two must exist, one for a and one for b, and
            // none may come from a's own shared hit.
            HealthComponent[] fed = Object.FindObjectsOfType<EffectComponent>().Where(e => e.name.StartsWith("VoidSurvivorBeamImpact"))
                .Select(e => e.effectData.ResolveHurtBoxReference().GetComponent<HurtBox>().healthComponent).ToArray();
            Assert.Equal(2, fed.Length);
            Assert.Contains(a.healthComponent, fed);
            Assert.Contains(b.healthComponent, fed);
        }

        // 10 stacks: 15 m and 2 targets; the Curse adds 5 m, a target and 4%.
        [Theory]
        [InlineData(null, new[] { 6f, 17f, 22f }, 1)]
        [InlineData(Curse, new[] { 6f, 17f, 22f }, 2)]
        [InlineData(Curse, new[] { 6f, 8f, 10f, 12f }, 3)]
        public void CurseWidensTheShare(string talent, float[] distances, int shared)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.zero, talent);
            Vector3 at = new Vector3(0f, 1f, 20f);
            CharacterBody target = Enemy(at, 10);
            CharacterBody[] others = distances.Select(d => Enemy(at + new Vector3(d, 0f, 0f), 0)).ToArray();
            Host.Step(0.1f);

            float hit = Cobra(obreno, target);

            // others is ordered nearest first, so the first `shared` of them take the share and
            // the rest take nothing. For example, without the talent only the body at 6 m is
            // within 15 m; with the Curse, 22 m is still past 20 m.
            for (int i = 0; i < others.Length; i++)
                Near(i < shared ? hit * Share(10, talent != null) : 0f, Lost(others[i]));
        }

        static int Brand(CharacterBody b) => Buffs.GetSerpentBrand(b);

        static void Kill(CharacterBody obreno, CharacterBody victim) =>
            victim.healthComponent.TakeDamage(new DamageInfo { damage = victim.healthComponent.fullHealth, attacker = obreno.gameObject, position = victim.corePosition });

        [Fact]
        public void CurseArmorFromNearbyBrandAndSpreadOnDeath()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.zero, Curse);
            CharacterBody victim = Enemy(new Vector3(0f, 1f, 10f), 10);
            CharacterBody beside = Enemy(new Vector3(8f, 1f, 10f), 0);          // 8 m from the victim
            CharacterBody behind = Enemy(new Vector3(0f, 1f, -10f), 6);         // 20 m from the victim
            CharacterBody far = Enemy(new Vector3(0f, 1f, 30f), 25);            // 30 m from Obreno
            CharacterBody ally = Enemy(new Vector3(2f, 1f, 8f), 3, TeamIndex.Player);
            Host.Step(0.3f);
            float baseArmor = obreno.baseArmor;

            // Curse stacks equal the brand stacks of enemies near Obreno. The victim (10) and
            // behind (6) are each about 10 m away and count. far (25) at 30 m and the player-team
            // ally (3) do not.
            Assert.Equal(10 + 6, obreno.GetBuffCount(Buffs.WekonosCurse));
            Assert.Equal(baseArmor + (10 + 6) * WekonosCurseSystem.ArmorPerStack, obreno.armor, 3);

            // Lethal damage with Obreno as the attacker.
            Kill(obreno, victim);
            Host.Step(0.3f);

            Assert.False(victim.healthComponent.alive);
            // Half of the victim's 10 stacks, 5, spread to beside at 8 m. behind is 20 m from the
            // victim and keeps its 6. far and the ally are unchanged.
            Assert.Equal(10 / 2, Brand(beside));
            Assert.Equal(6, Brand(behind));
            Assert.Equal(25, Brand(far));
            Assert.Equal(3, Brand(ally));
            Assert.Equal(10 / 2 + 6, obreno.GetBuffCount(Buffs.WekonosCurse));
            Assert.Equal(baseArmor + (10 / 2 + 6) * WekonosCurseSystem.ArmorPerStack, obreno.armor, 3);

            // Five more enemies with full brands, all within about 17 m, push the total past both
            // caps. Armor stops at ArmorCap and the shown buff count stops at MaxDisplayStacks.
            for (int i = 0; i < 5; i++) Enemy(new Vector3(-4f * i, 1f, 4f), Buffs.SerpentBrandMaxStacks);
            Host.Step(0.3f);

            Assert.Equal(baseArmor + WekonosCurseSystem.ArmorCap, obreno.armor, 3);
            Assert.Equal(Components.WekonosCurseTracker.MaxDisplayStacks, obreno.GetBuffCount(Buffs.WekonosCurse));
        }

        // Half the stacks, at least 1, and only with the talent.
        [Theory]
        [InlineData(Curse, 1, 1)]
        [InlineData(null, 10, 0)]
        public void DeathSpreadFloorAndTalent(string talent, int stacks, int spread)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.zero, talent);
            CharacterBody victim = Enemy(new Vector3(0f, 1f, 10f), stacks);
            CharacterBody beside = Enemy(new Vector3(5f, 1f, 10f), 2);
            Host.Step(0.3f);

            Kill(obreno, victim);
            Host.Step(0.3f);

            // With the talent, 1 stack halves to 0 and is raised to 1, giving beside 3. Without
            // the talent, 10 stacks spread nothing and beside stays at 2.
            Assert.Equal(2 + spread, Brand(beside));
            Assert.Equal(talent == null ? 0 : 2 + spread, obreno.GetBuffCount(Buffs.WekonosCurse));
            // Armor rises by ArmorPerStack for each curse stack; with no talent that is base armor
            // alone.
            Assert.Equal(obreno.baseArmor + obreno.GetBuffCount(Buffs.WekonosCurse) * WekonosCurseSystem.ArmorPerStack, obreno.armor, 3);
        }
    }
}
