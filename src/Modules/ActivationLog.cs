/*
 * Formats diagnostic lines for skill phases, buffs, fire rate, reloads, projectile spawns and area
 * effects, and hands them to DorriZo.Log.Debug under a category tag. Every public logging method
 * first checks ObrenoConfig.IsDebugTagEnabled, so a disabled tag costs only that lookup and skips
 * all vector reads and string building. Log reads a body's position, core position, aim, facing
 * and velocity, and uses zero vectors where a component is absent. OnEnter and OnExit wrap Log
 * with fixed ENTER and END phases. Fmt is the shared vector formatter, and ViewDirection and
 * FacingDirection each try several sources in turn instead of throwing.
 */
using DorriZo;
using RoR2;
using UnityEngine;

namespace DorriZo.Modules
{
    /// <summary>
    /// Diagnostic logging for skill activations. Centralized so every skill / buff /
    /// projectile / area effect logs the same way: phase, character position + aim, etc.
    ///
    /// Each message is emitted only when its category tag is enabled in ObrenoConfig.
    ///
    /// Categories used here: Abilities, Buffs, FireRate, Reload, Projectiles, AoE.
    /// </summary>
    internal static class ActivationLog
    {
        /// <summary>
        /// Writes one line of the form "phase skill pos=(..) core=(..) view=(..) forward=(..)
        /// vel=(..)". A null body still yields a line marked "(no body)", so the phase still
        /// appears in the log.
        /// </summary>
        public static void Log(string tag, string phase, string skill, CharacterBody body)
        {
            // Fast-path off — cheap check before the position/string-format work.
            if (!ObrenoConfig.IsDebugTagEnabled(tag)) return;

            if (body == null)
            {
                DorriZo.Log.Debug(tag, phase + " " + skill + " (no body)");
                return;
            }

            // Each vector below has its own fallback, so a body without a motor still logs its
            // position and aim, with vel=(0,0,0).
            Vector3 worldPos = body.gameObject != null
                ? body.gameObject.transform.position
                : Vector3.zero;
            Vector3 corePos = body.corePosition;
            Vector3 aimView = ViewDirection(body);
            // Prefers characterDirection.forward over the transform's forward. Unlike
            // FacingDirection, the last fallback here is Vector3.zero rather than Vector3.forward.
            Vector3 bodyFacing = body.characterDirection != null
                ? body.characterDirection.forward
                : (body.gameObject != null ? body.gameObject.transform.forward : Vector3.zero);
            Vector3 velocity = body.characterMotor != null
                ? body.characterMotor.velocity
                : Vector3.zero;

            DorriZo.Log.Debug(tag, phase + " " + skill
                      + " pos=" + Fmt(worldPos)
                      + " core=" + Fmt(corePos)
                      + " view=" + Fmt(aimView)
                      + " forward=" + Fmt(bodyFacing)
                      + " vel=" + Fmt(velocity));
        }

        /// <summary>
        /// Resolves facing in three steps: characterDirection.forward, then the GameObject's
        /// transform.forward, then Vector3.forward. Callers get a non-zero direction even for a
        /// null body.
        /// </summary>
        public static Vector3 FacingDirection(CharacterBody body)
        {
            if (body != null && body.characterDirection != null)
            {
                return body.characterDirection.forward;
            }

            return body != null && body.gameObject != null
                ? body.gameObject.transform.forward
                : Vector3.forward;
        }

        /// <summary>
        /// Uses the input bank's aim ray direction when an input bank exists. Any exception from
        /// GetAimRay is swallowed, and the same transform-then-Vector3.forward fallback as
        /// FacingDirection applies.
        /// </summary>
        public static Vector3 ViewDirection(CharacterBody body)
        {
            if (body != null && body.inputBank != null)
            {
                try
                {
                    Ray aimRay = body.inputBank.GetAimRay();
                    return aimRay.direction;
                }
                catch { }
            }

            return body != null && body.gameObject != null
                ? body.gameObject.transform.forward
                : Vector3.forward;
        }

        public static void OnEnter(string tag, string skill, CharacterBody body)
        {
            Log(tag, "ENTER", skill, body);
        }

        public static void OnExit(string tag, string skill, CharacterBody body)
        {
            Log(tag, "END", skill, body);
        }

        /// <summary>
        /// Prints Unity object names for both buff and body, with "?" for nulls. Duration has at
        /// most three decimals, so 5 prints as 5 and 2.3456 as 2.346.
        /// </summary>
        public static void Buff(string phase, CharacterBody body, BuffDef buff, int count, float duration)
        {
            if (!ObrenoConfig.IsDebugTagEnabled("Buffs")) return;

            DorriZo.Log.Debug("Buffs", phase + " " + (buff != null ? buff.name : "?")
                      + " on " + (body != null ? body.name : "?")
                      + " count=" + count
                      + " dur=" + duration.ToString("0.###")
                      + " pos=" + (body != null && body.gameObject != null
                                    ? Fmt(body.gameObject.transform.position) : "?"));
        }

        /// <summary>
        /// Interval and base carry an "s" suffix, so a caller passing 0.4 and 0.5 yields
        /// "interval=0.4s base=0.5s".
        /// </summary>
        public static void FireRate(string skill, CharacterBody body, float attackSpeed, float interval, float baseInterval)
        {
            if (!ObrenoConfig.IsDebugTagEnabled("FireRate")) return;

            DorriZo.Log.Debug("FireRate", skill
                      + " attackSpeed=" + attackSpeed.ToString("0.###")
                      + " interval=" + interval.ToString("0.###") + "s"
                      + " base=" + baseInterval.ToString("0.###")
                      + "s pos=" + (body != null && body.gameObject != null
                                     ? Fmt(body.gameObject.transform.position) : "?"));
        }

        public static void Reload(string phase, string detail)
        {
            if (!ObrenoConfig.IsDebugTagEnabled("Reload")) return;
            DorriZo.Log.Debug("Reload", phase + " " + detail);
        }

        public static void Projectile(string name, Vector3 position, Vector3 direction, float damage, float speed, CharacterBody owner)
        {
            if (!ObrenoConfig.IsDebugTagEnabled("Projectiles")) return;

            DorriZo.Log.Debug("Projectiles", "spawn " + name
                      + " pos=" + Fmt(position)
                      + " dir=" + Fmt(direction)
                      + " damage=" + damage.ToString("0.###")
                      + " speed=" + speed.ToString("0.###")
                      + " owner=" + (owner != null ? owner.name : "?"));
        }

        public static void AoE(string phase, string name, Vector3 position, float radius, float duration, float lifetime, TeamIndex team)
        {
            if (!ObrenoConfig.IsDebugTagEnabled("AoE")) return;

            DorriZo.Log.Debug("AoE", phase + " " + name
                      + " pos=" + Fmt(position)
                      + " radius=" + radius.ToString("0.###")
                      + " duration=" + duration.ToString("0.###")
                      + " lifetime=" + lifetime.ToString("0.###")
                      + " team=" + team.ToString());
        }

        /// <summary>
        /// Gated passthrough for messages the caller has already built; the caller builds the
        /// string before this check runs.
        /// </summary>
        public static void Debug(string tag, string msg)
        {
            if (!ObrenoConfig.IsDebugTagEnabled(tag)) return;
            DorriZo.Log.Debug(tag, msg);
        }

        /// <summary>
        /// Prints up to three decimals with no spaces and drops trailing zeros, so (1.5, 0, -2.25)
        /// becomes "(1.5,0,-2.25)".
        /// </summary>
        public static string Fmt(Vector3 v)
        {
            return "(" + v.x.ToString("0.###") + "," + v.y.ToString("0.###") + "," + v.z.ToString("0.###") + ")";
        }
    }
}
