/*
 * Binds every tuning value for base stats, the primary weapon, Snake Toss and Serpent's Brand to
 * the "Tuning" config section through ObrenoConfig.BindAndOptions. Each field stays null until
 * Init runs, so any code that reads .Value before then fails. The default given in Init applies
 * whenever the user's config file has no entry for that key.
 */
using BepInEx.Configuration;

namespace DorriZo.Modules
{
    internal static class Tuning
    {
        /// <summary>
        /// Base character stats. BaseCrit is in percent, so its default of 1 means 1%, as its
        /// description states.
        /// </summary>
        public static ConfigEntry<float> BaseMaxHealth;
        public static ConfigEntry<float> BaseHealthRegen;
        public static ConfigEntry<float> BaseDamage;
        public static ConfigEntry<float> BaseMoveSpeed;
        public static ConfigEntry<float> BaseArmor;
        public static ConfigEntry<float> BaseCrit;
        public static ConfigEntry<float> BaseJumpPower;

        /// <summary>
        /// Settings for the primary weapon and its reload. PrimaryMaxStock is an int entry, while
        /// the others are floats measured in seconds, speed or damage coefficient.
        /// </summary>
        public static ConfigEntry<float> PrimaryDamage;
        public static ConfigEntry<int> PrimaryMaxStock;
        public static ConfigEntry<float> PrimaryFireInterval;
        public static ConfigEntry<float> PrimarySpeed;
        public static ConfigEntry<float> ReloadTime;
        public static ConfigEntry<float> AutoReloadGrace;

        /// <summary>
        /// Settings for Snake Toss stun, stun fatigue and per-stack Serpent's Brand bonuses.
        /// BrandMaxStacks is an int entry, and every other field in this group is a float.
        /// </summary>
        public static ConfigEntry<float> SnakeTossDamage;
        public static ConfigEntry<float> SnakeTossSpeed;
        public static ConfigEntry<float> SnakeTossStunBase;
        public static ConfigEntry<float> SnakeTossStunPerBrand;
        public static ConfigEntry<float> SnakeTossStunMax;
        public static ConfigEntry<float> SnakeTossStunFatigueBase;
        public static ConfigEntry<float> SnakeTossStunFatigueFloor;
        public static ConfigEntry<float> SnakeTossStunFatigueChampion;
        public static ConfigEntry<float> StunFatigueDuration;
        public static ConfigEntry<float> SnakeTossBrandDamagePerStack;
        public static ConfigEntry<float> SnakeTossBrandDebuffDuration;
        public static ConfigEntry<float> SnakeTossBrandDotBonus;
        public static ConfigEntry<float> SnakeTossStunPerFiveBrand;
        public static ConfigEntry<int> BrandMaxStacks;
        public static ConfigEntry<float> BrandDuration;

        /// <summary>
        /// Each key string matches its field name. Because the config is keyed by section and key,
        /// renaming a key string means values already saved in users' config files no longer apply
        /// to it.
        /// </summary>
        public static void Init()
        {
            BaseMaxHealth = ObrenoConfig.BindAndOptions("Tuning", "BaseMaxHealth", 100f,
                "Base max health.", false);
            BaseHealthRegen = ObrenoConfig.BindAndOptions("Tuning", "BaseHealthRegen", 1f,
                "Base health regen.", false);
            BaseDamage = ObrenoConfig.BindAndOptions("Tuning", "BaseDamage", 12f,
                "Base damage.", false);
            BaseMoveSpeed = ObrenoConfig.BindAndOptions("Tuning", "BaseMoveSpeed", 7f,
                "Base move speed.", false);
            BaseArmor = ObrenoConfig.BindAndOptions("Tuning", "BaseArmor", 10f,
                "Base armor.", false);
            BaseCrit = ObrenoConfig.BindAndOptions("Tuning", "BaseCrit", 1f,
                "Base crit chance. 1 = 1%.", false);
            BaseJumpPower = ObrenoConfig.BindAndOptions("Tuning", "BaseJumpPower", 1f,
                "Base jump power multiplier.", false);

            // Coefficients are written as fractions, so 2.2 reads as 220% and 1.2 as 120%, as the
            // descriptions state.
            PrimaryDamage = ObrenoConfig.BindAndOptions("Tuning", "PrimaryDamage", 2.2f,
                "Spitting Cobra damage coefficient. 2.2 = 220%.", false);
            // The default is an int literal to match the ConfigEntry<int> field. BrandMaxStacks
            // further down follows the same rule.
            PrimaryMaxStock = ObrenoConfig.BindAndOptions("Tuning", "PrimaryMaxStock", 10,
                "Spitting Cobra magazine size.", false);
            PrimaryFireInterval = ObrenoConfig.BindAndOptions("Tuning", "PrimaryFireInterval", 0.55f,
                "Spitting Cobra fire interval in seconds.", false);
            PrimarySpeed = ObrenoConfig.BindAndOptions("Tuning", "PrimarySpeed", 60f,
                "Spitting Cobra projectile speed.", false);
            ReloadTime = ObrenoConfig.BindAndOptions("Tuning", "ReloadTime", 2.25f,
                "Base reload time.", false);
            AutoReloadGrace = ObrenoConfig.BindAndOptions("Tuning", "AutoReloadGrace", 0.9f,
                "Seconds without firing before auto reload.", false);

            SnakeTossDamage = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossDamage", 1.2f,
                "Snake Toss damage coefficient. 1.2 = 120%.", false);
            SnakeTossSpeed = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossSpeed", 40f,
                "Snake Toss projectile speed.", false);
            SnakeTossStunBase = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunBase", 1f,
                "Snake Toss base stun in seconds.", false);
            SnakeTossStunPerBrand = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunPerBrand", 0.05f,
                "Snake Toss stun added per Serpent's Brand stack.", false);
            SnakeTossStunMax = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunMax", 2f,
                "Maximum Snake Toss stun from Serpent's Brand.", false);
            // Together with the floor, champion multiplier and duration below, these set the stun
            // fatigue defaults: 0.6 per stack, a 0.25 s minimum, a 0.5 multiplier for champions
            // and 8 s of fatigue.
            SnakeTossStunFatigueBase = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunFatigueBase", 0.6f,
                "Stun Fatigue multiplier per stack.", false);
            SnakeTossStunFatigueFloor = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunFatigueFloor", 0.25f,
                "Minimum stun duration.", false);
            SnakeTossStunFatigueChampion = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunFatigueChampion", 0.5f,
                "Champion stun multiplier.", false);
            StunFatigueDuration = ObrenoConfig.BindAndOptions("Tuning", "StunFatigueDuration", 8f,
                "Stun Fatigue duration.", false);
            SnakeTossBrandDamagePerStack = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossBrandDamagePerStack", 0.15f,
                "Snake Toss damage bonus per Serpent's Brand stack.", false);
            // This value and the DoT bonus below are per-stack amounts. Their descriptions state
            // them as per Serpent's Brand stack.
            SnakeTossBrandDebuffDuration = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossBrandDebuffDuration", 0.03f,
                "Debuff duration bonus per Serpent's Brand stack.", false);
            SnakeTossBrandDotBonus = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossBrandDotBonus", 0.05f,
                "DoT damage bonus per Serpent's Brand stack.", false);
            SnakeTossStunPerFiveBrand = ObrenoConfig.BindAndOptions("Tuning", "SnakeTossStunPerFiveBrand", 0.1f,
                "Extra stun per 5 Serpent's Brand stacks.", false);
            BrandMaxStacks = ObrenoConfig.BindAndOptions("Tuning", "BrandMaxStacks", 25,
                "Maximum Serpent's Brand stacks.", false);
            BrandDuration = ObrenoConfig.BindAndOptions("Tuning", "BrandDuration", 10f,
                "Serpent's Brand duration.", false);
        }
    }
}
