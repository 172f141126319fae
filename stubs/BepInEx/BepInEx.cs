// Stand-in for BepInEx's plug-in base class, plug-in attributes and chainloader; not BepInEx.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub, while BepInEx parses it into the attribute's Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists here; BepInEx also defines SoftDependency.
        /// </summary>
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// The GUID and flags are dropped in this stub, unlike BepInEx, which keeps them and has
        /// its chainloader check hard dependencies before loading a plug-in.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the chainloader just before AddComponent, so Info, Config and Logger exist inside Awake.
        internal static PluginInfo pendingInfo;
        internal static string pendingConfigFolder;

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = pendingInfo ?? new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location };
            string folder = pendingConfigFolder ?? Path.GetDirectoryName(Info.Location);
            Config = new ConfigFile(Path.Combine(folder, Info.Metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The stand-in's own surface: the host starts every plug-in DLL found in the folder.
        public static void Start(string pluginsFolder, string configFolder)
        {
            // A start is a fresh session for what the plug-ins register with the host libraries.
            R2API.LanguageAPI.tokens.Clear();
            R2API.SoundAPI.SoundBanks.banks.Clear();
            AkSoundEngine.Reset();
            string hostName = typeof(BaseUnityPlugin).Assembly.GetName().Name;
            var dlls = Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories)
                .Where(p => !p.Split(Path.DirectorySeparatorChar).Contains("runtimes")).OrderBy(p => p, StringComparer.Ordinal);
            foreach (string dll in dlls)
            {
                Assembly assembly = Load(Path.GetFullPath(dll));
                if (assembly == null || !assembly.GetReferencedAssemblies().Any(r => r.Name == hostName))
                    continue;
                foreach (Type type in assembly.GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                        continue;
                    var info = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(dll) };
                    BaseUnityPlugin.pendingInfo = info;
                    BaseUnityPlugin.pendingConfigFolder = Path.GetFullPath(configFolder);
                    try { new GameObject(meta.Name).AddComponent(type); }
                    finally { BaseUnityPlugin.pendingInfo = null; BaseUnityPlugin.pendingConfigFolder = null; }
                }
            }
        }

        // An assembly of that name already loaded is reused, so the plug-in and the host share one copy.
        static Assembly Load(string path)
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(path); }
            catch (BadImageFormatException) { return null; }
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            return loaded ?? Assembly.LoadFrom(path);
        }
    }
}
