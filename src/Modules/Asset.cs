/*
 * Loads Unity AssetBundles from beside the plugin's DLL and caches them by name in a static
 * dictionary, so each bundle name is read from disk at most once. The AssetBundles subfolder is
 * tried first, then the plugin folder itself.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class Asset
    {
        internal static Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();

        internal static AssetBundle LoadAssetBundle(string bundleName)
        {
            if (loadedBundles.ContainsKey(bundleName))
            {
                return loadedBundles[bundleName];
            }

            AssetBundle bundle = null;
            try
            {
                string location = Path.GetDirectoryName(DorriZoPlugin.instance.Info.Location);
                string bundlePath = Path.Combine(location, "AssetBundles", bundleName);
                // Uses the plugin folder only when the subfolder copy is missing; the log line
                // below reports whether the chosen path exists.
                if (!File.Exists(bundlePath))
                {
                    bundlePath = Path.Combine(location, bundleName);
                }

                Log.Message($"Loading asset bundle '{bundleName}' from '{bundlePath}' (exists={File.Exists(bundlePath)})");
                bundle = AssetBundle.LoadFromFile(bundlePath);
            }
            catch (System.Exception e)
            {
                Log.Error($"Error loading asset bundle {bundleName}: {e}");
            }

            // Stored even when null or after an exception, so a failed bundle is not retried and
            // later calls return null straight from the cache.
            loadedBundles[bundleName] = bundle;

            return bundle;
        }
    }
}
