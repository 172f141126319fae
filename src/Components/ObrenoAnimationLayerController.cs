/*
 * After each animation update, finds the character model's Animator and eases its "FullBody,
 * Override" and "Gesture, Override" layers toward weight 0 while their current state is
 * BufferEmpty and toward 1 otherwise. Both weights drop straight to 0 once the body is dead, and
 * the Animator is looked up again every frame.
 */
using RoR2;
using DorriZo.Modules;
using UnityEngine;

namespace DorriZo.Components
{
    /// <summary>
    /// Keeps the Override action layers neutral when no one-shot is playing.
    /// </summary>
    public class ObrenoAnimationLayerController : MonoBehaviour
    {
        private CharacterBody body;
        private Animator animator;
        private int fullBodyLayer = -1;
        private int gestureLayer = -1;

        /// <summary>
        /// A layer whose current state has this name and is not in a transition is eased toward
        /// weight 0.
        /// </summary>
        private static readonly int BufferEmptyHash = Animator.StringToHash("BufferEmpty");

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            ResolveAnimator();
            Log.Message($"Obreno layer controller awake: animator={(animator ? animator.gameObject.name : "NULL")}");
        }

        private void ResolveAnimator()
        {
            if (!body)
                body = GetComponent<CharacterBody>();

            // Always prefer the actual skin model animator. Never reuse an earlier fallback
            // forever just because a rig exists on the root object.
            if (body && body.modelLocator && body.modelLocator.modelTransform)
            {
                // An Animator on the model root wins over any found in its children.
                Animator modelAnimator = body.modelLocator.modelTransform.GetComponent<Animator>();
                if (!modelAnimator)
                    modelAnimator = body.modelLocator.modelTransform.GetComponentInChildren<Animator>(true);
                if (modelAnimator)
                {
                    animator = modelAnimator;
                    return;
                }
            }

            // The root-object search runs only while no Animator is held.
            if (!animator)
                animator = GetComponentInChildren<Animator>(true);
        }

        private void LateUpdate()
        {
            // Resolved every frame, so a root fallback bound before the model spawned gives way
            // to the model's animator.
            ResolveAnimator();
            if (!animator || !animator.enabled) return;

            // Looked up every frame because the Animator can change; a missing layer gives -1,
            // which UpdateLayer ignores.
            fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            gestureLayer = animator.GetLayerIndex("Gesture, Override");

            // Death sets both weights to 0 at once instead of easing them.
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                if (fullBodyLayer >= 0) animator.SetLayerWeight(fullBodyLayer, 0f);
                if (gestureLayer >= 0) animator.SetLayerWeight(gestureLayer, 0f);
                return;
            }

            UpdateLayer(fullBodyLayer);
            UpdateLayer(gestureLayer);
        }

        private void UpdateLayer(int layerIndex)
        {
            if (layerIndex < 0) return;

            float targetWeight = 1f;
            // During a transition the target stays 1, so a layer blending into BufferEmpty keeps
            // full weight until the transition ends.
            if (!animator.IsInTransition(layerIndex))
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layerIndex);
                if (info.shortNameHash == BufferEmptyHash) targetWeight = 0f;
            }

            float current = animator.GetLayerWeight(layerIndex);
            if (!Mathf.Approximately(current, targetWeight))
            {
                // At 20 per second a full swing between 0 and 1 takes 0.05 s, about 3 frames at 60
                // fps.
                animator.SetLayerWeight(
                    layerIndex,
                    Mathf.MoveTowards(current, targetWeight, Time.deltaTime * 20f)
                );
                if (ObrenoConfig.IsDebugTagEnabled("Animation"))
                {
                    if (targetWeight > 0f && current < 0.5f)
                        Log.Message($"Obreno action layer {layerIndex} raising (state playing)");
                    else if (targetWeight == 0f && current > 0.5f)
                        Log.Message($"Obreno action layer {layerIndex} lowering (buffer empty)");
                }
            }
        }
    }
}
