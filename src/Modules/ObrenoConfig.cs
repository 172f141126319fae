/*
 * Holds the BepInEx config entries for model facing and for per-topic debug logging, which Init
 * creates through BindAndOptions. IsDebugTagEnabled turns a tag string into a yes or no: it checks
 * the master Enabled switch first, then the entry matching the tag, and unmatched tags use the
 * General entry. Init has to run before any entry's Value is read; until then DebugEnabled is null
 * and IsDebugTagEnabled returns false for every tag. Adding a debug topic needs a new field, a
 * bind in Init and a case in the switch, or the tag silently follows General.
 */
using BepInEx.Configuration;

namespace DorriZo.Modules
{
    internal static class ObrenoConfig
    {
        // ==================== DEBUG ====================
        public static ConfigEntry<bool> DebugEnabled;
        public static ConfigEntry<bool> DebugGeneral;
        public static ConfigEntry<bool> DebugAbilities;
        public static ConfigEntry<bool> DebugBuffs;
        public static ConfigEntry<bool> DebugLoadouts;
        public static ConfigEntry<bool> DebugNetworking;
        public static ConfigEntry<bool> DebugAnimation;
        public static ConfigEntry<bool> DebugTalents;
        public static ConfigEntry<bool> DebugAudio;
        public static ConfigEntry<bool> DebugVfx;
        /// <summary>
        /// These two are not debug switches: Init binds them under the General section, and
        /// IsDebugTagEnabled never reads them.
        /// </summary>
        public static ConfigEntry<bool> UseRoR2Facing;
        public static ConfigEntry<float> AimFacingYawOffset;

        /// <summary>
        /// Like the entries above, each of these is looked up by IsDebugTagEnabled under a tag
        /// equal to its config key name.
        /// </summary>
        public static ConfigEntry<bool> DebugReload;
        public static ConfigEntry<bool> DebugProjectiles;
        public static ConfigEntry<bool> DebugSerpentBrand;
        public static ConfigEntry<bool> DebugSnakeToss;
        public static ConfigEntry<bool> DebugStunFatigue;
        public static ConfigEntry<bool> DebugRitualMagic;
        public static ConfigEntry<bool> DebugSlither;
        public static ConfigEntry<bool> DebugIncorporeal;
        public static ConfigEntry<bool> DebugGourd;
        public static ConfigEntry<bool> DebugDreadSerpent;
        public static ConfigEntry<bool> DebugFear;
        public static ConfigEntry<bool> DebugMovement;
        public static ConfigEntry<bool> DebugFireRate;
        public static ConfigEntry<bool> DebugAoE;

        // ==================== CONFIG FILE ACCESS ====================
        public static ConfigFile ConfigFile => DorriZoPlugin.instance.Config;

        /// <summary>
        /// Returns false whenever the master switch is off or not yet bound, whatever the tag, so a
        /// topic flag on its own logs nothing.
        /// </summary>
        public static bool IsDebugTagEnabled(string tag)
        {
            if (DebugEnabled == null || !DebugEnabled.Value)
            {
                return false;
            }

            // Matching is exact and case-sensitive: "abilities" misses the "Abilities" case and
            // gets DebugGeneral's value, and a null tag also lands in default.
            switch (tag)
            {
                case "Abilities":
                    return DebugAbilities.Value;
                case "Buffs":
                    return DebugBuffs.Value;
                case "Loadouts":
                    return DebugLoadouts.Value;
                case "Networking":
                    return DebugNetworking.Value;
                case "Animation":
                    return DebugAnimation.Value;
                case "Talents":
                    return DebugTalents.Value;
                case "Audio":
                    return DebugAudio.Value;
                case "Vfx":
                    return DebugVfx.Value;
                case "Reload":
                    return DebugReload.Value;
                case "Projectiles":
                    return DebugProjectiles.Value;
                case "SerpentBrand":
                    return DebugSerpentBrand.Value;
                case "SnakeToss":
                    return DebugSnakeToss.Value;
                case "StunFatigue":
                    return DebugStunFatigue.Value;
                case "RitualMagic":
                    return DebugRitualMagic.Value;
                case "Slither":
                    return DebugSlither.Value;
                case "Incorporeal":
                    return DebugIncorporeal.Value;
                case "Gourd":
                    return DebugGourd.Value;
                case "DreadSerpent":
                    return DebugDreadSerpent.Value;
                case "Fear":
                    return DebugFear.Value;
                case "Movement":
                    return DebugMovement.Value;
                case "FireRate":
                    return DebugFireRate.Value;
                case "AoE":
                    return DebugAoE.Value;
                // Covers the tag "General" itself as well as every misspelled or unknown tag.
                default:
                    return DebugGeneral.Value;
            }
        }

        /// <summary>
        /// Creates or loads every entry in one pass. All entries default to off or zero, and none
        /// asks for a restart because restartRequired is left at false.
        /// </summary>
        public static void Init()
        {
            // ==================== GENERAL ====================
            UseRoR2Facing = BindAndOptions(
                "General",
                "UseRoR2Facing",
                false,
                "Use normal Risk of Rain 2 movement-facing instead of forcing the model to face the crosshair.");
            AimFacingYawOffset = BindAndOptions(
                "General",
                "AimFacingYawOffset",
                0f,
                "Model facing offset in degrees while crosshair-facing is active. Negative values turn the model left.");

            // Key names in the Debug section are the same strings IsDebugTagEnabled switches on,
            // except Enabled, which is the master switch, and General, which is reached through
            // the default case.
            DebugEnabled = BindAndOptions("Debug", "Enabled", false, "Master switch for all Mal'Damba debug logs.");
            DebugGeneral = BindAndOptions("Debug", "General", false, "General setup and content debug logs. Unknown tags use this.");
            DebugAbilities = BindAndOptions("Debug", "Abilities", false, "Ability activation, cooldowns, healing, and damage-effect logs.");
            DebugBuffs = BindAndOptions("Debug", "Buffs", false, "Buff creation, application, and removal logs.");
            DebugLoadouts = BindAndOptions("Debug", "Loadouts", false, "Loadout and skill selection logs.");
            DebugNetworking = BindAndOptions("Debug", "Networking", false, "Server/client network sync logs.");
            DebugAnimation = BindAndOptions("Debug", "Animation", false, "Animation state logs.");
            DebugTalents = BindAndOptions("Debug", "Talents", false, "Talent selection and effect logs.");
            DebugAudio = BindAndOptions("Debug", "Audio", false, "Audio debug logs.");
            DebugVfx = BindAndOptions("Debug", "Vfx", false, "VFX and effect debug logs.");
            DebugReload = BindAndOptions("Debug", "Reload", false, "Reload controller and CobraReload logs.");
            DebugProjectiles = BindAndOptions("Debug", "Projectiles", false, "Projectile spawn logs.");
            DebugSerpentBrand = BindAndOptions("Debug", "SerpentBrand", false, "Serpent's Brand application logs.");
            DebugSnakeToss = BindAndOptions("Debug", "SnakeToss", false, "Snake Toss payoff logs.");
            DebugStunFatigue = BindAndOptions("Debug", "StunFatigue", false, "Stun Fatigue logs.");
            DebugRitualMagic = BindAndOptions("Debug", "RitualMagic", false, "Ritual Magic logs.");
            DebugSlither = BindAndOptions("Debug", "Slither", false, "Slither dash logs.");
            DebugIncorporeal = BindAndOptions("Debug", "Incorporeal", false, "Incorporeal logs.");
            DebugGourd = BindAndOptions("Debug", "Gourd", false, "Gourd zone logs.");
            DebugDreadSerpent = BindAndOptions("Debug", "DreadSerpent", false, "Dread Serpent logs.");
            DebugFear = BindAndOptions("Debug", "Fear", false, "Fear application logs.");
            DebugMovement = BindAndOptions("Debug", "Movement", false, "Position/view/velocity at activation + end.");
            DebugFireRate = BindAndOptions("Debug", "FireRate", false, "Fire interval + attack speed.");
            DebugAoE = BindAndOptions("Debug", "AoE", false, "AOE init, placement, lifetime.");
        }

        /// <summary>
        /// Forwards every argument unchanged to Config.BindAndOptions and returns its entry. T is
        /// inferred from the default value, so passing 0f yields a float entry and passing false
        /// yields a bool entry.
        /// </summary>
        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            return Config.BindAndOptions(section, name, defaultValue, description, restartRequired);
        }
    }
}
