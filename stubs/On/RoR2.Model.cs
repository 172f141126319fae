// Stand-in for the generated On.* hook event of the game's SkinDef.Awake; not MonoMod.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class SkinDef
    {
        public delegate void orig_Awake(global::RoR2.SkinDef self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.SkinDef self);
        static readonly List<hook_Awake> awake = new List<hook_Awake>();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }

        // The last added hook is outermost.
        internal static void RunAwake(global::RoR2.SkinDef self, orig_Awake body)
        {
            orig_Awake f = body;
            foreach (hook_Awake h in awake.ToArray()) { orig_Awake inner = f; f = s => h(inner, s); }
            f(self);
        }
    }
}
