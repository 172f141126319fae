// Stand-in for the game's projectiles (manager, controller, flight, damage, impacts, ghosts) and blast attack; not the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    // Every enemy HealthComponent with a hurt box in the radius is hit once, for the full damage.
    public class BlastAttack
    {
        /// <summary>
        /// Only None exists in this stub; the game also offers Linear and SweetSpot falloff, which
        /// lower damage away from the centre.
        /// </summary>
        public enum FalloffModel { None }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;

        /// <summary>
        /// Here every enemy hit takes the full baseDamage, with no knockback, and nothing is
        /// returned; the game's Fire scales damage by the falloff model, applies force and returns
        /// a result describing what it hit.
        /// </summary>
        public void Fire()
        {
            var hit = new HashSet<HealthComponent>();
            TeamMask enemies = TeamMask.GetEnemyTeams(teamIndex);
            foreach (Collider c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hurtBox = c.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                CharacterBody body = health ? health.body : null;
                if (!body || !health.alive || !body.teamComponent || !enemies.HasTeam(body.teamComponent.teamIndex) || !hit.Add(health)) continue;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit,
                    procCoefficient = procCoefficient, position = hurtBox.transform.position,
                    damageType = damageType,
                });
            }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        /// <summary>
        /// This stub never reads force; the game passes it on to the projectile's damage component.
        /// </summary>
        public float force;
        public bool crit;
        public float speedOverride;
    }

    public class ProjectileManager
    {
        /// <summary>
        /// Always present in this stub; in the game the manager is a component, and instance is set
        /// only once that component has woken.
        /// </summary>
        public static ProjectileManager instance { get; } = new ProjectileManager();

        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject projectile = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            TeamComponent ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            TeamFilter filter = projectile.GetComponent<TeamFilter>() ?? projectile.AddComponent<TeamFilter>();
            filter.teamIndex = ownerTeam ? ownerTeam.teamIndex : TeamIndex.None;
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.IgnoreBodies();
            }
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                if (info.damage != 0f) damage.damage = info.damage;
                damage.crit = info.crit;
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple)
            {
                if (info.speedOverride >= 0f) simple.desiredForwardSpeed = info.speedOverride;
                simple.Launch();
            }
        }
    }

    internal struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 point, normal;
        public HurtBox hurtBox; // null for the world
    }

    internal interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impact);
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
        public bool allowPrediction = true;
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;

        public ProjectileGhostController ghost { get; private set; }
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        public TeamIndex teamIndex => teamFilter ? teamFilter.teamIndex : TeamIndex.None;

        readonly HashSet<Object> ignored = new HashSet<Object>();

        void Start()
        {
            IgnoreBodies();
            if (!ghostPrefab) return;
            GameObject ghostObject = Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = ghostObject.GetComponent<ProjectileGhostController>() ?? ghostObject.AddComponent<ProjectileGhostController>();
            ghost.authorityTransform = transform;
        }

        void FixedUpdate() => IgnoreBodies();

        // As the game's layers do: the projectile never touches its owner, and it passes through
        // characters' own colliders (it hits their hurt boxes instead).
        internal void IgnoreBodies()
        {
            Collider[] mine = GetComponentsInChildren<Collider>(true);
            if (owner && ignored.Add(owner))
                foreach (Collider theirs in owner.GetComponentsInChildren<Collider>(true))
                    foreach (Collider c in mine) Physics.IgnoreCollision(c, theirs);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body && ignored.Add(body))
                    foreach (Collider theirs in body.GetComponents<Collider>())
                        if (!theirs.isTrigger)
                            foreach (Collider c in mine) Physics.IgnoreCollision(c, theirs);
        }

        void OnCollisionEnter(Collision collision)
        {
            ContactPoint contact = collision.contacts != null && collision.contacts.Length > 0
                ? collision.contacts[0] : new ContactPoint { point = transform.position, normal = -transform.forward };
            HandleContact(collision.collider, contact.point, contact.normal);
        }

        void OnTriggerEnter(Collider other) => HandleContact(other, transform.position, -transform.forward);

        void HandleContact(Collider other, Vector3 point, Vector3 normal)
        {
            if (!other || owner && other.transform.IsChildOf(owner.transform)) return;
            HurtBox hurtBox = other.GetComponent<HurtBox>();
            CharacterBody body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : other.GetComponentInParent<CharacterBody>();
            if (body)
            {
                if (!hurtBox) hurtBox = body.mainHurtBox;
                if (body.gameObject == owner || !hurtBox || !hurtBox.gameObject.activeInHierarchy) return;
                if (body.teamComponent && body.teamComponent.teamIndex == teamIndex) return;
                if (!body.healthComponent || !body.healthComponent.alive) return;
            }
            else if (other.isTrigger) return;
            var impact = new ProjectileImpactInfo { collider = other, point = point, normal = normal, hurtBox = body ? hurtBox : null };
            foreach (IProjectileImpactBehavior behavior in GetComponents<IProjectileImpactBehavior>())
                if (((Behaviour)behavior).enabled) behavior.OnProjectileImpact(impact);
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        internal Transform authorityTransform;

        void Update()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
        }
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        /// <summary>
        /// Ignored in this stub; in the game it makes the speed follow a velocity-over-lifetime
        /// curve.
        /// </summary>
        public bool enableVelocityOverLifetime;
        float age;
        bool launched;

        internal void Launch()
        {
            launched = true;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb) rb.velocity = transform.forward * desiredForwardSpeed;
        }

        void Start() { if (!launched) Launch(); }

        void FixedUpdate()
        {
            if (updateAfterFiring) Launch();
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    static class ProjectileHit
    {
        internal static DamageInfo Damage(MonoBehaviour projectile, Vector3 position, float procCoefficient)
        {
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            return new DamageInfo
            {
                attacker = controller ? controller.owner : null,
                inflictor = projectile.gameObject,
                damage = damage ? damage.damage : 0f,
                crit = damage && damage.crit,
                procCoefficient = procCoefficient * (controller ? controller.procCoefficient : 1f),
                position = position,
                damageType = damage ? damage.damageType : default,
            };
        }

        internal static void Effect(GameObject effect, ProjectileImpactInfo impact)
        {
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = impact.point, rotation = Util.QuaternionSafeLookRotation(impact.normal) }, true);
        }
    }

    // Hurts the first body it hits once while alive; the world ends it only with destroyOnWorld.
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool alive = true;
        public bool destroyWhenNotAlive = true;
        public bool destroyOnWorld;
        public GameObject impactEffect;

        void IProjectileImpactBehavior.OnProjectileImpact(ProjectileImpactInfo impact)
        {
            if (!alive) return;
            HealthComponent health = impact.hurtBox ? impact.hurtBox.healthComponent : null;
            if (!health && !destroyOnWorld) return;
            alive = false;
            if (health) health.TakeDamage(ProjectileHit.Damage(this, impact.point, 1f));
            ProjectileHit.Effect(impactEffect, impact);
            if (health ? destroyWhenNotAlive : destroyOnWorld) Destroy(gameObject);
        }
    }

    // Any contact: a blast of blastRadius there, the impact effect, and the projectile is gone.
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel;
        public GameObject impactEffect;
        bool detonated;

        /// <summary>
        /// The game's explosion can also go off when a lifetime or fuse runs out, and its settings
        /// decide whether enemy or world contact sets it off; this stub detonates on the first
        /// contact it is handed.
        /// </summary>
        void IProjectileImpactBehavior.OnProjectileImpact(ProjectileImpactInfo impact)
        {
            if (detonated) return;
            detonated = true;
            DamageInfo d = ProjectileHit.Damage(this, impact.point, blastProcCoefficient);
            ProjectileController controller = GetComponent<ProjectileController>();
            new BlastAttack
            {
                attacker = d.attacker, inflictor = gameObject, teamIndex = controller ? controller.teamIndex : TeamIndex.None,
                position = impact.point, radius = blastRadius, baseDamage = d.damage, crit = d.crit,
                procCoefficient = d.procCoefficient, damageType = d.damageType,
            }.Fire();
            ProjectileHit.Effect(impactEffect, impact);
            Destroy(gameObject);
        }
    }

    // On the worm's ghost: its segment list (names of the ChildLocator entries beside it).
    public class ProjectileWormGhostController : MonoBehaviour
    {
        [Serializable]
        public struct Segment { public string childName; }

        public Segment[] transforms = Array.Empty<Segment>();
    }

    // Parts of the game's projectiles that the plug-in only strips off.
    public class ProjectileDotZone : MonoBehaviour { }
    public class ProjectileScaleSpeedWithDistance : MonoBehaviour { }
    public class ProjectileSteerTowardTarget : MonoBehaviour { }
    public class ProjectileSphereTargetFinder : MonoBehaviour { }
    public class ProjectileTargetComponent : MonoBehaviour { }
    public class ProjectileOverlapAttack : MonoBehaviour { }
    public class ProjectileImpactEventCaller : MonoBehaviour { }
    public class ProjectileBurrowOnImpact : MonoBehaviour { }
    public class ProjectileDeployToOwner : MonoBehaviour { }
    public class ProjectileFuse : MonoBehaviour { }
    public class ProjectileInflictTimedBuff : MonoBehaviour { }
}
