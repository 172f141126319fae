/*
 * Picks world-space spawn points for attacks on a character body. Each method tries its sources in
 * a fixed order and ends at the caller's fallback. The gourd lookup searches named bones and then
 * defers to GetOrigin, which tries ChildLocator entries before the body's aim origin.
 */
using RoR2;
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class Muzzle
    {
        /// <summary>
        /// Scans every transform under the model, inactive ones included. It finishes a full pass
        /// for "l_hand" before a second pass for "gourdonbody_bn", so the hand wins even when the
        /// other bone comes first in the hierarchy.
        /// </summary>
        internal static Vector3 GetGourdOrigin(CharacterBody body, Vector3 fallback)
        {
            if (body && body.modelLocator && body.modelLocator.modelTransform)
            {
                Transform[] transforms = body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i].name == "l_hand")
                    {
                        return transforms[i].position;
                    }
                }

                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i].name == "gourdonbody_bn")
                    {
                        return transforms[i].position;
                    }
                }
            }

            return GetOrigin(body, fallback);
        }

        internal static Vector3 GetSnakeTossOrigin(CharacterBody body, Vector3 fallback)
        {
            if (body)
            {
                // A core position of exactly zero is taken as unset; otherwise the point is lifted
                // half a unit, so a core at (0, 1, 0) gives (0, 1.5, 0).
                if (body.corePosition != Vector3.zero)
                {
                    return body.corePosition + Vector3.up * 0.5f;
                }

                if (body.aimOriginTransform)
                {
                    return body.aimOriginTransform.position;
                }
            }

            return fallback;
        }

        internal static Vector3 GetOrigin(CharacterBody body, Vector3 fallback)
        {
            if (body && body.modelLocator && body.modelLocator.modelTransform)
            {
                ChildLocator childLocator = body.modelLocator.modelTransform.GetComponent<ChildLocator>();
                if (!childLocator)
                {
                    // Only searched when the model root itself has no ChildLocator, and inactive
                    // children count.
                    childLocator = body.modelLocator.modelTransform.GetComponentInChildren<ChildLocator>(true);
                }

                if (childLocator)
                {
                    Transform transform = childLocator.FindChild("Muzzle");
                    if (!transform)
                    {
                        transform = childLocator.FindChild("fangs_bn");
                    }

                    if (transform)
                    {
                        return transform.position;
                    }
                }
            }

            if (body && body.aimOriginTransform)
            {
                return body.aimOriginTransform.position;
            }

            return fallback;
        }
    }
}
