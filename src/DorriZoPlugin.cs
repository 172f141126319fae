/*
 * Entry point of the BepInEx plugin. The attributes make it load only after the listed R2API
 * modules and require every player in a networked game to run the same mod version. Awake then
 * runs the mod's setup once, in a fixed order.
 */
using BepInEx;
using DorriZo.Modules;
using R2API.Utils;

namespace DorriZo
{
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.dot", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class DorriZoPlugin : BaseUnityPlugin
    {
        // values
        public const string MODUID = "com.Personal.DorriZo";
        public const string MODNAME = "DorriZo";
        public const string MODVERSION = "0.1.0";
        public const string DEVELOPER_PREFIX = "PERSONAL";

        // singleton
        public static DorriZoPlugin instance;

        private void Awake()
        {
            instance = this;
            // Log.Init comes right after the singleton is set, so messages from every later
            // initializer reach the BepInEx logger instead of being dropped by Log's null checks.
            Log.Init(Logger);
            ObrenoConfig.Init();
            Tuning.Init();
            Language.Init();
            new Survivors.Obreno.DorriZo().Initialize();
            // Content packs are built last, after the survivor's setup above.
            new ContentPacks().Initialize();
        }
    }
}
