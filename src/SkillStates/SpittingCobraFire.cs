/*
 * Fires one primary projectile per state entry and then chooses between the main state and a
 * reload. OnEnter scales the shot interval by attack speed and returns to main if the shared
 * ReloadController gate is closed. Otherwise it fires and re-arms that gate for the same interval.
 * The server spawns the projectile and notifies the controller, while every copy reads the primary
 * skill's remaining stock to set ammoEmpty. Once the interval elapses, FixedUpdate on the
 * authority hands off to CobraReload if ammo ran out, or else returns to main.
 */
using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.SkillStates
{
    public class SpittingCobraFire : BaseSkillState
    {
        /// <summary>
        /// Read from config on every access, so a tuning change applies from the next shot.
        /// </summary>
        public static float BaseFireInterval => Tuning.PrimaryFireInterval.Value;

        private float duration;
        private bool ammoEmpty;
        private bool ended;
        private bool fired;
        private ReloadController reloadController;

        public override void OnEnter()
        {
            base.OnEnter();

            PlayCrossfade("Gesture, Override", "Fire", 0.05f);
            AnimatorUtil.ShowLayer(GetModelAnimator(), "Gesture, Override");

            // Shared reload / fire-gate tracker.
            reloadController = GetComponent<ReloadController>();

            // Calculate fire duration based on attack speed.
            float attackSpeed = characterBody ? characterBody.attackSpeed : 1f;
            // Keeps the division below away from zero or negative attack speed. For example, a 0.5
            // s base interval at attack speed 2 gives a 0.25 s duration.
            if (attackSpeed <= 0f) attackSpeed = 1f;
            duration = BaseFireInterval / attackSpeed;

            ActivationLog.OnEnter("Abilities", "SpittingCobra", characterBody);
            ActivationLog.FireRate("SpittingCobra",
                characterBody, attackSpeed, duration, BaseFireInterval);

            // Respect the shared shot cooldown.
            if (reloadController != null && !reloadController.IsPrimaryFireReady)
            {
                // With the gate closed there is no shot and no sound, and fired stays false, so
                // the higher interrupt priority stays in effect while the state exits.
                outer.SetNextStateToMain();
                return;
            }

            Fire();
            fired = true;
            Sounds.Play(Sounds.WeaponFire, gameObject);
            // Publish the shared primary cadence when the shot is accepted.
            if (reloadController != null)
            {
                // The gate is armed with the attack-speed-scaled duration, so an entry before it
                // elapses takes the early exit above.
                reloadController.SetPrimaryFireGate(duration);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // ended makes the transition happen only once, even though FixedUpdate keeps running
            // until the state actually changes.
            if (fixedAge >= duration && isAuthority && !ended)
            {
                ended = true;

                int stock = skillLocator && skillLocator.primary ? skillLocator.primary.stock : -1;
                Log.Debug("FireRate", "SpittingCobra END-CHECK fixedAge=" + fixedAge.ToString("0.###")
                          + " duration=" + duration.ToString("0.###")
                          + " baseInterval=" + BaseFireInterval.ToString("0.###")
                          + " attackSpeed=" + (characterBody ? characterBody.attackSpeed : 1f).ToString("0.###")
                          + " dt=" + Time.fixedDeltaTime.ToString("0.#####")
                          + " stock=" + stock.ToString()
                          + " ammoEmpty=" + ammoEmpty.ToString());

                // The reload is queued as an interrupt at PrioritySkill, so this state's own
                // minimum priority does not block it.
                if (ammoEmpty)
                {
                    // Hand off to reload.
                    outer.SetInterruptState(new CobraReload(), InterruptPriority.PrioritySkill);
                }
                else
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        private void Fire()
        {
            if (NetworkServer.active)
            {
                GameObject prefab = Projectiles.CobraProjectilePrefab;

                if (prefab)
                {
                    Ray aimRay = characterBody.inputBank.GetAimRay();

                    // Fire from the muzzle toward whatever the aim ray hits.
                    Vector3 origin = Muzzle.GetOrigin(characterBody, aimRay.origin);
                    // The aim ray is cast up to 300 units, and the projectile is then aimed from
                    // the muzzle at the point found. The shot therefore converges on the crosshair
                    // target instead of flying parallel to the aim ray. With nothing hit, the
                    // point 300 units along the aim ray is used.
                    Vector3 end = aimRay.origin + aimRay.direction * 300f;
                    if (Physics.Raycast(
                        aimRay,
                        out RaycastHit hitInfo,
                        300f,
                        LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        end = hitInfo.point;
                    }
                    Vector3 delta = end - origin;
                    Vector3 bulletDirection = delta.normalized;
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = prefab,
                        position = origin,
                        rotation = Util.QuaternionSafeLookRotation(bulletDirection),
                        owner = gameObject,
                        damage = characterBody.damage * Projectiles.CobraDamageCoefficient,
                        force = 0f,
                        crit = RollCrit(),
                        speedOverride = -1f
                    });
                    // Logs the configured CobraSpeed, not a speed read from the spawned
                    // projectile.
                    ActivationLog.Projectile("ObrenoCobraProjectile", origin, bulletDirection,
                        characterBody.damage * Projectiles.CobraDamageCoefficient,
                        Projectiles.CobraSpeed, characterBody);
                }

                // Decrement ammo — the game's skill system handles the stock count.
                // We just track empty for reload triggering.
                if (reloadController)
                {
                    // Runs on the server even if the prefab was missing and no projectile spawned.
                    reloadController.NotifyShotFired();
                }
            }

            // Stock is read after the shot, so 0 or less means this was the last round. Set on
            // every copy, since the authority's FixedUpdate hands off to the reload.
            if (skillLocator && skillLocator.primary && skillLocator.primary.stock <= 0)
            {
                ammoEmpty = true;
            }
        }

        public override void OnExit()
        {
            ActivationLog.OnExit("Abilities", "SpittingCobra", characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Primary-fire cadence already gates hold-to-fire. State gating only
            // serializes a shot with its own reload state or dash cancellation.
            return fired ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
        }
    }
}
