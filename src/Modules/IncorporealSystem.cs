/*
 * Installs two hooks once through Init. One drops stun requests on bodies that have the
 * Incorporeal buff. The other runs after each stat recalculation: it keeps the utility skill's
 * cooldown scale at 0.375 or more, and caps the special's at 0.80 when the WekonosHarvest talent
 * is selected. Both hooks read Buffs.Incorporeal, so Buffs.Init must have run.
 */
using DorriZo.Modules;
using RoR2;
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class IncorporealSystem
    {
        internal static bool initialized;

        internal static void Init()
        {
            if (initialized)
                return;
            On.RoR2.SetStateOnHurt.SetStun += BlockStun;
            On.RoR2.CharacterBody.RecalculateStats += ApplySlitherCooldownFloor;
            initialized = true;
        }

        // Incorporeal bodies can't be stunned.
        private static void BlockStun(On.RoR2.SetStateOnHurt.orig_SetStun orig, SetStateOnHurt self, float duration)
        {
            CharacterBody body = self ? self.GetComponent<CharacterBody>() : null;
            // Returning without calling orig discards the stun entirely.
            if (body != null && body.HasBuff(Buffs.Incorporeal))
            {
                return;
            }
            orig(self, duration);
        }

        private static void ApplySlitherCooldownFloor(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // orig runs first so the clamps below act on the freshly computed cooldown scales and
            // are not overwritten.
            orig(self);
            if (self == null || self.skillLocator == null || self.skillLocator.utility == null)
            {
                return;
            }
            GenericSkill slither = self.skillLocator.utility;
            const float FloorCooldownScale = 0.375f;
            // A scale of 0.3 is raised to 0.375, so cooldown reductions can never bring this skill
            // below 37.5% of its base cooldown.
            if (slither.cooldownScale < FloorCooldownScale)
            {
                slither.cooldownScale = FloorCooldownScale;
            }

            GenericSkill special = self.skillLocator.special;
            // A scale of 1.0 drops to 0.80, while a scale already at or below 0.80 is left as it
            // is.
            if (special != null && TalentSystem.IsSelected(self, ObrenoTalent.WekonosHarvest)
                && special.cooldownScale > 0.80f)
            {
                special.cooldownScale = 0.80f;
            }
        }
    }
}
