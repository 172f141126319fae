/*
 * Guards CharacterModel.GetNearestHurtBoxDistance with a Harmony finalizer. A
 * NullReferenceException from it is swallowed and the distance becomes positive infinity; any
 * other exception is rethrown. Init applies the patches once, and on failure only logs a warning,
 * leaving installed false so a later Init tries again. LogOnce reports the first swallowed
 * exception only.
 */
using System;
using HarmonyLib;
using RoR2;

namespace DorriZo.Modules
{
    internal static class CharacterModelFix
    {
        internal static bool installed;
        private static bool logged;

        internal static void Init()
        {
            if (installed) return;
            try
            {
                // PatchAll applies every HarmonyPatch-attributed class in this assembly, not just
                // the one below.
                new Harmony("DorriZo.CharacterModelFix").PatchAll(typeof(CharacterModelFix).Assembly);
                installed = true;
                // Intentionally not logging a success message: this patch is a runtime-safety
                // Finalizer, not a debug aid, and should not add log noise in the normal case.
            }
            catch (Exception ex)
            {
                Log.Warning("CharacterModelFix patch failed: " + ex.Message);
            }
        }

        internal static void LogOnce()
        {
            if (logged) return;
            logged = true;
            Log.Message("CharacterModelFix: skipped a stale hurtbox transform.");
        }
    }

    [HarmonyPatch(typeof(CharacterModel), "GetNearestHurtBoxDistance")]
    internal static class CharacterModelNearestHurtBoxPatch
    {
        private static Exception Finalizer(Exception __exception, ref float __result)
        {
            if (__exception is NullReferenceException)
            {
                CharacterModelFix.LogOnce();
                // Infinity makes callers treat the model as farther than any real hurtbox.
                __result = float.PositiveInfinity;
                return null;
            }
            return __exception;
        }
    }
}
