/*
 * Tracks how many Ritual Magic stacks each source has granted, with a cap and an expiry time per
 * source, apart from the buff stacks on the body. Apply adds timed buffs up to the source's cap,
 * or refreshes them once at the cap. Counters past their expiry are cleared when they are next
 * read. On the server, FixedUpdate heals a fraction of max health per buff stack each tick while
 * the buff is present.
 */
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
    public enum RitualMagicSource
    {
        Gourd,
        SpiritPact
    }

    // Applies Ritual Magic stacks per source with their own caps and expiry, and heals the
    // body on the server every tick while the buff is active.
    public class RitualMagicController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between heals, about three per second.
        /// </summary>
        public const float TickInterval = 0.33f;
        /// <summary>
        /// 2.5% of max health per stack per tick; with 500 max health and 2 stacks, a tick heals
        /// 25, about 75 per second.
        /// </summary>
        public const float HealPerTickFraction = 0.025f;
        public const int GourdMaxStacks = 1;
        public const int SpiritPactMaxStacks = 1;

        private CharacterBody body;
        private HealthComponent health;
        private float tickTimer;
        private int gourdStacks;
        private int spiritPactStacks;
        private float gourdStackExpires;
        private float spiritPactStackExpires;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
        }

        /// <summary>
        /// Returns false when there is no body, no registered buff or a non-positive duration, or
        /// when stacksToAdd is zero or less while below the cap.
        /// </summary>
        public bool Apply(RitualMagicSource source, float duration, int maxStacksForSource, int stacksToAdd)
        {
            if (body == null || Buffs.RitualMagic == null || duration <= 0f)
                return false;

            // Expired counts are cleared first, so a source whose time has run out starts below
            // its cap again.
            ClearExpiredSourceStacks();
            int currentStacks = GetSourceStacks(source);
            // At the cap, each of the source's stacks is replaced with a fresh-duration one. If the
            // body's buff ran out while the source count didn't, the counted stacks are re-added instead.
            // A cap of zero or less adds nothing but still refreshes expiry and returns true.
            if (currentStacks >= maxStacksForSource)
            {
                // At the cap: refresh the duration instead of adding more stacks.
                if (body.GetBuffCount(Buffs.RitualMagic) > 0)
                {
                    for (int i = 0; i < currentStacks; i++)
                    {
                        body.RemoveOldestTimedBuff(Buffs.RitualMagic);
                        body.AddTimedBuff(Buffs.RitualMagic, duration);
                    }
                }
                else
                {
                    for (int i = 0; i < currentStacks; i++)
                        body.AddTimedBuff(Buffs.RitualMagic, duration);
                }
                RefreshSourceExpiry(source, duration);
                return true;
            }

            // Never goes past the cap: with a cap of 3, one stack held and a request for 5, it
            // adds 2.
            int toAdd = Mathf.Min(stacksToAdd, maxStacksForSource - currentStacks);
            if (toAdd <= 0)
                return false;

            for (int i = 0; i < toAdd; i++)
                body.AddTimedBuff(Buffs.RitualMagic, duration);
            AddSourceStacks(source, toAdd);
            RefreshSourceExpiry(source, duration);
            return true;
        }

        public int GetSourceStacks(RitualMagicSource source)
        {
            ClearExpiredSourceStacks();
            // Any value other than Gourd reads the Spirit Pact count.
            if (source != RitualMagicSource.Gourd)
                return spiritPactStacks;
            return gourdStacks;
        }

        public bool HasSourceStack(RitualMagicSource source)
        {
            return GetSourceStacks(source) > 0;
        }

        private void AddSourceStacks(RitualMagicSource source, int amount)
        {
            if (source == RitualMagicSource.Gourd)
            {
                gourdStacks += amount;
                return;
            }
            spiritPactStacks += amount;
        }

        private void RefreshSourceExpiry(RitualMagicSource source, float duration)
        {
            float expires = Time.time + duration;
            if (source == RitualMagicSource.Gourd)
            {
                gourdStackExpires = expires;
                return;
            }
            spiritPactStackExpires = expires;
        }

        private void ClearExpiredSourceStacks()
        {
            float now = Time.time;
            // Expiry is checked here when counts are read, not by a timer.
            if (gourdStacks > 0 && now >= gourdStackExpires)
            {
                gourdStacks = 0;
                gourdStackExpires = 0f;
            }
            if (spiritPactStacks > 0 && now >= spiritPactStackExpires)
            {
                spiritPactStacks = 0;
                spiritPactStackExpires = 0f;
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || body == null || health == null || Buffs.RitualMagic == null)
                return;

            ClearExpiredSourceStacks();
            if (!body.HasBuff(Buffs.RitualMagic))
                return;

            tickTimer += Time.fixedDeltaTime;
            if (tickTimer < TickInterval)
                return;
            // Subtracting keeps the leftover time, so ticks stay on the 0.33 s rhythm across fixed
            // steps.
            tickTimer -= TickInterval;

            // At least one stack is assumed.
            int stacks = Mathf.Max(1, body.GetBuffCount(Buffs.RitualMagic));
            float amount = HealPerTickFraction * body.maxHealth * stacks;
            health.Heal(amount, default(ProcChainMask), true);
        }
    }
}
