/*
 * Counts shots since the last reload and starts the CobraReload state on the Weapon state machine
 * from the server. FixedUpdate starts it after the grace period once shots have been fired and
 * primary is released. NotifyAmmoEmpty starts it right away, and the manual key sends a command
 * from the client with authority. An interrupted reload resumes once primary is released and no
 * skill state is running. OnReloadFinished clears the counters.
 */
using EntityStates;
using DorriZo.Modules;
using DorriZo.SkillStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
    /// <summary>
    /// Auto reloads after the grace period, Manual uses the key, and Both allows either.
    /// </summary>
    public enum ReloadMode
    {
        Auto,
        Manual,
        Both
    }

    // Tracks shots fired and, on the server, starts the reload on the Weapon state machine
    // after the grace period without primary input or when the ammo runs out.
    public class ReloadController : NetworkBehaviour
    {
        public const float CobraReleaseFraction = 0.8f;
        public const float CancelAllowedFraction = 0.89f;

        public ReloadMode mode = ReloadMode.Both;
        public KeyCode manualKey = KeyCode.R;

        private CharacterBody body;
        private SkillLocator skillLocator;
        private int shotsFiredSinceReload;
        private float timeSinceLastShot;
        private float nextPrimaryFireReadyTime;
        private bool primaryHeld;
        private bool interrupted;

        public static float GracePeriod => Tuning.AutoReloadGrace.Value;
        public static float ReloadTime => Tuning.ReloadTime.Value;

        public int ShotsFiredSinceReload => shotsFiredSinceReload;
        public bool PrimaryHeld => primaryHeld;
        public bool IsPrimaryFireReady => Time.time >= nextPrimaryFireReadyTime;

        public void SetPrimaryFireGate(float seconds)
        {
            // The gate only ever moves later: with the gate 1 s ahead, a request for 0.3 s leaves
            // it unchanged. Negative seconds count as zero.
            nextPrimaryFireReadyTime = Mathf.Max(nextPrimaryFireReadyTime, Time.time + Mathf.Max(0f, seconds));
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            skillLocator = GetComponent<SkillLocator>();
        }

        void Update()
        {
            // Manual half of ReloadMode.Both: the key only counts on the body's authority.
            if (mode == ReloadMode.Auto || !body || !Util.HasEffectiveAuthority(body.gameObject))
                return;
            if (Input.GetKeyDown(manualKey))
                CmdManualReload();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            timeSinceLastShot += Time.fixedDeltaTime;
            // primaryHeld is refreshed only on the server.
            primaryHeld = body && body.inputBank && body.inputBank.skill1.down;

            // Runs every fixed step while the condition holds. TriggerReload returns early once
            // CobraReload is the current state, so the reload is not restarted.
            if ((mode == ReloadMode.Auto || mode == ReloadMode.Both) && shotsFiredSinceReload > 0 && !primaryHeld && timeSinceLastShot >= GracePeriod)
                TriggerReload();

            if (interrupted)
                TryResumeReload();
        }

        private void TryResumeReload()
        {
            if (body == null || body.inputBank == null || !body.healthComponent || !body.healthComponent.alive)
                return;
            if (body.inputBank.skill1.down)
                return;

            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // A running skill state is never interrupted; resuming waits until it ends.
            if (weapon == null || weapon.state is BaseSkillState)
                return;
            if ((skillLocator ? skillLocator.primary : null) == null)
                return;

            // Cleared before the state change, so each interruption leads to one resume.
            interrupted = false;
            weapon.SetInterruptState(new CobraReload(), InterruptPriority.PrioritySkill);
        }

        public void NotifyReloadInterrupted()
        {
            interrupted = true;
        }

        public void NotifyShotFired()
        {
            shotsFiredSinceReload++;
            timeSinceLastShot = 0f;
        }

        public void NotifyAmmoEmpty()
        {
            TriggerReload();
        }

        /// <summary>
        /// As a Command, this is sent by the client and runs on the server, where TriggerReload's
        /// server check passes.
        /// </summary>
        [Command]
        public void CmdManualReload()
        {
            // Same start as the automatic path, once a shot was fired since the last reload.
            if (shotsFiredSinceReload > 0)
                TriggerReload();
        }

        private void TriggerReload()
        {
            if (!NetworkServer.active)
                return;

            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon == null)
                return;
            // Already reloading, so it returns without restarting.
            if (weapon.state is CobraReload)
                return;
            if (weapon.state is BaseSkillState)
                return;
            // No reload starts while the Incorporeal buff is on.
            if (body != null && Buffs.Incorporeal != null && body.HasBuff(Buffs.Incorporeal))
                return;

            Log.Debug("Reload", "trigger reload; shots=" + shotsFiredSinceReload + " mode=" + mode);
            interrupted = false;
            weapon.SetInterruptState(new CobraReload(), InterruptPriority.PrioritySkill);
        }

        /// <summary>
        /// Setting the shot count to zero keeps the auto and manual paths idle until the next shot.
        /// </summary>
        public void OnReloadFinished()
        {
            interrupted = false;
            shotsFiredSinceReload = 0;
            timeSinceLastShot = 0f;
        }
    }
}
