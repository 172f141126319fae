// Stand-in for the game's effects (EffectManager, EffectData, effect and beam parts) and asset loaders; not the game.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        HurtBox hurtBox;

        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
        public GameObject ResolveHurtBoxReference() => hurtBox ? hurtBox.gameObject : null;
        // Nothing in the plug-in sets a child-locator reference, so there is none to resolve.
        public Transform ResolveChildLocatorTransformReference() => null;
        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public static class EffectManager
    {
        // Single player: the effect is made here, at the origin, and handed its own copy of the data.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }

    public class Tracer : MonoBehaviour
    {
        public float speed;
    }

    // Draws its LineRenderer as a curve from this transform to endTransform (or p1), bent by the tangents v0 and v1.
    public class BezierCurveLine : MonoBehaviour
    {
        public Vector3 v0, v1, p1;
        public Transform endTransform;
        public bool animateBezierWind;
        public Vector3 windMagnitude, windFrequency;

        void LateUpdate()
        {
            LineRenderer line = GetComponent<LineRenderer>();
            if (!line) return;
            Vector3 a = transform.position, b = endTransform ? endTransform.position : p1;
            int n = line.positionCount;
            for (int i = 0; i < n; i++)
            {
                float t = n > 1 ? i / (float)(n - 1) : 0f, u = 1f - t;
                line.SetPosition(i, a * (u * u * u) + (a + v0) * (3f * u * u * t) + (b + v1) * (3f * u * t * t) + b * (t * t * t));
            }
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    // Parts of the game's prefabs that the plug-in only strips off.
    public class HealBeamController : MonoBehaviour { }
    public class GenericOwnership : MonoBehaviour { }
    public class NetworkParent : MonoBehaviour { }
    public class ShakeEmitter : MonoBehaviour { }
    public class EventFunctions : MonoBehaviour { }
    public class HitBoxGroup : MonoBehaviour { }
    public class Deployable : MonoBehaviour { }
    public class NetworkedBodyAttachment : MonoBehaviour { }
    public class ObjectScaleCurve : MonoBehaviour { }
    public class FlickerLight : MonoBehaviour { }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => StandInContent.Load(path) as T;
    }

    public static class LegacyShaderAPI
    {
        public static Shader Find(string path) => Shader.Find(path);
    }
}

namespace RoR2.Orbs
{
    // The plug-in only imports this namespace; a type must exist for it to be seen.
    internal static class OrbsNamespace { }
}
