/*
 * Keeps the survivor facing the flattened camera aim on the client with authority, unless the
 * config selects RoR2's own facing. Update forces alwaysAim on while this is active. It puts back
 * the body's original value on death, on a config change or on disable. LateUpdate then writes the
 * aim into CharacterDirection and the model base rotation. An execution order of 100 runs it after
 * default-order scripts.
 */
using DorriZo.Modules;
using RoR2;
using UnityEngine;

namespace DorriZo.Components
{
    // Keeps the survivor turned toward the camera's aim direction unless RoR2's own facing is used.
    [DefaultExecutionOrder(100)]
    public class ObrenoCameraFacing : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterDirection direction;
        private ModelLocator locator;
        /// <summary>
        /// Captured once in Awake; every restore writes this value back.
        /// </summary>
        private bool originalAlwaysAim;
        private bool forcedAim;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            direction = GetComponent<CharacterDirection>();
            locator = GetComponent<ModelLocator>();
            originalAlwaysAim = body && body.alwaysAim;
        }

        void Update()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                if (forcedAim)
                {
                    body.alwaysAim = originalAlwaysAim;
                    forcedAim = false;
                }
                return;
            }

            if (!ObrenoConfig.UseRoR2Facing.Value && Util.HasEffectiveAuthority(body.gameObject))
            {
                body.alwaysAim = true;
                forcedAim = true;
                return;
            }

            if (forcedAim)
            {
                body.alwaysAim = originalAlwaysAim;
                forcedAim = false;
            }
        }

        void LateUpdate()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || ObrenoConfig.UseRoR2Facing.Value || !Util.HasEffectiveAuthority(body.gameObject))
                return;

            if (direction && body.inputBank)
            {
                Vector3 aim = body.inputBank.aimDirection;
                // Zeroing y keeps the model upright. When aiming almost straight up or down,
                // little is left, and the sqrMagnitude check skips that frame.
                aim.y = 0f;
                if (aim.sqrMagnitude > 0.0001f)
                {
                    aim.Normalize();
                    // Rotates the facing around world up by the configured offset, in degrees.
                    aim = Quaternion.AngleAxis(ObrenoConfig.AimFacingYawOffset.Value, Vector3.up) * aim;
                    direction.moveVector = aim;
                    // The model base is rotated directly, in addition to setting
                    // direction.moveVector.
                    if (locator && locator.modelBaseTransform)
                        locator.modelBaseTransform.rotation = Quaternion.LookRotation(aim, Vector3.up);
                }
            }
        }

        void OnDisable()
        {
            if (body && forcedAim)
                body.alwaysAim = originalAlwaysAim;
            forcedAim = false;
        }
    }
}
