// Stand-in for the MonoMod hook events on the game's BaseAI; not MonoMod.
using System.Collections.Generic;
using Self = RoR2.CharacterAI.BaseAI;

namespace On.RoR2.CharacterAI
{
    /// <summary>
    /// Hooks run only where the Run methods are called; MonoMod's On hooks detour BaseAI's methods,
    /// so every call goes through them.
    /// </summary>
    public static class BaseAI
    {
        public delegate void orig_UpdateTargets(Self self);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, Self self);
        public delegate void orig_UpdateBodyInputs(Self self);
        public delegate void hook_UpdateBodyInputs(orig_UpdateBodyInputs orig, Self self);

        static readonly List<hook_UpdateTargets> updateTargets = new List<hook_UpdateTargets>();
        static readonly List<hook_UpdateBodyInputs> updateBodyInputs = new List<hook_UpdateBodyInputs>();

        public static event hook_UpdateTargets UpdateTargets { add => updateTargets.Add(value); remove => updateTargets.Remove(value); }
        public static event hook_UpdateBodyInputs UpdateBodyInputs { add => updateBodyInputs.Add(value); remove => updateBodyInputs.Remove(value); }

        // The last added hook is outermost.
        internal static void RunUpdateTargets(Self self, orig_UpdateTargets body)
        {
            foreach (hook_UpdateTargets h in updateTargets) { var inner = body; body = s => h(inner, s); }
            body(self);
        }

        internal static void RunUpdateBodyInputs(Self self, orig_UpdateBodyInputs body)
        {
            foreach (hook_UpdateBodyInputs h in updateBodyInputs) { var inner = body; body = s => h(inner, s); }
            body(self);
        }
    }
}
