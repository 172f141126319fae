// Stand-in for the game's character model parts (hurt boxes, locators, model, skins, target search); not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        /// <summary>
        /// Only Normal exists in this stub; the game's enum also has SniperTarget, Weak and
        /// Barrier.
        /// </summary>
        public enum DamageModifier { Normal }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public int indexInGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        [SerializeField] int deactivatorCounter;

        // Above zero its hurt boxes' objects are off (no hits, no queries); back at zero they are on.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                bool wasOff = deactivatorCounter > 0;
                deactivatorCounter = value;
                if (wasOff == value > 0) return;
                foreach (HurtBox hurtBox in hurtBoxes ?? Array.Empty<HurtBox>())
                    if (hurtBox) hurtBox.gameObject.SetActive(value <= 0);
            }
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public void AddChild(string childName, Transform child)
        {
            Array.Resize(ref transformPairs, transformPairs.Length + 1);
            transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = childName, transform = child };
        }

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        [SerializeField] internal ChildLocator childLocator;

        // Reads each hurt box's position, so a destroyed one throws (as the game does); kept out of line for patches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNearestHurtBoxDistance(Vector3 position)
        {
            float nearest = float.PositiveInfinity;
            HurtBoxGroup group = GetComponent<HurtBoxGroup>();
            if (!group || group.hurtBoxes == null) return nearest;
            foreach (HurtBox hurtBox in group.hurtBoxes)
                nearest = Mathf.Min(nearest, Vector3.Distance(hurtBox.transform.position, position));
            return nearest;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        /// <summary>
        /// This stub applies only the skin's renderer materials, shadow modes and mesh swaps; the
        /// game's skins also switch objects on and off and replace projectile ghosts and minion
        /// skins, which the empty structs below cannot carry.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            SkinDef skin = skins != null && skinIndex >= 0 && skinIndex < skins.Length ? skins[skinIndex] : null;
            if (!skin) return;
            SkinDefParams p = skin.skinDefParams;
            Transform root = skin.rootObject ? skin.rootObject.transform : transform;
            CharacterModel model = GetComponent<CharacterModel>();
            if (p)
            {
                foreach (CharacterModel.RendererInfo info in p.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
                {
                    Renderer r = Here(info.renderer, root);
                    if (!r) continue;
                    r.sharedMaterial = info.defaultMaterial;
                    r.shadowCastingMode = info.defaultShadowCastingMode;
                    if (model)
                        for (int i = 0; i < model.baseRendererInfos.Length; i++)
                            if (model.baseRendererInfos[i].renderer == r) model.baseRendererInfos[i].defaultMaterial = info.defaultMaterial;
                }
                foreach (SkinDefParams.MeshReplacement m in p.meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
                    if (Here(m.renderer, root) is SkinnedMeshRenderer smr && smr) smr.sharedMesh = m.mesh;
            }
        }

        // The skin names parts of the model it was made on: find the part at the same path under this model.
        T Here<T>(T part, Transform root) where T : Component
        {
            if (!part) return null;
            var names = new List<string>();
            for (Transform t = part.transform; t != root; t = t.parent)
            {
                if (!t) return null;
                names.Insert(0, t.name);
            }
            Transform here = transform;
            foreach (string n in names)
                if (!(here = here.Find(n))) return null;
            return here.GetComponent<T>();
        }
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public string nameToken;
        public SkinDefParams skinDefParams;

        // The stand-in's own Awake has nothing to prepare; hooks still run around it.
        void Awake() => global::On.RoR2.SkinDef.RunAwake(this, s => { });
    }

    public class SkinDefParams : ScriptableObject
    {
        /// <summary>
        /// Empty in this stub and never read; in the game an activation names an object and whether
        /// the skin turns it on.
        /// </summary>
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
    }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public GameObject bodyPrefab;
    }

    // Bullseye hurt boxes of live bodies on the masked teams, within distance and angle of the search ray, in sight.
    public class BullseyeSearch
    {
        /// <summary>
        /// The game's enum also has None and DistanceAndAngle; this stub sorts only by distance or
        /// angle.
        /// </summary>
        public enum SortMode { Distance, Angle }

        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;

        struct Candidate { public HurtBox hurtBox; public float distance, angle; }
        List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            candidates = new List<Candidate>();
            foreach (HurtBox hurtBox in StandIn.World.LiveComponents<HurtBox>())
            {
                HealthComponent health = hurtBox.healthComponent;
                CharacterBody body = health ? health.body : null;
                if (!hurtBox.isBullseye || !body || !body.teamComponent || !teamMaskFilter.HasTeam(body.teamComponent.teamIndex)) continue;
                Vector3 to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude;
                float angle = searchDirection.sqrMagnitude > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0f &&
                    Physics.Raycast(searchOrigin, to / distance, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add(new Candidate { hurtBox = hurtBox, distance = distance, angle = angle });
            }
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(c => c.angle).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) =>
            candidates.RemoveAll(c => c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToArray();
    }
}
