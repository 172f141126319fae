/*
 * Creates a ground zone through Spawn, which reads the owner's team and the WekonosHarvest talent,
 * enlarges and strengthens the zone when that talent is selected, then builds the visual from the
 * scaled radius. The visual is a copy of an addressable puddle prefab with its gameplay components
 * removed and its parts tinted green, or a faint cylinder if that fails; only the prefab path
 * registers materials, particles and decals for fading. On the server, FixedUpdate counts the
 * zone's life, runs Tick every TickInterval seconds until duration is reached, then fades the
 * visual over FadeDuration and destroys the object. Each Tick grants Ritual Magic to living bodies
 * on the owner's team within the radius and damages living bodies of other non-neutral teams,
 * adding venom unless the zone is ripened.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using ThreeEyedGames;
using DorriZo.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
    // Ground AoE deployed by Ijfű Bomba: friendlies are granted Ritual Magic, enemies are damaged.
    public class GourdZone : MonoBehaviour
    {
        public GameObject owner;
        /// <summary>
        /// Player is kept when the owner has no body or no team component.
        /// </summary>
        public TeamIndex ownerTeam = TeamIndex.Player;
        public float radius = DefaultRadius;
        public float duration = DefaultDuration;
        public const float DefaultRadius = 8f;
        public const float DefaultDuration = 4.8f;
        /// <summary>
        /// With the 4.8 s default duration, about 24 ticks run before the fade starts; no ticks run
        /// during the fade.
        /// </summary>
        public const float TickInterval = 0.2f;
        public const float TickDamageCoefficient = 0.20f;
        /// <summary>
        /// Used only by unripened zones; ripened ticks use 0.15.
        /// </summary>
        public const float ProcCoefficient = 0.20f;
        public const float WeakenDuration = 0.40f;
        public const float RitualMagicPerTickFraction = 0.012f;
        /// <summary>
        /// Seconds from expiry to destruction, so a default zone exists for about 4.8 + 1.2 = 6 s
        /// in total.
        /// </summary>
        public const float FadeDuration = 1.2f;

        private float lifetime;
        /// <summary>
        /// Carries the remainder past each TickInterval so tick spacing does not drift.
        /// </summary>
        private float tickTimer;
        private CharacterBody ownerBody;
        /// <summary>
        /// Set by Spawn from the WekonosHarvest talent; it changes radius, tick damage, proc
        /// coefficient, crits, damage colour and type, stack limits and venom.
        /// </summary>
        private bool ripened;
        private float tickDamageCoefficient = TickDamageCoefficient;
        private int gourdMaxStacks = RitualMagicController.GourdMaxStacks;
        /// <summary>
        /// Filled only by TintGreen with per-zone copies or found objects, faded by
        /// ApplyVisualAlpha; the materials are destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> fadeMaterials = new List<Material>();
        private readonly List<ParticleSystem> fadeParticles = new List<ParticleSystem>();
        private readonly List<Decal> fadeDecals = new List<Decal>();
        /// <summary>
        /// Once true, ticking stops and FixedUpdate only advances fadeAge.
        /// </summary>
        private bool expiring;
        private float fadeAge;

        public static GourdZone Spawn(Vector3 position, GameObject owner, float radius, float duration)
        {
            var go = new GameObject("ObrenoGourdZone");
            go.transform.position = position;
            var zone = go.AddComponent<GourdZone>();
            zone.owner = owner;
            zone.ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
            zone.ownerTeam = zone.ownerBody != null && zone.ownerBody.teamComponent != null
                ? zone.ownerBody.teamComponent.teamIndex : TeamIndex.Player;
            zone.radius = radius;
            zone.duration = duration;
            bool ripened = TalentSystem.IsSelected(zone.ownerBody, ObrenoTalent.WekonosHarvest);
            zone.ripened = ripened;
            // Ripening scales the radius by 1.3 (8 becomes 10.4), doubles the tick coefficient
            // from 0.2 to 0.4 and sets both stack limits to 2.
            if (ripened)
            {
                zone.radius *= 1.3f;
                zone.tickDamageCoefficient = 0.4f;
                zone.gourdMaxStacks = 2;
            }
            // The log gets the scaled radius but the duration as passed, which ripening does not
            // change.
            ActivationLog.AoE("INIT", "GourdZone", position, zone.radius, duration, 0f,
                zone.ownerTeam);
            // Runs after ripening, so the visual is sized from the final radius.
            zone.BuildVisual();
            return zone;
        }

        private void BuildVisual()
        {
            // A non-null result means the puddle copy is already parented under this zone; the
            // cylinder is built only when that path fails.
            if (TryBuildLunarPuddleVisual() != null) return;

            var visual = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            visual.name = "GourdZoneVisual";
            visual.transform.SetParent(transform, false);
            visual.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            // Unity's cylinder is 1 unit wide and 2 tall, so this gives a disc of diameter radius
            // × 2 (16 for radius 8) and height 0.04.
            visual.transform.localScale = new Vector3(radius * 2f, 0.02f, radius * 2f);

            Collider col = visual.GetComponent<Collider>();
            // CreatePrimitive adds a collider; removing it keeps the disc from blocking movement
            // or appearing in Tick's overlap query.
            if (col != null) Destroy(col);

            Renderer rend = visual.GetComponent<Renderer>();
            if (rend != null)
            {
                // These blend, ZWrite and keyword settings put the Standard shader into
                // alpha-blended transparency, in the transparent render queue. This material
                // is not registered in fadeMaterials, so ApplyVisualAlpha leaves it alone.
                Material mat = new Material(Shader.Find("Standard"));
                Color c = new Color(0.35f, 0.9f, 0.35f, 0.12f);
                mat.SetColor("_Color", c);
                mat.SetFloat("_Mode", 3f);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                rend.material = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
        }

        private GameObject TryBuildLunarPuddleVisual()
        {
            try
            {
                var op = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(
                    "RoR2/Base/LunarExploder/LunarExploderProjectileDotZone.prefab");
                // WaitForCompletion blocks until the load finishes; an exception from here or any
                // later step falls to the catch, which returns null so the cylinder is used.
                GameObject prefab = op.WaitForCompletion();
                if (prefab == null) return null;

                GameObject visual = Instantiate(prefab, transform.position, Quaternion.identity, transform);
                visual.name = "GourdZoneLunarPuddleVisual";
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                // Strip gameplay components: this is visual only.
                DestroyComponent<RoR2.Projectile.ProjectileDotZone>(visual);
                DestroyComponent<RoR2.Projectile.ProjectileDamage>(visual);
                DestroyComponent<RoR2.Projectile.ProjectileController>(visual);
                DestroyComponent<HitBoxGroup>(visual);
                DestroyComponent<TeamFilter>(visual);
                DestroyComponent<UnityEngine.Networking.NetworkIdentity>(visual);
                DestroyComponent<RoR2.Projectile.ProjectileSimple>(visual);
                DestroyComponent<DestroyOnTimer>(visual);
                // Scale is radius / 5 with a floor of 0.5: radius 8 gives 1.6, the ripened 10.4
                // gives 2.08, radius 2 is raised to 0.5; height stays 1.
                float scale = Mathf.Max(0.5f, radius / 5f);
                visual.transform.localScale = new Vector3(scale, 1f, scale);

                // Remove lights (we tint everything green instead).
                var lights = visual.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                {
                    if (lights[i] != null) Destroy(lights[i].gameObject);
                }
                // Remove the AreaIndicator child team indicators and the Fire child.
                var children = visual.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < children.Length; i++)
                {
                    if (children[i] == null) continue;
                    // Destroy takes effect at the end of the frame, so TintGreen below still finds
                    // decals and particles under these children; the fade loops skip entries that
                    // have since become null.
                    if (children[i].name.StartsWith("TeamAreaIndicator") || children[i].name.StartsWith("Fire"))
                        Destroy(children[i].gameObject);
                }
                TintGreen(visual);
                return visual;
            }
            catch (System.Exception e)
            {
                Log.Warning($"GourdZone lunar puddle visual failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Writes one colour to every colour slot the shader has; intensity scales RGB but not
        /// alpha, so 2.2 gives (0.77, 2.2, 0.99, 1), values above 1 for an HDR colour, and the
        /// emission keyword must be on for the emission colour to show.
        /// </summary>
        private static void SetGreen(Material mat, float intensity)
        {
            if (mat == null) return;
            Color green = new Color(0.35f * intensity, 1.0f * intensity, 0.45f * intensity, 1f);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", green);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", green);
            if (mat.HasProperty("_HDRColor")) mat.SetColor("_HDRColor", green);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", green);
            }
        }

        private void TintGreen(GameObject visual)
        {
            if (visual == null) return;
            Material crocoDecal = null;
            try
            {
                var op = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(
                    "RoR2/Base/Croco/matCrocoGooDecal.mat");
                // A failed or null load leaves crocoDecal null, and each decal then gets a
                // green-tinted copy of its own material.
                crocoDecal = op.WaitForCompletion();
            }
            catch (System.Exception e)
            {
                Log.Warning($"Croco goo decal material failed: {e.Message}");
            }
            // Decals: use a copy of the Croco goo decal material, or a green copy of the original.
            var decals = visual.GetComponentsInChildren<Decal>(true);
            for (int i = 0; i < decals.Length; i++)
            {
                if (decals[i] == null || decals[i].Material == null) continue;
                // A new Material for each decal, so fading this zone changes neither the loaded
                // asset nor other zones.
                Material mat = new Material(crocoDecal != null ? crocoDecal : decals[i].Material);
                if (crocoDecal == null) SetGreen(mat, 2.2f);
                decals[i].Material = mat;
                fadeMaterials.Add(mat);
                fadeDecals.Add(decals[i]);
            }
            // Particles: tint the goo system green.
            var ps = visual.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] == null) continue;
                var main = ps[i].main;
                Color c = main.startColor.color;
                // Keeps each system's own start alpha until ApplyVisualAlpha overwrites it during
                // the fade.
                main.startColor = new Color(0.4f, 1f, 0.5f, c.a);
                var col = ps[i].colorOverLifetime;
                // Disabled so a colour gradient over lifetime cannot replace the green start
                // colour.
                col.enabled = false;
                var renderer = ps[i].GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    // The shared materials are copied below; reading .materials would leave
                    // a further instance of each behind.
                    var mats = renderer.sharedMaterials;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] == null) continue;
                        Material newMat = new Material(mats[m]);
                        SetGreen(newMat, 1.5f);
                        mats[m] = newMat;
                        fadeMaterials.Add(newMat);
                    }
                    renderer.materials = mats;
                }
                fadeParticles.Add(ps[i]);
            }
        }

        /// <summary>
        /// Changes only alpha, keeping the green RGB; decals get alpha × 2, so their Fade falls
        /// from about 2 at expiry to 1 halfway (0.6 s) and 0 at the end.
        /// </summary>
        private void ApplyVisualAlpha(float alpha)
        {
            for (int i = 0; i < fadeMaterials.Count; i++)
            {
                Material mat = fadeMaterials[i];
                if (mat == null) continue;
                if (mat.HasProperty("_Color"))
                {
                    Color c = mat.GetColor("_Color");
                    c.a = alpha;
                    mat.SetColor("_Color", c);
                }
                if (mat.HasProperty("_TintColor"))
                {
                    Color c = mat.GetColor("_TintColor");
                    c.a = alpha;
                    mat.SetColor("_TintColor", c);
                }
            }
            for (int i = 0; i < fadeParticles.Count; i++)
            {
                ParticleSystem ps = fadeParticles[i];
                if (ps == null) continue;
                var main = ps.main;
                Color c = main.startColor.color;
                c.a = alpha;
                main.startColor = c;
            }
            for (int i = 0; i < fadeDecals.Count; i++)
            {
                if (fadeDecals[i] != null) fadeDecals[i].Fade = alpha * 2f;
            }
        }

        /// <summary>
        /// Searches the object and all its children, inactive ones included; removal happens at
        /// frame end.
        /// </summary>
        private void DestroyComponent<T>(GameObject obj) where T : Component
        {
            if (obj == null) return;
            T[] comps = obj.GetComponentsInChildren<T>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null) Destroy(comps[i]);
            }
        }

        private void FixedUpdate()
        {
            // Everything below runs only while NetworkServer is active; elsewhere this returns at
            // once, so no timing, fading or damage happens there.
            if (!NetworkServer.active) return;

            lifetime += Time.fixedDeltaTime;
            // The flag makes the FADE log and the switch to fading happen once.
            if (!expiring && lifetime >= duration)
            {
                expiring = true;
                ActivationLog.AoE("FADE", "GourdZone", transform.position, radius, duration,
                    lifetime, ownerTeam);
            }
            if (expiring)
            {
                fadeAge += Time.fixedDeltaTime;
                // With fadeAge 0.6, alpha = 1 − 0.6 / 1.2 = 0.5; Clamp01 holds it at 0 once
                // fadeAge passes 1.2.
                float alpha = Mathf.Clamp01(1f - fadeAge / FadeDuration);
                ApplyVisualAlpha(alpha);
                if (fadeAge >= FadeDuration) Destroy(gameObject);
                // Returning here keeps Tick from running during the fade.
                return;
            }

            tickTimer += Time.fixedDeltaTime;
            // At most one Tick per fixed step; subtracting rather than zeroing keeps the leftover
            // time.
            if (tickTimer < TickInterval) return;
            tickTimer -= TickInterval;

            Tick();
        }

        // The zone's material copies are its own; they go with it.
        private void OnDestroy()
        {
            for (int i = 0; i < fadeMaterials.Count; i++)
                if (fadeMaterials[i] != null) Destroy(fadeMaterials[i]);
        }

        private void Tick()
        {
            // A sphere, so bodies above or below the zone's centre within the radius are caught as
            // well.
            Collider[] hits = Physics.OverlapSphere(transform.position, radius);
            // A body can have several hurtbox colliders; the set makes each body act once per
            // tick.
            HashSet<CharacterBody> affected = new HashSet<CharacterBody>();

            for (int i = 0; i < hits.Length; i++)
            {
                HurtBox hurtbox = hits[i].GetComponent<HurtBox>();
                if (hurtbox == null || hurtbox.healthComponent == null || hurtbox.healthComponent.body == null) continue;

                CharacterBody body = hurtbox.healthComponent.body;
                if (body == null || !body.healthComponent || !body.healthComponent.alive) continue;
                // The body is recorded before the team check, so a body without a team component
                // is skipped for the rest of this tick.
                if (!affected.Add(body)) continue;
                if (body.teamComponent == null) continue;

                TeamIndex teamIndex = body.teamComponent.teamIndex;
                // The owner is on its own team, so the owner also gains Ritual Magic while
                // standing inside.
                if (teamIndex == ownerTeam)
                {
                    RitualMagicController controller = body.GetComponent<RitualMagicController>();
                    if (controller == null) controller = body.gameObject.AddComponent<RitualMagicController>();
                    // Both limits come from gourdMaxStacks: the RitualMagicController default, or
                    // 2 when ripened.
                    controller.Apply(RitualMagicSource.Gourd, 0.38000003f, gourdMaxStacks, gourdMaxStacks);
                }
                else if (teamIndex != TeamIndex.Neutral)
                {
                    // Crits occur only in ripened zones and are rolled separately for each enemy
                    // on each tick.
                    bool tickCrit = ripened && ownerBody != null && ownerBody.RollCrit();
                    // With owner damage 12, the unripened tick deals 12 × 0.2 = 2.4, and the
                    // ripened tick deals 4.8, which the host's damage handling multiplies by
                    // critMultiplier on a crit.
                    DamageInfo info = new DamageInfo
                    {
                        damage = (ownerBody ? ownerBody.damage : 12f) * tickDamageCoefficient,
                        attacker = owner,
                        inflictor = gameObject,
                        position = body.corePosition,
                        procCoefficient = ripened ? 0.15f : ProcCoefficient,
                        damageColorIndex = tickCrit ? DamageColorIndex.Default
                            : (ripened ? DamageColorIndex.Default : DamageColorIndex.Poison),
                        damageType = ripened ? DamageType.Generic : (DamageType)67108864,
                        crit = tickCrit
                    };
                    // Without an owner body the base damage is a flat 12; an unripened zone
                    // hitting one enemy on all of its roughly 24 ticks then deals about 24 × 2.4 =
                    // 57.6 before the host's damage handling.
                    body.healthComponent.TakeDamage(info);
                    // Called explicitly so on-hit effects run for each tick, scaled by the tick's
                    // procCoefficient.
                    if (GlobalEventManager.instance != null)
                        GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                    if (!ripened)
                    {
                        // One venom stack per enemy per tick, lasting Buffs.VenomDuration; ripened
                        // zones apply none.
                        Buffs.ApplyVenom(body, ownerBody, 1, Buffs.VenomDuration);
                    }
                }
            }
        }
    }
}
