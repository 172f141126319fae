/*
 * Draws a beam that grows from a start point to a target over travelDuration, holds, then fades
 * and destroys itself at duration. Awake hides the line and stops the particles. Start reads the
 * endpoints from the EffectData, sets the Bezier curvature and width from the distance, and marks
 * the effect ready. LateUpdate moves the end point and updates alpha and width through ApplyAlpha.
 * With a BezierCurveLine the end is driven through an end transform or p1; without one, through
 * the LineRenderer's last position.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorriZo.Components
{
    // Beam effect that extends from its start toward a target (or followed transform) and then fades out.
    public class PersistentBeamEffect : MonoBehaviour
    {
        public float duration = 1f;
        /// <summary>
        /// Seconds the beam end takes to reach the target; 0 or less puts it there at once.
        /// </summary>
        public float travelDuration = 0.25f;
        public float startWidth = 0.6f;
        public float endWidth = 0.45f;
        public Color tint = Color.white;

        private LineRenderer lineRenderer;
        private BezierCurveLine bezier;
        private Transform startPoint;
        private Transform endPoint;
        private Material material;
        private Transform followTarget;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private Vector3 currentEnd;
        private float age;
        private bool initialized;

        void Awake()
        {
            lineRenderer = GetComponentInChildren<LineRenderer>(true);
            bezier = GetComponentInChildren<BezierCurveLine>(true);
            startPoint = transform.Find("HealBeamStartPoint");
            endPoint = transform.Find("HealBeamEndPoint");
            // Without a named start child, the Bezier's own transform is used as the start.
            if (startPoint == null && bezier != null)
                startPoint = bezier.transform;

            if (bezier != null)
            {
                bezier.v0 = Vector3.zero;
                bezier.v1 = Vector3.zero;
                bezier.animateBezierWind = false;
            }

            if (lineRenderer != null)
            {
                lineRenderer.useWorldSpace = true;
                lineRenderer.widthMultiplier = 1f;
                // Zero width keeps the line invisible until Start has placed it.
                lineRenderer.startWidth = 0f;
                lineRenderer.endWidth = 0f;
                lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
                lineRenderer.receiveShadows = false;
                // Reading material gives this renderer its own instance, which OnDestroy frees.
                material = lineRenderer.material;
            }

            ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                if (particles[i] == null)
                    continue;
                particles[i].Clear(true);
                // Particles are cleared and stopped so nothing plays before the effect is
                // positioned.
                particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        void Start()
        {
            startPosition = transform.position;
            EffectComponent effectComponent = GetComponent<EffectComponent>();
            EffectData effectData = effectComponent != null ? effectComponent.effectData : null;
            if (effectData != null)
            {
                // In the EffectData, start is the beam origin and origin is the target point.
                startPosition = effectData.start;
                targetPosition = effectData.origin;
                GameObject hurtBoxObject = effectData.ResolveHurtBoxReference();
                if (hurtBoxObject != null)
                {
                    // A hurt box takes priority over a child-locator transform; either one makes
                    // the end track a moving target.
                    followTarget = hurtBoxObject.transform;
                }
                else
                {
                    Transform childTransform = effectData.ResolveChildLocatorTransformReference();
                    if (childTransform != null)
                        followTarget = childTransform;
                }
            }

            currentEnd = startPosition;
            transform.position = startPosition;
            if (startPoint != null)
                startPoint.position = startPosition;
            if (endPoint != null)
                endPoint.position = startPosition;
            if (lineRenderer != null)
            {
                lineRenderer.SetPosition(0, startPosition);
                // Both ends start at the start position, so the beam grows outward from there.
                lineRenderer.SetPosition(lineRenderer.positionCount - 1, startPosition);
            }

            if (bezier != null)
            {
                if (endPoint != null)
                {
                    bezier.endTransform = endPoint;
                }
                else
                {
                    bezier.endTransform = null;
                    bezier.p1 = startPosition;
                }
                float distance = Vector3.Distance(startPosition, targetPosition);
                // Curvature grows with distance: 3 m gives 0.21, raised to 0.5; 20 m gives 1.4;
                // 100 m gives 7, capped at 6.
                float curve = Mathf.Clamp(distance * 0.07f, 0.5f, 6f);
                bezier.v0 = Random.insideUnitSphere * curve;
                bezier.v1 = Random.insideUnitSphere * curve;
                bezier.animateBezierWind = true;
                bezier.windMagnitude = Vector3.one * (curve * 0.35f);
                bezier.windFrequency = new Vector3(0.2f, 0.16f, 0.18f);
                // Short beams are drawn wider: width is scaled by 1.8 at 0 m, by 1.4 at 10 m, and
                // by 1 at 20 m and beyond.
                float widthScale = Mathf.Lerp(1.8f, 1f, Mathf.Clamp01(distance / 20f));
                startWidth *= widthScale;
                endWidth *= widthScale;
            }

            ApplyAlpha(1f);
            // LateUpdate does nothing until this is set, so the beam is not moved before its
            // endpoints are known.
            initialized = true;
        }

        void LateUpdate()
        {
            if (!initialized)
                return;

            age += Time.deltaTime;
            Vector3 target = followTarget != null ? followTarget.position : targetPosition;
            // With travelDuration 0.25, at age 0.1 the end is 40% of the way to the target.
            float travel = travelDuration > 0f ? Mathf.Clamp01(age / travelDuration) : 1f;
            currentEnd = Vector3.Lerp(startPosition, target, travel);

            if (startPoint != null)
                startPoint.position = startPosition;
            if (endPoint != null)
                endPoint.position = currentEnd;

            // Without a Bezier, the LineRenderer's last point moves. A Bezier with an end child
            // follows endPoint; otherwise its p1 is set.
            if (bezier == null && lineRenderer != null)
                lineRenderer.SetPosition(lineRenderer.positionCount - 1, currentEnd);
            else if (bezier != null && endPoint == null)
                bezier.p1 = currentEnd;

            // With the defaults, alpha stays full for 0.25 s and fades over the remaining 0.75 s;
            // at age 0.625, alpha is 0.5.
            float holdTime = Mathf.Min(travelDuration, duration);
            // The floor avoids a division by zero when duration is not longer than travelDuration.
            float fadeTime = Mathf.Max(0.0001f, duration - holdTime);
            float alpha = age <= holdTime ? 1f : Mathf.Clamp01(1f - (age - holdTime) / fadeTime);
            ApplyAlpha(alpha);

            if (age >= duration)
                Destroy(gameObject);
        }

        // The beam's own material copy goes with it.
        void OnDestroy()
        {
            if (material != null)
                Destroy(material);
        }

        private void ApplyAlpha(float alpha)
        {
            Color color = tint;
            color.a = alpha;
            if (lineRenderer != null)
            {
                lineRenderer.startColor = color;
                lineRenderer.endColor = color;
                // Width shrinks to 40% as alpha reaches zero, so the beam thins as it fades.
                float widthFactor = Mathf.Lerp(0.4f, 1f, alpha);
                lineRenderer.startWidth = startWidth * widthFactor;
                lineRenderer.endWidth = endWidth * widthFactor;
            }

            if (material != null)
            {
                // A property is set only when the material has it.
                if (material.HasProperty("_ExternalAlpha"))
                    material.SetFloat("_ExternalAlpha", alpha);
                if (material.HasProperty("_TintColor"))
                    material.SetColor("_TintColor", color);
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", color);
                if (material.HasProperty("_AlphaBoost"))
                    material.SetFloat("_AlphaBoost", alpha);
            }
        }
    }
}
