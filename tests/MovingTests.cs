/*
 * Drives a staged Obreno through inputs and checks what its model and the sound engine show:
 * facing, animator parameters, layer weights, and footstep, jump and land events. Each test stages
 * a scene, spawns bodies, sets inputBank fields and calls Host.Step before asserting, so input,
 * step and assert must come in that order. AkSoundEngine.Posted gathers sound events across a test
 * and is cleared after the settling step so earlier sounds don't count. One test changes the
 * shared UseRoR2Facing config and restores it in finally.
 */
using System.Linq;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class MovingTests
    {
        /// <summary>
        /// Every animator check in these tests reads the first Animator found under the model
        /// transform.
        /// </summary>
        static Animator Model(CharacterBody body) => body.modelLocator.modelTransform.GetComponentInChildren<Animator>();
        /// <summary>
        /// True when any posted event is one of the given names, so one matching variant is enough;
        /// it scans everything posted since the last Clear.
        /// </summary>
        static bool Played(string[] events) => AkSoundEngine.Posted.Any(events.Contains);
        /// <summary>
        /// Looks the layer up by name and returns its current weight.
        /// </summary>
        static float Weight(Animator a, string layer) => a.GetLayerWeight(a.GetLayerIndex(layer));

        [Fact]
        public void ObrenoFacesTheCrosshairAnimatesItsMotionAndSoundsItsSteps()
        {
            Host.Stage();
            CharacterBody body = Host.Obreno(new Vector3(0f, 1f, 0f));
            Animator anim = Model(body);
            Transform modelBase = body.modelLocator.modelBaseTransform;
            // Lets the new body settle before the log is cleared, so only sounds posted after this
            // point count.
            Host.Step(0.2f);
            AkSoundEngine.Posted.Clear();

            // Aim up and to the right, walk forward: the model turns to the flat aim, not the walk.
            Vector3 aim = new Vector3(10f, 8f, 5f);
            Host.Aim(body, body.inputBank.aimOrigin + aim);
            body.inputBank.moveVector = Vector3.forward;
            Host.Step(1f);
            Assert.True(body.alwaysAim);
            // Only the flat aim counts: with aim (10, 8, 5) the target is (10, 0, 5), about 63
            // degrees right of the forward walk, so a model that followed the walk would fail this
            // 1-degree check.
            Assert.True(Vector3.Angle(modelBase.forward, new Vector3(aim.x, 0f, aim.z)) < 1f);
            // Velocity is put into the model base's own axes, because forwardSpeed and rightSpeed
            // are compared relative to where the model faces.
            Vector3 local = modelBase.InverseTransformDirection(body.characterMotor.velocity);
            Assert.Equal(local.z, anim.GetFloat("forwardSpeed"), 1);
            Assert.Equal(local.x, anim.GetFloat("rightSpeed"), 1);
            // walkSpeed is speed as a fraction of moveSpeed, so a body moving at exactly moveSpeed
            // reads 1.
            Assert.Equal(body.characterMotor.velocity.magnitude / body.moveSpeed, anim.GetFloat("walkSpeed"), 2);
            Assert.True(anim.GetBool("isMovingBool") && anim.GetBool("isGroundedBool"));
            Assert.True(anim.GetFloat("AimPitch") > 0.1f && Weight(anim, "AimPitch") > 0f);
            // The model already faces the aim here, so AimYaw is expected at exactly 0; the
            // RoR2-facing test below expects it above 0.5.
            Assert.Equal(0f, anim.GetFloat("AimYaw"));
            Assert.True(Played(Sounds.Footstep));

            // Jump: airborne values, the JumpMotion layer and the jump sound; then the landing.
            body.inputBank.jump.down = true;
            // After 0.2 s the body is still in the air, so the land sound must not have played
            // yet.
            Host.Step(0.2f);
            body.inputBank.jump.down = false;
            Assert.False(anim.GetBool("isGroundedBool"));
            Assert.True(anim.GetFloat("upSpeed") > 0f && Weight(anim, "JumpMotion") > 0f);
            Assert.True(Played(Sounds.Jump));
            Assert.False(Played(Sounds.Land));
            // 3.5 s is ample for the jump to come back down onto the stage floor.
            Host.Step(3.5f);
            Assert.True(anim.GetBool("isGroundedBool"));
            Assert.True(Played(Sounds.Land));

            // A shot plays on the gesture layer; once its state ends in BufferEmpty the layer settles to 0.
            body.inputBank.moveVector = Vector3.zero;
            body.inputBank.skill1.down = true;
            Host.Step(0.1f);
            body.inputBank.skill1.down = false;
            // The full-body override layer stays at 0 during the shot.
            Assert.Equal(1f, Weight(anim, "Gesture, Override"));
            Assert.Equal(0f, Weight(anim, "FullBody, Override"));
            Host.Step(0.6f);
            int gesture = anim.GetLayerIndex("Gesture, Override");
            Assert.Equal(Animator.StringToHash("BufferEmpty"), anim.GetCurrentAnimatorStateInfo(gesture).shortNameHash);
            Assert.Equal(0f, Weight(anim, "Gesture, Override"));
        }

        [Fact]
        public void WithRoR2FacingTheModelFollowsTheWalkAndTheAimYawIsDriven()
        {
            Host.Stage();
            // The config entry is static and shared; the finally below resets it so later tests
            // get the default crosshair facing.
            ObrenoConfig.UseRoR2Facing.Value = true;
            try
            {
                CharacterBody body = Host.Obreno(new Vector3(0f, 1f, 0f));
                Host.Step(0.2f);
                Host.Aim(body, body.inputBank.aimOrigin + Vector3.right);
                body.inputBank.moveVector = Vector3.forward;
                Host.Step(1f);
                // With alwaysAim off the model turns to the forward walk, and the aim 90 degrees
                // to the right shows up as AimYaw instead.
                Assert.False(body.alwaysAim);
                Assert.True(Vector3.Angle(body.modelLocator.modelBaseTransform.forward, Vector3.forward) < 1f);
                Assert.True(Model(body).GetFloat("AimYaw") > 0.5f);
            }
            finally { ObrenoConfig.UseRoR2Facing.Value = false; }
        }

        [Fact]
        public void WalkingOffALedgeLandsWithoutAJumpSound()
        {
            Host.Stage();
            // A 4 x 2 x 4 box centred at y = 1 has its top at y = 2; the body spawns above it at y
            // = 3.
            Host.Box("Ledge", new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 4f));
            CharacterBody body = Host.Obreno(new Vector3(0f, 3f, 0f));
            Host.Step(0.2f);
            AkSoundEngine.Posted.Clear();
            body.inputBank.moveVector = Vector3.forward;
            Host.Step(1.5f);
            // Grounded below y = 1 means the body walked off the box top down to lower ground,
            // with no jump input at all.
            Assert.True(body.characterMotor.isGrounded && body.transform.position.y < 1f);
            Assert.False(Played(Sounds.Jump));
            Assert.True(Played(Sounds.Land));
        }

        [Fact]
        public void TheCobraShotFallsAtItsReducedGravity()
        {
            Host.Stage();
            CharacterBody body = Host.Obreno(new Vector3(0f, 1f, 0f));
            Host.Step(0.2f);
            Host.Aim(body, body.inputBank.aimOrigin + Vector3.forward);
            body.inputBank.skill1.down = true;
            // A single 1/60 s frame of pressing primary fires the shot.
            Host.Step(1f / 60f);
            body.inputBank.skill1.down = false;
            // FindObjectOfType returns the first ReducedGravity in the scene, so this shot must be
            // the only one.
            ReducedGravity shot = Object.FindObjectOfType<ReducedGravity>();
            Rigidbody rb = shot.GetComponent<Rigidbody>();
            float before = rb.velocity.y;
            Host.Step(0.2f);
            // Over 0.2 s the y speed changes by gravity times scale times time: with gravity.y of
            // -9.81 and a scale of 0.5, for instance, it drops by 0.981.
            Assert.Equal(Physics.gravity.y * shot.gravityScale * 0.2f, rb.velocity.y - before, 3);
        }
    }
}
