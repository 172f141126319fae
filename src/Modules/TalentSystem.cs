/*
 * Finds a body's GenericSkill slot named "Talent" and reports which talent is chosen by comparing
 * the skill name of that slot's current SkillDef with fixed string constants.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DorriZo.Modules
{
    internal enum ObrenoTalent
    {
        SpiritsChosen,
        WekonosWrath,
        WekonosHarvest,
        WekonosCurse
    }

    internal static class TalentSystem
    {
        public const string TalentSkillName = "Talent";
        public const string TalentFamilyName = "Talent";
        public const string SpiritsChosenSkillName = "ObrenoSpiritsChosen";
        public const string WekonosWrathSkillName = "ObrenoWekonosWrath";
        public const string WekonosHarvestSkillName = "ObrenoWekonosHarvest";
        public const string WekonosCurseSkillName = "ObrenoWekonosCurse";

        /// <summary>
        /// Scans the body's GenericSkill components in order and returns the first one whose
        /// skillName matches, or null when no slot matches.
        /// </summary>
        internal static GenericSkill GetTalentSkill(CharacterBody body)
        {
            if (body == null)
                return null;

            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                GenericSkill skill = skills[i];
                if (skill != null && skill.skillName == TalentSkillName)
                    return skill;
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null body, a missing slot or a slot with no SkillDef. Unity's bool
        /// conversion also treats destroyed objects as missing.
        /// </summary>
        internal static string GetSelectedSkillName(CharacterBody body)
        {
            GenericSkill skill = GetTalentSkill(body);
            SkillDef def = skill ? skill.skillDef : null;
            return def ? def.skillName : null;
        }

        /// <summary>
        /// Any null from the lookup yields false. An enum value outside the four listed cases also
        /// yields false. The comparison is on exact, case-sensitive strings, so the constants must
        /// match the SkillDef names exactly.
        /// </summary>
        internal static bool IsSelected(CharacterBody body, ObrenoTalent talent)
        {
            string selected = GetSelectedSkillName(body);
            if (selected == null)
                return false;

            switch (talent)
            {
                case ObrenoTalent.SpiritsChosen:
                    return selected == SpiritsChosenSkillName;
                case ObrenoTalent.WekonosWrath:
                    return selected == WekonosWrathSkillName;
                case ObrenoTalent.WekonosHarvest:
                    return selected == WekonosHarvestSkillName;
                case ObrenoTalent.WekonosCurse:
                    return selected == WekonosCurseSkillName;
                default:
                    return false;
            }
        }
    }
}
