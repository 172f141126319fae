/*
 * Skill state that throws the Dread Serpent projectile at once on entry and ends a quarter second
 * later. OnEnter starts the DreadStart gesture and calls Throw, which the thrown flag limits to
 * one projectile per state instance. Only a process where NetworkServer.active is true spawns it,
 * aimed straight down the aim ray from the muzzle origin at ThrowSpeed. FixedUpdate leaves the
 * state only on the authority once duration passes.
 */
using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.SkillStates
{
    // Utility — Venom Ammo mastery, style 1 (the throw). Launches the Dread Serpent
    // projectile. Cooldown 45 s.
    public class DreadSerpent : BaseSkillState
    {
        public static SkillDef detonateSkillDef;

        public const float Cooldown = 45f;
        public const float ThrowSpeed = 45f;

        /// <summary>
        /// The throw happens in OnEnter, so this length only decides how soon the state hands
        /// control back.
        /// </summary>
        private float duration = 0.25f; // brief animation — the state ends right away
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            base.PlayCrossfade("Gesture, Override", "DreadStart", 0.1f);
            AnimatorUtil.ShowLayer(base.GetModelAnimator(), "Gesture, Override");
            duration = 0.25f;
            ActivationLog.OnEnter("DreadSerpent", nameof(DreadSerpent), base.characterBody);
            // Fire now rather than waiting out the animation. Idempotent.
            Throw();
        }

        private void Throw()
        {
            if (thrown)
            {
                return;
            }
            thrown = true;
            // Clients that are not the server skip the spawn entirely, so no projectile comes from
            // this state on them.
            if (NetworkServer.active)
            {
                GameObject prefab = Projectiles.DreadSerpentProjectilePrefab;
                if (prefab && base.characterBody != null)
                {
                    Ray aim = base.characterBody.inputBank.GetAimRay();
                    Vector3 origin = Muzzle.GetOrigin(base.characterBody, aim.origin); // spinal shooter
                    // The projectile flies along aim.direction itself, not toward a raycast hit,
                    // and never crits; speedOverride sets its speed to ThrowSpeed, 45.
                    FireProjectileInfo info = new FireProjectileInfo
                    {
                        projectilePrefab = prefab,
                        position = origin,
                        rotation = Util.QuaternionSafeLookRotation(aim.direction),
                        owner = base.gameObject,
                        damage = 0f, // 0 = projectile prefab damage
                        force = 0f,
                        crit = false,
                        speedOverride = DreadSerpent.ThrowSpeed
                    };
                    ProjectileManager.instance.FireProjectile(info);
                    ActivationLog.Projectile("ObrenoDreadSerpentProjectile", origin, aim.direction, 0f, DreadSerpent.ThrowSpeed, base.characterBody);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.fixedAge >= duration && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            ActivationLog.OnExit("DreadSerpent", nameof(DreadSerpent), base.characterBody);
            base.OnExit();
        }

        /// <summary>
        /// Only PrioritySkill or higher can interrupt the throw.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
