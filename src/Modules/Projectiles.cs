/*
 * Builds the mod's projectile and effect prefabs once and registers them. It clones game assets
 * that are loaded synchronously through Addressables, then adds, removes or retunes their
 * components. Init drives everything: BuildProjectile shapes the two damaging shots, dedicated
 * builders make the Gourd and Dread Serpent, and small clone helpers make beams, tracers and
 * shake-free impact effects. Each result goes into a static field that other code reads later. The
 * loaders return null on failure instead of throwing, so any of these fields can be null. Speeds
 * read from Tuning are copied into the prefabs during Init, so they stay fixed after it runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DorriZo.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DorriZo.Modules
{
    internal static class Projectiles
    {
        /// <summary>
        /// Passed as the proc coefficient to BuildProjectile. It is written to the
        /// ProjectileController and, in the splash branch only, to the blast.
        /// </summary>
        public const float CobraProcCoefficient = 0.7f;
        public const float CobraMaxRange = 50f;

        /// <summary>
        /// Written to the Gourd's ProjectileSimple, but only when the cloned grenade has that
        /// component.
        /// </summary>
        private const float GourdThrowSpeed = 45f;

        /// <summary>
        /// Read from config on every access. Init samples it once, so prefab values built from it
        /// do not follow later config changes.
        /// </summary>
        public static float CobraDamageCoefficient
        {
            get { return Tuning.PrimaryDamage.Value; }
        }

        public static float CobraSpeed
        {
            get { return Tuning.PrimarySpeed.Value; }
        }

        public const float SnakeTossProcCoefficient = 0.7f;

        public static float SnakeTossDamageCoefficient
        {
            get { return Tuning.SnakeTossDamage.Value; }
        }

        public static float SnakeTossSpeed
        {
            get { return Tuning.SnakeTossSpeed.Value; }
        }

        /// <summary>
        /// Assigned by Init. Stays null when both the source asset and the fallback failed to load.
        /// </summary>
        internal static GameObject CobraProjectilePrefab;
        internal static GameObject SnakeTossProjectilePrefab;
        internal static GameObject GourdProjectilePrefab;
        internal static GameObject DreadSerpentProjectilePrefab;

        // Spirit Pact link tracers.
        internal static GameObject SpiritPactAllyBeamPrefab;
        internal static GameObject SpiritPactEnemyBeamPrefab;
        // Spirit Pact persistent link beams, driven by PersistentBeamEffect.
        internal static GameObject SpiritPactAllyPersistentBeamPrefab;
        internal static GameObject SpiritPactEnemyPersistentBeamPrefab;

        // Spirit Pact link-target indicators.
        internal static GameObject SpiritPactAllyTargetEffectPrefab;
        internal static GameObject SpiritPactEnemyTargetEffectPrefab;

        /// <summary>
        /// Set only after every builder has returned. Any later call to Init returns at once and
        /// builds nothing new.
        /// </summary>
        internal static bool initialized;

        /// <summary>
        /// The order matters for the snake toss. BuildProjectile must attach the wyrm ghost before
        /// TrimWyrmSegments and ScaleParticles run, because both read it back through the
        /// ProjectileController.
        /// </summary>
        internal static void Init()
        {
            if (initialized)
                return;

            // keepSourceExplosion takes the first branch in BuildProjectile. The spit's own
            // explosion survives and the single-target impact is removed, so there is no splash
            // override here.
            CobraProjectilePrefab = BuildProjectile("ObrenoCobraProjectile",
                "RoR2/Base/Croco/CrocoSpit.prefab", "RoR2/Base/Croco/CrocoSpitGhost.prefab",
                CobraDamageCoefficient, CobraProcCoefficient, CobraSpeed, keepSourceExplosion: true);
            if (CobraProjectilePrefab != null)
            {
                CobraProjectilePrefab.AddComponent<CobraProjectile>();
                // ReducedGravity is a component of this mod. The cobra and snake toss both pass
                // 0.45, and the Dread Serpent passes 0.2.
                CobraProjectilePrefab.AddComponent<ReducedGravity>().gravityScale = 0.45f;

                var impact = CobraProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
                if (impact != null)
                {
                    // A multiplicative shrink applied to whatever radius the source carried. For
                    // example, a radius of 4 becomes 3.
                    impact.blastRadius *= 0.75f;
                    // Disease impact effect without its camera shake.
                    var impactEffect = CreateEffectWithoutShake("RoR2/Base/Croco/CrocoDiseaseImpactEffect.prefab",
                        "ObrenoCobraImpactEffect");
                    if (impactEffect != null)
                    {
                        // Only replaced when the clone was created. If the disease effect fails to
                        // load, the explosion keeps its original impact effect.
                        impact.impactEffect = impactEffect;
                    }
                }
            }

            // No splash radius and no keepSourceExplosion, so BuildProjectile takes its else
            // branch. It drops any explosion and guarantees a ProjectileSingleTargetImpact, which
            // is tuned below. A scale of 0.4 shrinks both the prefab and the cloned ghost.
            SnakeTossProjectilePrefab = BuildProjectile("ObrenoSnakeTossProjectile",
                "RoR2/DLC3/Items/WyrmOnHit/WyrmProjectile.prefab",
                "RoR2/DLC3/Items/WyrmOnHit/WyrmProjectileGhost.prefab",
                SnakeTossDamageCoefficient, SnakeTossProcCoefficient, SnakeTossSpeed,
                scale: 0.4f);
            if (SnakeTossProjectilePrefab != null)
            {
                SnakeTossProjectilePrefab.AddComponent<SnakeTossProjectile>();

                // Only the first 8 body segments of the wyrm are kept.
                SnakeTossProjectilePrefab.AddComponent<ReducedGravity>().gravityScale = 0.45f;
                // Returns early if the ghost fell back to the generated sphere, because that ghost
                // has no worm controller.
                TrimWyrmSegments(SnakeTossProjectilePrefab, 8);

                var sphere = SnakeTossProjectilePrefab.GetComponent<SphereCollider>();
                if (sphere != null)
                {
                    // The radius is in local units, so the 0.4 transform scale applies too. If the
                    // source root scale was 1, the world radius is 2 × 0.4 = 0.8.
                    sphere.radius = 2f;
                }

                var wyrmCtrl = SnakeTossProjectilePrefab.GetComponent<ProjectileController>();
                if (wyrmCtrl != null && wyrmCtrl.ghostPrefab != null)
                {
                    // ScaleParticles multiplies, and the ghost was already scaled by 0.4 when it
                    // was attached. Particle start size, start speed, light intensity and light
                    // range end at 0.4 × 0.5 = 0.2 of the source.
                    ScaleParticles(wyrmCtrl.ghostPrefab, 0.5f);
                }

                // Destroyed on world impact, not when its target is no longer alive.
                var singleTargetImpact = SnakeTossProjectilePrefab.GetComponent<ProjectileSingleTargetImpact>();
                if (singleTargetImpact != null)
                {
                    // Cleared so the projectile is not destroyed merely because its target is no
                    // longer alive.
                    singleTargetImpact.destroyWhenNotAlive = false;
                    singleTargetImpact.destroyOnWorld = true;
                }
            }

            // The Gourd and Dread Serpent bypass BuildProjectile. They skip its component
            // stripping, speed and lifetime settings, and ghost fallback.
            GourdProjectilePrefab = BuildGourdProjectile();

            DreadSerpentProjectilePrefab = BuildDreadSerpentProjectile();

            // Both tracers are cloned from the same asset with tracer speed 600 and differ only by
            // prefab name.
            SpiritPactAllyBeamPrefab = CreateBeamTracer("RoR2/Base/Engi/TracerEngiTurret.prefab",
                "ObrenoSpiritPactAllyBeam");
            SpiritPactEnemyBeamPrefab = CreateBeamTracer("RoR2/Base/Engi/TracerEngiTurret.prefab",
                "ObrenoSpiritPactEnemyBeam");
            // Arguments are tint, duration 1, travel 0.25, start width 0.6 and end width 0.45. The
            // ally and enemy beams are given identical values.
            SpiritPactAllyPersistentBeamPrefab = CreatePersistentBeam("RoR2/Base/Drones/EmergencyDroneHealBeam.prefab",
                "ObrenoSpiritPactAllyPersistentBeam", new Color(0.2f, 1f, 0.35f, 1f), 1f, 0.25f, 0.6f, 0.45f);
            SpiritPactEnemyPersistentBeamPrefab = CreatePersistentBeam("RoR2/Base/Drones/EmergencyDroneHealBeam.prefab",
                "ObrenoSpiritPactEnemyPersistentBeam", new Color(0.2f, 1f, 0.35f, 1f), 1f, 0.25f, 0.6f, 0.45f);
            // These indicators are the game's own prefabs, loaded as they are. They are neither
            // cloned nor registered here.
            SpiritPactAllyTargetEffectPrefab = LoadPrefab("RoR2/Base/Medkit/MedkitHealEffect.prefab");
            SpiritPactEnemyTargetEffectPrefab = LoadPrefab("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab");

            initialized = true;
        }

        /// <summary>
        /// Chooses one of three impact modes in priority order: keep the source explosion, add a
        /// uniform splash when splashRadius &gt; 0, or use a single-target hit. It then sets flight
        /// and physics, strips inherited behaviour unless vanilla is true, attaches a ghost, and
        /// registers the prefab. Returns null only when neither the requested source nor the
        /// grenade fallback loads.
        /// </summary>
        private static GameObject BuildProjectile(string name, string sourceKey, string ghostKey,
            float damageCoefficient, float procCoefficient, float speed, float scale = 1f,
            float splashRadius = 0f, bool keepSourceExplosion = false, bool vanilla = false)
        {
            GameObject source = LoadPrefab(sourceKey);
            if (source == null)
            {
                Log.Warning($"Could not load {sourceKey}, falling back to CommandoGrenadeProjectile.");
                source = LoadPrefab("RoR2/Base/Commando/CommandoGrenadeProjectile.prefab");
            }
            if (source == null)
            {
                Log.Error($"Could not load fallback projectile source for {name}");
                return null;
            }

            // The clone is made with network registration off. All later edits touch only this
            // copy and leave the loaded asset alone.
            var prefab = PrefabAPI.InstantiateClone(source, name, false);
            var impact = prefab.GetComponent<ProjectileImpactExplosion>();
            // keepSourceExplosion wins over splashRadius. When both are given, the splash settings
            // are ignored.
            if (keepSourceExplosion)
            {
                // The source prefab's explosion stays as-is; only the single-target
                // impact is removed.
                var singleTargetImpact = prefab.GetComponent<ProjectileSingleTargetImpact>();
                if (singleTargetImpact) UnityEngine.Object.DestroyImmediate(singleTargetImpact);
            }
            else if (splashRadius > 0f)
            {
                if (impact == null)
                {
                    impact = prefab.AddComponent<ProjectileImpactExplosion>();
                }
                // Existing explosions are overwritten, not combined. For example, a source radius
                // of 6 with splashRadius 3 ends at 3.
                impact.blastRadius = splashRadius;
                impact.blastProcCoefficient = procCoefficient;
                // No falloff, so every target inside the radius takes the same damage.
                impact.falloffModel = RoR2.BlastAttack.FalloffModel.None;

                // The projectile detonates via the explosion alone.
                var singleTargetImpact = prefab.GetComponent<ProjectileSingleTargetImpact>();
                if (singleTargetImpact) UnityEngine.Object.DestroyImmediate(singleTargetImpact);
            }
            else
            {
                // No explosion: the projectile uses a single-target impact instead.
                if (impact) UnityEngine.Object.DestroyImmediate(impact);
                // Added only when absent, so the prefab never gets a second one.
                if (!prefab.GetComponent<ProjectileSingleTargetImpact>())
                    prefab.AddComponent<ProjectileSingleTargetImpact>();
            }

            var simple = prefab.GetComponent<ProjectileSimple>();
            if (simple == null)
            {
                simple = prefab.AddComponent<ProjectileSimple>();
            }
            simple.desiredForwardSpeed = speed;
            // Lifetime is 32 seconds for every prefab built here.
            simple.lifetime = 32f;
            // With updateAfterFiring off, ProjectileSimple does not keep re-applying the forward
            // speed after launch. This lets the rigidbody's gravity, switched on below, curve the
            // path.
            simple.updateAfterFiring = false;
            simple.enableVelocityOverLifetime = false;

            // Force gravity and collisions on.
            var rigidbody = prefab.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.useGravity = true;
                rigidbody.detectCollisions = true;
            }

            // A scale of 1 leaves the transform untouched. A scale of 0.4 turns a local scale of
            // (1,1,1) into (0.4,0.4,0.4).
            if (scale != 1f)
            {
                prefab.transform.localScale = prefab.transform.localScale * scale;
            }

            var controller = prefab.GetComponent<ProjectileController>();
            if (controller != null)
            {
                controller.procCoefficient = procCoefficient;
                // Client prediction is switched off for these projectiles.
                controller.allowPrediction = false;
            }

            // Neither call in Init passes vanilla, so both built projectiles are stripped.
            if (!vanilla)
            {
                // Strip targeting, timers and other behaviour carried over from the source prefab.
                StripUnwantedProjectileComponents(prefab);
            }

            // An empty key, a null load or a thrown load all fall through to the generated sphere
            // ghost.
            if (!TryAttachGhostFromKey(prefab, name, ghostKey, scale))
            {
                AttachCustomGhost(prefab, name);
            }

            // Registered only after every edit, so the registered prefab already carries its final
            // components.
            Content.AddProjectilePrefab(prefab);
            return prefab;
        }

        /// <summary>
        /// Blocks until the asset loads. A thrown exception becomes a warning and a null result,
        /// and a missing asset also yields null, so callers only ever check for null.
        /// </summary>
        private static GameObject LoadPrefab(string key)
        {
            try
            {
                var handle = Addressables.LoadAssetAsync<GameObject>(key);
                return handle.WaitForCompletion();
            }
            catch (Exception ex)
            {
                Log.Warning($"Addressables load failed for {key}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns null silently when the source is missing. Tracers and the shake-free impact
        /// effect are registered with true, while persistent beams pass false.
        /// </summary>
        private static GameObject CreateBeamTracer(string sourceKey, string name)
        {
            var source = LoadPrefab(sourceKey);
            if (source == null)
            {
                return null;
            }
            var prefab = PrefabAPI.InstantiateClone(source, name, false);
            var tracer = prefab.GetComponent<Tracer>();
            if (tracer != null)
            {
                tracer.speed = 600f;
            }
            Content.AddEffectPrefab(prefab, true);
            return prefab;
        }

        /// <summary>
        /// Tries the requested key first, then the heal-beam key, then an alternate heal-beam path.
        /// Returns null when all three fail.
        /// </summary>
        private static GameObject CreatePersistentBeam(string sourceKey, string name, Color tint,
            float duration = 1f, float travelDuration = 0.25f, float startWidth = 0.6f, float endWidth = 0.45f)
        {
            // The drone heal beam's controller, ownership and networking components
            // are stripped before registration.
            var source = LoadPrefab(sourceKey);
            if (source == null)
            {
                source = LoadPrefab("RoR2/Base/Drones/EmergencyDroneHealBeam.prefab");
            }
            if (source == null)
            {
                source = LoadPrefab("RoR2/Base/Characters/Drones/EmergencyDrone/EmergencyDroneHealBeam.prefab");
            }
            if (source == null)
            {
                return null;
            }

            var prefab = PrefabAPI.InstantiateClone(source, name, false);
            DestroyComponent<HealBeamController>(prefab);
            DestroyComponent<GenericOwnership>(prefab);
            DestroyComponent<NetworkParent>(prefab);
            // DestroyComponent also searches inactive children, so these types are removed at
            // every depth of the clone.
            DestroyComponent<NetworkIdentity>(prefab);

            // Added only when missing, so the root never gets a duplicate EffectComponent.
            if (prefab.GetComponent<EffectComponent>() == null)
            {
                prefab.AddComponent<EffectComponent>();
            }

            // The parameters are copied into the mod's PersistentBeamEffect. How they are used at
            // runtime is up to that component.
            var persistent = prefab.AddComponent<PersistentBeamEffect>();
            persistent.duration = duration;
            persistent.travelDuration = travelDuration;
            persistent.startWidth = startWidth;
            persistent.endWidth = endWidth;
            persistent.tint = tint;

            Content.AddEffectPrefab(prefab, false);
            return prefab;
        }

        // Clones an effect prefab with its camera shake removed.
        private static GameObject CreateEffectWithoutShake(string sourceKey, string name)
        {
            var source = LoadPrefab(sourceKey);
            if (source == null)
            {
                return null;
            }

            var prefab = PrefabAPI.InstantiateClone(source, name, false);
            // Removes every ShakeEmitter on the clone and its children. The particles and other
            // parts of the effect are kept.
            DestroyComponent<ShakeEmitter>(prefab);

            Content.AddEffectPrefab(prefab, true);
            return prefab;
        }

        // Loads the ghost prefab for the given key, clones it and sets it as the
        // projectile's ghostPrefab.
        private static bool TryAttachGhostFromKey(GameObject prefab, string name, string ghostKey, float scale = 1f)
        {
            // A null or empty key returns false before any load is attempted, which sends
            // BuildProjectile to AttachCustomGhost.
            if (string.IsNullOrEmpty(ghostKey))
            {
                return false;
            }
            try
            {
                // This keeps its own try rather than calling LoadPrefab, so failures are logged
                // against the ghost key and turn into false.
                var handle = Addressables.LoadAssetAsync<GameObject>(ghostKey);
                var src = handle.WaitForCompletion();
                if (src == null)
                {
                    return false;
                }
                var ghost = PrefabAPI.InstantiateClone(src, name + "Ghost", false);

                // The ghost clone is given a NetworkIdentity when it has none, as
                // AttachCustomGhost also does.
                if (ghost.GetComponent<NetworkIdentity>() == null)
                {
                    ghost.AddComponent<NetworkIdentity>();
                }

                // The ghost is shrunk first, and that shrunk scale becomes ScaleUpOverTime's
                // target. With scale 0.4, a (1,1,1) ghost targets (0.4,0.4,0.4) over 0.35 seconds,
                // not the source size.
                if (scale != 1f)
                {
                    var smallScale = ghost.transform.localScale * scale;
                    ghost.transform.localScale = smallScale;
                    ScaleParticles(ghost, scale);
                    var pop = ghost.AddComponent<ScaleUpOverTime>();
                    pop.targetScale = smallScale;
                    pop.duration = 0.35f;
                }

                var projectileController = prefab.GetComponent<ProjectileController>();
                if (projectileController != null)
                {
                    projectileController.ghostPrefab = ghost;
                    // The address is cleared so the controller keeps no address pointing back to
                    // the source ghost alongside the assigned clone.
                    projectileController.ghostPrefabAddress = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"Ghost load failed for {ghostKey}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Removes 14 component types from the clone and all its children, then resets the damage
        /// type. These are targeting, steering, overlap, fuse, timer, deploy and buff behaviours
        /// the source may carry. A null prefab is ignored.
        /// </summary>
        private static void StripUnwantedProjectileComponents(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            DestroyComponent<ProjectileScaleSpeedWithDistance>(prefab);
            DestroyComponent<ProjectileSteerTowardTarget>(prefab);
            DestroyComponent<ProjectileSphereTargetFinder>(prefab);
            DestroyComponent<ProjectileTargetComponent>(prefab);
            DestroyComponent<ProjectileOverlapAttack>(prefab);
            DestroyComponent<ProjectileImpactEventCaller>(prefab);
            DestroyComponent<ProjectileBurrowOnImpact>(prefab);
            DestroyComponent<ProjectileDeployToOwner>(prefab);
            DestroyComponent<ProjectileFuse>(prefab);
            DestroyComponent<DestroyOnTimer>(prefab);
            DestroyComponent<EventFunctions>(prefab);
            DestroyComponent<HitBoxGroup>(prefab);
            DestroyComponent<Deployable>(prefab);
            DestroyComponent<ProjectileInflictTimedBuff>(prefab);

            var damage = prefab.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                // No damageType flags carried over from the source prefab.
                damage.damageType = DamageType.Generic;
            }
        }

        /// <summary>
        /// Removes every T on the object, its children and inactive children. Each removal has its
        /// own try, so one failure logs a warning and the loop continues with the rest.
        /// </summary>
        private static void DestroyComponent<T>(GameObject obj) where T : Component
        {
            if (obj == null)
            {
                return;
            }

            // Passing true also returns components on inactive objects. The root's own component
            // is included.
            var components = obj.GetComponentsInChildren<T>(true);
            for (int i = 0; i < components.Length; i++)
            {
                // Entries can already be null, for example components destroyed earlier on the
                // same object, so they are skipped.
                if (components[i] == null)
                {
                    continue;
                }
                try
                {
                    UnityEngine.Object.DestroyImmediate(components[i]);
                }
                catch (Exception ex)
                {
                    Log.Warning($"Could not remove {typeof(T).Name}: {ex.Message}");
                }
            }
        }

        // Shortens the worm controller's segment array to the first keepSegments
        // entries and moves the ghost's ChildLocator transforms of the removed
        // segments onto the root.
        private static void TrimWyrmSegments(GameObject prefab, int keepSegments)
        {
            if (prefab == null) return;
            try
            {
                // The worm controller lives on the ghost prefab, beside the ChildLocator.
                var projectileController = prefab.GetComponent<ProjectileController>();
                var ghostPrefab = projectileController != null ? projectileController.ghostPrefab : null;
                var worm = ghostPrefab != null ? ghostPrefab.GetComponent<ProjectileWormGhostController>() : null;
                // Bails out without a change unless the ProjectileController's ghost carries a
                // ProjectileWormGhostController.
                if (worm == null) return;

                // The field is looked up by name through reflection, public or not. If no field
                // has that name, the method returns quietly.
                var transformsField = typeof(ProjectileWormGhostController).GetField("transforms",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (transformsField == null) return;
                var array = transformsField.GetValue(worm) as System.Array;
                // Arrays of keepSegments entries or fewer are left unchanged. With keepSegments 8,
                // an 8-segment worm is not touched.
                if (array == null || array.Length <= keepSegments) return;

                // The element type is taken from the field itself, so the new array matches the
                // stored struct type exactly.
                var structType = transformsField.FieldType.GetElementType();
                var childNameField = structType.GetField("childName");

                // Keep only the first N segments — shorter serpent.
                var keepNames = new HashSet<string>();
                // Only names from the first keepSegments entries are collected. An entry with a
                // missing or empty childName contributes nothing.
                for (int i = 0; i < keepSegments; i++)
                {
                    var item = array.GetValue(i);
                    var name = childNameField != null ? childNameField.GetValue(item) as string : null;
                    if (!string.IsNullOrEmpty(name))
                        keepNames.Add(name);
                }

                // For example, 12 segments with keepSegments 8 produce a new array of length 8
                // holding indices 0 to 7. The copy is assigned back because the original array is
                // not resized.
                var trimmed = System.Array.CreateInstance(structType, keepSegments);
                System.Array.Copy(array, trimmed, keepSegments);
                transformsField.SetValue(worm, trimmed);

                // Collapse ChildLocator transforms of removed segments onto the root.
                var childLocator = ghostPrefab != null ? ghostPrefab.GetComponent<ChildLocator>() : null;
                if (childLocator == null) return;

                var pairsField = typeof(ChildLocator).GetField("transformPairs",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (pairsField == null) return;
                var pairsArray = pairsField.GetValue(childLocator) as System.Array;
                if (pairsArray == null) return;

                var pairType = pairsField.FieldType.GetElementType();
                var nameField = pairType.GetField("name");
                var transformField = pairType.GetField("transform");

                // Every named ChildLocator entry whose name is not a kept segment name is moved to
                // the root. This includes entries that were never segments. Entries with no
                // transform or no name are skipped.
                for (int i = 0; i < pairsArray.Length; i++)
                {
                    var item = pairsArray.GetValue(i);
                    var name = nameField != null ? nameField.GetValue(item) as string : null;
                    var t = transformField != null ? transformField.GetValue(item) as Transform : null;
                    if (t == null || string.IsNullOrEmpty(name)) continue;
                    if (!keepNames.Contains(name))
                        t.localPosition = Vector3.zero;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and stops the trim. Steps already done, such as
                // assigning the shortened array, remain in place.
                Log.Warning($"TrimWyrmSegments failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Multiplies values, so repeated calls compound. A ghost scaled by 0.4 and then by 0.5
        /// ends at 0.2. Inactive particle systems and lights are included.
        /// </summary>
        private static void ScaleParticles(GameObject obj, float scale)
        {
            if (obj == null) return;
            foreach (var ps in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                // MainModule is a struct that writes through to its particle system, so setting
                // its multipliers changes the system itself.
                var main = ps.main;
                main.startSizeMultiplier *= scale;
                main.startSpeedMultiplier *= scale;
            }
            foreach (var light in obj.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                light.intensity *= scale;
                light.range *= scale;
            }
        }

        /// <summary>
        /// Every Renderer in the hierarchy is destroyed, including particle and trail renderers.
        /// Any ghostPrefab on the object's own ProjectileController is cleared.
        /// </summary>
        private static void StripVisuals(GameObject prefab)
        {
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(renderers[i]);
                }
            }
            var projectileController = prefab.GetComponent<ProjectileController>();
            if (projectileController != null)
            {
                projectileController.ghostPrefab = null;
            }
        }

        /// <summary>
        /// Builds a fallback ghost from the grenade ghost, with its visuals replaced by a sphere.
        /// Nothing changes when the prefab has no ProjectileController or the ghost asset loads as
        /// null.
        /// </summary>
        private static void AttachCustomGhost(GameObject prefab, string name)
        {
            var controller = prefab.GetComponent<ProjectileController>();
            if (controller == null)
            {
                return;
            }
            var source = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoGrenadeGhost.prefab").WaitForCompletion();
            if (source == null)
            {
                return;
            }
            var ghostClone = PrefabAPI.InstantiateClone(source, name + "Ghost", false);
            // Stripping must come before the sphere is added, or the sphere's own renderer would
            // be destroyed along with the rest.
            StripVisuals(ghostClone);

            // The grenade ghost's renderers are replaced by a small green sphere.
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.name = name + "Ghost_Visual";
            sphere.transform.SetParent(ghostClone.transform, false);
            // The unit sphere primitive has a diameter of 1, so the visual is 0.25 units across.
            sphere.transform.localScale = Vector3.one * 0.25f;
            var col = sphere.GetComponent<Collider>();
            // The primitive's collider is removed, so the ghost visual cannot take part in
            // physics.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            var rend = sphere.GetComponent<Renderer>();
            if (rend != null)
            {
                var mat = new Material(Shader.Find("Standard"));
                mat.color = new Color(0.4f, 0.85f, 0.3f, 1f);
                // The material is created for this one ghost and assigned as its shared material.
                rend.sharedMaterial = mat;
            }
            if (ghostClone.GetComponent<NetworkIdentity>() == null)
            {
                ghostClone.AddComponent<NetworkIdentity>();
            }

            controller.ghostPrefab = ghostClone;
            controller.ghostPrefabAddress = null;
        }

        /// <summary>
        /// Clones the grenade but removes its explosion, single-target impact and ProjectileDamage,
        /// so the clone deals no damage by itself. It keeps gravity and collisions on, sets the
        /// throw speed, hangs a primitive model on the root and adds GourdProjectile. Returns null
        /// when the grenade cannot be loaded.
        /// </summary>
        private static GameObject BuildGourdProjectile()
        {
            var source = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            if (!source)
            {
                Log.Error("Could not load CommandoGrenadeProjectile for Gourd.");
                return null;
            }

            var prefab = PrefabAPI.InstantiateClone(source, "ObrenoGourdProjectile", false);

            // The grenade explodes on contact; the Gourd should not.
            var impact = prefab.GetComponent<ProjectileImpactExplosion>();
            if (impact) UnityEngine.Object.DestroyImmediate(impact);
            var singleTarget = prefab.GetComponent<ProjectileSingleTargetImpact>();
            if (singleTarget) UnityEngine.Object.DestroyImmediate(singleTarget);
            var damage = prefab.GetComponent<ProjectileDamage>();
            if (damage) UnityEngine.Object.DestroyImmediate(damage);

            var rb = prefab.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.useGravity = true;
                rb.detectCollisions = true;
            }

            var simple = prefab.GetComponent<ProjectileSimple>();
            // Only the speed is set. Lifetime and the other ProjectileSimple settings stay as the
            // grenade had them.
            if (simple) simple.desiredForwardSpeed = GourdThrowSpeed;

            var controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                // Only the address is cleared. Any ghostPrefab reference carried by the grenade
                // clone is left as it is.
                controller.ghostPrefabAddress = null;
            }

            // Remove the grenade's ring.
            var ring = prefab.transform.Find("Ring");
            if (ring) UnityEngine.Object.DestroyImmediate(ring.gameObject);

            // The model is parented to the projectile root itself, not to a ghost, so it moves
            // with the simulated object.
            AddGourdModel(prefab);

            prefab.AddComponent<GourdProjectile>();
            Content.AddProjectilePrefab(prefab);
            return prefab;
        }

        // The Gourd's own model: a round body, a smaller sphere on top and a short stalk.
        private static void AddGourdModel(GameObject prefab)
        {
            // Primitive spheres have diameter 1, and cylinders are 2 units tall with diameter 1.
            // The sizes below come from those defaults.
            var modelRoot = new GameObject("GourdModel");
            modelRoot.transform.SetParent(prefab.transform, false);
            modelRoot.transform.localPosition = Vector3.zero;
            modelRoot.transform.localScale = Vector3.one;

            // Body: slightly elongated sphere.
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.transform.SetParent(modelRoot.transform, false);
            // The body is 0.24 wide and 0.28 tall, so its top sits at y = 0.14.
            body.transform.localScale = new Vector3(0.24f, 0.28f, 0.24f);

            // Smaller sphere on the body's top.
            var stem = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            stem.transform.SetParent(modelRoot.transform, false);
            stem.transform.localPosition = new Vector3(0f, 0.21f, 0f);
            // The cap spans y 0.155 to 0.265, leaving a 0.015 gap above the body's top at 0.14.
            stem.transform.localScale = new Vector3(0.13f, 0.11f, 0.13f);

            // Short stalk on top.
            var tendril = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            tendril.transform.SetParent(modelRoot.transform, false);
            tendril.transform.localPosition = new Vector3(0f, 0.29f, 0f);
            // The cylinder is 2 × 0.04 = 0.08 tall, centred at 0.29, so it spans 0.25 to 0.33 and
            // overlaps the cap's top.
            tendril.transform.localScale = new Vector3(0.05f, 0.04f, 0.05f);

            // Uses the legacy diffuse shader when the Standard shader is not found.
            var greenMaterial = new Material(Shader.Find("Standard")
                ?? Shader.Find("Legacy Shaders/Diffuse"));
            // The colour is set only when the shader exposes _Color. Otherwise the material keeps
            // its default colour.
            if (greenMaterial.HasProperty("_Color"))
            {
                greenMaterial.color = new Color(0.28f, 0.42f, 0.12f);
            }
            // The body and cap share one green material, and the stalk gets a separate brown one.
            body.GetComponent<MeshRenderer>().sharedMaterial = greenMaterial;
            stem.GetComponent<MeshRenderer>().sharedMaterial = greenMaterial;

            var tendrilMaterial = new Material(Shader.Find("Standard")
                ?? Shader.Find("Legacy Shaders/Diffuse"));
            if (tendrilMaterial.HasProperty("_Color"))
            {
                tendrilMaterial.color = new Color(0.32f, 0.22f, 0.1f);
            }
            tendril.GetComponent<MeshRenderer>().sharedMaterial = tendrilMaterial;

            // All three primitive colliders are removed, so only the projectile's own collider
            // takes hits.
            foreach (var col in modelRoot.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
        }

        // Replaces the model's material with a copy using a generated green and
        // purple splotched texture.
        private static void RecolorGourdModel(Transform model)
        {
            // Only the first MeshRenderer, inactive ones included, is recoloured. The method
            // returns without a change if that renderer or its material is missing.
            var renderer = model.GetComponentInChildren<MeshRenderer>(true);
            if (renderer == null || renderer.sharedMaterial == null)
            {
                return;
            }
            // The material is copied, so the shared original stays unchanged for any other
            // renderer using it.
            var material = new Material(renderer.sharedMaterial);
            material.mainTexture = CreateGourdTexture();
            if (material.HasProperty("_Color"))
            {
                // White is set so the generated texture shows without a tint.
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(0.1f, 0.2f, 0.05f));
            }
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Fills a 64×64 texture with dark green, stamps 18 purple discs, then applies per-pixel
        /// brightness noise. The generator is fixed-seeded, so every call produces the same
        /// pattern.
        /// </summary>
        private static Texture2D CreateGourdTexture()
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            var green = new Color(0.05f, 0.18f, 0.06f, 1f);
            var purple = new Color(0.32f, 0.07f, 0.38f, 1f);

            var pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = green;
            }

            var rng = new System.Random(20261205);
            for (int i = 0; i < 18; i++)
            {
                int cx = rng.Next(size);
                int cy = rng.Next(size);
                // Radius is 3 plus 0 to 6, so each disc has a radius from 3 to 9 pixels.
                int radius = 3 + rng.Next(7);
                int radiusSq = radius * radius;
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        if (dx * dx + dy * dy > radiusSq)
                        {
                            continue;
                        }
                        // Disc pixels wrap around the edges. C# % keeps the sign, so negative
                        // results are corrected: cx 1, dx −3 gives −2, which becomes 62. cx 62, dx
                        // +4 gives 66 % 64 = 2.
                        int x = (cx + dx) % size;
                        if (x < 0) x += size;
                        int y = (cy + dy) % size;
                        if (y < 0) y += size;
                        pixels[y * size + x] = purple;
                    }
                }
            }

            // Per-pixel value noise breaks up the flat areas.
            for (int i = 0; i < pixels.Length; i++)
            {
                // The noise factor lies in [0.85, 1.15). For example, purple's red 0.32 ends
                // between 0.272 and 0.368, and alpha is forced back to 1.
                float noise = 0.85f + (float)rng.NextDouble() * 0.3f;
                var p = pixels[i];
                pixels[i] = new Color(p.r * noise, p.g * noise, p.b * noise, 1f);
            }

            tex.SetPixels(pixels);
            // Apply uploads the pixel array to the texture. Without it, SetPixels would not be
            // visible.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Follows the same stripping as the Gourd: no explosion, no single-target impact, no
        /// ProjectileDamage. It keeps the grenade's own speed, lowers gravity, swaps in a ghost and
        /// adds DreadSerpentVessel. Returns null when the grenade cannot be loaded.
        /// </summary>
        private static GameObject BuildDreadSerpentProjectile()
        {
            var source = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoGrenadeProjectile.prefab").WaitForCompletion();
            if (!source)
            {
                Log.Error("Could not load CommandoGrenadeProjectile for Dread Serpent.");
                return null;
            }

            var prefab = PrefabAPI.InstantiateClone(source, "ObrenoDreadSerpentProjectile", false);

            var impact = prefab.GetComponent<ProjectileImpactExplosion>();
            if (impact) UnityEngine.Object.DestroyImmediate(impact);
            var singleTarget = prefab.GetComponent<ProjectileSingleTargetImpact>();
            if (singleTarget) UnityEngine.Object.DestroyImmediate(singleTarget);
            var damage = prefab.GetComponent<ProjectileDamage>();
            if (damage) UnityEngine.Object.DestroyImmediate(damage);

            var rb = prefab.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.useGravity = true;
                rb.detectCollisions = true;
            }

            // A high, slow lob.
            prefab.AddComponent<ReducedGravity>().gravityScale = 0.2f;

            var controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.ghostPrefabAddress = null;
            }

            // Called with the default scale of 1, so no shrink or ScaleUpOverTime is applied. The
            // result is ignored and there is no fallback ghost: on failure the grenade clone keeps
            // whatever ghostPrefab it already had.
            TryAttachGhostFromKey(prefab,
                "ObrenoDreadSerpentProjectile", "RoR2/Base/Common/VoidDeathBombGhost.prefab");

            prefab.AddComponent<DreadSerpentVessel>();

            Content.AddProjectilePrefab(prefab);
            return prefab;
        }
    }
}
