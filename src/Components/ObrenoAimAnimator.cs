using RoR2;
using DorriZo.Modules;
using UnityEngine;

namespace DorriZo.Components
{
    /// <summary>
    /// Drives the AimPitch animator layer from RoR2's own movement/aim state:
    /// vertical pitch comes from InputBankTest.aimDirection; horizontal yaw is
    /// only computed when UseRoR2Facing is enabled. When no aim input is
    /// active, the layer weight fades out so the normal run animation takes over.
    /// </summary>
    public class ObrenoAimAnimator : MonoBehaviour
    {
        private CharacterBody body;
        private InputBankTest inputBank;
        private Animator animator;
        private Vector2 smoothedAim;
        private float aimWeight;

        private const float AimPitchRange = 80f;   // degrees from level to full up/down
        private const float AimPitchDeadZone = 3f; // degrees ignored around level
        // Clamp the layer's max influence — the FBX Up/Down clips swing the back far, and at full
        // weight it reads as the survivor bending backwards. Tuned down so the lean stays subtle.
        private const float AimLayerWeight = 0.35f;

        private int aimPitchLayerIndex = -1;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
        }

        private void Start()
        {
            RefreshAnimator();
        }

        private void RefreshAnimator()
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
            Animator found = body.modelLocator.modelTransform.GetComponentInChildren<Animator>(true);
            // The layer index is re-queried only when the animator actually changes.
            if (found == animator) return;
            animator = found;
            aimPitchLayerIndex = animator ? animator.GetLayerIndex("AimPitch") : -1;
        }

        private void LateUpdate()
        {
            if (!animator) RefreshAnimator();
            if (!animator || !inputBank) return;

            // A missing layer is looked up again every frame until it exists.
            if (aimPitchLayerIndex < 0)
                aimPitchLayerIndex = animator.GetLayerIndex("AimPitch");

            Vector3 aim = inputBank.aimDirection;
            float aimMag = aim.magnitude;

            Vector2 targetAim = Vector2.zero;
            if (aimMag > 0.001f)
            {
                // Pitch: angle from horizontal in degrees, then mapped to -1..1 with a dead zone.
                float pitchDeg = Mathf.Asin(Mathf.Clamp(aim.y / aimMag, -1f, 1f)) * Mathf.Rad2Deg;
                float pitch;
                // The asin input is clamped against rounding drift past ±1. Pitch within 3° of
                // level gives 0, 45° up gives (45 − 3) / 77 ≈ 0.55, and 80° or more clamps to 1.
                if (Mathf.Abs(pitchDeg) <= AimPitchDeadZone) pitch = 0f;
                else pitch = (pitchDeg - Mathf.Sign(pitchDeg) * AimPitchDeadZone) / (AimPitchRange - AimPitchDeadZone);

                // Yaw: aim direction relative to the model's facing.
                float yaw = 0f;
                if (ObrenoConfig.UseRoR2Facing != null && ObrenoConfig.UseRoR2Facing.Value)
                {
                    Transform facing = GetFacingTransform();
                    Vector3 localDir = facing.InverseTransformDirection(aim);
                    // At 55° away from the model's facing, yaw reaches full ±1.
                    yaw = Mathf.Clamp(
                        Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg / 55f,
                        -1f, 1f
                    );
                }

                targetAim = new Vector2(yaw, Mathf.Clamp(pitch, -1f, 1f));
            }

            // At 5 per second, a full swing from −1 to 1 takes 0.4 s.
            smoothedAim = Vector2.MoveTowards(smoothedAim, targetAim, Time.deltaTime * 5f);

            // Run this layer only while aiming and alive.
            bool hasAim = aimMag > 0.001f;
            // Counts as alive when the body or health component is missing.
            bool alive = !body || !body.healthComponent || body.healthComponent.alive;
            float targetWeight = (hasAim && alive) ? AimLayerWeight : 0f;

            // At 8 per second, the layer rises from 0 to 0.35 in about 0.044 s.
            aimWeight = Mathf.MoveTowards(aimWeight, targetWeight, Time.deltaTime * 8f);

            animator.SetFloat("AimYaw", smoothedAim.x);
            animator.SetFloat("AimPitch", smoothedAim.y);
            // 0–1 cycle parameters for the aim rig blends.
            animator.SetFloat("aimYawCycle", Mathf.Clamp01((smoothedAim.x + 1f) * 0.5f));
            // Maps −1..1 to 0..1, so 0 gives 0.5.
            animator.SetFloat("aimPitchCycle", Mathf.Clamp01((smoothedAim.y + 1f) * 0.5f));
            if (aimPitchLayerIndex >= 0)
                animator.SetLayerWeight(aimPitchLayerIndex, aimWeight);
        }

        private Transform GetFacingTransform()
        {
            if (body && body.modelLocator && body.modelLocator.modelBaseTransform)
                return body.modelLocator.modelBaseTransform;
            if (!body) return transform;
            return body.gameObject.transform;
        }
    }
}
