// Stand-in for the generated On.* hook events of the game's CharacterBody, HealthComponent and SetStateOnHurt; not MonoMod.
using System.Collections.Generic;

namespace On.RoR2
{
    // Each Run* builds the chain from the hooks added so far (the last added outermost) down to the stand-in's body.
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        static readonly List<hook_RecalculateStats> recalculateStats = new List<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }

        /// <summary>
        /// Hooks take effect only where a method calls RunRecalculateStats, RunTakeDamage or
        /// RunSetStun. MonoMod's On hooks detour the game's methods themselves, so every call
        /// reaches them.
        /// </summary>
        internal static void RunRecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats body)
        {
            orig_RecalculateStats f = body;
            foreach (hook_RecalculateStats h in recalculateStats.ToArray()) { orig_RecalculateStats inner = f; f = s => h(inner, s); }
            f(self);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }

        internal static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage body)
        {
            orig_TakeDamage f = body;
            foreach (hook_TakeDamage h in takeDamage.ToArray()) { orig_TakeDamage inner = f; f = (s, d) => h(inner, s, d); }
            f(self, damageInfo);
        }
    }

    public static class SetStateOnHurt
    {
        public delegate void orig_SetStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetStun(orig_SetStun orig, global::RoR2.SetStateOnHurt self, float duration);
        static readonly List<hook_SetStun> setStun = new List<hook_SetStun>();
        public static event hook_SetStun SetStun { add => setStun.Add(value); remove => setStun.Remove(value); }

        internal static void RunSetStun(global::RoR2.SetStateOnHurt self, float duration, orig_SetStun body)
        {
            orig_SetStun f = body;
            foreach (hook_SetStun h in setStun.ToArray()) { orig_SetStun inner = f; f = (s, d) => h(inner, s, d); }
            f(self, duration);
        }
    }
}
