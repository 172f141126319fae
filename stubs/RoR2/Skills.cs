// Stand-in for the game's skill definitions, skill slots and skill locator; not the game.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string[] keywordTokens;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool attackSpeedBuffsRestockSpeed;

        // Enough stock, and the target machine's state (or pending state) gives way at our priority.
        public virtual bool IsReady(GenericSkill skillSlot)
        {
            if (!skillSlot || skillSlot.stock < requiredStock) return false;
            EntityStateMachine machine = skillSlot.stateMachine;
            return machine && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            Type type = activationState.stateType;
            if (machine && type != null)
                machine.SetInterruptState((EntityState)Activator.CreateInstance(type), interruptPriority);
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = Array.Empty<Variant>();

        /// <summary>
        /// Always takes the first variant, unlike the game's SkillFamily, which picks its default
        /// through a variant index.
        /// </summary>
        public SkillDef defaultSkillDef => variants != null && variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    using RoR2.Skills;

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Upgrade, Contextual }

        public string skillName;
        public SkillFamily skillFamily;
        public string loadoutTitleToken;
        public int stock;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;

        // Runtime only: a clone takes its skill from the family again (or from SetBaseSkill).
        [NonSerialized] SkillDef baseDef, current;
        [NonSerialized] bool initialised;
        [NonSerialized] CharacterBody body;
        readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides =
            new List<(object, SkillDef, SkillOverridePriority)>();

        public CharacterBody characterBody => body ? body : (body = GetComponent<CharacterBody>());
        public SkillDef skillDef { get { Init(); return current; } }
        /// <summary>
        /// Only the definition's base stock counts here, unlike the game, whose maximum also adds
        /// bonus stock granted by the body.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        public EntityStateMachine stateMachine =>
            skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        public float finalRechargeInterval
        {
            get
            {
                SkillDef d = skillDef;
                if (!d) return 0f;
                float interval = d.baseRechargeInterval * cooldownScale;
                if (d.attackSpeedBuffsRestockSpeed && characterBody && characterBody.attackSpeed > 0f)
                    interval /= characterBody.attackSpeed;
                return interval;
            }
        }

        void Awake() => Init();

        // Waits until the family has a variant, so a slot read while being built is not fixed early.
        void Init()
        {
            if (initialised) return;
            if (baseDef == null && skillFamily && skillFamily.defaultSkillDef) baseDef = skillFamily.defaultSkillDef;
            if (baseDef == null && overrides.Count == 0) return;
            initialised = true;
            Assign();
        }

        public void SetBaseSkill(SkillDef def)
        {
            Init();
            initialised = true;
            baseDef = def;
            Assign();
        }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            Init();
            if (overrides.Contains((source, def, priority))) return;
            overrides.Add((source, def, priority));
            initialised = true;
            Assign();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            if (overrides.Remove((source, def, priority))) Assign();
        }

        // Highest-priority override (latest on ties), else the base skill.
        void Assign()
        {
            SkillDef best = baseDef;
            int bestPriority = -1;
            foreach (var o in overrides)
                if ((int)o.priority >= bestPriority) { best = o.def; bestPriority = (int)o.priority; }
            if (best == current) return;
            current = best;
            if (!current) return;
            if (current.fullRestockOnAssign) stock = maxStock;
            else if (current.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        void FixedUpdate()
        {
            SkillDef d = skillDef;
            if (!d || d.rechargeStock <= 0 || stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch < interval) return;
            stock += d.rechargeStock;
            if (d.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - interval;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    // Holds its relationships; nothing in the plug-in switches them on.
    public class SkillTransformationController : MonoBehaviour
    {
        [Serializable]
        public struct SkillDefRelationship
        {
            public SkillDef skillDef;
            public SkillDef overrideSkillDef;
            public GenericSkill.SkillOverridePriority priority;
        }

        public string customName;
        public List<SkillDefRelationship> transformationSkillDefs;

        public static bool TryFindByCustomName(GameObject obj, string customName, out SkillTransformationController found)
        {
            foreach (SkillTransformationController c in obj.GetComponents<SkillTransformationController>())
                if (c.customName == customName) { found = c; return true; }
            found = null;
            return false;
        }
    }
}
