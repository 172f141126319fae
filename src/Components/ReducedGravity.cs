/*
 * Turns off the Rigidbody's built-in gravity and adds gravity times gravityScale as an
 * acceleration each physics step; the default of 0.4 gives 40% of normal gravity.
 */
using UnityEngine;

namespace DorriZo.Components
{
    // Replaces the rigidbody's gravity with a scaled-down one.
    public class ReducedGravity : MonoBehaviour
    {
        public float gravityScale = 0.4f;

        private Rigidbody rb;

        void Awake()
        {
            rb = GetComponent<Rigidbody>();
            if (rb != null)
                rb.useGravity = false;
        }

        void FixedUpdate()
        {
            if (rb == null)
                return;
            rb.AddForce(Physics.gravity * gravityScale, ForceMode.Acceleration);
        }
    }
}
