/*
 * Spawns a temporary area that repeatedly applies fear to living enemies inside its radius who can
 * be reached by an unblocked line, and plays its growing and fading look. Spawn creates the
 * object, takes the team from the owner's body (Player if there is none), applies the talent bonus
 * and builds the visual. FixedUpdate runs only on the server: it grows the visual, fades it near
 * the end, destroys the zone once its duration is up, and otherwise calls Tick every TickInterval.
 * Every material the zone creates is recorded so that OnDestroy can release it.
 */
using System.Collections.Generic;
using RoR2;
using DorriZo;
using DorriZo.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
    public class FearZone : MonoBehaviour
    {
        public const float DefaultRadius = 12f;
        public const float DefaultDuration = 4f;
        public const float FearDuration = 2f;
        public const float TickInterval = 0.1f;

        public GameObject owner;
        public TeamIndex ownerTeam = TeamIndex.Player;
        public float radius = DefaultRadius;
        public float duration = DefaultDuration;
        public float fearDuration = FearDuration;

        private float lifetime;
        private float tickTimer;
        private readonly HashSet<CharacterBody> feared = new HashSet<CharacterBody>();
        private Transform visualTransform;
        private float visualGrowDuration = 1.0f;
        private Vector3 visualTargetScale;
        private Light visualLight;
        private float visualLightIntensity;
        private float visualFadeDuration = 0.75f;
        private readonly List<Renderer> fadeRenderers = new List<Renderer>();
        private readonly List<float> fadeBaseAlphas = new List<float>();
        private readonly List<Material> createdMaterials = new List<Material>();
        private static Texture2D dreadSerpentRemapTexture;

        /// <summary>
        /// Returns the configured zone. The radius and duration arguments replace the defaults
        /// before any talent bonus is applied.
        /// </summary>
        public static FearZone Spawn(Vector3 position, GameObject owner, float radius, float duration)
        {
            GameObject go = new GameObject("ObrenoFearZone");
            go.transform.position = position;
            FearZone zone = go.AddComponent<FearZone>();
            zone.owner = owner;
            CharacterBody ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            zone.ownerTeam = ownerBody != null && ownerBody.teamComponent != null ? ownerBody.teamComponent.teamIndex : TeamIndex.Player;
            zone.radius = radius;
            zone.duration = duration;
            // With the talent, a default zone of radius 12 and duration 4 becomes radius 15.6 (12
            // × 1.3) and duration 5, with each fear application lasting 3 seconds instead of 2.
            if (TalentSystem.IsSelected(ownerBody, ObrenoTalent.WekonosHarvest))
            {
                zone.radius *= 1.3f;
                zone.duration += 1f;
                zone.fearDuration = 3f;
            }
            ActivationLog.AoE("INIT", "FearZone", position, zone.radius, zone.duration, 0f, zone.ownerTeam);
            zone.BuildVisual();
            return zone;
        }

        /// <summary>
        /// Builds the 64×1 gradient only once and keeps it in a static field, so every zone shares
        /// one texture. OnDestroy never releases it because it is not in createdMaterials.
        /// </summary>
        private static Texture2D GetDreadSerpentRemapTexture()
        {
            if (dreadSerpentRemapTexture != null)
                return dreadSerpentRemapTexture;

            Color warm = new Color(0.28f, 0.08f, 0.52f, 0.45f);
            Color deep = new Color(0.07f, 0.01f, 0.16f, 0.85f);
            int width = 64;
            dreadSerpentRemapTexture = new Texture2D(width, 1, TextureFormat.RGBA32, false);
            dreadSerpentRemapTexture.name = "ObrenoDreadSerpentRemap";
            dreadSerpentRemapTexture.wrapMode = TextureWrapMode.Clamp;
            dreadSerpentRemapTexture.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[width];
            for (int i = 0; i < width; i++)
            {
                // t runs from 0 at pixel 0 to 1 at pixel 63, so the first pixel is exactly warm
                // and the last exactly deep.
                float t = i / (float)(width - 1);
                pixels[i] = Color.Lerp(warm, deep, t);
            }

            dreadSerpentRemapTexture.SetPixels(pixels);
            // Uploads the pixels with no mipmaps and leaves the texture readable.
            dreadSerpentRemapTexture.Apply(false, false);
            return dreadSerpentRemapTexture;
        }

        /// <summary>
        /// Adds a collider-free sphere inside the indicator with a gradient-remap material. Its
        /// renderer is registered for fading with a base alpha of 1. Returns null if the primitive
        /// has no renderer.
        /// </summary>
        private Renderer CreateCloudRemapSphere(Transform parent, string name, float scale)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = name;
            sphere.transform.SetParent(parent, false);
            sphere.transform.localPosition = Vector3.zero;
            sphere.transform.localScale = Vector3.one * scale;

            // Removing the collider keeps the visual sphere from acting as physics geometry near
            // the zone.
            Collider collider = sphere.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);

            Renderer renderer = sphere.GetComponent<Renderer>();
            if (renderer == null)
                return null;

            // Falls back through two shader lookups and then a default sprite shader, so a
            // material is always made even if the remap shader is not found.
            Shader cloudRemapShader = LegacyShaderAPI.Find("Hopoo Games/FX/Cloud Remap");
            if (cloudRemapShader == null)
                cloudRemapShader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            if (cloudRemapShader == null)
                cloudRemapShader = Shader.Find("Sprites/Default");

            Material material = new Material(cloudRemapShader);
            // Recorded so that OnDestroy can release it along with the zone.
            createdMaterials.Add(material);
            material.SetTexture("_RemapTex", GetDreadSerpentRemapTexture());
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_InvFade"))
                material.SetFloat("_InvFade", 0f);
            if (material.HasProperty("_Boost"))
                material.SetFloat("_Boost", 1f);
            if (material.HasProperty("_AlphaBoost"))
                material.SetFloat("_AlphaBoost", 1f);
            if (material.HasProperty("_AlphaBias"))
                material.SetFloat("_AlphaBias", 0f);
            material.EnableKeyword("FRESNEL");
            if (material.HasProperty("_FresnelPower"))
                material.SetFloat("_FresnelPower", 1.5f);
            if (material.HasProperty("_Cull"))
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);

            // Standard alpha blending with depth writes off and culling off. This lets the sphere
            // appear as a translucent volume from inside and outside, drawn in the transparent
            // queue.
            if (material.HasProperty("_SrcBlend"))
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend"))
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite"))
                material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_InternalSimpleBlendMode"))
                material.SetFloat("_InternalSimpleBlendMode", 0f);

            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            renderer.material = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            fadeRenderers.Add(renderer);
            // fadeRenderers and fadeBaseAlphas are only appended together here, so index i in one
            // list matches index i in the other.
            fadeBaseAlphas.Add(1f);

            return renderer;
        }

        /// <summary>
        /// Builds the look from a loaded indicator prefab, parented to the zone so it is destroyed
        /// with it. Any exception is only logged. The zone still works without a visual, because
        /// visualTransform stays null and FixedUpdate then skips the scaling.
        /// </summary>
        private void BuildVisual()
        {
            try
            {
                var loader = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab");
                // Blocks until the prefab is loaded, so the visual exists before Spawn returns.
                GameObject prefab = loader.WaitForCompletion();
                if (prefab == null)
                {
                    Log.Warning("FearZone visual prefab was null.");
                    return;
                }

                GameObject indicator = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity, transform);
                indicator.name = "DreadSerpentAoeVisual";
                indicator.transform.localPosition = Vector3.zero;

                // Strips networking, scale animation, light flicker and particles from the copy.
                // This leaves the zone's own FixedUpdate as the only thing driving its scale and
                // light.
                DestroyComponent<NetworkIdentity>(indicator);
                DestroyComponent<NetworkedBodyAttachment>(indicator);
                DestroyComponent<ObjectScaleCurve>(indicator);
                DestroyComponent<FlickerLight>(indicator);
                DestroyComponent<ParticleSystem>(indicator);

                MonoBehaviour[] behaviours = indicator.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (behaviour == null)
                        continue;

                    string typeName = behaviour.GetType().Name;
                    // Compared by type name, so these behaviours are removed without referencing
                    // their types directly.
                    if (typeName == "LightIntensityCurve" || typeName == "RotateAroundAxis")
                        UnityEngine.Object.Destroy(behaviour);
                }

                Renderer[] renderers = indicator.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                        continue;

                    // The tinted clones are not added to fadeRenderers, so only the sphere and the
                    // light fade out.
                    // The shared materials are cloned below; reading .materials would leave a
                    // further instance of each behind.
                    Material[] materials = renderer.sharedMaterials;
                    for (int j = 0; j < materials.Length; j++)
                    {
                        Material material = materials[j];
                        if (material == null)
                            continue;

                        // Each clone is tinted and tracked in createdMaterials for release in
                        // OnDestroy.
                        Material clone = new Material(material);
                        createdMaterials.Add(clone);
                        Color color = new Color(0.35f, 0.08f, 0.6f, 1f);
                        if (clone.HasProperty("_TintColor"))
                            clone.SetColor("_TintColor", color);
                        if (clone.HasProperty("_Color"))
                            clone.SetColor("_Color", color);
                        if (clone.HasProperty("_EmissionColor"))
                        {
                            clone.EnableKeyword("_EMISSION");
                            clone.SetColor("_EmissionColor", color * 1.1f);
                        }
                        materials[j] = clone;
                    }

                    // Assigns the array of clones, so the prefab's shared materials are left
                    // unchanged.
                    renderer.materials = materials;
                }

                CreateCloudRemapSphere(indicator.transform, "DreadSerpentAoeInnerGradient", 0.96f);

                // Add purple point light
                GameObject lightGo = new GameObject("DreadSerpentAoeLight");
                lightGo.transform.SetParent(indicator.transform, false);
                Light pointLight = lightGo.AddComponent<Light>();
                pointLight.type = LightType.Point;
                pointLight.color = new Color(0.7f, 0.25f, 1f, 1f);
                pointLight.intensity = 7f;
                // The light reaches three times the zone radius. Its starting intensity is saved
                // so the fade can scale it back down.
                pointLight.range = radius * 3f;
                visualLight = pointLight;
                visualLightIntensity = pointLight.intensity;

                // For the default radius 12 the indicator grows to local scale 36. Mathf.Max keeps
                // it at least 1 for very small radii.
                float scale = Mathf.Max(1f, radius * 3f);
                visualTargetScale = Vector3.one * scale;
                visualTransform = indicator.transform;
                // Starts collapsed; FixedUpdate grows it from zero.
                visualTransform.localScale = Vector3.zero;
                Log.Debug("AoE", "FearZone visual spawned: vagrant+void scale=" + scale);
            }
            catch (System.Exception exception)
            {
                Log.Warning("FearZone visual failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Searches the object and all its children, including inactive ones. Unity carries out the
        /// destruction later in the frame, not at once.
        /// </summary>
        private void DestroyComponent<T>(GameObject obj) where T : Component
        {
            if (obj == null)
                return;

            T[] components = obj.GetComponentsInChildren<T>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] != null)
                    UnityEngine.Object.Destroy(components[i]);
            }
        }

        /// <summary>
        /// Everything here, visuals included, is skipped when not running as server.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            lifetime += Time.fixedDeltaTime;

            if (visualTransform != null)
            {
                float t = Mathf.Clamp01(lifetime / visualGrowDuration);
                // Ease-out curve over visualGrowDuration. Halfway through, at t = 0.5, eased = 1 −
                // 0.25 = 0.75, so most of the growth happens early. After one second the scale
                // stays at its target.
                float eased = 1f - (1f - t) * (1f - t);
                visualTransform.localScale = Vector3.LerpUnclamped(Vector3.zero, visualTargetScale, eased);
            }

            // With the default duration of 4, fading starts at 3.25 s. At 3.625 s, fadeT = 1 −
            // 0.375 / 0.75 = 0.5, so alpha and light intensity are halved.
            float visualFadeStart = duration - visualFadeDuration;
            if (lifetime >= visualFadeStart)
            {
                float fadeT = Mathf.Clamp01(1 - (lifetime - visualFadeStart) / visualFadeDuration);
                for (int i = 0; i < fadeRenderers.Count; i++)
                {
                    Renderer renderer = fadeRenderers[i];
                    if (renderer == null || renderer.material == null)
                        continue;

                    Material material = renderer.material;
                    // The 0.2 fallback applies only if the two lists ever fall out of step.
                    float baseAlpha = i < fadeBaseAlphas.Count ? fadeBaseAlphas[i] : 0.2f;
                    if (material.HasProperty("_TintColor"))
                    {
                        Color tint = material.GetColor("_TintColor");
                        tint.a = baseAlpha * fadeT;
                        material.SetColor("_TintColor", tint);
                    }
                    if (material.HasProperty("_Color"))
                    {
                        Color color = material.GetColor("_Color");
                        color.a = baseAlpha * fadeT;
                        material.SetColor("_Color", color);
                    }
                }

                if (visualLight != null)
                    visualLight.intensity = visualLightIntensity * fadeT;
            }

            // The end check comes before the tick, so no fear is applied on the step when the zone
            // expires.
            if (lifetime >= duration)
            {
                ActivationLog.AoE("END", "FearZone", transform.position, radius, duration, lifetime, ownerTeam);
                Destroy(gameObject);
                return;
            }

            tickTimer += Time.fixedDeltaTime;
            if (tickTimer < TickInterval)
                return;

            // Subtracting rather than resetting carries the leftover time forward, so ticks
            // average one per TickInterval whatever the fixed step is.
            tickTimer -= TickInterval;
            Tick();
        }

        // The zone's material copies are its own; they go with it.
        private void OnDestroy()
        {
            // Covers the sphere material and every tinted clone.
            for (int i = 0; i < createdMaterials.Count; i++)
                if (createdMaterials[i] != null) Destroy(createdMaterials[i]);
        }

        /// <summary>
        /// Queries all colliders within the radius and keeps only hurtboxes of living bodies that
        /// are neither on the owner's team nor neutral. A body reached by more than one hurtbox
        /// collider is passed to ApplyFear once per collider. Each application uses the zone centre
        /// as the point to flee from.
        /// </summary>
        private void Tick()
        {
            Collider[] colliders = Physics.OverlapSphere(transform.position, radius);
            for (int i = 0; i < colliders.Length; i++)
            {
                HurtBox hurtbox = colliders[i].GetComponent<HurtBox>();
                if (hurtbox == null || hurtbox.healthComponent == null || hurtbox.healthComponent.body == null)
                    continue;

                CharacterBody body = hurtbox.healthComponent.body;
                if (body == null || body.teamComponent == null)
                    continue;

                if (!body.healthComponent.alive || body.teamComponent.teamIndex == ownerTeam || body.teamComponent.teamIndex == TeamIndex.Neutral)
                    continue;

                if (!HasLineOfSight(transform.position, body.corePosition))
                    continue;

                feared.Add(body);
                FearSystem.ApplyFear(body, owner, fearDuration, transform.position);
            }
        }

        /// <summary>
        /// Checks only the world layer, so characters and other objects never block the line. The
        /// ray stops 0.05 short of the target so a surface right at the target does not count.
        /// Points closer than 0.001 count as visible, which also avoids dividing by zero.
        /// </summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= 0.001f)
                return true;

            return !Physics.Raycast(from, delta / distance, distance - 0.05f, LayerIndex.world.mask);
        }
    }
}
