// Stand-in for the game's damage records, damage over time, stun, global events and helpers; not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0, DoT = 1 << 0 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }

    public enum DamageColorIndex { Default, Poison, Fragile }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool crit;
        // The game sets it when its damage handling blocks the hit; this stand-in blocks none.
        public bool rejected;
    }

    /// <summary>
    /// Only the two bodies are recorded, while the game's report also carries the damage info, the
    /// amount dealt and more.
    /// </summary>
    public class DamageReport
    {
        public readonly CharacterBody victimBody;
        public readonly CharacterBody attackerBody;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager live;
        public static GlobalEventManager instance
        {
            get
            {
                if (!live) live = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return live;
            }
        }

        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void RaiseCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);

        // The stand-in has no items, so a hit procs nothing.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
    }

    // Damage over time: each InflictDot call is one stack with its own timer, ticking on the victim.
    public class DotController : MonoBehaviour
    {
        /// <summary>
        /// Only Poison exists here, while the game's DotIndex lists many more kinds of damage over
        /// time.
        /// </summary>
        public enum DotIndex { None = -1, Poison }

        // Poison: each stack deals 1% of the victim's max health per second (x damageMultiplier), in 4 ticks a second.
        const float TickInterval = 0.25f;
        const float PoisonFractionPerSecond = 0.01f;

        sealed class Stack { public GameObject attacker; public DotIndex index; public float timeLeft, tickTimer, multiplier; }
        readonly List<Stack> stacks = new List<Stack>();

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox,
                                      DotIndex dotIndex, float duration, float damageMultiplier = 1f)
        {
            if (!victimObject || dotIndex == DotIndex.None || duration <= 0f) return;
            HealthComponent health = victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            DotController dots = victimObject.GetComponent<DotController>();
            if (!dots) dots = victimObject.AddComponent<DotController>();
            dots.stacks.Add(new Stack { attacker = attackerObject, index = dotIndex, timeLeft = duration, multiplier = damageMultiplier });
        }

        internal static void RemoveAllDots(GameObject victimObject)
        {
            DotController dots = victimObject ? victimObject.GetComponent<DotController>() : null;
            if (dots) dots.stacks.Clear();
        }

        void FixedUpdate()
        {
            HealthComponent health = GetComponent<HealthComponent>();
            if (!health || !health.alive) { stacks.Clear(); return; }
            float dt = Time.fixedDeltaTime;
            foreach (Stack s in stacks.ToArray())
            {
                s.timeLeft -= dt;
                s.tickTimer += dt;
                if (s.tickTimer >= TickInterval && health.alive)
                {
                    s.tickTimer -= TickInterval;
                    health.TakeDamage(new DamageInfo
                    {
                        damage = health.fullHealth * PoisonFractionPerSecond * TickInterval * s.multiplier,
                        attacker = s.attacker,
                        inflictor = s.attacker,
                        position = health.body ? health.body.corePosition : transform.position,
                        procCoefficient = 0f,
                        damageType = DamageType.DoT,
                        damageColorIndex = DamageColorIndex.Poison,
                    });
                }
                if (s.timeLeft <= 0f) stacks.Remove(s);
            }
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine[] idleStateMachine;

        public void SetStun(float duration) =>
            global::On.RoR2.SetStateOnHurt.RunSetStun(this, duration, (s, d) => s.SetStunBody(d));

        // Puts the "Body" machine into a stun state for the duration; only the death state outranks it.
        void SetStunBody(float duration)
        {
            HealthComponent health = GetComponent<HealthComponent>();
            if (!canBeStunned || duration <= 0f || (health && !health.alive)) return;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine && machine.SetInterruptState(new EntityStates.StunState { stunDuration = duration }, EntityStates.InterruptPriority.Frozen))
                SetIdle(idleStateMachine);
        }

        // The listed machines (e.g. a skill's own machine) go back to Idle on a stun or a death.
        internal static void SetIdle(EntityStateMachine[] machines)
        {
            if (machines == null) return;
            foreach (EntityStateMachine m in machines)
                if (m) m.SetNextState(new EntityStates.Idle());
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) =>
            AkSoundEngine.PostEvent(soundString, gameObject);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        // Single-player host: it has authority over every object.
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject != null;

        // Cooldown buffs and nearby projectiles are not modelled: those flags change nothing.
        public static void CleanseBody(CharacterBody body, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs,
                                       bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (!body) return;
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                if (body.GetBuffCount((BuffIndex)i) > 0 && (def.isDebuff ? removeDebuffs : removeBuffs))
                    body.SetBuffCount((BuffIndex)i, 0);
            }
            if (removeDots) DotController.RemoveAllDots(body.gameObject);
            if (removeStun)
            {
                EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                if (machine && machine.state is EntityStates.StunState) machine.SetNextStateToMain();
            }
        }
    }
}
