/*
 * Each LateUpdate reads the body's velocity, move input and grounded flag, converts them into the
 * model base's local frame, and writes locomotion floats and bools to the Animator found under the
 * model. Speeds can be smoothed, a JumpMotion layer fades in while airborne, and a stationary turn
 * is detected from the frame-to-frame yaw. The same velocity and flags drive distance-based
 * footsteps and jump and land sounds. Clip changes and a one-time state snapshot are logged for
 * diagnostics. The Animator is looked up lazily, so a model that appears after Start is still
 * picked up.
 */
using DorriZo.Modules;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;

namespace DorriZo.Components
{
    // Feeds locomotion parameters derived from the survivor's CharacterBody (speeds, moving,
    // sprinting, grounded, turning) into the model's Animator every frame, and plays the
    // footstep / jump / land sounds.
    public class ObrenoAnimatorDriver : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterDirection direction;
        private Animator animator;
        private Vector3 lastPosition;
        /// <summary>
        /// -1 means the Animator has no JumpMotion layer, and the layer fade in LateUpdate is then
        /// skipped.
        /// </summary>
        private int jumpMotionLayerIndex = -1;
        private float jumpMotionWeight;
        [SerializeField]
        private float footstepStride = 2.2f;
        private float logTimer;
        private bool loggedState;
        private string lastClipName = null;
        /// <summary>
        /// Yaw from the previous frame, in degrees; turnYawInitialized keeps the first frame from
        /// measuring a jump from zero.
        /// </summary>
        private float lastFacingYaw;
        private bool turnYawInitialized;
        /// <summary>
        /// Exponentially smoothed yaw rate in degrees per second, used both to detect a turn and to
        /// set the turn playback speed.
        /// </summary>
        private float smoothedYawSpeed;
        private float smoothedForwardSpeed;
        private float smoothedRightSpeed;
        // Time since movement input was last seen; keeps isMoving stable across brief input gaps.
        private float moveHoldTimer;
        // Distance accrued toward the next footfall while on the ground.
        private float footstepDistance;
        // Jump / land detection.
        private bool wasGrounded = true;
        private bool wasAirborne;
        private float peakFallSpeed;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            direction = GetComponent<CharacterDirection>();
        }

        void Start()
        {
            RefreshAnimator();
            lastPosition = transform.position;
        }

        /// <summary>
        /// Runs from Start and again on any frame with no Animator bound, so it returns early when
        /// nothing has changed.
        /// </summary>
        private void RefreshAnimator()
        {
            // Bind to the Animator living below the model root, even when it sits on a nested child.
            if (!body || body.modelLocator == null || body.modelLocator.modelTransform == null)
                return;
            // includeInactive is true, so an Animator on a disabled child is also found.
            Animator found = body.modelLocator.modelTransform.GetComponentInChildren<Animator>(true);
            // When the same Animator is found again, the layer index is not read again.
            if (found == animator)
                return;
            animator = found;
            // GetLayerIndex returns -1 when the layer is missing.
            jumpMotionLayerIndex = animator ? animator.GetLayerIndex("JumpMotion") : -1;
        }

        void LateUpdate()
        {
            if (!animator)
                RefreshAnimator();
            if (!animator || !body)
                return;

            // Velocity comes from the body's characterMotor when there is one.
            Vector3 velocity = Vector3.zero;
            if (body.characterMotor)
            {
                velocity = body.characterMotor.velocity;
            }
            else
            {
                // Without a motor, fall back to position delta over time.
                velocity = (transform.position - lastPosition) / Mathf.Max(Time.deltaTime, 0.001f);
            }
            // Stored every frame, even with a motor, so switching to the fallback never uses a
            // stale position.
            lastPosition = transform.position;
            Vector3 moveVector = body.inputBank ? body.inputBank.moveVector : Vector3.zero;
            // Movement is read in the model's local frame of reference.
            Transform modelTransform = body.modelLocator && body.modelLocator.modelBaseTransform
                ? body.modelLocator.modelBaseTransform : transform;
            // In the model's frame, z is forward and x is right, so strafing shows up in
            // rightSpeed rather than forwardSpeed.
            Vector3 localMoveVector = modelTransform.InverseTransformDirection(moveVector);
            Vector3 localVelocity = modelTransform.InverseTransformDirection(velocity);

            float forwardSpeed = localVelocity.z;
            float rightSpeed = localVelocity.x;
            // Horizontal world speed as a fraction of move speed: 7 units/s at moveSpeed 7 gives
            // 1, and sprinting gives more than 1. A zero moveSpeed gives 0 instead of dividing.
            float walkSpeed = body.moveSpeed > 0f ? new Vector2(velocity.x, velocity.z).magnitude / body.moveSpeed : 0f;

            // Debounce isMoving so brief frames of zero input don't drop the walk.
            bool moveInput = moveVector.sqrMagnitude > 0.01f;
            if (moveInput)
                moveHoldTimer = 0f;
            else
                moveHoldTimer += Time.deltaTime;
            // 0.05 s is about three frames at 60 fps; only a longer gap in input clears moving.
            bool moving = moveInput || moveHoldTimer < 0.05f;

            // A body without a motor counts as grounded, so the airborne branches never run for
            // it.
            bool grounded = body.characterMotor ? body.characterMotor.isGrounded : true;

            // Fade the JumpMotion layer in while airborne, scaled by horizontal speed.
            if (jumpMotionLayerIndex >= 0)
            {
                float hSpeed = new Vector2(velocity.x, velocity.z).magnitude;
                float targetWeight = 0f;
                if (!grounded && body.moveSpeed > 0.1f)
                    targetWeight = Mathf.Clamp01(hSpeed / body.moveSpeed) * 0.2f;
                jumpMotionWeight = Mathf.MoveTowards(jumpMotionWeight, targetWeight, Time.deltaTime * 4f);
                animator.SetLayerWeight(jumpMotionLayerIndex, jumpMotionWeight);
            }

            // Unless RoR2's own facing is used, smooth the local speeds to avoid jitter.
            if (!ObrenoConfig.UseRoR2Facing.Value)
            {
                // MoveTowards limits the change to 12 units per second; at 60 fps each frame moves
                // at most 0.2 toward the new value.
                smoothedForwardSpeed = Mathf.MoveTowards(smoothedForwardSpeed, localVelocity.z, Time.deltaTime * 12f);
                // Sideways speeds under 0.1 count as zero, so the blend stays still while running
                // straight.
                float smoothedRightTarget = Mathf.Abs(localVelocity.x) < 0.1f ? 0f : localVelocity.x;
                smoothedRightSpeed = Mathf.MoveTowards(smoothedRightSpeed, smoothedRightTarget, Time.deltaTime * 12f);
                // When the target is zero, a remainder below 0.05 is set straight to zero.
                if (smoothedRightTarget == 0f && Mathf.Abs(smoothedRightSpeed) < 0.05f)
                    smoothedRightSpeed = 0f;
                forwardSpeed = smoothedForwardSpeed;
                rightSpeed = smoothedRightSpeed;
            }

            // Write the locomotion parameters every frame.
            animator.SetFloat("forwardSpeed", forwardSpeed);
            animator.SetFloat("rightSpeed", rightSpeed);
            animator.SetFloat("walkSpeed", walkSpeed);
            animator.SetFloat("isMoving", moving ? 1f : 0f);
            animator.SetBool("isMovingBool", moving);
            animator.SetBool("isSprintingBool", body.isSprinting);
            animator.SetFloat("isSprinting", body.isSprinting ? 1f : 0f);
            animator.SetBool("isGroundedBool", grounded);
            animator.SetFloat("isGrounded", grounded ? 1f : 0f);
            // Raw vertical velocity, positive while rising.
            animator.SetFloat("upSpeed", velocity.y);

            // Stationary turn detection from the model's yaw rate.
            float facingYaw = modelTransform.eulerAngles.y;
            if (!turnYawInitialized)
            {
                lastFacingYaw = facingYaw;
                turnYawInitialized = true;
            }
            // DeltaAngle wraps the difference, so going from 350 to 10 degrees counts as +20, not
            // -340.
            float yawDelta = Mathf.DeltaAngle(lastFacingYaw, facingYaw);
            lastFacingYaw = facingYaw;
            // Frames shorter than 0.0001 s report a rate of zero instead of a spike.
            float yawSpeed = Time.deltaTime > 1e-4f ? yawDelta / Time.deltaTime : 0f;
            // The smoothing does not depend on frame rate; at 60 fps the blend factor is about
            // 0.18 per frame.
            smoothedYawSpeed = Mathf.Lerp(smoothedYawSpeed, yawSpeed, 1f - Mathf.Exp(-Time.deltaTime * 12f));
            // A turn counts only when standing still on the ground with a smoothed rate of at
            // least 120 degrees per second; the sign chooses left or right.
            bool turning = grounded && !moving && Mathf.Abs(smoothedYawSpeed) >= 120f;
            animator.SetBool("TurnLeft", turning && smoothedYawSpeed < 0f);
            animator.SetBool("TurnRight", turning && smoothedYawSpeed > 0f);
            // Speed up the turn clip with the sustained turn rate.
            animator.SetFloat("Turn.playbackRate", Mathf.Clamp(Mathf.Abs(smoothedYawSpeed) / 90f, 0.75f, 2.5f));

            // Gets the unsmoothed world velocity, not the local speeds written above.
            UpdateMovementAudio(velocity, grounded, moving);

            AnimatorClipInfo[] clips = animator.GetCurrentAnimatorClipInfo(0);
            // A base layer with no clip reports the name NULL, so entering or leaving that state
            // is also logged.
            string clipName = clips.Length > 0 && clips[0].clip != null ? clips[0].clip.name : "NULL";
            if (clipName != lastClipName)
            {
                lastClipName = clipName;
                // lastClipName updates even when the Animation tag is off, so turning the tag on
                // later does not replay old changes.
                if (ObrenoConfig.IsDebugTagEnabled("Animation"))
                {
                    string layers = "";
                    for (int i = 0; i < animator.layerCount; i++)
                    {
                        layers += animator.GetLayerName(i) + "=" + animator.GetLayerWeight(i).ToString("0.00") + " ";
                    }
                    Log.Message("Obreno clip -> " + clipName + " weights=[" + layers.Trim() + "]");
                }
            }

            // A single snapshot is taken 3 s after the Animator is first driven, and loggedState
            // stops it from repeating.
            if (!loggedState)
            {
                logTimer += Time.deltaTime;
                if (logTimer >= 3f)
                {
                    loggedState = true;
                    AnimatorClipInfo[] state = animator.GetCurrentAnimatorClipInfo(0);
                    AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                    string baseClip = state.Length > 0 && state[0].clip != null ? state[0].clip.name : "NULL";
                    string layers = "";
                    for (int i = 0; i < animator.layerCount; i++)
                    {
                        layers += animator.GetLayerName(i) + "=" + animator.GetLayerWeight(i).ToString("0.00") + " ";
                    }
                    Log.Message("Obreno anim diag: enabled=" + animator.enabled + " speed=" + animator.speed + " baseClip=" + baseClip + " baseHash=" + stateInfo.shortNameHash + " baseLen=" + stateInfo.length.ToString("0.00") + " weights=[" + layers.Trim() + "]");
                }
            }
        }

        /// <summary>
        /// Nothing is tracked while Wwise sounds are off, so wasGrounded keeps its last value until
        /// they are turned back on.
        /// </summary>
        void UpdateMovementAudio(Vector3 velocity, bool grounded, bool moving)
        {
            if (!Sounds.UseWwise)
                return;

            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // Footsteps build up only above 1 unit/s, so slow creeping stays silent.
            if (grounded && moving && horizontalSpeed > 1f)
            {
                footstepDistance += horizontalSpeed * Time.deltaTime;
                if (footstepDistance >= footstepStride)
                {
                    // Resetting to zero drops any overshoot past the stride.
                    footstepDistance = 0f;
                    Sounds.PlayAt(Sounds.Footstep, transform.position);
                }
            }
            else
            {
                // Partial distance is kept across stops, capped at one stride, so the first step
                // after moving again can come early.
                footstepDistance = Mathf.Min(footstepDistance, footstepStride);
            }

            // A takeoff needs an upward speed above 0.5; walking off a ledge takes the else branch
            // and plays no jump sound.
            if (wasGrounded && !grounded && velocity.y > 0.5f)
            {
                wasAirborne = true;
                peakFallSpeed = 0f;
                Sounds.PlayAt(Sounds.Jump, transform.position);
            }
            else if (!grounded)
            {
                wasAirborne = true;
                // Keeps the fastest downward speed reached during the whole time in the air.
                peakFallSpeed = Mathf.Max(peakFallSpeed, -velocity.y);
            }

            if (!wasGrounded && grounded && wasAirborne)
            {
                wasAirborne = false;
                // The land sound plays only when the fall reached more than 2 units/s downward.
                if (peakFallSpeed > 2f)
                    Sounds.PlayAt(Sounds.Land, transform.position);
                // Reset on landing, so a later walk off a small ledge starts from zero.
                peakFallSpeed = 0f;
            }

            // This has to run last, because both checks above compare against the previous frame's
            // state.
            wasGrounded = grounded;
        }
    }
}
