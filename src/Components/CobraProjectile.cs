/*
 * Declares an empty MonoBehaviour that has no fields or behavior of its own.
 */
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace DorriZo.Components
{
    public class CobraProjectile : MonoBehaviour
    {
    }
}
