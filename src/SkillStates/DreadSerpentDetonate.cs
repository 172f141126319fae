/*
 * Skill state that triggers a detonation through the DreadSerpentController on the same object:
 * the host calls TryDetonate directly, while a client with authority sends CmdDetonate, and
 * nothing is requested if the component is missing. The authority then leaves at once, so the
 * state lasts no longer than its entry.
 */
using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using UnityEngine.Networking;

namespace DorriZo.SkillStates
{
    // Dread Serpent's detonate state (Venom Ammo mastery, style 1). Asks the serpent
    // controller to detonate — directly on the server, through a command from a client.
    public class DreadSerpentDetonate : BaseSkillState
    {
        /// <summary>
        /// Set unconditionally at the end of OnEnter, so FixedUpdate's exit check only backs up the
        /// one already made there.
        /// </summary>
        private bool sent;

        public override void OnEnter()
        {
            base.OnEnter();
            base.PlayCrossfade("Gesture, Override", "DreadEnd", 0.1f);
            AnimatorUtil.ShowLayer(base.GetModelAnimator(), "Gesture, Override");
            Sounds.Play(Sounds.DemoUltimate, base.gameObject);
            DreadSerpentController controller = base.GetComponent<DreadSerpentController>();
            if (controller != null)
            {
                if (NetworkServer.active)
                {
                    controller.TryDetonate();
                }
                else if (base.isAuthority)
                {
                    controller.CmdDetonate();
                }
            }
            sent = true;
            if (base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && sent)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Interruptible by any Skill-priority state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
