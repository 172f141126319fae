/*
 * Builds and registers a playable survivor by cloning the Commando body, swapping in a model from
 * an asset bundle, and attaching hurtboxes, skins, skills, a character-select display and an AI
 * master. Initialize runs the build in a fixed order, and each later step reads the prefabs and
 * components that earlier steps left in instance fields: bodyPrefab and prefabCharacterModel from
 * the body step feed the skill, display, master and survivor steps. Stats and some description
 * numbers are read from Tuning when these steps run. Missing bundle assets fall back to Commando
 * parts with a logged warning, while a missing Commando body or display throws.
 */
using BepInEx.Configuration;
using EntityStates;
using R2API;
using System.Reflection;
using DorriZo.Components;
using DorriZo.Modules;
using DorriZo.SkillStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using RoR2.Skills;

namespace DorriZo.Survivors.Obreno
{
    /// <summary>
    /// Holds the prefabs and definitions for one survivor. None of its instance fields are filled
    /// until Initialize has run, and the static instance field then points at the object that ran
    /// it.
    /// </summary>
    public class DorriZo
    {
        /// <summary>
        /// Name given to the cloned body prefab by PrefabAPI.InstantiateClone.
        /// </summary>
        public const string BodyName = "ObrenoBody";
        /// <summary>
        /// Used both as the asset name looked up in the bundle for the character-select display and
        /// as the name of every display clone, whichever branch builds it.
        /// </summary>
        public const string DisplayName = "ObrenoDisplay";
        /// <summary>
        /// Prefix of every language token this class registers and assigns. The keys written by
        /// RegisterLanguage and InitializeSkills must keep it to match the tokens set on the body,
        /// skills and survivor definition.
        /// </summary>
        public const string TokenPrefix = "PERSONAL_OBRENO_";
        /// <summary>
        /// Written straight to baseJumpCount, so the body gets one jump instead of whatever the
        /// Commando clone carried.
        /// </summary>
        public const int BaseJumpCount = 1;

        public const float PaladinsArmatureScale = 0.01f;

        public const float ModelScale = 2.0f;

        /// <summary>
        /// The runtime scale ends up as 0.02 * 1.25 = 0.025 per axis on the body and 0.02 * 0.85 =
        /// 0.017 on the bundle display's root.
        /// </summary>
        public const float RuntimeModelScale = 0.02f;

        /// <summary>
        /// Multiplied with RuntimeModelScale only for the model instantiated under the body's
        /// ModelBase.
        /// </summary>
        public const float BodyScaleMultiplier = 1.25f;

        /// <summary>
        /// Multiplied with RuntimeModelScale when SetupDisplayPrefab scales a display root; the two
        /// non-bundle display branches overwrite that scale right afterwards.
        /// </summary>
        public const float DisplayScaleMultiplier = 0.85f;

        /// <summary>
        /// Assigned at the start of Initialize, so it refers to the most recently initialized
        /// instance.
        /// </summary>
        public static DorriZo instance;

        /// <summary>
        /// Each stat property reads its Tuning entry on every access. CreatePlaceholderBody copies
        /// the values into the prefab once, so changes made after that point do not reach the
        /// prefab through this class.
        /// </summary>
        public static float BaseMaxHealth => Tuning.BaseMaxHealth.Value;

        public static float BaseHealthRegen => Tuning.BaseHealthRegen.Value;

        public static float BaseDamage => Tuning.BaseDamage.Value;

        public static float BaseMoveSpeed => Tuning.BaseMoveSpeed.Value;

        public static float BaseArmor => Tuning.BaseArmor.Value;

        public static float BaseCrit => Tuning.BaseCrit.Value;

        public static float BaseJumpPower => Tuning.BaseJumpPower.Value;

        /// <summary>
        /// Clone of the Commando body. It is filled by CreatePlaceholderBody and read by every
        /// later step of Initialize.
        /// </summary>
        public GameObject bodyPrefab;

        /// <summary>
        /// Filled by CreateDisplay from one of three sources and handed to the survivor definition.
        /// </summary>
        public GameObject displayPrefab;

        public SurvivorDef survivorDef;

        /// <summary>
        /// CharacterBody component of bodyPrefab, cached when the body is cloned and used by
        /// SetupModel to link the model to the body.
        /// </summary>
        public CharacterBody prefabCharacterBody;

        /// <summary>
        /// Either the CharacterModel on the bundle model or, when that model cannot be found, the
        /// one already under the Commando clone. The skin setup and the display fallback both read
        /// it.
        /// </summary>
        public CharacterModel prefabCharacterModel;

        /// <summary>
        /// Both definitions are kept on the instance because the reload transformation links the
        /// primary to Snake Toss after both have been built.
        /// </summary>
        public RoR2.Skills.SkillDef SpittingCobraDef;

        public RoR2.Skills.SkillDef ObrenoSnakeTossDef;

        public void Initialize()
        {
            // instance is assigned before any other step, so it is already set while the calls
            // below run.
            instance = this;
            // Language is added before any skill definition that uses these tokens. The passive
            // and primary descriptions format Tuning values here, so the numbers shown are the
            // settings at this moment.
            RegisterLanguage();
            // These initializers run before any prefab is built and take no arguments from this
            // class.
            Buffs.Init();
            Projectiles.Init();
            SerpentBrandSystem.Init();
            IncorporealSystem.Init();
            FearSystem.Init();
            WekonosCurseSystem.Init();
            CharacterModelFix.Init();
            global::DorriZo.Modules.Sounds.Init();
            // The body step must come first among the prefab steps. It fills bodyPrefab,
            // prefabCharacterBody and prefabCharacterModel, and if the Commando body cannot be
            // loaded it throws, which stops every step after it.
            CreatePlaceholderBody();
            InitializeEntityStateMachines();
            InitializeSkills();
            // The display follows the body because it may clone prefabCharacterModel and it sets
            // the preview controller's bodyPrefab.
            CreateDisplay();
            InitializeCharacterMaster();
            // Registration comes last because the survivor definition needs both bodyPrefab and
            // displayPrefab to be filled.
            RegisterSurvivor();
        }

        /// <summary>
        /// Registers every display string under TokenPrefix. Most skill and keyword numbers are
        /// written into the text as fixed values, while the Snake Toss damage and stun and the
        /// primary damage and max stock are formatted from Tuning.
        /// </summary>
        private void RegisterLanguage()
        {
            Modules.Language.Add(TokenPrefix + "NAME", "Mal'Damba");
            Modules.Language.Add(TokenPrefix + "SUBTITLE", "Wekono's Chosen");
            // The description joins a summary with one line per skill. The escaped line breaks and
            // the style tags are passed to the language module unchanged.
            Modules.Language.Add(TokenPrefix + "DESCRIPTION", "Mal'Damba is a venomous caster who marks enemies, stuns them, and turns Wekono's gifts into control. He can heal allies from a distance, brand targets, and spread damage through cursed enemies, but his power depends on keeping <style=cIsDamage>Serpent's Brand</style> stacked on his targets." +
                "<style=cSub>" +
                "\r\n\r\n< ! > Spitting Cobra fires venom that applies Serpent's Brand. Reloading throws a Snake Toss that stuns enemies." +
                "\r\n\r\n< ! > Spirit Pact fires a long-range beam that brands and curses enemies or heals and buffs allies." +
                "\r\n\r\n< ! > Slither is a short dash that makes you Incorporeal and cleanses debuffs." +
                "\r\n\r\n< ! > Gourd creates a zone that heals allies, poisons enemies, and brands them over time." +
                "\r\n\r\n< ! > Dread Serpent creates a fear zone and can be detonated early in the air." +
                "\r\n\r\n< ! > Branded enemies share part of the damage they take with nearby enemies. Shared damage cannot chain again.");
            Modules.Language.Add(TokenPrefix + "OUTRO_FLAVOR", "The snake sheds its skin.");
            Modules.Language.Add(TokenPrefix + "OUTRO_FAILURE", "The snake is crushed.");
            Modules.Language.Add(TokenPrefix + "LORE", "<style=cMono>Wekono's chosen returns.</style>");
            Modules.Language.Add(TokenPrefix + "SKIN_DEFAULT", "Default");
            Modules.Language.Add(TokenPrefix + "DEFAULT_SKIN_NAME", "Default");
            Modules.Language.Add(TokenPrefix + "MASTERY_SKIN_NAME", "Chancellor");
            // These keyword tokens are attached to skill definitions through keywordTokens in
            // InitializeSkills. The talent tokens are registered there as well, not here.
            Modules.Language.Add(TokenPrefix + "KEYWORD_SERPENTS_BRAND", "<style=cKeywordName>Serpent's Brand</style><style=cSub>Stacks up to <style=cIsUtility>25</style>. Branded enemies share a portion of damage taken with nearby enemies. Shared damage cannot share again.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_STUN_FATIGUE", "<style=cKeywordName>Stun Fatigue</style><style=cSub>Repeated stuns on the same target become shorter. Stun duration cannot go below <style=cIsUtility>0.25s</style>.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_RITUAL_MAGIC", "<style=cKeywordName>Ritual Magic</style><style=cSub>Heals <style=cIsHealing>2.5% max health</style> every <style=cIsUtility>0.33s</style> per stack. Each source has its own stack limit. Gourd grants <style=cIsUtility>1</style>. Spirit Pact grants <style=cIsUtility>1</style>. Ripened Gourd makes Gourd grant <style=cIsUtility>2</style>.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_INCORPOREAL", "<style=cKeywordName>Incorporeal</style><style=cSub>Untargetable and immune to crowd control. Debuffs are cleansed.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_WEKONOS_PROTECTION", "<style=cKeywordName>Wekono's Ward</style><style=cSub>While an enemy is marked by Spirit Pact, redirects <style=cIsDamage>10%</style> of damage you take to each marked enemy within <style=cIsUtility>15m</style>, up to <style=cIsDamage>75%</style>.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_FEAR", "<style=cKeywordName>Fear</style><style=cSub>Feared enemies flee and cannot attack or use skills for <style=cIsUtility>2s</style>.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_RIPENED_GOURD", "<style=cKeywordName>Ripened Gourd</style><style=cSub>Gourd damage is doubled. Radius is <style=cIsUtility>30% larger</style>. Gourd grants <style=cIsUtility>2</style> <style=cIsHealing>Ritual Magic</style> stacks instead of 1. Gourd deals normal damage, can trigger item effects, and can <style=cIsDamage>crit</style> with your crit chance. It no longer applies Poison.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_TERROR_SERPENT", "<style=cKeywordName>Terror Serpent</style><style=cSub>Dread Serpent radius is <style=cIsUtility>30% larger</style>. <style=cIsDamage>Fear</style> lasts <style=cIsUtility>1s</style> longer. Feared enemies take <style=cIsDamage>40% more damage over time</style>.</style>");
            Modules.Language.Add(TokenPrefix + "KEYWORD_WEKONOS_CURSE", "<style=cKeywordName>Wekono's Curse</style><style=cSub>Spitting Cobra applies <style=cIsDamage>2 Serpent's Brand</style>. Brand damage sharing gains <style=cIsUtility>+5m range</style>, <style=cIsUtility>+1 target</style>, and <style=cIsDamage>+4% shared damage</style>. Branded enemies killed spread half their stacks, minimum <style=cIsUtility>1</style>, to enemies within <style=cIsUtility>15m</style>. Grants up to <style=cIsUtility>25 armor</style> from nearby Brand.</style>");
            // Passive
            Modules.Language.Add(TokenPrefix + "PASSIVE_NAME", "Snake Toss");
            // Percent turns a damage coefficient into a percentage with at most one decimal, and
            // the stun time keeps up to two decimals. A coefficient of 2.5 and a stun of 1.5
            // therefore read "250% damage" and "1.5s".
            Modules.Language.Add(TokenPrefix + "PASSIVE_DESCRIPTION", "<style=cIsDamage>Stunning</style>. Reloading Spitting Cobra throws your cobra for <style=cIsDamage>" + Percent(Tuning.SnakeTossDamage.Value) + "% damage</style> and stuns enemies for <style=cIsUtility>" + Tuning.SnakeTossStunBase.Value.ToString("0.##") + "s</style>. Applies <style=cIsDamage>Stun Fatigue</style>.");
            // Primary - Spitting Cobra
            Modules.Language.Add(TokenPrefix + "PRIMARY_NAME", "Spitting Cobra");
            // PrimaryMaxStock uses the default integer formatting. The same value sets the
            // primary's max stock and recharge stock in InitializeSkills, so the text and the
            // skill stay in step.
            Modules.Language.Add(TokenPrefix + "PRIMARY_DESCRIPTION", "<style=cIsUtility>Agile</style>. Fire venom for <style=cIsDamage>" + Percent(Tuning.PrimaryDamage.Value) + "% damage</style>. Applies <style=cIsDamage>Serpent's Brand</style> on hit. Attack speed improves fire rate and reload speed. Holds up to <style=cIsUtility>" + Tuning.PrimaryMaxStock.Value + "</style>.");
            // Secondary - Spirit Pact
            Modules.Language.Add(TokenPrefix + "SECONDARY_SPIRIT_PACT_NAME", "Spirit Pact");
            Modules.Language.Add(TokenPrefix + "SECONDARY_SPIRIT_PACT_DESCRIPTION", "<style=cIsUtility>Agile</style>. Fire a long-range spirit beam. <style=cIsHealing>Allies</style> are granted <style=cIsHealing>Ritual Magic</style>. <style=cIsDamage>Enemies</style> are inflicted with stacking damage over time. <style=cIsUtility>Successful hits</style> grant you <style=cIsHealing>Wekono's Ward</style>.");
            // Utility - Slither
            Modules.Language.Add(TokenPrefix + "UTILITY_NAME", "Slither");
            Modules.Language.Add(TokenPrefix + "UTILITY_DESCRIPTION", "<style=cIsUtility>Agile</style>. Dash forward and become <style=cIsUtility>Incorporeal</style> for <style=cIsUtility>0.8s</style>. Cleanses debuffs and keeps your momentum.");
            // Special - Gourd
            Modules.Language.Add(TokenPrefix + "SPECIAL_NAME", "Gourd");
            Modules.Language.Add(TokenPrefix + "SPECIAL_DESCRIPTION", "Throw a gourd that bounces. It creates a zone for <style=cIsUtility>4.8s</style> in a <style=cIsUtility>8m</style> radius. Allies inside are granted <style=cIsHealing>Ritual Magic</style>. Enemies inside take <style=cIsDamage>100% damage per second</style> and are inflicted with <style=cIsDamage>Poison</style>.");
            // Special - Dread Serpent
            Modules.Language.Add(TokenPrefix + "SPECIAL_DREAD_SERPENT_NAME", "Dread Serpent");
            Modules.Language.Add(TokenPrefix + "SPECIAL_DREAD_SERPENT_DESCRIPTION", "Fire a dark serpent. It creates a fear zone for <style=cIsUtility>4s</style> in a <style=cIsUtility>12m</style> radius. Enemies inside are inflicted with <style=cIsDamage>Fear</style>. Press again to detonate it early.");
            // Alt - Detonate
            Modules.Language.Add(TokenPrefix + "SPECIAL_DREAD_SERPENT_DETONATE_DESCRIPTION", "Detonate the Dread Serpent early. The fear zone is created at its current position. Enemies inside are inflicted with <style=cIsDamage>Fear</style> for <style=cIsUtility>4s</style>.");
        }

        /// <summary>
        /// Clones the Commando body, renames it and overwrites its identity and base stats before
        /// swapping the model. The body is added to content only after SetupModel, so the prefab
        /// that gets registered already carries the new model, hurtbox and skins.
        /// </summary>
        private void CreatePlaceholderBody()
        {
            // Clone the Commando's body as a base, then replace its model with the one
            // from the asset bundle.
            GameObject commandoBodyPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // Without the Commando body there is nothing to clone, so construction stops here with
            // an exception instead of continuing on a null prefab.
            if (!commandoBodyPrefab)
            {
                throw new System.InvalidOperationException("Could not load the Commando body.");
            }

            bodyPrefab = PrefabAPI.InstantiateClone(commandoBodyPrefab, BodyName);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();

            prefabCharacterBody.baseNameToken = TokenPrefix + "NAME";
            prefabCharacterBody.subtitleNameToken = TokenPrefix + "SUBTITLE";
            // Same color as the survivor definition's primaryColor in RegisterSurvivor, so the two
            // should be changed together.
            prefabCharacterBody.bodyColor = new Color(0.45f, 0.75f, 0.3f);
            Sprite bodyPortrait = Modules.Icons.LoadEmbeddedSprite("obrenoportrait.png");
            // When the embedded portrait cannot be loaded, the body keeps the portrait it
            // inherited from the clone.
            if (bodyPortrait)
            {
                prefabCharacterBody.portraitIcon = bodyPortrait.texture;
            }

            // Base stats come from the tuning config.
            prefabCharacterBody.baseMaxHealth = BaseMaxHealth;
            prefabCharacterBody.baseRegen = BaseHealthRegen;
            prefabCharacterBody.baseDamage = BaseDamage;
            prefabCharacterBody.baseMoveSpeed = BaseMoveSpeed;
            prefabCharacterBody.baseArmor = BaseArmor;
            prefabCharacterBody.baseJumpCount = BaseJumpCount;
            prefabCharacterBody.baseCrit = BaseCrit;
            // A multiplier on the jump power the cloned body brings.
            prefabCharacterBody.baseJumpPower *= BaseJumpPower;
            prefabCharacterBody.autoCalculateLevelStats = true;

            // SetupModel needs prefabCharacterBody set above, because it assigns it to the model's
            // CharacterModel.body.
            SetupModel();

            Content.AddCharacterBodyPrefab(bodyPrefab);
            Log.Message("Created the Mal'Damba body.");
        }

        /// <summary>
        /// Finds the model by exact name first. Failing that, it takes the first GameObject whose
        /// name contains "obreno" in any case, then the first GameObject in the bundle. The order
        /// of LoadAllAssets is not specified, so the last fallback can pick any asset.
        /// </summary>
        private void SetupModel()
        {
            // Load our custom bundle. Its model replaces the vanilla Commando model.
            AssetBundle bundle = Modules.Asset.LoadAssetBundle("obrenoassetbundle");
            // Stays null unless the bundle loads and some GameObject is found. A null value here
            // sends the method down the Commando fallback below.
            GameObject modelPrefab = null;
            if (bundle)
            {
                modelPrefab = bundle.LoadAsset<GameObject>("mdlObreno");
                if (!modelPrefab)
                {
                    // Fall back to matching by name in case the asset name differs.
                    GameObject[] all = bundle.LoadAllAssets<GameObject>();
                    Log.Warning($"mdlObreno not found by name. Bundle has {all.Length} GameObjects: " + string.Join(", ", System.Array.ConvertAll(all, g => g.name)));
                    foreach (GameObject g in all)
                    {
                        if (g.name.ToLowerInvariant().Contains("obreno"))
                        {
                            modelPrefab = g;
                            break;
                        }
                    }
                    // Last resort: when no name matches, the first asset returned is used,
                    // whatever it is.
                    if (!modelPrefab && all.Length > 0)
                        modelPrefab = all[0];
                }
            }
            else
            {
                Log.Warning("obrenoassetbundle not loaded (bundle null).");
            }

            // In this fallback the method returns before the hurtbox, child locators, skins,
            // ModelLocator link, direction and camera offsets are set up. The body then keeps
            // Commando's model and those parts as they were cloned.
            if (!modelPrefab)
            {
                // Fall back to the default Commando model so the character still runs.
                prefabCharacterModel = bodyPrefab.GetComponentInChildren<CharacterModel>();
                Log.Warning("obrenoassetbundle/mdlObreno not found; using Commando placeholder model.");
                return;
            }

            // Disable the original model so the placeholder doesn't show too.
            ModelLocator originalLocator = bodyPrefab.GetComponent<ModelLocator>();
            // The Commando model is only deactivated, not removed. The ModelLocator is pointed at
            // the new model further down.
            if (originalLocator && originalLocator.modelTransform)
            {
                originalLocator.modelTransform.gameObject.SetActive(false);
            }

            // The new model is parented under ModelBase, which is created at the body root with
            // zero offset if the clone has none. ModelBase later becomes the locator's base
            // transform and the direction's target.
            Transform modelBase = bodyPrefab.transform.Find("ModelBase");
            if (!modelBase)
            {
                modelBase = new GameObject("ModelBase").transform;
                modelBase.parent = bodyPrefab.transform;
                modelBase.localPosition = Vector3.zero;
                modelBase.localRotation = Quaternion.identity;
            }
            // Instantiated into the body prefab's hierarchy. The instance's name is reset to the
            // prefab's name, which drops the "(Clone)" suffix that Unity appends.
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase);
            model.name = modelPrefab.name;

            // Place the model relative to ModelBase. The imported model is large, so the
            // scale is applied once at runtime.
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * RuntimeModelScale * BodyScaleMultiplier;
            Log.Message($"Obreno model scale set to {model.transform.localScale} (RuntimeModelScale {RuntimeModelScale} x {BodyScaleMultiplier}).");

            // Wire up the Animator; root motion stays off.
            Animator anim = model.GetComponentInChildren<Animator>(true);
            // The search includes inactive children. With root motion off, animations do not move
            // the model's transform, which matches telling CharacterDirection below not to drive
            // from root rotation.
            if (anim)
            {
                anim.applyRootMotion = false;
                Log.Message("Obreno animator found. controller=" + (anim.runtimeAnimatorController ? anim.runtimeAnimatorController.name : "NULL") + " avatar=" + (anim.avatar ? anim.avatar.name : "NULL"));
            }
            else
            {
                Log.Warning("Obreno model has no Animator component.");
            }

            // Configure the CharacterModel.
            prefabCharacterModel = model.GetComponent<CharacterModel>();
            // A CharacterModel already on the bundle prefab is reused, and otherwise one is added.
            // In both cases it is tied to the cloned body and collects light infos automatically.
            if (!prefabCharacterModel)
            {
                prefabCharacterModel = model.AddComponent<CharacterModel>();
            }
            prefabCharacterModel.body = prefabCharacterBody;
            prefabCharacterModel.autoPopulateLightInfos = true;

            // Fix submesh material slots that ended up assigned to a blank/white fallback
            // material while another submesh on the same renderer has the real texture.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the renderer's array, so the edits only take
                // effect when the array is assigned back below, which happens only if something
                // changed.
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                // The replacement is the first slot that has a main texture. If no slot has one,
                // slot 0 is used when it is not null, and a renderer with no usable material is
                // left alone.
                Material good = null;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].mainTexture != null)
                    {
                        good = mats[i];
                        break;
                    }
                }
                if (good == null && mats.Length > 0 && mats[0] != null)
                {
                    good = mats[0];
                }
                if (good == null) continue;

                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // A slot counts as bad when it is empty, has no main texture, or has a _Color
                    // alpha below 0.05. Example: slots [textured A, untextured B, null] become [A,
                    // A, A]. When no slot is textured, every slot becomes slot 0.
                    bool bad = mats[i] == null || mats[i].mainTexture == null
                        || (mats[i].HasProperty("_Color") && mats[i].color.a < 0.05f);
                    if (bad)
                    {
                        mats[i] = good;
                        changed = true;
                    }
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                    Log.Message("Obreno: repaired submesh material(s) on '" + r.name + "'.");
                }
            }

            // Renderer infos are built only when the model brings none, and only after the
            // material repair, so each defaultMaterial records the repaired first slot. SetupSkins
            // reads these infos for both skins, so they must exist before it runs.
            if (prefabCharacterModel.baseRendererInfos == null || prefabCharacterModel.baseRendererInfos.Length == 0)
            {
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                prefabCharacterModel.baseRendererInfos = new CharacterModel.RendererInfo[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    // One entry per renderer found, inactive ones included, each casting shadows
                    // and staying visible on death.
                    prefabCharacterModel.baseRendererInfos[i] = new CharacterModel.RendererInfo
                    {
                        renderer = renderers[i],
                        defaultMaterial = renderers[i].sharedMaterial,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        hideOnDeath = false
                    };
                }
            }

            // Child locator, hurtbox and skins.
            SetupChildLocatorAndHurtboxes(model);

            // Link body -> model so networked transform updates and attachments work.
            ModelLocator locator = bodyPrefab.GetComponent<ModelLocator>();
            // The locator now points at the new model and at ModelBase, in place of the
            // deactivated Commando model. This is skipped if the clone has no ModelLocator.
            if (locator)
            {
                locator.modelTransform = model.transform;
                locator.modelBaseTransform = modelBase;
            }
            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                // The direction turns ModelBase instead of using root motion or an accumulator. It
                // uses the model's Animator, which may be null, and a turn speed of 720.
                direction.targetTransform = modelBase;
                // Keep the root motion accumulator null; no accumulator component is used.
                direction.overrideAnimatorForwardTransform = null;
                direction.rootMotionAccumulator = null;
                direction.modelAnimator = anim;
                direction.driveFromRootRotation = false;
                direction.turnSpeed = 720f;
            }
            // Aim origin and camera pivot are moved to fixed heights of 1.6 and 1.4 above the body
            // root, but only when the clone has children with those names.
            Transform aimOrigin = bodyPrefab.transform.Find("AimOrigin");
            if (aimOrigin)
            {
                aimOrigin.localPosition = new Vector3(0f, 1.6f, 0f);
            }
            Transform cameraPivot = bodyPrefab.transform.Find("CameraPivot");
            if (cameraPivot)
            {
                cameraPivot.localPosition = new Vector3(0f, 1.4f, 0f);
            }
            Log.Message("Loaded Mal'Damba model from asset bundle.");
        }

        /// <summary>
        /// Builds one trigger capsule hurtbox sized from the model's skinned meshes and reshapes
        /// the body's collider. It then registers child locators on the body and the model, points
        /// the CharacterModel at the model's locator, and sets up skins last. It runs only on the
        /// bundle-model path.
        /// </summary>
        private void SetupChildLocatorAndHurtboxes(GameObject model)
        {
            // Ensure bounds are read in world space after the model is instantiated.
            Physics.SyncTransforms();

            // Hitbox from mesh bounds.
            SkinnedMeshRenderer[] skinnedRenderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // A default Bounds has zero size at the origin. If the model has no skinned renderers
            // it stays that way, and the capsule below falls to its minimum height of 0.2 and
            // radius of 0.1.
            Bounds combined = new Bounds();
            bool haveBounds = false;
            for (int i = 0; i < skinnedRenderers.Length; i++)
            {
                // Only renderers whose names contain "pc_obreno" or "head" widen the hitbox. The
                // first match seeds the bounds and later ones encapsulate into it. With no match,
                // the first skinned renderer alone is used.
                if (skinnedRenderers[i].name.ToLowerInvariant().Contains("pc_obreno") || skinnedRenderers[i].name.ToLowerInvariant().Contains("head"))
                {
                    if (!haveBounds)
                    {
                        combined = skinnedRenderers[i].bounds;
                        haveBounds = true;
                    }
                    else
                    {
                        combined.Encapsulate(skinnedRenderers[i].bounds);
                    }
                }
            }
            // Fallback when no renderer name matches; which renderer comes first depends on the
            // order GetComponentsInChildren returns.
            if (!haveBounds && skinnedRenderers.Length > 0)
                combined = skinnedRenderers[0].bounds;

            // Single capsule hurtbox covering the whole visible character.
            GameObject hurtboxObj = new GameObject("MainHurtbox");
            hurtboxObj.transform.SetParent(bodyPrefab.transform, false);
            // The bounds centre is in world space. It is converted into body-local space, and only
            // its height is kept.
            Vector3 hurtboxWorldCenter = combined.center;
            Vector3 hurtboxCenter = bodyPrefab.transform.InverseTransformPoint(hurtboxWorldCenter);
            // Keep the XZ center on the body center.
            hurtboxCenter.x = 0f;
            hurtboxCenter.z = 0f;
            hurtboxObj.transform.localPosition = hurtboxCenter;
            hurtboxObj.transform.localRotation = Quaternion.identity;
            hurtboxObj.transform.localScale = Vector3.one;
            hurtboxObj.layer = RoR2.LayerIndex.entityPrecise.intVal;
            CapsuleCollider capsule = hurtboxObj.AddComponent<CapsuleCollider>();
            // Bounds are measured in world units while the capsule is sized in the body's local
            // space, so sizes are divided by the body's lossy scale. That scale is clamped to at
            // least 0.0001 so the division cannot be by zero.
            Vector3 bodyScale = bodyPrefab.transform.lossyScale;
            float horizontalBodyScale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(bodyScale.x), Mathf.Abs(bodyScale.z)));
            float verticalBodyScale = Mathf.Max(0.0001f, Mathf.Abs(bodyScale.y));
            // Height covers the full vertical extent and radius is 30% of the narrower horizontal
            // extent, with floors of 0.2 and 0.1. Example: bounds of 1.0 × 2.4 × 0.8 at unit scale
            // give height 2.4 and radius 0.8 × 0.3 = 0.24.
            capsule.height = Mathf.Max(0.2f, combined.size.y / verticalBodyScale);
            capsule.radius = Mathf.Max(0.1f, (Mathf.Min(combined.size.x, combined.size.z) * 0.3f) / horizontalBodyScale);
            capsule.direction = 1; // y
            capsule.center = Vector3.zero;
            // As a trigger the hurtbox registers hits without physically blocking anything.
            // Movement collision stays with the body's own capsule, which is reshaped below.
            capsule.isTrigger = true;

            // The group lives on the model root and holds this single hurtbox as both its only
            // entry and its main hurtbox, with one bullseye. indexInGroup 0 matches the hurtbox's
            // position in that one-element array.
            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            if (!group) group = model.AddComponent<HurtBoxGroup>();
            HurtBox hb = hurtboxObj.AddComponent<HurtBox>();
            hb.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            hb.isBullseye = true;
            hb.isSniperTarget = true;
            hb.damageModifier = HurtBox.DamageModifier.Normal;
            hb.indexInGroup = 0;
            hb.hurtBoxGroup = group;
            group.hurtBoxes = new HurtBox[] { hb };
            group.mainHurtBox = hb;
            group.bullseyeCount = 1;

            // Makes the body's core position follow the hurtbox centre computed above instead of
            // the body root.
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (body)
            {
                // Use the hurtbox's own transform as the body's core transform.
                body.overrideCoreTransform = hurtboxObj.transform;
            }

            // The movement collider gets fixed dimensions, a radius of 0.5 and a height of 1.82
            // along y, centred on the body root. These do not depend on the mesh-derived hurtbox.
            CapsuleCollider bodyCollider = bodyPrefab.GetComponent<CapsuleCollider>();
            if (bodyCollider)
            {
                bodyCollider.center = Vector3.zero;
                bodyCollider.radius = 0.5f;
                bodyCollider.height = 1.82f;
                bodyCollider.direction = 1;
            }

            // Child locator so projectiles and effects can find attachment points.
            ChildLocator bodyLocator = bodyPrefab.GetComponent<ChildLocator>();
            if (!bodyLocator) bodyLocator = bodyPrefab.AddComponent<ChildLocator>();
            // The body-level locator exposes only the hurtbox. The model-level locator below holds
            // the Model and Muzzle entries.
            bodyLocator.AddChild("MainHurtbox", hurtboxObj.transform);

            // ChildLocator must live on the model root (model.transform) because projectile /
            // effects use ModelLocator.modelTransform, and RoR2 fetches
            // ModelLocator.modelTransform.GetComponent<ChildLocator>().
            ChildLocator locator = model.GetComponent<ChildLocator>();
            if (!locator) locator = model.AddComponent<ChildLocator>();

            // Muzzle for projectiles: the model's fang bone.
            Transform muzzle = null;
            // Searches every transform, inactive ones included, for the exact name fangs_bn; the
            // first match wins.
            Transform[] bonesInModel = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < bonesInModel.Length; i++)
            {
                if (bonesInModel[i].name == "fangs_bn")
                {
                    muzzle = bonesInModel[i];
                    break;
                }
            }
            if (muzzle == null)
            {
                Log.Warning($"Obreno muzzle bone 'fangs_bn' not found; projectiles fall back to aim origin.");
            }

            locator.AddChild("Model", model.transform);
            // When the bone is not found, the Muzzle entry points at the model root, so anything
            // fired from Muzzle starts there.
            locator.AddChild("Muzzle", muzzle ?? model.transform);

            // Point CharacterModel at this locator.
            FieldInfo childLocatorField = typeof(CharacterModel).GetField("childLocator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            // The childLocator member is looked up by name through reflection, public or not,
            // first as a field and then as a writable property. If neither exists, only a warning
            // is logged and the CharacterModel's locator is not changed.
            if (childLocatorField != null)
            {
                childLocatorField.SetValue(prefabCharacterModel, locator);
            }
            else
            {
                var childLocatorProperty = typeof(CharacterModel).GetProperty("childLocator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (childLocatorProperty != null && childLocatorProperty.CanWrite) childLocatorProperty.SetValue(prefabCharacterModel, locator);
                else Log.Warning("Could not set CharacterModel.childLocator.");
            }

            // Skins come last because they need the renderer infos and the finished model
            // hierarchy.
            SetupSkins(model);
        }

        /// <summary>
        /// Always builds a default skin from the current model. A Chancellor skin is added only
        /// when the bundle has that prefab and the build returns a skin. The default skin stays
        /// first in the controller's array.
        /// </summary>
        private void SetupSkins(GameObject model)
        {
            ModelSkinController skinController = model.GetComponent<ModelSkinController>();
            if (!skinController) skinController = model.AddComponent<ModelSkinController>();

            Sprite defaultIcon = Skins.CreatePaletteIcon(
                new Color(0.3f, 0.62f, 0.22f),
                new Color(0.55f, 0.42f, 0.16f),
                new Color(0.18f, 0.35f, 0.14f),
                new Color(0.75f, 0.6f, 0.2f));

            // The default skin uses the body's base renderer infos unchanged, so its materials are
            // the ones repaired in SetupModel.
            SkinDef defaultSkin = Skins.CreateSkinDef("skinObrenoDefault", defaultIcon, prefabCharacterModel.baseRendererInfos, model, null);
            defaultSkin.nameToken = TokenPrefix + "DEFAULT_SKIN_NAME";
            // Recording every current mesh lets the default skin restore them after the Chancellor
            // skin has replaced some.
            SetMeshReplacementsToCurrent(defaultSkin, model.transform);

            System.Collections.Generic.List<SkinDef> skins = new System.Collections.Generic.List<SkinDef> { defaultSkin };

            // Chancellor skin: same rig, with meshes and materials taken from the
            // Chancellor model in the bundle.
            AssetBundle bundle = Modules.Asset.LoadAssetBundle("obrenoassetbundle");
            // The bundle is loaded again here. If it or the Chancellor asset is missing, only the
            // default skin ends up on the controller.
            GameObject chancellorPrefab = bundle ? bundle.LoadAsset<GameObject>("mdlObrenoChancellor") : null;
            if (chancellorPrefab)
            {
                SkinDef chancellor = BuildChancellorSkin(chancellorPrefab, model.transform, prefabCharacterModel.baseRendererInfos, model);
                if (chancellor != null)
                {
                    skins.Add(chancellor);
                    Log.Message("Added Mal'Damba Chancellor skin.");
                }
            }
            else
            {
                Log.Warning("mdlObrenoChancellor not found in bundle (skin not added).");
            }

            // Any skins already on the controller are replaced by this list.
            skinController.skins = skins.ToArray();
        }

        // Bake the current meshes into the skin's defaults so the skin preview and
        // spawn use the correct model geometry for that skin.
        private static void SetMeshReplacementsToCurrent(SkinDef skin, Transform root)
        {
            // One replacement per skinned renderer, inactive ones included, each holding the mesh
            // the renderer has right now.
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinDefParams.MeshReplacement[] replacements = new SkinDefParams.MeshReplacement[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                replacements[i] = new SkinDefParams.MeshReplacement
                {
                    renderer = renderers[i],
                    mesh = renderers[i].sharedMesh
                };
            }
            skin.skinDefParams.meshReplacements = replacements;
        }

        // The Chancellor skin only differs in body silhouette + colors. Match the two
        // bundles' renderers by ROLE (body / head / weapon+snake), copy the mesh AND material
        // for each matched role, and keep the target's current material
        // for any role the source doesn't have.
        // Returns -1 body, 0 head (head + accessories), 1 weapon/snake, by name.
        private static int RendererRole(string name)
        {
            // Roles are checked in order, so a name with both a weapon word and a head word counts
            // as weapon. "Obreno_Head" gives 0, "snake_head" gives 1 and "pc_obreno" gives -1.
            // Matching is by substring, so any name containing "acc" counts as head.
            string lowerName = name.ToLowerInvariant();
            if (lowerName.Contains("wep") || lowerName.Contains("snake") || lowerName.Contains("maldune")) return 1;
            if (lowerName.Contains("head") || lowerName.Contains("acc")) return 0;
            return -1;
        }

        private static SkinnedMeshRenderer FindRole(SkinnedMeshRenderer[] renderers, string targetName)
        {
            // Returns the first source renderer with the same role as the target's name, or null
            // if the source has none. Several targets with the same role all receive that same
            // source renderer.
            int wantRole = RendererRole(targetName);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (RendererRole(renderers[i].gameObject.name) == wantRole)
                    return renderers[i];
            }
            return null;
        }

        /// <summary>
        /// Returns null only when the source prefab is missing. Otherwise it returns a skin even
        /// when no renderer matched, and in that case the skin differs from the default only in its
        /// name and icon.
        /// </summary>
        private SkinDef BuildChancellorSkin(GameObject sourcePrefab, Transform targetRoot, CharacterModel.RendererInfo[] baseRendererInfos, GameObject rootObject)
        {
            if (!sourcePrefab) return null;

            // Source renderers are read from the prefab without instantiating it. Target renderers
            // are those of the live model, inactive ones included.
            SkinnedMeshRenderer[] sourceRenderers = sourcePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer[] targetRenderers = targetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            // Clone the base renderer infos so we don't overwrite the default skin's material.
            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[baseRendererInfos.Length];
            System.Array.Copy(baseRendererInfos, rendererInfos, baseRendererInfos.Length);

            System.Collections.Generic.List<SkinDefParams.MeshReplacement> meshReplacements = new System.Collections.Generic.List<SkinDefParams.MeshReplacement>();

            for (int i = 0; i < targetRenderers.Length; i++)
            {
                SkinnedMeshRenderer target = targetRenderers[i];
                SkinnedMeshRenderer source = FindRole(sourceRenderers, target.gameObject.name);
                // Targets whose role the source lacks are skipped, so they keep the default mesh
                // and material.
                if (source == null) continue;

                // Copy the Chancellor mesh...
                meshReplacements.Add(new SkinDefParams.MeshReplacement
                {
                    renderer = target,
                    mesh = source.sharedMesh
                });

                // ...and its material.
                for (int j = 0; j < rendererInfos.Length; j++)
                {
                    // The info is matched by renderer reference. A target with no entry in the
                    // infos gets only the mesh replacement.
                    if (rendererInfos[j].renderer == target)
                    {
                        rendererInfos[j].defaultMaterial = source.sharedMaterial;
                        break;
                    }
                }
            }

            Sprite chancellorIcon = Skins.CreatePaletteIcon(
                new Color(0.55f, 0.18f, 0.55f),
                new Color(0.9f, 0.7f, 0.15f),
                new Color(0.3f, 0.1f, 0.3f),
                new Color(0.95f, 0.85f, 0.4f));

            SkinDef skin = Skins.CreateSkinDef("skinObrenoChancellor", chancellorIcon, rendererInfos, rootObject, null);
            skin.nameToken = TokenPrefix + "MASTERY_SKIN_NAME";
            // The mesh replacements are assigned after creation, and the projectile ghost and
            // minion lists are set to empty arrays.
            skin.skinDefParams.meshReplacements = meshReplacements.ToArray();
            skin.skinDefParams.projectileGhostReplacements = System.Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skin.skinDefParams.minionSkinReplacements = System.Array.Empty<SkinDefParams.MinionSkinReplacement>();
            return skin;
        }

        /// <summary>
        /// Only sets the death state. The state machines the Commando clone brought along are left
        /// as they are, and the Slither machine is added in InitializeSkills.
        /// </summary>
        private void InitializeEntityStateMachines()
        {
            // Use the generic death state so no custom death state is needed.
            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathState = new SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));
            }

        }

        /// <summary>
        /// Registers entity states, rebuilds the skill slots, adds the runtime controllers, and
        /// creates every skill definition and family entry. It ends with the reload transformation
        /// and the passive entry. Families are reached through skillLocator, so the slot creation
        /// at the top must come before those lookups.
        /// </summary>
        private void InitializeSkills()
        {
            Modules.Content.AddEntityState(typeof(SpittingCobraFire));
            Modules.Content.AddEntityState(typeof(CobraReload));

            // Clear any inherited loadout so we can build the standard
            // Primary / Secondary / Utility / Special layout.
            Modules.Skills.ClearGenericSkills(bodyPrefab);

            // Extra slot: Talent.
            GenericSkill talentSlot = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "Talent");
            // The Talent slot is created right after the clear, before the four standard slots.
            // Its title token is registered further down in this method.
            talentSlot.loadoutTitleToken = TokenPrefix + "TALENT_NAME";

            // Create a skill slot for each standard RoR2 slot except Passive.
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);

            // Add ReloadController to manage snake venom reload.
            if (!bodyPrefab.GetComponent<ReloadController>())
            {
                // Each controller is added only if the clone does not already have one, so no
                // component is ever duplicated.
                bodyPrefab.AddComponent<ReloadController>();
            }

            // Add DreadSerpentController to manage fear serpent projectile and fear zone.
            if (!bodyPrefab.GetComponent<DreadSerpentController>())
            {
                bodyPrefab.AddComponent<DreadSerpentController>();
            }

            // Add WekonosCurseTracker for the Wekono's Curse talent.
            if (!bodyPrefab.GetComponent<WekonosCurseTracker>())
            {
                bodyPrefab.AddComponent<WekonosCurseTracker>();
            }

            // Add camera-facing and animator components.
            if (!bodyPrefab.GetComponent<ObrenoCameraFacing>())
            {
                bodyPrefab.AddComponent<ObrenoCameraFacing>();
            }
            if (!bodyPrefab.GetComponent<ObrenoAimAnimator>())
            {
                bodyPrefab.AddComponent<ObrenoAimAnimator>();
            }
            if (!bodyPrefab.GetComponent<ObrenoAnimatorDriver>())
            {
                bodyPrefab.AddComponent<ObrenoAnimatorDriver>();
            }
            if (!bodyPrefab.GetComponent<ObrenoAnimationLayerController>())
            {
                bodyPrefab.AddComponent<ObrenoAnimationLayerController>();
            }

            Modules.Content.AddEntityState(typeof(SpiritPact));

            Modules.Content.AddEntityState(typeof(Slither));

            Modules.Content.AddEntityState(typeof(Gourd));

            Modules.Content.AddEntityState(typeof(DreadSerpent));
            Modules.Content.AddEntityState(typeof(DreadSerpentDetonate));

            // Read once here; every family used below is reached through it.
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();

            // --- Secondary: Spirit Pact ---
            // Long-range spirit beam that affects allies and enemies.
            RoR2.Skills.SkillDef spiritPactDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoSpiritPact",
                skillNameToken = TokenPrefix + "SECONDARY_SPIRIT_PACT_NAME",
                skillDescriptionToken = TokenPrefix + "SECONDARY_SPIRIT_PACT_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(SpiritPact)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = SpiritPact.Cooldown,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = true,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
            // Keywords are set after creation here, while Slither, Gourd and Dread Serpent pass
            // theirs inside SkillDefInfo.
            spiritPactDef.keywordTokens = new string[]
            {
                TokenPrefix + "KEYWORD_WEKONOS_PROTECTION",
                TokenPrefix + "KEYWORD_RITUAL_MAGIC",
            };
            spiritPactDef.icon = Modules.Icons.LoadEmbeddedSprite("secondaryability.png");
            Modules.Skills.AddSkillsToFamily(skillLocator.secondary.skillFamily, spiritPactDef);

            // --- Utility: Slither ---
            // Short dash on its own state machine.
            Modules.Prefabs.AddEntityStateMachine(bodyPrefab, "Slither", null, null, true, true);
            // Slither activates on the dedicated Slither machine added just above, so the dash
            // does not occupy the Weapon machine used by the other skills.
            RoR2.Skills.SkillDef slitherDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoSlither",
                skillNameToken = TokenPrefix + "UTILITY_NAME",
                skillDescriptionToken = TokenPrefix + "UTILITY_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(Slither)),
                activationStateMachineName = "Slither",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = Slither.Cooldown,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = true,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
                keywordTokens = new string[] { TokenPrefix + "KEYWORD_INCORPOREAL" }
            });
            slitherDef.icon = Modules.Icons.LoadEmbeddedSprite("slitherability.png");
            Modules.Skills.AddSkillsToFamily(skillLocator.utility.skillFamily, slitherDef);

            // --- Special: Gourd ---
            // Thrown gourd: bounces, then leaves an AoE buff / hazard zone.
            RoR2.Skills.SkillDef gourdDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoGourd",
                skillNameToken = TokenPrefix + "SPECIAL_NAME",
                skillDescriptionToken = TokenPrefix + "SPECIAL_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(Gourd)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = Gourd.Cooldown,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = true,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
                keywordTokens = new string[] { TokenPrefix + "KEYWORD_RITUAL_MAGIC", "KEYWORD_POISON" }
            });
            // KEYWORD_POISON is passed without TokenPrefix, as are KEYWORD_STUNNING on Snake Toss
            // and the passive.
            gourdDef.icon = Modules.Icons.LoadEmbeddedSprite("gourdability.png");
            // Gourd and Dread Serpent are both added to the special family, so they are two
            // choices for the same slot.
            Modules.Skills.AddSkillsToFamily(skillLocator.special.skillFamily, gourdDef);


            // --- Special: Dread Serpent ---
            // Fires a dark serpent. On impact (or when detonated), it creates a fear zone
            // that frightens enemies caught inside.
            RoR2.Skills.SkillDef dreadSerpentDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoDreadSerpent",
                skillNameToken = TokenPrefix + "SPECIAL_DREAD_SERPENT_NAME",
                skillDescriptionToken = TokenPrefix + "SPECIAL_DREAD_SERPENT_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(DreadSerpent)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = DreadSerpent.Cooldown,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = true,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
                keywordTokens = new string[] { TokenPrefix + "KEYWORD_FEAR" }
            });
            dreadSerpentDef.icon = Modules.Icons.LoadEmbeddedSprite("dreadserpentablility.png");
            Modules.Skills.AddSkillsToFamily(skillLocator.special.skillFamily, dreadSerpentDef);

            // --- Special (alt): Dread Serpent Detonate ---
            // Pressing while a serpent is in flight detonates it early at its current position.
            RoR2.Skills.SkillDef detonateDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoDreadSerpentDetonate",
                skillNameToken = TokenPrefix + "SPECIAL_DREAD_SERPENT_NAME",
                skillDescriptionToken = TokenPrefix + "SPECIAL_DREAD_SERPENT_DETONATE_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(DreadSerpentDetonate)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseMaxStock = 1,
                baseRechargeInterval = 45f,
                rechargeStock = 1,
                requiredStock = 0,
                stockToConsume = 0,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = false,
                dontAllowPastMaxStocks = true,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
            // Detonate borrows the serpent's icon, is added to no family, and is handed to
            // DreadSerpent through a static field. With no required or consumed stock it can
            // activate at zero stock, and PrioritySkill lets it interrupt Skill-priority states.
            detonateDef.icon = dreadSerpentDef.icon;
            DreadSerpent.detonateSkillDef = detonateDef;

            // --- Primary: Spitting Cobra ---
            // Create SpittingCobraDef first so the Snake Toss transformation can reference it.
            SpittingCobraDef = ScriptableObject.CreateInstance<Components.SpittingCobraSkillDef>();
            // Created directly as a SpittingCobraSkillDef instead of through CreateSkillDef, and
            // registered explicitly with Content.AddSkillDef below.
            SpittingCobraDef.skillName = "ObrenoSpittingCobra";
            SpittingCobraDef.name = "ObrenoSpittingCobra";
            SpittingCobraDef.skillNameToken = TokenPrefix + "PRIMARY_NAME";
            SpittingCobraDef.skillDescriptionToken = TokenPrefix + "PRIMARY_DESCRIPTION";
            SpittingCobraDef.activationState = new SerializableEntityStateType(typeof(SpittingCobraFire));
            SpittingCobraDef.activationStateMachineName = "Weapon";
            SpittingCobraDef.interruptPriority = InterruptPriority.Skill;
            // Max stock and recharge stock share one value, so a single recharge of ReloadTime
            // refills the whole magazine. With a max of 6, firing down to 0 and waiting one
            // interval returns the stock to 6. resetCooldownTimerOnUse restarts that timer on
            // every shot.
            SpittingCobraDef.baseMaxStock = Tuning.PrimaryMaxStock.Value;
            SpittingCobraDef.baseRechargeInterval = Components.ReloadController.ReloadTime;
            SpittingCobraDef.rechargeStock = Tuning.PrimaryMaxStock.Value;
            SpittingCobraDef.requiredStock = 1;
            SpittingCobraDef.stockToConsume = 1;
            SpittingCobraDef.resetCooldownTimerOnUse = true;
            SpittingCobraDef.fullRestockOnAssign = true;
            SpittingCobraDef.dontAllowPastMaxStocks = true;
            // With mustKeyPress false, a held button keeps firing. Attack speed also shortens the
            // restock because attackSpeedBuffsRestockSpeed is set.
            SpittingCobraDef.mustKeyPress = false;
            SpittingCobraDef.beginSkillCooldownOnSkillEnd = false;
            SpittingCobraDef.isCombatSkill = true;
            SpittingCobraDef.canceledFromSprinting = false;
            SpittingCobraDef.cancelSprintingOnActivation = false;
            SpittingCobraDef.forceSprintDuringState = false;
            SpittingCobraDef.keywordTokens = new string[] { TokenPrefix + "KEYWORD_SERPENTS_BRAND" };
            SpittingCobraDef.attackSpeedBuffsRestockSpeed = true;
            // The icon is assigned after registration, and the same instance is then added to the
            // primary family.
            Modules.Content.AddSkillDef(SpittingCobraDef);
            SpittingCobraDef.icon = Modules.Icons.LoadEmbeddedSprite("primaryability.png");
            Modules.Skills.AddSkillsToFamily(skillLocator.primary.skillFamily, SpittingCobraDef);

            // --- Snake Toss: the reload skill that replaces the primary while reloading ---
            this.ObrenoSnakeTossDef = Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ObrenoSnakeToss",
                skillNameToken = TokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = TokenPrefix + "PASSIVE_DESCRIPTION",
                activationState = new SerializableEntityStateType(typeof(CobraReload)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseMaxStock = 10,
                // No cooldown of its own.
                baseRechargeInterval = 0f,
                rechargeStock = 0,
                requiredStock = 0,
                stockToConsume = 0,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = true,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false,
                keywordTokens = new string[] { "KEYWORD_STUNNING", TokenPrefix + "KEYWORD_STUN_FATIGUE" }
            });

            // Snake Toss is added to no skill family. It is reachable only through the
            // "ObrenoReloading" transformation below. With zero required and consumed stock it
            // can always activate, and PrioritySkill lets it cut into a Skill-priority fire state
            // on the Weapon machine.
            ObrenoSnakeTossDef.icon = Modules.Icons.LoadEmbeddedSprite("snaketoss.png");

            // Talent names and descriptions.
            Modules.Language.Add(TokenPrefix + "TALENT_NAME", "Talent");
            // Talent tokens are registered here instead of in RegisterLanguage. They must exist
            // under these keys for the talent skill definitions below.
            Modules.Language.Add(TokenPrefix + "TALENT_SPIRITS_CHOSEN_NAME", "Spirit's Chosen");
            Modules.Language.Add(TokenPrefix + "TALENT_SPIRITS_CHOSEN_DESCRIPTION", "<style=cIsHealing>Ally hits</style> heal for <style=cIsHealing>12% max health</style>. <style=cIsDamage>Enemy hits</style> deal an additional <style=cIsDamage>6% max health</style> damage. Spirit Pact's damage over time can <style=cIsDamage>crit</style>. Spirit Pact's damage over time and <style=cIsHealing>Ritual Magic</style> last <style=cIsUtility>1s</style> longer.");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_WRATH_NAME", "Wekono's Wrath");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_WRATH_DESCRIPTION", "Snake Toss deals <style=cIsDamage>295% damage</style> and travels <style=cIsUtility>75% faster</style>. It pierces up to <style=cIsUtility>3</style> enemies, dealing <style=cIsDamage>25% more damage</style> and <style=cIsUtility>20% less stun</style> with each pierce.");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_HARVEST_NAME", "Wekono's Harvest");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_HARVEST_DESCRIPTION", "Gourd becomes a <style=cIsDamage>Ripened Gourd</style>. Dread Serpent becomes a <style=cIsDamage>Terror Serpent</style>. Both special skills recharge <style=cIsUtility>20%</style> faster.");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_CURSE_NAME", "Wekono's Curse");
            Modules.Language.Add(TokenPrefix + "TALENT_WEKONOS_CURSE_DESCRIPTION", "Spitting Cobra applies <style=cIsDamage>2 Serpent's Brand</style>. Branded enemies share more damage with nearby enemies, and branded deaths spread half their stacks.");

            // Talent variants live in the extra Talent skill slot.
            Modules.Skills.AddSkillsToFamily(
                talentSlot.skillFamily,
                MakeTalentSkill("ObrenoSpiritsChosen", TokenPrefix + "TALENT_SPIRITS_CHOSEN_NAME", TokenPrefix + "TALENT_SPIRITS_CHOSEN_DESCRIPTION", "spiritschosentalent.png", TokenPrefix + "KEYWORD_RITUAL_MAGIC", TokenPrefix + "KEYWORD_WEKONOS_PROTECTION"),
                MakeTalentSkill("ObrenoWekonosWrath", TokenPrefix + "TALENT_WEKONOS_WRATH_NAME", TokenPrefix + "TALENT_WEKONOS_WRATH_DESCRIPTION", "wekonoswrathtalent.png"),
                MakeTalentSkill("ObrenoWekonosHarvest", TokenPrefix + "TALENT_WEKONOS_HARVEST_NAME", TokenPrefix + "TALENT_WEKONOS_HARVEST_DESCRIPTION", "ripenedgourdtalent.png", TokenPrefix + "KEYWORD_RIPENED_GOURD", TokenPrefix + "KEYWORD_TERROR_SERPENT"),
                MakeTalentSkill("ObrenoWekonosCurse", TokenPrefix + "TALENT_WEKONOS_CURSE_NAME", TokenPrefix + "TALENT_WEKONOS_CURSE_DESCRIPTION", "wekonoscursetalent.png", TokenPrefix + "KEYWORD_WEKONOS_CURSE"));

            // Transformation that swaps the primary to Snake Toss while reloading.
            SkillTransformationController primaryTransformation;
            // An existing controller named "ObrenoReloading" is reused instead of adding a
            // second one. The relationship below is appended to its list each time this runs.
            if (!SkillTransformationController.TryFindByCustomName(bodyPrefab, "ObrenoReloading", out primaryTransformation) || primaryTransformation == null)
            {
                primaryTransformation = bodyPrefab.AddComponent<SkillTransformationController>();
            }
            // The name is written after the lookup so that a newly added controller can be found
            // by TryFindByCustomName the next time this runs.
            primaryTransformation.customName = "ObrenoReloading";
            if (primaryTransformation.transformationSkillDefs == null)
            {
                primaryTransformation.transformationSkillDefs = new System.Collections.Generic.List<SkillTransformationController.SkillDefRelationship>();
            }
            // Registers Snake Toss as the override for the primary at Upgrade priority. The
            // skillDef reference must be the same SpittingCobraDef instance that was added to the
            // primary family.
            primaryTransformation.transformationSkillDefs.Add(new SkillTransformationController.SkillDefRelationship
            {
                skillDef = SpittingCobraDef,
                overrideSkillDef = ObrenoSnakeTossDef,
                priority = GenericSkill.SkillOverridePriority.Upgrade
            });

            // The passive entry reuses the Snake Toss name, description and icon, so the loadout
            // shows the reload throw as the passive. Its keyword is KEYWORD_STUNNING without
            // TokenPrefix.
            skillLocator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = TokenPrefix + "PASSIVE_NAME",
                skillDescriptionToken = TokenPrefix + "PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_STUNNING",
                icon = Modules.Icons.LoadEmbeddedSprite("snaketoss.png")
            };
        }
        /// <summary>
        /// Multiplies by 100 and keeps at most one decimal, with no trailing zero: 1.0 gives "100",
        /// 1.275 gives "127.5" and 0.333 gives "33.3".
        /// </summary>
        private static string Percent(float coefficient)
        {
            return (coefficient * 100f).ToString("0.#");
        }

        /// <summary>
        /// Talents are loadout choices, not usable skills: they enter the Idle state on the Weapon
        /// machine, are not combat skills, and need no stock. A call without keywords gets an empty
        /// params array, so the null check only matters when null is passed explicitly.
        /// </summary>
        private SkillDef MakeTalentSkill(string skillName, string nameToken, string descriptionToken, string iconName, params string[] keywordTokens)
        {
            return Modules.Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = skillName,
                skillNameToken = nameToken,
                skillDescriptionToken = descriptionToken,
                skillIcon = Modules.Icons.LoadEmbeddedSprite(iconName),
                keywordTokens = keywordTokens ?? System.Array.Empty<string>(),
                activationState = new SerializableEntityStateType(typeof(EntityStates.Idle)),
                activationStateMachineName = "Weapon",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = 0f,
                rechargeStock = 0,
                requiredStock = 0,
                stockToConsume = 0,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = true,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });
        }

        /// <summary>
        /// Picks the display from three sources in order: the bundle's display prefab, then a clone
        /// of the body's CharacterModel object, then Commando's display. Only the last branch can
        /// throw.
        /// </summary>
        private void CreateDisplay()
        {
            AssetBundle bundle = Modules.Asset.LoadAssetBundle("obrenoassetbundle");
            GameObject bundleDisplay = bundle ? bundle.LoadAsset<GameObject>(DisplayName) : null;
            // The bundle display keeps the scale that SetupDisplayPrefab gives it.
            if (bundleDisplay)
            {
                displayPrefab = PrefabAPI.InstantiateClone(bundleDisplay, DisplayName, false);
                SetupDisplayPrefab(displayPrefab);
                Log.Message("Loaded Mal'Damba display prefab from bundle.");
                return;
            }

            // Reached when the bundle or its display asset is missing. prefabCharacterModel is the
            // bundle model, or Commando's model when SetupModel fell back.
            if (prefabCharacterModel)
            {
                // The root is made a prefab like the other branches' clones; a plain new object
                // would go at the next scene load.
                GameObject root = new GameObject(DisplayName);
                displayPrefab = PrefabAPI.InstantiateClone(root, DisplayName, false);
                // Only the temporary scene object is destroyed; the prefab clone made from it
                // stays.
                UnityEngine.Object.Destroy(root);
                // The model object is cloned as a prefab and parented under the root, keeping its
                // own local transform.
                GameObject model = PrefabAPI.InstantiateClone(prefabCharacterModel.gameObject, "ObrenoDisplayModel", false);
                model.transform.SetParent(displayPrefab.transform, false);
                SetupDisplayPrefab(displayPrefab);
                // The clone already has the body's size; the display scale is only for the
                // imported bundle display.
                displayPrefab.transform.localScale = Vector3.one;
                return;
            }

            // Loaded synchronously: WaitForCompletion blocks until the addressable asset is ready.
            GameObject commandoDisplay = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab").WaitForCompletion();
            if (!commandoDisplay)
            {
                throw new System.InvalidOperationException("Could not load the Commando display.");
            }
            displayPrefab = PrefabAPI.InstantiateClone(commandoDisplay, DisplayName, false);
            SetupDisplayPrefab(displayPrefab);
            // Commando's display keeps its own size; the display scale is only for the imported
            // bundle display.
            displayPrefab.transform.localScale = commandoDisplay.transform.localScale;
        }

        /// <summary>
        /// Used by all three display branches. It sets the bundle display scale, links the preview
        /// controller to the body, makes sure a CharacterModel exists with no body attached, and
        /// adds the display animation component once. A null display is returned unchanged.
        /// </summary>
        private void SetupDisplayPrefab(GameObject display)
        {
            if (!display)
            {
                return;
            }

            // Callers that build a non-bundle display overwrite this scale right after this call,
            // so their assignment must stay after it.
            display.transform.localScale = Vector3.one * RuntimeModelScale * DisplayScaleMultiplier;

            CharacterSelectSurvivorPreviewDisplayController preview = display.GetComponent<CharacterSelectSurvivorPreviewDisplayController>();
            if (!preview)
            {
                preview = display.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            }
            preview.bodyPrefab = bodyPrefab;

            // Children are searched, inactive ones included, before a model is added to the root.
            // Clearing body leaves the display's model with no body attached.
            CharacterModel displayModel = display.GetComponentInChildren<CharacterModel>(true);
            if (!displayModel)
            {
                displayModel = display.AddComponent<CharacterModel>();
            }
            displayModel.body = null;

            if (!display.GetComponent<ObrenoDisplayAnimation>())
            {
                display.AddComponent<ObrenoDisplayAnimation>();
            }
        }

        /// <summary>
        /// Clones a Commando-based master named ObrenoMonsterMaster for this body, so it needs
        /// bodyPrefab to be set.
        /// </summary>
        private void InitializeCharacterMaster()
        {
            // Cloned from the vanilla Commando master so AI can pilot us if needed.
            Modules.Prefabs.CloneDopplegangerMaster(bodyPrefab, "ObrenoMonsterMaster", "Commando");
        }

        /// <summary>
        /// Builds the survivor definition from the body and display prefabs and adds it to content,
        /// so both prefabs must be set before it runs.
        /// </summary>
        private void RegisterSurvivor()
        {
            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = new Color(0.45f, 0.75f, 0.3f);
            survivorDef.cachedName = "Obreno";
            survivorDef.displayNameToken = TokenPrefix + "NAME";
            survivorDef.descriptionToken = TokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = TokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = TokenPrefix + "OUTRO_FAILURE";
            // desiredSortPosition sets where the survivor appears relative to the others in
            // character select. With no unlockableDef, no unlock is needed to pick it.
            survivorDef.desiredSortPosition = 100f;
            survivorDef.unlockableDef = null;

            Modules.Content.AddSurvivorDef(survivorDef);
            Log.Message("Registered the Mal'Damba survivor.");
        }
    }
}
