/*
 * Links a thrown vessel to the controller on its owner's body so the owner can set it off by hand.
 * When the vessel starts, it registers with the controller, and the controller swaps the owner's
 * special skill to the detonate skill while keeping the current stock and recharge progress. The
 * vessel goes off either on collision or when TryDetonate (or the server command CmdDetonate)
 * calls Detonate. It goes off at most once: the server spawns a FearZone at the detonation point,
 * and the object is destroyed. Both detonation and destruction call Clear, which removes the
 * detonate override.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using DorriZo.Modules;

namespace DorriZo.Components
{
    public class DreadSerpentController : NetworkBehaviour
    {
        /// <summary>
        /// Holds only the most recently registered vessel, because Register overwrites any earlier
        /// one.
        /// </summary>
        public DreadSerpentVessel activeVessel;
        SkillLocator skillLocator;

        void Awake()
        {
            skillLocator = GetComponent<SkillLocator>();
        }

        public void Register(DreadSerpentVessel vessel)
        {
            activeVessel = vessel;
            SetDetonateReady(true);
        }

        public void Clear(DreadSerpentVessel vessel)
        {
            // A vessel that has been replaced by a newer one returns here, so destroying the older
            // vessel does not remove the override set up for the newer one. Passing null skips
            // this check.
            if (vessel != null && activeVessel != null && activeVessel != vessel)
                return;

            // With no active vessel and no detonate skill in the special slot, there is nothing to
            // undo. This is how the second Clear call from OnDestroy, after a detonation, becomes
            // a no-op.
            if (activeVessel == null && !HasDetonateOverride())
                return;

            activeVessel = null;
            SetDetonateReady(false);
        }

        bool HasDetonateOverride()
        {
            if (skillLocator == null)
                skillLocator = GetComponent<SkillLocator>();

            GenericSkill special = skillLocator ? skillLocator.special : null;
            RoR2.Skills.SkillDef detonate = DorriZo.SkillStates.DreadSerpent.detonateSkillDef;
            return special != null && detonate != null &&
                special.skillDef == detonate;
        }

        void SetDetonateReady(bool ready)
        {
            if (skillLocator == null)
                skillLocator = GetComponent<SkillLocator>();

            GenericSkill special = skillLocator ? skillLocator.special : null;
            RoR2.Skills.SkillDef detonate = DorriZo.SkillStates.DreadSerpent.detonateSkillDef;
            if (special == null || detonate == null)
                return;

            if (ready)
            {
                if (special.skillDef != detonate)
                {
                    // Stock and recharge progress are read before the override and written back
                    // after it, so that switching the slot leaves them unchanged. The unset branch
                    // below does the same.
                    int keepStock = special.stock;
                    float keepCooldown = special.rechargeStopwatch;
                    special.SetSkillOverride(this, detonate, GenericSkill.SkillOverridePriority.Contextual);
                    special.stock = keepStock;
                    special.rechargeStopwatch = keepCooldown;
                }
            }
            else
            {
                if (special.skillDef == detonate || HasOverride(special, detonate))
                {
                    int keepStock = special.stock;
                    float keepCooldown = special.rechargeStopwatch;
                    special.UnsetSkillOverride(this, detonate, GenericSkill.SkillOverridePriority.Contextual);
                    special.stock = keepStock;
                    special.rechargeStopwatch = keepCooldown;
                }
            }
        }

        bool HasOverride(GenericSkill special, RoR2.Skills.SkillDef detonate)
        {
            if (special == null || detonate == null)
                return false;

            return special.skillDef == detonate;
        }

        public bool TryDetonate()
        {
            // With no live vessel, any detonate override still in place is removed, so the special
            // slot goes back to its normal skill.
            if (activeVessel == null)
            {
                SetDetonateReady(false);
                return false;
            }

            activeVessel.Detonate();
            return true;
        }

        /// <summary>
        /// Runs on the server when the client that owns this object calls it, and simply forwards
        /// to TryDetonate.
        /// </summary>
        [Command]
        public void CmdDetonate()
        {
            TryDetonate();
        }
    }

    public class DreadSerpentVessel : MonoBehaviour
    {
        public GameObject owner;
        /// <summary>
        /// Radius and duration are handed to FearZone.Spawn when the vessel detonates.
        /// </summary>
        public float radius = FearZone.DefaultRadius;
        public float duration = FearZone.DefaultDuration;
        /// <summary>
        /// Keeps DetonateAt from running twice, for example when a collision and a manual detonate
        /// both happen.
        /// </summary>
        private bool detonated;
        private DreadSerpentController controller;

        private uint loopSoundId;

        private void Start()
        {
            if (owner == null)
            {
                // When no owner was assigned, the owner is taken from the ProjectileController, if
                // there is one.
                ProjectileController projectileController = GetComponent<ProjectileController>();
                if (projectileController != null)
                    owner = projectileController.owner;
            }

            if (owner != null)
            {
                controller = owner.GetComponent<DreadSerpentController>();
                if (controller != null)
                    controller.Register(this);
            }

            loopSoundId = Sounds.PlayLoop(Sounds.VoodooProj, gameObject);
        }

        public void Detonate()
        {
            DetonateAt(transform.position);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Uses the first contact point of the collision, or the vessel's own position when the
            // collision reports no contacts.
            Vector3 point = collision.contacts.Length > 0
                ? collision.contacts[0].point
                : transform.position;
            DetonateAt(point);
        }

        private void DetonateAt(Vector3 point)
        {
            if (detonated)
                return;

            // The flag is set before Clear and Destroy so that any later call, including the Clear
            // call from OnDestroy, does nothing.
            detonated = true;
            if (controller != null)
                controller.Clear(this);

            // Only the server spawns the FearZone and destroys the object over the network.
            // Clients only destroy their local copy.
            if (NetworkServer.active)
            {
                FearZone.Spawn(point, owner, radius, duration);
                NetworkServer.Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Stops the loop started in Start. An id of 0, meaning no loop was started, is ignored
            // by StopLoop.
            Sounds.StopLoop(loopSoundId);
            loopSoundId = 0;

            // Also covers vessels that are destroyed without detonating, so the owner's special
            // skill is restored in that case too.
            if (controller != null)
                controller.Clear(this);
        }
    }
}
