/*
 * When the menu display model is enabled, it rebinds the Animator if needed and sets any AimPitch
 * layer's weight to zero. It then restarts Idle on the base layer, and Intro on the FullBody,
 * Override layer if that layer exists. Calling Update(0) applies the pose before the first frame
 * renders.
 */
using UnityEngine;

namespace DorriZo.Components
{
    // Starts the menu display model in its Idle / Intro pose with aim pitch switched off.
    public class ObrenoDisplayAnimation : MonoBehaviour
    {
        private Animator animator;

        void Awake()
        {
            animator = GetComponentInChildren<Animator>(true);
        }

        void OnEnable()
        {
            if (!animator)
            {
                animator = GetComponentInChildren<Animator>(true);
                if (!animator)
                    return;
            }

            animator.enabled = true;
            for (int i = 0; i < animator.layerCount; i++)
            {
                if (animator.GetLayerName(i) == "AimPitch")
                    animator.SetLayerWeight(i, 0f);
            }
            animator.Play("Idle", 0, 0f);
            int fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            if (fullBodyLayer >= 0)
                animator.Play("Intro", fullBodyLayer, 0f);
            animator.Update(0f);
        }
    }
}
