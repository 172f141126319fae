/*
 * Tests the Spirit Pact secondary: a cast on an enemy marks it with a stacking damage over time, a
 * cast on an ally gives Ritual Magic healing, and a miss only draws the beam. Target spawns
 * zero-regen Commandos so health moves only by the skill, and Cast holds secondary for one frame
 * at an aim point. The second argument to Host.Obreno names the talent: Wekono's Wrath for the
 * plain dot, Spirit's Chosen for the instant burst, instant heal and longer duration. A theory
 * checks the protection that moves part of Obreno's incoming damage to nearby marked enemies,
 * capped per enemy and in total.
 */
using System.Linq;
using DorriZo.Components;
using DorriZo.Modules;
using DorriZo.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class SpiritPactTests
    {
        // A body standing on the floor with no regen, so its health moves only by what Spirit Pact does.
        static CharacterBody Target(float x, float z, TeamIndex team = TeamIndex.Monster)
        {
            CharacterBody body = Host.Commando(new Vector3(x, 1f, z), team);
            body.baseRegen = 0f;
            // Stats are recalculated so the zero base regen takes effect on the live body.
            body.RecalculateStats();
            return body;
        }

        // Secondary is mustKeyPress: the button goes down for one frame, then is released.
        static void Cast(CharacterBody obreno, Vector3 point)
        {
            Host.Aim(obreno, point);
            obreno.inputBank.skill2.down = true;
            Host.Step(1f / 60f);
            obreno.inputBank.skill2.down = false;
        }

        /// <summary>
        /// Counts beam effects alive in the scene; a cast adds one whether it hits or misses.
        /// </summary>
        static int Beams => Object.FindObjectsOfType<PersistentBeamEffect>().Length;

        [Fact]
        public void SpiritPactDamagesAnEnemyOverTimeAndGivesAnAllyRitualMagic()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, "ObrenoWekonosWrath");
            CharacterBody enemy = Target(0f, 10f);
            CharacterBody ally = Target(10f, 0f, TeamIndex.Player);
            Host.Step(0.1f);

            Cast(obreno, enemy.corePosition);
            SpiritPactDotEffect dot = enemy.GetComponent<SpiritPactDotEffect>();
            Assert.Equal(1, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            Assert.Equal(1, Beams);
            // Each tick deals Obreno's damage times the per-tick coefficient; ticks is duration
            // over interval, rounded, so 4 s at 0.5 s gives 8.
            float perTick = obreno.damage * dot.damageCoefficientPerTick;
            int ticks = Mathf.RoundToInt(SpiritPact.BaseEffectDuration / dot.tickInterval);
            // The extra 0.5 s lets the last tick land and the effect expire, so buff and component
            // can be checked as gone.
            Host.Step(SpiritPact.BaseEffectDuration + 0.5f);
            Assert.Equal(enemy.maxHealth - ticks * perTick, enemy.healthComponent.health, 3);
            Assert.Equal(0, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            Assert.Null(enemy.GetComponent<SpiritPactDotEffect>());

            // A hit with no attacker only lowers the ally's health so the heal has room to show.
            ally.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
            float before = ally.healthComponent.health;
            Cast(obreno, ally.corePosition);
            Assert.Equal(1, ally.GetBuffCount(Buffs.RitualMagic));
            Assert.Equal(0, ally.GetBuffCount(Buffs.SpiritPactDamage));
            // Two intervals plus 0.1 s allow exactly two heal ticks, each a fraction of max
            // health: at 0.05 and 100 max health, +10 in all.
            Host.Step(2 * RitualMagicController.TickInterval + 0.1f);
            Assert.Equal(before + 2 * RitualMagicController.HealPerTickFraction * ally.maxHealth, ally.healthComponent.health, 3);
        }

        [Fact]
        public void DotStacksUpToTenAndEveryStackTicks()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, "ObrenoWekonosWrath");
            CharacterBody enemy = Target(0f, 10f);
            // Eleven applications, one past the cap: each stack is its own component, and the
            // count must stay at ten.
            for (int i = 0; i < 11; i++) SpiritPactDotEffect.Apply(enemy, obreno, SpiritPact.BaseEffectDuration);

            SpiritPactDotEffect[] stacks = enemy.GetComponents<SpiritPactDotEffect>();
            Assert.Equal(10, stacks.Length);
            Assert.Equal(10, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            // After one interval every stack has ticked once, so the loss is ten single ticks.
            Host.Step(stacks[0].tickInterval + 0.05f);
            Assert.Equal(enemy.maxHealth - 10 * obreno.damage * stacks[0].damageCoefficientPerTick, enemy.healthComponent.health, 3);
        }

        [Fact]
        public void SpiritsChosenHealsAllyBurstsEnemyAndLastsLonger()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, "ObrenoSpiritsChosen");
            // A 100 base crit makes every roll crit, so the tick below is certain to crit.
            obreno.baseCrit = 100f;
            obreno.RecalculateStats();
            CharacterBody enemy = Target(0f, 10f);
            CharacterBody ally = Target(10f, 0f, TeamIndex.Player);
            Host.Step(0.1f);

            Cast(obreno, enemy.corePosition);
            // The burst removes a fixed fraction of max health at once: at 0.2 of 110, health
            // drops to 88.
            float burst = enemy.maxHealth * (1f - SpiritPact.ChosenEnemyDamageFraction);
            Assert.Equal(burst, enemy.healthComponent.health, 3);
            // The talent's stacks can crit: a crit tick is multiplied once, by the host.
            SpiritPactDotEffect dot = enemy.GetComponent<SpiritPactDotEffect>();
            Host.Step(dot.tickInterval);
            // The crit is applied once: damage times coefficient times critMultiplier, e.g. 12 x
            // 0.2 x 2 = 4.8.
            Assert.Equal(burst - obreno.damage * dot.damageCoefficientPerTick * obreno.critMultiplier, enemy.healthComponent.health, 3);

            ally.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
            float before = ally.healthComponent.health;
            // Waiting out the cooldown lets the next cast fire.
            Host.Step(SpiritPact.Cooldown);
            Cast(obreno, ally.corePosition);
            // Spirit's Chosen heals the ally at once by a fraction of max health, checked before
            // any Ritual Magic tick.
            Assert.Equal(before + SpiritPact.ChosenInstantHealFraction * ally.maxHealth, ally.healthComponent.health, 3);

            // The enemy was marked Cooldown + 1 frame ago; both last ChosenEffectDuration, not the base.
            Host.Step(SpiritPact.BaseEffectDuration + 0.2f - SpiritPact.Cooldown);
            Assert.Equal(1, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            Host.Step(SpiritPact.Cooldown);
            Assert.Equal(1, ally.GetBuffCount(Buffs.RitualMagic));
            Assert.Equal(0, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            Host.Step(SpiritPact.ChosenEffectDuration - SpiritPact.BaseEffectDuration);
            Assert.Equal(0, ally.GetBuffCount(Buffs.RitualMagic));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(9)]
        public void WardSendsATenthToEachMarkedEnemyNearbyUpToThreeQuarters(int marked)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up);
            // Marked enemies stand 10 units out at angles of i radians, so they surround Obreno at
            // one distance.
            CharacterBody[] wards = Enumerable.Range(0, marked)
                .Select(i => Target(10f * Mathf.Cos(i), 10f * Mathf.Sin(i))).ToArray();
            // far is marked but 5 units past the redirect range, and unmarked is close but has no
            // mark; neither may take any share.
            CharacterBody far = Target(0f, SpiritPact.ProtectionRedirectRange + 5f);
            CharacterBody unmarked = Target(-5f, -5f);
            foreach (CharacterBody ward in wards.Append(far)) ward.AddTimedBuff(Buffs.SpiritPactDamage, 5f);

            // The hit comes from the unmarked body, so shares go to marked bodies regardless of
            // who attacked.
            obreno.healthComponent.TakeDamage(new DamageInfo { damage = 100f, attacker = unmarked.gameObject });

            // A tenth per marked enemy, capped at three quarters: 1 marked moves 10 of 100, 9
            // marked would move 90 but are held to 75.
            float redirected = 100f * Mathf.Min(marked * SpiritPact.ProtectionRedirectFraction, SpiritPact.ProtectionMaxRedirectFraction);
            // Obreno's lost health is scaled back up by armor to get the pre-armor damage it kept:
            // with 20 armor, 90 kept shows as 75 lost.
            Assert.Equal(100f - redirected, (obreno.maxHealth - obreno.healthComponent.health) * (100f + obreno.armor) / 100f, 3);
            Assert.Equal(redirected, wards.Sum(w => w.maxHealth - w.healthComponent.health), 3);
            // With 9 marked the capped 75 is split so that no enemy takes more than its 10 share.
            Assert.All(wards, w => Assert.True(w.maxHealth - w.healthComponent.health <= 100f * SpiritPact.ProtectionRedirectFraction + 0.001f));
            Assert.Equal(far.maxHealth, far.healthComponent.health);
            Assert.Equal(unmarked.maxHealth, unmarked.healthComponent.health);
        }

        [Fact]
        public void MissOnlyDrawsTheBeamAndAssistCatchesAnEnemyJustOffTheCrosshair()
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up, "ObrenoWekonosWrath");
            CharacterBody enemy = Target(0f, 30f);
            Host.Step(0.1f);

            // Aimed up and off to the side where nothing stands, so the cast hits nothing.
            Cast(obreno, obreno.corePosition + new Vector3(-10f, 20f, 10f));
            Assert.Equal(1, Beams);
            // The miss still spends the stock.
            Assert.Equal(0, obreno.skillLocator.secondary.stock);
            Assert.Equal(0, enemy.GetBuffCount(Buffs.SpiritPactDamage));
            Assert.Equal(0, obreno.GetBuffCount(Buffs.RitualMagic));
            Assert.Equal(enemy.maxHealth, enemy.healthComponent.health);
            Assert.Equal(obreno.maxHealth, obreno.healthComponent.health);

            // Aimed at the floor beside the enemy: the ray hits the world, within the assist's 4 degrees.
            Host.Step(SpiritPact.Cooldown);
            Vector3 floor = new Vector3(1.2f, 0f, 30f);
            Vector3 origin = obreno.inputBank.aimOrigin;
            // Checks the setup: the floor point is 1 to 4 degrees off the enemy's hurt box from
            // the aim origin, so only the assist can make the hit.
            Assert.InRange(Vector3.Angle(floor - origin, enemy.mainHurtBox.transform.position - origin), 1f, 4f);
            Cast(obreno, floor);
            Assert.Equal(1, enemy.GetBuffCount(Buffs.SpiritPactDamage));
        }
    }
}
