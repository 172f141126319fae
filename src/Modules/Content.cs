/*
 * Gathers the mod's game content into static lists during setup and hands it to RoR2's content
 * manager. The Content.Add helpers append to the ContentPacks lists. ContentPacks.Initialize
 * registers the provider, and during loading LoadStaticContentAsync copies snapshots of the lists
 * into its ContentPack. GenerateContentPackAsync then copies that pack to the game. Content must
 * be added before LoadStaticContentAsync runs; anything added later is not in the pack.
 */
using System.Collections.Generic;
using System.Collections;
using RoR2;
using UnityEngine;
using RoR2.ContentManagement;
using System.Reflection;
using System;

namespace DorriZo.Modules
{
    internal class Content
    {
        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab) { ContentPacks.bodyPrefabs.Add(bodyPrefab); }

        internal static void AddMasterPrefab(GameObject prefab) { ContentPacks.masterPrefabs.Add(prefab); }

        internal static void AddProjectilePrefab(GameObject prefab) { ContentPacks.projectilePrefabs.Add(prefab); }

        /// <summary>
        /// Wraps the prefab in an EffectDef; shouldPool defaults to true.
        /// </summary>
        internal static void AddEffectPrefab(GameObject prefab, bool shouldPool = true)
        {
            EffectDef effectDef = new EffectDef();
            effectDef.prefab = prefab;
            effectDef.shouldPool = shouldPool;
            ContentPacks.effectDefs.Add(effectDef);
        }

        internal static void AddSurvivorDef(SurvivorDef survivorDef) { ContentPacks.survivorDefs.Add(survivorDef); }

        internal static void AddSkillDef(RoR2.Skills.SkillDef skillDef) { ContentPacks.skillDefs.Add(skillDef); }

        internal static void AddSkillFamily(RoR2.Skills.SkillFamily skillFamily) { ContentPacks.skillFamilies.Add(skillFamily); }

        internal static void AddEntityState(Type entityState) { ContentPacks.entityStates.Add(entityState); }

        internal static void AddBuffDef(BuffDef buffDef) { ContentPacks.buffDefs.Add(buffDef); }

        /// <summary>
        /// Returns the new BuffDef after queuing it, so callers can keep a reference while it is
        /// still registered.
        /// </summary>
        internal static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = buffName;
            buff.buffColor = buffColor;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buff.eliteDef = null;
            buff.iconSprite = buffIcon;

            AddBuffDef(buff);
            return buff;
        }
    }

    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// Filled by LoadStaticContentAsync and then copied out by GenerateContentPackAsync.
        /// </summary>
        internal ContentPack contentPack = new ContentPack();
        public string identifier => "com.Personal.DorriZo";

        /// <summary>
        /// Looked up once by reflection; it is null if ContentPack has no such private field, which
        /// LoadStaticContentAsync checks.
        /// </summary>
        private static readonly FieldInfo IdentifierField = typeof(ContentPack).GetField("_identifier",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The lists are static, so every Content helper writes into the same shared set, whichever
        /// instance is later registered.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<EffectDef> effectDefs = new List<EffectDef>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<RoR2.Skills.SkillFamily> skillFamilies = new List<RoR2.Skills.SkillFamily>();
        public static List<RoR2.Skills.SkillDef> skillDefs = new List<RoR2.Skills.SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();

        public void Initialize()
        {
            // The provider is added only when the content manager raises
            // collectContentPackProviders, so Initialize must be called before that.
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // Throws to stop content loading, rather than building a pack without its identifier.
            if (IdentifierField == null)
                throw new InvalidOperationException("ContentPack._identifier was not found.");
            IdentifierField.SetValue(contentPack, identifier);

            // ToArray takes a snapshot, so later changes to the lists do not reach the pack.
            contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
            contentPack.effectDefs.Add(effectDefs.ToArray());
            contentPack.survivorDefs.Add(survivorDefs.ToArray());
            contentPack.skillDefs.Add(skillDefs.ToArray());
            contentPack.skillFamilies.Add(skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(entityStates.ToArray());
            contentPack.buffDefs.Add(buffDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            // There is nothing to finalize; the method only reports completion.
            args.ReportProgress(1f);
            yield break;
        }
    }
}
