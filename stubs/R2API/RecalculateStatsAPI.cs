// Stand-in for R2API's RecalculateStatsAPI; not R2API.
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        // What the handlers add to a body's stats in one stat pass.
        public class StatHookEventArgs
        {
            public float armorAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Raise(CharacterBody sender, StatHookEventArgs args) => GetStatCoefficients?.Invoke(sender, args);
    }
}
