using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Orbs;
using RoR2.Projectile;
using DorriZo;


namespace DorriZo.Components
{
    // Enforces the Feared debuff.
    //
    // Feared = forced flee. While the buff is active, AI enemies have their movement input
    // rewritten every fixed update to point directly away from the fear center, and their
    // attack inputs are suppressed. Vanilla Slow50 is applied while feared for
    // movement-speed reduction.
    public class FearController : MonoBehaviour
    {
        // Source the enemy is fleeing from.
        public GameObject fearSource;
        /// <summary>
        /// Used ahead of fearSource when set, so the enemy flees a fixed point even if the source
        /// moves or is destroyed.
        /// </summary>
        public Vector3 fearCenter;
        public bool hasFearCenter;

        private CharacterBody body;
        // Whether fear (here or in FearSystem.ApplyFear) added a Slow50 stack; at most one of its
        // own is on the body at a time.
        internal bool addedSlow;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void SetFear(Vector3 center, GameObject source)
        {
            fearCenter = center;
            hasFearCenter = true;
            fearSource = source;
        }

        private void FixedUpdate()
        {
            // Only the server rewrites inputs and changes buffs.
            if (!NetworkServer.active || body == null)
                return;

            // Once Feared is gone or the body is dead, Cleanup strips the buffs and removes this
            // component.
            if (!body.HasBuff(global::DorriZo.Modules.Buffs.Feared) || body.healthComponent == null || !body.healthComponent.alive)
            {
                Cleanup();
                return;
            }

            // Vanilla slow handles movement reduction.
            if (body.GetBuffCount(RoR2.RoR2Content.Buffs.Slow50) < 1)
            {
                body.AddBuff(RoR2.RoR2Content.Buffs.Slow50);
                addedSlow = true;
            }

            // Slow50 is topped up each step before the inputs are overridden, so a feared body is
            // slowed even when ForceFlee exits early for players.
            ForceFlee();
        }

        // Overwrites the body's own InputBankTest every frame.
        private void ForceFlee()
        {
            if (body == null || body.isPlayerControlled)
                return;

            // Center priority is stored center, then the source's current position, then the body
            // itself; the last gives a zero vector and drops into the facing fallback.
            Vector3 center = hasFearCenter ? fearCenter : fearSource != null ? fearSource.transform.position : body.corePosition;
            Vector3 flee = body.corePosition - center;   // run directly away from the AoE center
            // Flattened so the flee direction stays horizontal even when the center is above or
            // below.
            flee.y = 0f;
            // A squared length of 0.01 means the body is within 0.1 units of the center
            // horizontally.
            if (flee.sqrMagnitude < 0.01f)
            {
                // Already standing on top of the center — fall back to the body's facing so it
                // still picks a direction.
                Vector3 fallback = body.characterDirection ? body.characterDirection.forward : Vector3.forward;
                flee = fallback.sqrMagnitude > 0.01f ? fallback : Vector3.forward;
            }
            flee.Normalize();

            InputBankTest bank = body.inputBank;
            if (bank == null)
                return;

            // Override movement and aim at the flee direction.
            bank.moveVector = flee;
            bank.aimDirection = flee;

            // Pushed every fixed update, so skills, jump and equipment stay released and sprint
            // stays held for as long as fear lasts.
            bank.skill1.PushState(false);
            bank.skill2.PushState(false);
            bank.skill3.PushState(false);
            bank.skill4.PushState(false);
            bank.jump.PushState(false);
            bank.sprint.PushState(true);
            bank.activateEquipment.PushState(false);
        }

        public void Cleanup()
        {
            if (body != null)
            {
                if (body.HasBuff(global::DorriZo.Modules.Buffs.Feared))
                    body.RemoveBuff(global::DorriZo.Modules.Buffs.Feared);
                // Removes only the Slow50 stack fear added; other sources' slows stay.
                if (addedSlow && body.GetBuffCount(RoR2.RoR2Content.Buffs.Slow50) > 0)
                    body.RemoveBuff(RoR2.RoR2Content.Buffs.Slow50);
            }

            // Destroys only this component, not the body.
            Destroy(this);
        }
    }
}
