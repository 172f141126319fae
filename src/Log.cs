/*
 * Static front for the plugin's BepInEx log source: every method drops its message until Init
 * stores the source, and Debug output is further filtered by a per-tag switch in ObrenoConfig.
 */
using DorriZo.Modules;
using BepInEx.Logging;
using UnityEngine;

namespace DorriZo
{
    internal static class Log
    {
        internal static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        /// <summary>
        /// Untagged debug messages fall under the General tag.
        /// </summary>
        internal static void Debug(object data)
        {
            Debug("General", data);
        }

        internal static void Debug(string tag, object data)
        {
            // Debug output needs both a log source and a tag enabled in ObrenoConfig; otherwise
            // the message is discarded.
            if (_logSource is null || !ObrenoConfig.IsDebugTagEnabled(tag))
            {
                return;
            }

            // Each debug line is prefixed with game time to three decimals and the tag, e.g. time
            // 12.3456 and tag General give "[t=12.346][General] message".
            _logSource.LogDebug($"[t={Time.time:0.000}][{tag}] {data}");
        }

        internal static void Error(object data)
        {
            _logSource?.LogError(data);
        }

        internal static void Fatal(object data)
        {
            _logSource?.LogFatal(data);
        }

        internal static void Info(object data)
        {
            _logSource?.LogInfo(data);
        }

        internal static void Message(object data)
        {
            _logSource?.LogMessage(data);
        }

        internal static void Warning(object data)
        {
            _logSource?.LogWarning(data);
        }
    }
}
