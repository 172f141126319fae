using EntityStates;
using DorriZo.Components;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Modules
{
    /// <summary>
    /// Fear support: hooks BaseAI so that feared AI bodies drop their target and run from the fear
    /// center.
    /// </summary>
    internal static class FearSystem
    {
        public const float TerrorDoTBonus = 0.25f;
        public const float EnhancedTerrorDoTBonus = 0.40f;
        internal static bool initialized;

        internal static void Init()
        {
            if (initialized)
                return;
            On.RoR2.CharacterAI.BaseAI.UpdateTargets += BlockRetargetWhileFeared;
            On.RoR2.CharacterAI.BaseAI.UpdateBodyInputs += ForceFleeWhileFeared;
            initialized = true;
        }

        // Drops the AI's current target.
        private static void ClearCurrentEnemy(BaseAI ai)
        {
            if (ai == null || ai.currentEnemy == null)
                return;
            ai.currentEnemy.gameObject = null;
            ai.currentEnemy.bestHurtBox = null;
        }

        // Runs after the vanilla scan, so feared enemies never keep a target.
        private static void BlockRetargetWhileFeared(On.RoR2.CharacterAI.BaseAI.orig_UpdateTargets orig, BaseAI self)
        {
            orig(self);
            CharacterBody body = self ? self.body : null;
            // Checking Buffs.Feared covers the time before Buffs.Init has created the BuffDef.
            if (body != null && Buffs.Feared && body.HasBuff(Buffs.Feared))
            {
                ClearCurrentEnemy(self);
            }
        }

        // Feared enemies are forced to move away from their fear center as if they were
        // sprinting, regardless of whatever their stock AI would have done.
        private static void ForceFleeWhileFeared(On.RoR2.CharacterAI.BaseAI.orig_UpdateBodyInputs orig, BaseAI self)
        {
            // orig runs first, so these inputs replace whatever the stock AI wrote this frame.
            orig(self);
            CharacterBody body = self ? self.body : null;
            // Player-controlled bodies keep their own inputs.
            if (body == null || !Buffs.Feared || !body.HasBuff(Buffs.Feared) || body.isPlayerControlled)
            {
                return;
            }

            FearController controller = body.GetComponent<FearController>();
            // With no recorded center the body's own position is used. That makes "away" zero, and
            // the facing fallback below takes over.
            Vector3 center = controller != null && controller.hasFearCenter ? controller.fearCenter : body.corePosition;
            Vector3 away = body.corePosition - center;
            // Flattened, so a fear source above or below gives a purely horizontal escape.
            away.y = 0f;
            // A sqrMagnitude of 0.01 means within 0.1 units of the center. That is too short to
            // give a reliable direction, so the body's facing is used instead.
            if (away.sqrMagnitude < 0.01f)
            {
                Vector3 forward = body.characterDirection ? body.characterDirection.forward : Vector3.forward;
                away = forward.sqrMagnitude > 0.01f ? forward : Vector3.forward;
            }
            away.Normalize();

            ClearCurrentEnemy(self);
            InputBankTest inputs = body.inputBank;
            if (inputs == null)
            {
                return;
            }
            inputs.moveVector = away;
            // Aim follows the movement, so the body also turns away.
            inputs.aimDirection = away;
            // Release every skill, jump and equipment press so the enemy only flees.
            inputs.skill1.PushState(false);
            inputs.skill2.PushState(false);
            inputs.skill3.PushState(false);
            inputs.skill4.PushState(false);
            inputs.jump.PushState(false);
            inputs.sprint.PushState(true);
            inputs.activateEquipment.PushState(false);
        }

        // Applies a timed fear debuff plus a slow, and records on a controller where the
        // fear was cast from. Server only; dead targets are ignored.
        internal static void ApplyFear(CharacterBody target, GameObject source, float duration, Vector3 center)
        {
            if (target == null || !NetworkServer.active)
            {
                return;
            }
            if (!target.healthComponent || !target.healthComponent.alive)
            {
                return;
            }
            // Champions are feared for half as long.
            if (target.isChampion)
            {
                // For example, a 4 s fear lasts 2 s on a champion.
                duration *= 0.5f;
            }

            // Read before AddTimedBuff, otherwise it would always be true.
            bool wasFeared = target.HasBuff(Buffs.Feared);
            target.AddTimedBuff(Buffs.Feared, duration);
            // Added only when absent, so repeated fears never stack the slow.
            bool addedSlow = false;
            if (target.GetBuffCount(RoR2Content.Buffs.Slow50) < 1)
            {
                target.AddBuff(RoR2Content.Buffs.Slow50);
                addedSlow = true;
            }
            FearController controller = target.GetComponent<FearController>();
            if (controller == null)
            {
                controller = target.gameObject.AddComponent<FearController>();
            }
            // Every cast overwrites the center, so the latest fear decides the flee direction.
            controller.SetFear(center, source);
            // The controller removes only a slow that fear added.
            controller.addedSlow |= addedSlow;

            // Drop the current target of every AI driving this body right away.
            if (!target.isPlayerControlled && target.master != null)
            {
                // A master can carry several BaseAI components, and each one holds its own target.
                var aiComponents = target.master.GetComponents<BaseAI>();
                for (int index = 0; index < aiComponents.Length; index++)
                {
                    ClearCurrentEnemy(aiComponents[index]);
                }
            }
            // Skills are only interrupted when the fear is first applied.
            if (!wasFeared)
            {
                InterruptSkills(target);
            }
        }

        private static void InterruptSkills(CharacterBody target)
        {
            if (target == null)
            {
                return;
            }
            // Cancel a running weapon state.
            EntityStateMachine weaponState = EntityStateMachine.FindByCustomName(target.gameObject, "Weapon");
            // Idle is left alone, so only an active weapon state is cancelled.
            if (weaponState != null && weaponState.state != null && !(weaponState.state is Idle))
            {
                weaponState.SetNextStateToMain();
            }
            // And a body state other than the ordinary character main state.
            EntityStateMachine bodyState = EntityStateMachine.FindByCustomName(target.gameObject, "Body");
            // GenericCharacterMain is already the main state, so only special body states such as
            // dashes or leaps are cancelled.
            if (bodyState != null && bodyState.state != null && !(bodyState.state is Idle) && !(bodyState.state is GenericCharacterMain))
            {
                bodyState.SetNextStateToMain();
            }
        }

        // No center known: the source's own position is used, or the target's when there
        // is no source.
        internal static void ApplyFear(CharacterBody target, GameObject source, float duration)
        {
            // Unity's bool checks also treat destroyed objects as missing.
            Vector3 center = source ? source.transform.position
                                    : (target ? target.corePosition : Vector3.zero);
            ApplyFear(target, source, duration, center);
        }
    }
}
