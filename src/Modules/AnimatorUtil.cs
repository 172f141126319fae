/*
 * Sets an animator layer's weight to 1 by name and logs the lookup result on every call, so a
 * missing animator or layer name shows up in the log.
 */
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class AnimatorUtil
    {
        internal static void ShowLayer(Animator animator, string layerName)
        {
            // -99 marks a null animator in the log, distinct from the -1 that GetLayerIndex
            // returns for an unknown layer name.
            int layerIndex = animator ? animator.GetLayerIndex(layerName) : -99;
            Log.Message("Obreno ShowLayer " + layerName
                + " animator=" + (animator ? animator.gameObject.name : "NULL")
                + " idx=" + layerIndex.ToString());
            if (animator && layerIndex >= 0)
            {
                animator.SetLayerWeight(layerIndex, 1f);
            }
        }
    }
}
