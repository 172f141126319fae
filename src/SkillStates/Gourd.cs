using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace DorriZo.SkillStates
{
    // Special — Gourd (Venom Ammo mastery, style 2). Lobs the gourd projectile from the
    // hand shortly into the cast.
    public class Gourd : BaseSkillState
    {
        public const float Cooldown = 10f;
        public const float ThrowSpeed = 45f;

        /// <summary>
        /// ThrowDelay 0.3 s is less than TotalDuration 0.5 s, so a cast that runs its full length
        /// always releases before it ends.
        /// </summary>
        private const float ThrowDelay = 0.3f; // seconds into the cast the gourd leaves the hand
        private const float TotalDuration = 0.5f; // the gourd releases quick

        private float duration = TotalDuration;
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            base.PlayCrossfade("Gesture, Override", "GourdIntro", 0.1f);
            AnimatorUtil.ShowLayer(base.GetModelAnimator(), "Gesture, Override");
            Sounds.Play(Sounds.GourdBuildup, base.gameObject);
            duration = TotalDuration;
            ActivationLog.OnEnter("Gourd", nameof(Gourd), base.characterBody);
        }

        private void Throw()
        {
            if (thrown)
            {
                return;
            }
            thrown = true;
            // The authority spawns; a client's projectile goes to the server through the
            // ProjectileManager.
            if (base.isAuthority)
            {
                GameObject prefab = Projectiles.GourdProjectilePrefab;
                if (prefab && base.characterBody != null)
                {
                    Ray aim = base.characterBody.inputBank.GetAimRay();
                    Vector3 origin = Muzzle.GetGourdOrigin(base.characterBody, aim.origin); // lobbed from the hand
                    FireProjectileInfo info = new FireProjectileInfo
                    {
                        projectilePrefab = prefab,
                        position = origin,
                        rotation = Util.QuaternionSafeLookRotation(aim.direction),
                        owner = base.gameObject,
                        damage = 0f, // 0 = projectile prefab damage
                        force = 0f,
                        crit = false,
                        speedOverride = Gourd.ThrowSpeed
                    };
                    ProjectileManager.instance.FireProjectile(info);
                    Sounds.Play(Sounds.GourdThrow, base.gameObject);
                    ActivationLog.Projectile("ObrenoGourdProjectile", origin, aim.direction, 0f, Gourd.ThrowSpeed, base.characterBody);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority throws, here or, if it has not thrown by exit, in OnExit.
            if (!thrown && base.isAuthority && base.fixedAge >= ThrowDelay)
            {
                Throw();
            }
            if (base.fixedAge >= duration && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Leaving early (exit anim cancel, interruption) must not eat the cooldown
            // with no gourd — throw as we unwind unless the release already fired.
            if (!thrown && base.isAuthority
                && base.characterBody != null
                && base.characterBody.healthComponent != null
                && base.characterBody.healthComponent.alive)
            {
                Throw();
            }
            ActivationLog.OnExit("Gourd", nameof(Gourd), base.characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only higher-priority states can cut the cast short, and even then OnExit still tries
            // to release the gourd.
            return InterruptPriority.PrioritySkill;
        }
    }
}
