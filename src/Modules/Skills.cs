/*
 * Builds a body's skill setup. ClearGenericSkills removes the old slots.
 * CreateGenericSkillWithSkillFamily adds a GenericSkill with a new empty family, and the SkillSlot
 * overload also wires it into the SkillLocator. AddSkillsToFamily appends defs as variants, and
 * CreateSkillDef turns a SkillDefInfo into a new ObrenoSkillDef. Every family and def it creates
 * is handed to Content for registration. Slots are cleared first so that only the newly added ones
 * remain.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using DorriZo.Components;

namespace DorriZo.Modules
{
    /// <summary>
    /// Builds the body's skill slots, their families and the skill defs. Families and defs are
    /// registered through Content so they land in the content pack.
    /// </summary>
    internal static class Skills
    {
        /// <summary>
        /// Removes every GenericSkill on the prefab and its children. The SkillLocator's primary,
        /// secondary, utility and special fields are not touched here, so they still refer to the
        /// removed components until the SkillSlot overload reassigns them.
        /// </summary>
        internal static void ClearGenericSkills(GameObject targetPrefab)
        {
            // DestroyImmediate, so the new slots added right after are the only ones found.
            foreach (GenericSkill skill in targetPrefab.GetComponentsInChildren<GenericSkill>())
            {
                Object.DestroyImmediate(skill);
            }
        }

        /// <summary>
        /// The family starts with zero variants, and AddSkillsToFamily fills it. Calling this twice
        /// with the same name adds a second slot and a second family with that name.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName)
        {
            GenericSkill skill = targetPrefab.AddComponent<GenericSkill>();
            // TalentSystem finds the Talent slot by this skillName.
            skill.skillName = familyName;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            family.variants = new SkillFamily.Variant[0];
            skill.skillFamily = family;
            Content.AddSkillFamily(family);
            return skill;
        }

        /// <summary>
        /// The slot and family are named after the enum value, so SkillSlot.Primary gives
        /// "Primary". A value outside the four cases still gets a slot and a family but is left out
        /// of the SkillLocator. A prefab without a SkillLocator throws on the first assignment in
        /// any of the four cases.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            GenericSkill skill = CreateGenericSkillWithSkillFamily(targetPrefab, skillSlot.ToString());
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    skillLocator.primary = skill;
                    break;
                case SkillSlot.Secondary:
                    skillLocator.secondary = skill;
                    break;
                case SkillSlot.Utility:
                    skillLocator.utility = skill;
                    break;
                case SkillSlot.Special:
                    skillLocator.special = skill;
                    break;
            }
            return skill;
        }

        /// <summary>
        /// Each def grows the array by one. Adding three defs to an empty family gives variants 0,
        /// 1 and 2 in argument order, and calling it with no defs leaves the family unchanged.
        /// </summary>
        internal static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            foreach (SkillDef skillDef in skillDefs)
            {
                // Appended, so the first def added stays the family's default variant.
                System.Array.Resize(ref skillFamily.variants, skillFamily.variants.Length + 1);
                skillFamily.variants[skillFamily.variants.Length - 1] = new SkillFamily.Variant
                {
                    skillDef = skillDef
                };
            }
        }

        /// <summary>
        /// Copies each field of the info one to one into the new def and registers it. Both the
        /// asset name and skillName come from skillDefInfo.skillName.
        /// </summary>
        internal static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            // ObrenoSkillDef keeps every skill unready while Incorporeal.
            ObrenoSkillDef skillDef = ScriptableObject.CreateInstance<ObrenoSkillDef>();
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillName = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.icon = skillDefInfo.skillIcon;
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;
            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;
            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            Content.AddSkillDef(skillDef);
            return skillDef;
        }
    }
}
