// Stand-in for the game's character input bank, motor and facing; not the game.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        // down is what the host or an AI writes; the step before is kept in LateUpdate, so
        // justPressed holds for the first fixed step after down turned true.
        public struct ButtonState
        {
            public bool down;
            bool wasDown;

            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) => down = newState;
            internal void Advance() => wasDown = down;
        }

        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment;

        Vector3 aim;
        CharacterBody body;

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value.normalized;
        }

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body && body.aimOriginTransform ? body.aimOriginTransform.position : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        void Awake()
        {
            if (aim.sqrMagnitude < 0.0001f) aim = transform.forward;
        }

        void LateUpdate()
        {
            skill1.Advance(); skill2.Advance(); skill3.Advance(); skill4.Advance();
            jump.Advance(); sprint.Advance(); activateEquipment.Advance();
        }
    }

    // Moves its body by velocity each fixed step: gravity in the air, a ground check against the
    // world layer, and horizontal velocity pulled toward moveDirection * the body's move speed.
    public class CharacterMotor : MonoBehaviour
    {
        const float Acceleration = 80f, AirControl = 0.25f, Skin = 0.1f, StepHeight = 0.5f;

        public Vector3 velocity;
        public Vector3 moveDirection;
        public bool isGrounded;

        CharacterBody body;
        CapsuleCollider capsule;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            capsule = GetComponent<CapsuleCollider>();
        }

        // Distance from the transform (the capsule's centre) down to the feet.
        float FeetOffset => capsule ? capsule.height * 0.5f - capsule.center.y : 0.91f;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 old = transform.position;
            if (!isGrounded) velocity.y += Physics.gravity.y * dt;
            // Move first: a velocity a state set this step is travelled in full.
            Vector3 pos = old + velocity * dt;

            float half = FeetOffset;
            isGrounded = false;
            if (velocity.y <= 0f)
            {
                Vector3 from = new Vector3(pos.x, old.y + half, pos.z);
                float reach = old.y - pos.y + 2f * half + Skin;
                if (Physics.Raycast(new Ray(from, Vector3.down), out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hit.point.y <= old.y - half + StepHeight)
                {
                    pos.y = hit.point.y + half;
                    velocity.y = 0f;
                    isGrounded = true;
                }
            }
            transform.position = pos;

            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 target = moveDirection * (body ? body.moveSpeed : 0f);
            target.y = 0f;
            Vector3 diff = target - flat;
            float step = Acceleration * (isGrounded ? 1f : AirControl) * dt;
            float gap = diff.magnitude;
            flat = gap <= step ? target : flat + diff * (step / gap);
            velocity.x = flat.x;
            velocity.z = flat.z;
        }
    }

    public class RootMotionAccumulator : MonoBehaviour { }

    // Turns targetTransform (the model base) toward moveVector at turnSpeed degrees a second.
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 360f;
        public Animator modelAnimator;
        public bool driveFromRootRotation;
        public Transform overrideAnimatorForwardTransform;
        public RootMotionAccumulator rootMotionAccumulator;

        public Vector3 forward => (targetTransform ? targetTransform : transform).forward;

        void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (!targetTransform || flat.sqrMagnitude < 0.0001f) return;
            Quaternion goal = Quaternion.LookRotation(flat.normalized, Vector3.up);
            targetTransform.rotation = Quaternion.RotateTowards(targetTransform.rotation, goal, turnSpeed * Time.deltaTime);
        }
    }
}
