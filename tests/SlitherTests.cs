/*
 * Checks the Slither utility: the dash distance, the Incorporeal state it leaves, what that state
 * blocks, how it ends, and a floor on the utility cooldown. Slithering stages an enemy Commando
 * and an Obreno aimed along +x, then presses utility without stepping, so each test's first
 * Host.Step is the frame the skill starts. While Incorporeal, damage, stun, slow and poison are
 * applied and one frame is stepped to see them discarded; after the buff ends, the same hits must
 * land. The cooldown test calls a private stat hook by reflection with its own delegate as the
 * original pass.
 */
using System.Linq;
using System.Reflection;
using DorriZo.Modules;
using DorriZo.SkillStates;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class SlitherTests
    {
        // A player's Obreno on the stage, facing +x, pressing utility (Slither, mustKeyPress) on the next frame.
        static CharacterBody Slithering(out Vector3 start, out CharacterBody enemy)
        {
            Host.Stage();
            // The enemy stands 20 units away on z, off the +x dash line, and serves only as the
            // attacker.
            enemy = Host.Commando(new Vector3(0f, 1f, 20f));
            CharacterBody obreno = Host.Obreno(Vector3.up);
            Host.Aim(obreno, obreno.transform.position + Vector3.right * 10f);
            Host.Step(0.5f);
            start = obreno.transform.position;
            // The button is still down on return; callers that need a single press release it
            // themselves.
            obreno.inputBank.skill3.down = true;
            return obreno;
        }

        /// <summary>
        /// Reads the state of the machine named Body, where a stun shows up as StunState.
        /// </summary>
        static bool Stunned(CharacterBody body) =>
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").state is StunState;

        [Fact]
        public void SlitherDashesAndLeavesObrenoIncorporeal()
        {
            CharacterBody obreno = Slithering(out Vector3 start, out CharacterBody enemy);
            Host.Step(Slither.DashDuration);

            Vector3 moved = obreno.transform.position - start;
            // Only motion along +x counts, from 1 unit short to 0.5 past DashDistance; for a
            // distance of 10 that is 9 to 10.5.
            Assert.InRange(Vector3.Dot(moved, Vector3.right), Slither.DashDistance - 1f, Slither.DashDistance + 0.5f);
            Assert.True(obreno.HasBuff(Buffs.Incorporeal));

            HealthComponent health = obreno.healthComponent;
            float full = health.health;
            // A 100-damage hit, a 2 s stun, a 5 s Slow50 and a 5 s poison are applied together
            // while Incorporeal.
            health.TakeDamage(new DamageInfo { damage = 100f, attacker = enemy.gameObject, position = obreno.corePosition });
            obreno.GetComponent<SetStateOnHurt>().SetStun(2f);
            obreno.AddTimedBuff(RoR2Content.Buffs.Slow50, 5f);
            DotController.InflictDot(obreno.gameObject, enemy.gameObject, null, DotController.DotIndex.Poison, 5f);
            // One frame lets the stun state change and buff handling run before the checks.
            Host.Step(1f / 60f);

            Assert.Equal(full, health.health);
            Assert.False(Stunned(obreno));
            Assert.False(obreno.HasBuff(RoR2Content.Buffs.Slow50));
            // Every hurt box is switched off, so nothing can target the body.
            Assert.All(obreno.modelLocator.modelTransform.GetComponent<HurtBoxGroup>().hurtBoxes, h => Assert.False(h.gameObject.activeSelf));
            SkillLocator skills = obreno.skillLocator;
            // The other three skills stay unready while Incorporeal.
            Assert.All(new[] { skills.primary, skills.secondary, skills.special }, s => Assert.False(s.IsReady()));

            // The poison was cleansed, so it does not tick once Incorporeal is over.
            Host.Step(1.5f);
            Assert.False(obreno.HasBuff(Buffs.Incorporeal));
            Assert.Equal(full, health.health);
        }

        [Fact]
        public void WhenIncorporealEndsObrenoIsHittableAndReadyAgain()
        {
            CharacterBody obreno = Slithering(out _, out CharacterBody enemy);
            // Held 0.1 s, then released; 1 s later Incorporeal has ended.
            Host.Step(0.1f);
            obreno.inputBank.skill3.down = false;
            Host.Step(1f);

            Assert.False(obreno.HasBuff(Buffs.Incorporeal));
            // The dash runs on its own machine named Slither, which is back in Idle, not on the
            // Body machine.
            Assert.IsType<Idle>(EntityStateMachine.FindByCustomName(obreno.gameObject, "Slither").state);
            Assert.All(obreno.modelLocator.modelTransform.GetComponent<HurtBoxGroup>().hurtBoxes, h => Assert.True(h.gameObject.activeSelf));
            SkillLocator skills = obreno.skillLocator;
            Assert.All(new[] { skills.primary, skills.secondary, skills.special }, s => Assert.True(s.IsReady()));
            // Utility is still on cooldown 1.1 s after the press.
            Assert.False(skills.utility.IsReady());
            // Ethereal rides along only as a visual: its icon is taken out of the shown buffs, the rest stay.
            BuffIndex[] shown = BuffCatalog.nonHiddenBuffIndices;
            Assert.DoesNotContain(DLC4Content.Buffs.Ethereal.buffIndex, shown);
            Assert.Contains(Buffs.Incorporeal.buffIndex, shown);
            // Removing the icon leaves no duplicate indices in the shown list.
            Assert.Equal(shown.Distinct(), shown);

            float full = obreno.healthComponent.health;
            obreno.healthComponent.TakeDamage(new DamageInfo { damage = 10f, attacker = enemy.gameObject, position = obreno.corePosition });
            obreno.GetComponent<SetStateOnHurt>().SetStun(2f);
            // Health drops at once on the hit, unlike the Incorporeal case.
            Assert.True(obreno.healthComponent.health < full);
            Host.Step(1f / 60f);
            Assert.True(Stunned(obreno));
        }

        // The stat pass of a body whose cooldowns were cut (as items do) to the given scale.
        [Theory]
        [InlineData(0.25f, 0.375f)]
        [InlineData(0.5f, 0.5f)]
        public void UtilityCooldownNeverGoesUnderTheFloor(float cut, float expected)
        {
            Host.Stage();
            CharacterBody obreno = Host.Obreno(Vector3.up);
            GenericSkill utility = obreno.skillLocator.utility;
            // The hook is private and static, so it is reached by reflection and invoked with a
            // null target.
            MethodInfo floor = typeof(IncorporealSystem).GetMethod("ApplySlitherCooldownFloor", BindingFlags.NonPublic | BindingFlags.Static);
            // The delegate given as the original stat pass only sets cooldownScale to the cut, as
            // an item would.
            On.RoR2.CharacterBody.orig_RecalculateStats statPass = b => utility.cooldownScale = cut;

            floor.Invoke(null, new object[] { statPass, obreno });

            // A 0.25 cut is raised to 0.375 of the base interval while 0.5 is kept; with an 8 s
            // base that gives 3 s and 4 s.
            Assert.Equal(expected * utility.skillDef.baseRechargeInterval, utility.finalRechargeInterval, 3);
        }
    }
}
