// Stand-in for the game's entity states and their state machine; not the game.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>
    /// Pain and Vehicle are missing here, although the game's InterruptPriority has them between
    /// the values shown.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Stun, Frozen, Death }

    // Keeps the type's name (serialised, so prefab clones carry it) and resolves it back on use.
    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        [NonSerialized] Type type;

        public SerializableEntityStateType(Type stateType) { type = stateType; typeName = stateType?.FullName; }

        public Type stateType
        {
            get
            {
                if (type == null && !string.IsNullOrEmpty(typeName))
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if ((type = asm.GetType(typeName)) != null) break;
                return type;
            }
        }

        internal EntityState Create() =>
            stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        CharacterBody body;
        SkillLocator skills;
        CharacterMotor motor;
        CharacterDirection direction;
        InputBankTest bank;
        ModelLocator locator;

        T Get<T>(ref T slot) where T : Component
        {
            if (!slot && outer) slot = outer.GetComponent<T>();
            return slot;
        }

        /// <summary>
        /// Always true in this stub, while the game checks whether this side has authority over the
        /// object.
        /// </summary>
        protected bool isAuthority => true;
        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected CharacterBody characterBody => Get(ref body);
        protected SkillLocator skillLocator => Get(ref skills);
        protected CharacterMotor characterMotor => Get(ref motor);
        protected CharacterDirection characterDirection => Get(ref direction);
        protected InputBankTest inputBank => Get(ref bank);
        protected ModelLocator modelLocator => Get(ref locator);

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        protected Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (animator) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseState : EntityState { }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }

    // The body's ordinary state: walks, turns, jumps and fires the skills from the input bank.
    public class GenericCharacterMain : BaseState
    {
        const float SprintMultiplier = 1.45f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            if (!bank) return;
            CharacterBody body = characterBody;
            Vector3 move = bank.moveVector;
            move.y = 0f;
            bool sprinting = bank.sprint.down && move.sqrMagnitude > 0.0001f;
            if (body) body.isSprinting = sprinting;

            CharacterMotor motor = characterMotor;
            if (motor)
            {
                motor.moveDirection = move * (sprinting ? SprintMultiplier : 1f);
                // Only a grounded jump is possible here; the game's main state also counts the
                // body's extra air jumps.
                if (bank.jump.justPressed && motor.isGrounded)
                {
                    motor.velocity.y = body ? body.jumpPower : 0f;
                    motor.isGrounded = false;
                }
            }

            CharacterDirection dir = characterDirection;
            if (dir)
            {
                Vector3 face = move;
                if (body && body.alwaysAim) { face = bank.aimDirection; face.y = 0f; }
                if (face.sqrMagnitude > 0.0001f) dir.moveVector = face.normalized;
            }

            SkillLocator skills = skillLocator;
            if (!skills) return;
            Fire(skills.primary, bank.skill1);
            Fire(skills.secondary, bank.skill2);
            Fire(skills.utility, bank.skill3);
            Fire(skills.special, bank.skill4);
        }

        static void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress ? button.justPressed : button.down) skill.ExecuteIfReady();
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        // A newer stun (or death) may replace this one; skills may not.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
        {
            if (!obj) return null;
            foreach (EntityStateMachine m in obj.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        void Start()
        {
            if (state == null && nextState == null) SetState(initialStateType.Create() ?? new Idle());
        }

        // Takes effect at the start of this machine's next FixedUpdate.
        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Create() ?? new Idle());

        public bool CanInterruptState(InterruptPriority priority)
        {
            EntityState s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= priority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
    }
}
