// Stand-in for the game's content packs, content manager, survivor/unlockable/effect defs; not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string cachedName;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject { }

    public class EffectDef
    {
        public GameObject prefab;
        public bool shouldPool;
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        internal void CopyFrom(NamedAssetCollection<T> other) { assets.Clear(); assets.AddRange(other.assets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        string _identifier;

        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest._identifier = src._identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.buffDefs.CopyFrom(src.buffDefs);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>
    /// Progress is dropped in these stub args, while the game's args pass it on to its loading
    /// progress.
    /// </summary>
    public class LoadStaticContentAsyncArgs { public void ReportProgress(float progress) { } }
    public class GetContentPackAsyncArgs
    {
        public ContentPack output;
        public void ReportProgress(float progress) { }
    }
    public class FinalizeAsyncArgs { public void ReportProgress(float progress) { } }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        // What the loaded packs hold, for the host to read.
        public static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public static GameObject[] bodyPrefabs = new GameObject[0];
        public static GameObject[] masterPrefabs = new GameObject[0];
        public static SkillDef[] skillDefs = new SkillDef[0];
        public static GameObject[] projectilePrefabs = new GameObject[0];
        public static EffectDef[] effectDefs = new EffectDef[0];
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static Type[] entityStateTypes = new Type[0];

        // The host's own surface: collect the providers, run their three steps, register what they hold.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p =>
            {
                // One provider per identifier: a later plug-in start replaces the earlier one.
                providers.RemoveAll(o => o.identifier == p.identifier);
                providers.Add(p);
            });
            foreach (var p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Run(p.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));

            survivorDefs = packs.SelectMany(c => c.survivorDefs).ToArray();
            bodyPrefabs = packs.SelectMany(c => c.bodyPrefabs).ToArray();
            masterPrefabs = packs.SelectMany(c => c.masterPrefabs).ToArray();
            skillDefs = packs.SelectMany(c => c.skillDefs).ToArray();
            projectilePrefabs = packs.SelectMany(c => c.projectilePrefabs).ToArray();
            effectDefs = packs.SelectMany(c => c.effectDefs).ToArray();
            buffDefs = packs.SelectMany(c => c.buffDefs).ToArray();
            entityStateTypes = packs.SelectMany(c => c.entityStateTypes).ToArray();
            BodyCatalog.Register(bodyPrefabs);
            BuffCatalog.Register(buffDefs);
        }

        // Runs a coroutine to its end, nested enumerators included.
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            if (routine != null) stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }
    }
}
