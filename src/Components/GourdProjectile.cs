/*
 * Handles a thrown gourd's collisions. The first floor-like contact spawns a GourdZone at the hit
 * point, plays a smash sound and removes the projectile. Wall contacts only play a bounce sound,
 * and ceiling contacts do nothing.
 */
using DorriZo;
using DorriZo.Modules;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
    public class GourdProjectile : MonoBehaviour
    {
        public float radius = GourdZone.DefaultRadius;
        public float duration = GourdZone.DefaultDuration;

        public GameObject owner;

        private bool spawned;

        private void OnCollisionEnter(Collision collision)
        {
            if (spawned) return;

            // Fall back to world-up if a contactless collision ever gets through.
            Vector3 normal = collision.contacts.Length > 0 ? collision.contacts[0].normal : Vector3.up;

            // A normal with y above 0.5 faces within 60° of straight up. One below −0.5 is a
            // ceiling, and everything in between counts as a wall.
            bool isFloor  = normal.y > 0.5f;
            bool isCeiling = normal.y < -0.5f;
            bool isWall   = !isFloor && !isCeiling;

            if (isFloor)
            {
                // Set first, so any further collision callbacks before destruction return at once.
                spawned = true;

                Vector3 spawnPos = collision.contacts.Length > 0 ? collision.contacts[0].point : transform.position;

                // Takes the owner from the ProjectileController when none was assigned.
                if (owner == null)
                {
                    ProjectileController pc = GetComponent<ProjectileController>();
                    if (pc != null) owner = pc.owner;
                }

                Sounds.PlayAt(Sounds.GourdSmash, spawnPos);
                GourdZone.Spawn(spawnPos, owner, radius, duration);

                // On the server the projectile is removed for all clients; otherwise it is
                // destroyed only locally.
                if (NetworkServer.active)
                    NetworkServer.Destroy(gameObject);
                else
                    Destroy(gameObject);
            }
            else if (isWall)
            {
                Sounds.PlayAt(Sounds.GourdBounce, transform.position);
            }
        }
    }
}
