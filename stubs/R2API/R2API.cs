// Stand-in for R2API's prefab, language and sound modules and its network-compatibility attribute; not R2API.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
            => StandIn.World.ClonePrefab(g, nameToSet);
    }

    public static class LanguageAPI
    {
        // Read back by RoR2.Language.GetString.
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Add(string key, string value) => tokens[key] = value;
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            // The Wwise stand-in plays events only once a bank is here.
            internal static readonly List<byte[]> banks = new List<byte[]>();

            public static uint Add(byte[] bank)
            {
                banks.Add(bank);
                return (uint)banks.Count;
            }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
