// Stand-in for the content the game ships (Commando body/master/display, projectiles, ghosts, effects, zone visuals), built on request as prefabs; not the game.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using ThreeEyedGames;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class StandInContent
    {
        // The stand-in's layers for character roots and projectiles (world and hurt boxes use LayerIndex's).
        internal const int BodyLayer = 8, ProjectileLayer = 13;
        const string CommandoBodyKey = "Prefabs/CharacterBodies/CommandoBody";
        static readonly string[] WyrmSegments = { "Head", "Seg1", "Seg2", "Seg3", "Seg4", "Seg5", "Seg6", "Seg7", "Seg8", "Seg9", "Seg10", "Tail" };

        static readonly Dictionary<string, Object> built = new Dictionary<string, Object>();
        static readonly Dictionary<string, Func<Object>> makers = new Dictionary<string, Func<Object>>
        {
            [CommandoBodyKey] = CommandoBody,
            ["Prefabs/CharacterMasters/CommandoMonsterMaster"] = CommandoMaster,
            ["RoR2/Base/Commando/CommandoDisplay.prefab"] = CommandoDisplay,
            ["RoR2/Base/Croco/CrocoSpit.prefab"] = CrocoSpit,
            ["RoR2/Base/Croco/CrocoSpitGhost.prefab"] = () => Ghost("CrocoSpitGhost"),
            ["RoR2/DLC3/Items/WyrmOnHit/WyrmProjectile.prefab"] = Wyrm,
            ["RoR2/DLC3/Items/WyrmOnHit/WyrmProjectileGhost.prefab"] = WyrmGhost,
            ["RoR2/Base/Commando/CommandoGrenadeProjectile.prefab"] = Grenade,
            ["RoR2/Base/Commando/CommandoGrenadeGhost.prefab"] = GrenadeGhost,
            ["RoR2/Base/Common/VoidDeathBombGhost.prefab"] = () => Ghost("VoidDeathBombGhost"),
            ["RoR2/Base/Croco/CrocoDiseaseImpactEffect.prefab"] = () => Effect("CrocoDiseaseImpactEffect").AddComponent<ShakeEmitter>().gameObject,
            ["RoR2/Base/Engi/TracerEngiTurret.prefab"] = TracerEffect,
            ["RoR2/Base/Drones/EmergencyDroneHealBeam.prefab"] = HealBeam,
            ["RoR2/Base/Medkit/MedkitHealEffect.prefab"] = () => Effect("MedkitHealEffect"),
            ["RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab"] = () => Effect("VoidSurvivorBeamImpact"),
            ["RoR2/Base/LunarExploder/LunarExploderProjectileDotZone.prefab"] = LunarExploderZone,
            ["RoR2/Base/Croco/matCrocoGooDecal.mat"] = () => Mat("matCrocoGooDecal", "Decalicious/Deferred Decal", new Color(0.5f, 0.9f, 0.2f, 1f)),
            ["RoR2/Base/Vagrant/VagrantNovaAreaIndicator.prefab"] = NovaIndicator,
        };

        // Built once per key; an unknown key gives null.
        internal static Object Load(string key)
        {
            if (key == null) return null;
            if (built.TryGetValue(key, out Object asset) && asset) return asset;
            return makers.TryGetValue(key, out Func<Object> make) ? built[key] = make() : null;
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        static Material Mat(string name, string shader, Color color)
        {
            var material = new Material(Shader.Find(shader)) { name = name };
            material.color = color;
            return material;
        }

        static Object CommandoBody()
        {
            GameObject root = StandIn.World.NewPrefab("CommandoBody");
            root.layer = BodyLayer;
            // The root is the centre of the 1.82 m capsule; the model stands on its feet.
            GameObject modelBase = Child(root, "ModelBase", new Vector3(0f, -0.91f, 0f));
            GameObject model = Child(modelBase, "mdlCommandoDualies");
            GameObject hurtBoxObject = Child(model, "HurtBox", new Vector3(0f, 0.91f, 0f));
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            GameObject aimOrigin = Child(root, "AimOrigin", new Vector3(0f, 0.6f, 0f));
            Child(root, "CameraPivot", new Vector3(0f, 0.5f, 0f));

            var body = root.AddComponent<CharacterBody>();
            body.aimOriginTransform = aimOrigin.transform;
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterMotor>();
            root.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            Machine(root, "Body", typeof(GenericCharacterMain));
            Machine(root, "Weapon", typeof(Idle));
            root.AddComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            root.AddComponent<SetStateOnHurt>().canBeStunned = true;
            var skills = root.AddComponent<SkillLocator>();
            skills.primary = Skill(root, "CommandoPrimary");
            skills.secondary = Skill(root, "CommandoSecondary");
            skills.utility = Skill(root, "CommandoUtility");
            skills.special = Skill(root, "CommandoSpecial");

            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            var group = model.AddComponent<HurtBoxGroup>();
            characterModel.childLocator = model.AddComponent<ChildLocator>();
            model.AddComponent<Animator>();
            var hurtCollider = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCollider.isTrigger = true;
            hurtCollider.radius = 0.5f;
            hurtCollider.height = 1.82f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            return root;
        }

        static void Machine(GameObject root, string name, Type state)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(state);
        }

        static GenericSkill Skill(GameObject root, string name)
        {
            // The one variant each slot gets enters Idle on the Weapon machine and leaves the
            // recharge interval at zero, so activating it attacks nothing, unlike Commando's
            // skills in the game, which each start an attack or movement state.
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = def.name = name;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = root.AddComponent<GenericSkill>();
            skill.skillName = name;
            skill.skillFamily = family;
            return skill;
        }

        static Object CommandoMaster()
        {
            GameObject root = StandIn.World.NewPrefab("CommandoMonsterMaster");
            var master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)Load(CommandoBodyKey);
            master.teamIndex = TeamIndex.Monster;
            // BaseAI is added with no AISkillDriver components, unlike the game's monster masters,
            // which carry skill drivers that choose when to use each skill.
            root.AddComponent<BaseAI>();
            return root;
        }

        static Object CommandoDisplay()
        {
            GameObject root = StandIn.World.NewPrefab("CommandoDisplay");
            GameObject model = Child(root, "mdlCommandoDualies");
            model.AddComponent<Animator>();
            model.AddComponent<CharacterModel>();
            return root;
        }

        static GameObject Projectile(string name, float radius, float speed, bool gravity, string ghostKey)
        {
            GameObject root = StandIn.World.NewPrefab(name);
            root.layer = ProjectileLayer;
            root.AddComponent<Rigidbody>().useGravity = gravity;
            root.AddComponent<SphereCollider>().radius = radius;
            root.AddComponent<TeamFilter>();
            root.AddComponent<ProjectileController>().ghostPrefab = (GameObject)Load(ghostKey);
            var simple = root.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = 10f;
            root.AddComponent<ProjectileDamage>();
            return root;
        }

        static Object CrocoSpit()
        {
            GameObject root = Projectile("CrocoSpit", 0.3f, 60f, false, "RoR2/Base/Croco/CrocoSpitGhost.prefab");
            var impact = root.AddComponent<ProjectileImpactExplosion>();
            impact.blastRadius = 4f;
            impact.impactEffect = (GameObject)Load("RoR2/Base/Croco/CrocoDiseaseImpactEffect.prefab");
            return root;
        }

        static Object Wyrm()
        {
            GameObject root = Projectile("WyrmProjectile", 0.5f, 40f, false, "RoR2/DLC3/Items/WyrmOnHit/WyrmProjectileGhost.prefab");
            root.AddComponent<ProjectileSingleTargetImpact>();
            return root;
        }

        static Object WyrmGhost()
        {
            GameObject root = Ghost("WyrmProjectileGhost");
            root.AddComponent<ProjectileWormGhostController>().transforms =
                Array.ConvertAll(WyrmSegments, n => new ProjectileWormGhostController.Segment { childName = n });
            var locator = root.AddComponent<ChildLocator>();
            for (int i = 0; i < WyrmSegments.Length; i++)
                locator.AddChild(WyrmSegments[i], Child(root, WyrmSegments[i], new Vector3(0f, 0f, -0.5f * i)).transform);
            return root;
        }

        static Object Grenade()
        {
            GameObject root = Projectile("CommandoGrenadeProjectile", 0.25f, 40f, true, "RoR2/Base/Commando/CommandoGrenadeGhost.prefab");
            root.AddComponent<ProjectileImpactExplosion>().blastRadius = 8f;
            Child(root, "Ring");
            return root;
        }

        static GameObject Ghost(string name)
        {
            GameObject root = StandIn.World.NewPrefab(name);
            root.AddComponent<ProjectileGhostController>();
            root.AddComponent<ParticleSystem>();
            return root;
        }

        static Object GrenadeGhost()
        {
            GameObject root = Ghost("CommandoGrenadeGhost");
            Child(root, "mdlCommandoGrenade").AddComponent<MeshRenderer>().sharedMaterial =
                Mat("matCommandoGrenade", "Standard", Color.gray);
            return root;
        }

        static GameObject Effect(string name)
        {
            GameObject root = StandIn.World.NewPrefab(name);
            root.AddComponent<EffectComponent>();
            root.AddComponent<ParticleSystem>();
            root.AddComponent<DestroyOnTimer>().duration = 2f;
            return root;
        }

        static Object TracerEffect()
        {
            GameObject root = Effect("TracerEngiTurret");
            root.AddComponent<Tracer>();
            root.AddComponent<LineRenderer>().sharedMaterial = Mat("matTracerEngiTurret", "Hopoo Games/FX/Cloud Remap", Color.white);
            return root;
        }

        static Object HealBeam()
        {
            GameObject root = StandIn.World.NewPrefab("EmergencyDroneHealBeam");
            Child(root, "HealBeamStartPoint");
            GameObject end = Child(root, "HealBeamEndPoint");
            var line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = Mat("matHealBeam", "Hopoo Games/FX/Cloud Remap", Color.green);
            line.positionCount = 20;
            root.AddComponent<BezierCurveLine>().endTransform = end.transform;
            root.AddComponent<HealBeamController>();
            root.AddComponent<GenericOwnership>();
            root.AddComponent<NetworkParent>();
            root.AddComponent<NetworkIdentity>();
            return root;
        }

        static Object LunarExploderZone()
        {
            GameObject root = StandIn.World.NewPrefab("LunarExploderProjectileDotZone");
            root.layer = ProjectileLayer;
            root.AddComponent<TeamFilter>();
            root.AddComponent<ProjectileController>();
            root.AddComponent<ProjectileDamage>();
            root.AddComponent<ProjectileDotZone>();
            root.AddComponent<HitBoxGroup>();
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<DestroyOnTimer>().duration = 6f;
            Child(root, "Decal").AddComponent<Decal>().Material = Mat("matLunarExploderDecal", "Decalicious/Deferred Decal", new Color(0.3f, 0.5f, 1f, 1f));
            GameObject goo = Child(root, "Goo");
            goo.AddComponent<ParticleSystem>();
            goo.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("matLunarExploderGoo", "Hopoo Games/FX/Cloud Remap", new Color(0.3f, 0.5f, 1f, 1f));
            Child(root, "Point Light").AddComponent<Light>();
            Child(root, "TeamAreaIndicator, GroundOnly");
            Child(root, "Fire").AddComponent<ParticleSystem>();
            return root;
        }

        static Object NovaIndicator()
        {
            GameObject root = StandIn.World.NewPrefab("VagrantNovaAreaIndicator");
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<NetworkedBodyAttachment>();
            root.AddComponent<ObjectScaleCurve>();
            Child(root, "Sphere").AddComponent<MeshRenderer>().sharedMaterial =
                Mat("matVagrantNovaAreaIndicator", "Hopoo Games/FX/Cloud Remap", new Color(1f, 0.5f, 0.8f, 0.2f));
            GameObject light = Child(root, "Point Light");
            light.AddComponent<Light>();
            light.AddComponent<FlickerLight>();
            Child(root, "Particles").AddComponent<ParticleSystem>();
            return root;
        }
    }
}
