using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DorriZo.SkillStates
{
    /// <summary>
    /// Reload for the primary buffer. It ends when primary stock reaches max stock, when it hits
    /// MaxDuration, or when it is interrupted. OnExit treats these three outcomes differently.
    /// </summary>
    public class CobraReload : BaseSkillState
    {
        // Upper bound on how long the animation holds the reload.
        private const float MaxDuration = 5f;

        // Wekono's Wrath — Ephedra-only damage and speed bonuses.
        public const float WrathDamageCoefficient = 2.95f;
        public const float WrathSpeedMultiplier = 1.75f;

        private float duration;
        private bool released;
        private bool completed; // finished with a full buffer — keep the RMB cooldown
        private bool timedOut;  // hit the 5 s cap — keep the partial recharge

        public override void OnEnter()
        {
            base.OnEnter();
            // Looping gesture (Collector pattern): transition out of the locomotion
            // graph into the "Gesture, Override" sub-state machine (AnyState→Reload),
            // whose explicit BufferEmpty/BufferFull exits drive the rest.
            base.PlayCrossfade("Gesture, Override", "Reload", 0.15f);
            AnimatorUtil.ShowLayer(base.GetModelAnimator(), "Gesture, Override");
            Sounds.Play(Sounds.WeaponReload, base.gameObject);
            // Higher attack speed shortens the reload: attack speed 2 halves ReloadTime. A missing
            // body or a non-positive speed counts as 1, so the division never yields infinity or a
            // negative value.
            float attackSpeed = base.characterBody ? base.characterBody.attackSpeed : 1f;
            if (attackSpeed <= 0f)
            {
                attackSpeed = 1f;
            }
            duration = ReloadController.ReloadTime / attackSpeed;
            ActivationLog.OnEnter("Reload", nameof(CobraReload), base.characterBody);
            ActivationLog.Reload("ENTER", "duration=" + duration.ToString("0.###")
                + " attackSpeed=" + attackSpeed.ToString("0.###")
                + " stock=" + (base.skillLocator && base.skillLocator.primary
                    ? base.skillLocator.primary.stock : -1));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Completion and timeout are only decided on the authority.
            if (!base.isAuthority)
            {
                return;
            }

            GenericSkill primary = base.skillLocator ? base.skillLocator.primary : null;
            // Buffer full (manual refill or a Pulse Core dispatch landed mid-reload):
            // release the snake toss and end the reload. Only an actual fill counts
            // as completed.
            if (primary != null && primary.stock >= primary.maxStock)
            {
                // The authority throws (a client's projectile goes to the server through the
                // ProjectileManager); the released flag stops a second toss.
                completed = true;
                if (!released)
                {
                    released = true;
                    FireSnakeToss();
                }
                outer.SetNextStateToMain();
                return;
            }
            // The cap counts fixedAge in seconds and ignores attack speed.
            if (base.fixedAge >= MaxDuration)
            {
                timedOut = true;
                outer.SetNextStateToMain();
            }
        }

        private void FireSnakeToss()
        {
            GameObject toss = Projectiles.SnakeTossProjectilePrefab;
            if (toss == null || base.characterBody == null)
            {
                return;
            }
            Ray aim = base.characterBody.inputBank.GetAimRay();
            Vector3 origin = Muzzle.GetSnakeTossOrigin(base.characterBody, aim.origin);
            // Wekono's Wrath (Ephedra mastery): a faster throw that
            // carries the higher damage coefficient.
            bool wrath = TalentSystem.IsSelected(base.characterBody, ObrenoTalent.WekonosWrath);
            // With Wrath, speed is SnakeTossSpeed × 1.75, and damage is body damage × 2.95 instead
            // of the normal coefficient.
            float speed = Projectiles.SnakeTossSpeed * (wrath ? WrathSpeedMultiplier : 1f);
            float dmgCoeff = wrath ? WrathDamageCoefficient : Projectiles.SnakeTossDamageCoefficient;
            // Send the snake to the crosshair point when there is one; otherwise a
            // point far down the aim ray (sky / long view shots).
            Vector3 target = aim.origin + aim.direction * 300f;
            if (Physics.Raycast(aim, out RaycastHit hit, 300f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }
            // The snake is aimed from the offset muzzle toward the target point, not along the raw
            // aim direction, so it converges on the crosshair.
            Vector3 toTarget = target - origin;
            Vector3 dir = toTarget.normalized;
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = toss,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = base.gameObject,
                damage = base.characterBody.damage * dmgCoeff,
                force = 0f,
                crit = base.RollCrit(),
                speedOverride = speed
            };
            ProjectileManager.instance.FireProjectile(info);
            Sounds.Play(Sounds.WeaponRetrieve, base.gameObject);
            ActivationLog.Projectile("ObrenoSnakeTossProjectile", origin, dir,
                base.characterBody.damage * dmgCoeff, speed, base.characterBody);
            ActivationLog.OnExit("Reload", "SnakeTossRelease", base.characterBody);
        }

        public override void OnExit()
        {
            // This crossfade to BufferEmpty runs however the reload ended.
            base.PlayCrossfade("Gesture, Override", "BufferEmpty", 0.1f);
            GenericSkill primary = base.skillLocator ? base.skillLocator.primary : null;
            ReloadController controller = base.GetComponent<ReloadController>();
            if (completed)
            {
                // Completed reload: keep the normal RMB cooldown and clear any
                // Capacitive Circuit accumulation.
                if (controller)
                {
                    controller.OnReloadFinished();
                }
            }
            else if (!timedOut)
            {
                // Interrupted before the animation hit its time cap — the reload
                // never ran its course, so restart the cooldown recharge from zero.
                // (A timeout keeps its partial recharge.)
                if (primary != null && primary.stock < primary.maxStock)
                {
                    // This only runs when the buffer is not full, because a full buffer has no
                    // recharge to restart.
                    primary.rechargeStopwatch = 0f;
                }
                if (controller)
                {
                    controller.NotifyReloadInterrupted();
                }
                ActivationLog.Reload("CANCEL", "interrupted at "
                    + base.fixedAge.ToString("0.###") + "s");
            }
            ActivationLog.OnExit("Reload", nameof(CobraReload), base.characterBody);
            ActivationLog.Reload("END", "released=" + released
                + " stock=" + (primary ? primary.stock : -1));
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Anything of Skill priority or higher can cancel the reload, and a cancel lands in
            // the interrupted branch of OnExit.
            return InterruptPriority.Skill;
        }
    }
}
