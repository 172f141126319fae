/*
 * Skill state for a short horizontal dash: for the first half second FixedUpdate overwrites the
 * horizontal velocity with a fixed vector taken from the facing direction, and the authority ends
 * the state at 0.8 s. On every instance the model's hurtboxes are switched off on entry and
 * restored in OnExit. On the server, entry adds the Incorporeal and Ethereal buffs for 0.8 s and
 * cleanses, and cleansing repeats each tick while Incorporeal lasts. Ethereal's icon is taken out
 * of the catalog's visible buff list the first time it is applied.
 */
using EntityStates;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.SkillStates
{
    // Tactical — Slither. A quick forward burst that leaves Obreno briefly uncatchable:
    // the Incorporeal buff and the stock Ethereal buff, plus a cleanse on activation.
    public class Slither : BaseSkillState
    {
        public const float DashDistance = 18f;
        public const float DashDuration = 0.5f;
        public const float IncorporealTail = 0.3f;
        public const float Cooldown = 8f;
        public const float CooldownFloor = 3f;

        /// <summary>
        /// Whole state length; the dash covers only its first DashDuration (0.5 s) and the rest is
        /// recovery.
        /// </summary>
        private float duration = 0.8f;
        private Vector3 dashVelocity;
        private HurtBoxGroup hurtBoxGroup;
        /// <summary>
        /// Static, so the catalog edit in HideEtherealBuffIcon happens at most once for all Slither
        /// states in the process.
        /// </summary>
        private static bool etherealIconHidden;

        public override void OnEnter()
        {
            base.OnEnter();
            // FullBody Override: a directional quick-slide.
            base.PlayCrossfade("FullBody, Override", "Slither", 0.05f);
            AnimatorUtil.ShowLayer(base.GetModelAnimator(), "FullBody, Override");
            Sounds.Play(Sounds.Slither, base.gameObject);
            duration = 0.8f;
            // Facing is flattened onto the ground plane; a missing body or a near-vertical facing
            // falls back to world forward.
            Vector3 forward = base.characterBody && base.characterBody.characterDirection ? base.characterBody.characterDirection.forward : Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            // 18 / 0.5 gives 36 units/s, exactly the cap, so the dash covers 18 units; raising
            // DashDistance to 20 would ask for 40 but stay at 36 and still cover only 18.
            float requestedSpeed = DashDistance / DashDuration;
            float maxSpeed = 36f;
            dashVelocity = forward * Mathf.Min(requestedSpeed, maxSpeed);
            ActivationLog.OnEnter("Slither", nameof(Slither), base.characterBody);
            if (base.characterBody != null)
            {
                ActivationLog.Log("Movement", "SLITHER_ENTER", nameof(Slither), base.characterBody);
            }

            // Local ghosting covers the movement frames; the buffs are applied on the
            // server for the whole state.
            float etherealSeconds = 0.8f;
            // Runs on every instance, not only the server, and must be balanced by the
            // SetIntangible(false) in OnExit.
            SetIntangible(true);
            if (NetworkServer.active && base.characterBody != null)
            {
                base.characterBody.AddTimedBuff(Buffs.Incorporeal, etherealSeconds);
                ActivationLog.Buff("APPLY", base.characterBody, Buffs.Incorporeal, 1, etherealSeconds);
                // Any exception while adding Ethereal is only logged, so the cleanse below still
                // runs.
                try
                {
                    BuffDef ethereal = DLC4Content.Buffs.Ethereal;
                    if (ethereal != null)
                    {
                        HideEtherealBuffIcon(ethereal);
                        base.characterBody.AddTimedBuff(ethereal, etherealSeconds);
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Warning("Slither ethereal visual buff failed: " + ex.Message);
                }
                CleanseSelf();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Dash for the first slice of the animation only.
            if (base.characterMotor != null && base.characterBody != null && base.characterBody.characterMotor != null && base.fixedAge < DashDuration)
            {
                // Only x and z are replaced, so gravity and jumps keep acting on the vertical
                // speed.
                Vector3 v = base.characterMotor.velocity;
                v.x = dashVelocity.x;
                v.z = dashVelocity.z;
                base.characterMotor.velocity = v;
            }
            // Cleanse whenever the Incorporeal buff is up on the server so nothing
            // sticks mid-Slither.
            if (NetworkServer.active && base.characterBody != null && base.characterBody.HasBuff(Buffs.Incorporeal))
            {
                CleanseSelf();
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        private static void HideEtherealBuffIcon(BuffDef ethereal)
        {
            if (etherealIconHidden)
            {
                return;
            }
            etherealIconHidden = true;
            // Removes the buff's index in place by compacting the array and then trimming it, e.g.
            // [3, 7, 9] with index 7 becomes [3, 9, 9] and then [3, 9]; the flag is set before the
            // null check, so an absent list is not retried.
            BuffIndex[] buffs = BuffCatalog.nonHiddenBuffIndices;
            if (buffs == null)
            {
                return;
            }

            int kept = 0;
            for (int i = 0; i < buffs.Length; i++)
            {
                if (buffs[i] != ethereal.buffIndex)
                {
                    buffs[kept++] = buffs[i];
                }
            }
            if (kept < buffs.Length)
            {
                System.Array.Resize(ref buffs, kept);
            }
            BuffCatalog.nonHiddenBuffIndices = buffs;
        }

        private void CleanseSelf()
        {
            if (base.characterBody == null)
            {
                return;
            }
            // Strip debuffs, DoTs and stuns; buffs, cooldown buffs and nearby
            // projectiles are left alone.
            Util.CleanseBody(base.characterBody, true, false, false, true, true, false);
        }

        // Local, non-replicated hurtbox toggling through hurtBoxesDeactivatorCounter.
        private void SetIntangible(bool enabled)
        {
            Transform model = base.GetModelTransform();
            if (model == null)
            {
                return;
            }
            // The HurtBoxGroup is looked up once and cached; without one the call does nothing.
            if (hurtBoxGroup == null)
            {
                hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            }
            if (hurtBoxGroup == null)
            {
                return;
            }
            // Each call adds or removes one unit, so other users of the counter are unaffected; it
            // is clamped at zero so an extra release cannot leave it negative.
            hurtBoxGroup.hurtBoxesDeactivatorCounter += enabled ? 1 : -1;
            if (hurtBoxGroup.hurtBoxesDeactivatorCounter < 0)
            {
                hurtBoxGroup.hurtBoxesDeactivatorCounter = 0;
            }
        }

        public override void OnExit()
        {
            SetIntangible(false);
            if (base.characterBody != null)
            {
                ActivationLog.Log("Movement", "SLITHER_END", nameof(Slither), base.characterBody);
            }
            ActivationLog.OnExit("Slither", nameof(Slither), base.characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
