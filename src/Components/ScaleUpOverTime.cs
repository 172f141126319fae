using UnityEngine;

namespace DorriZo.Components
{
    // Grows the object from zero to its target scale with a smoothstep curve when enabled.
    public class ScaleUpOverTime : MonoBehaviour
    {
        public Vector3 targetScale = Vector3.one;
        public float duration = 0.35f;

        private float age;

        void OnEnable()
        {
            age = 0f;
            // Each enable restarts the growth from zero scale.
            transform.localScale = Vector3.zero;
        }

        void Update()
        {
            age += Time.deltaTime;
            // A zero or negative duration jumps straight to full scale.
            float t = duration <= 0f ? 1f : Mathf.Clamp01(age / duration);
            // Smoothstep 3t² − 2t³: t = 0.25 gives about 0.16, and 0.5 gives 0.5.
            t = t * t * (3f - 2f * t);
            transform.localScale = Vector3.LerpUnclamped(Vector3.zero, targetScale, t);
            // The component disables itself at full scale, and re-enabling restarts the growth.
            if (t >= 1f)
                enabled = false;
        }
    }
}
