/*
 * Creates the mod's custom buffs and gives helpers that read, add and remove their stacks. Init
 * builds each BuffDef through Content.CreateAndAddBuff, which queues it for the content pack, so
 * Init must run before content loading and before any helper uses these fields. Serpent Brand
 * stacks are capped by a tuning value and each stack keeps its own timer. ConsumeAllSerpentBrand
 * clears them and AfflictionBoost turns the count into a bonus. Stun fatigue counts recent stuns
 * and scales them into a multiplier, and Venom is dealt as poison damage-over-time instances.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Modules
{
    internal static class Buffs
    {
        /// <summary>
        /// These hold null until Init runs, so the helpers below rely on Init having been called
        /// first.
        /// </summary>
        internal static BuffDef SerpentBrand;
        internal static BuffDef StunFatigue;
        internal static BuffDef Venom;
        internal static BuffDef RitualMagic;
        internal static BuffDef Incorporeal;
        internal static BuffDef Feared;
        internal static BuffDef WekonosCurse;
        internal static BuffDef SpiritPactDamage;

        public const float VenomInterval = 0.2f;
        public const float VenomTickDamageCoefficient = 0.02f;
        public const float VenomDuration = 4f;

        /// <summary>
        /// Each of these reads its config entry's Value on every access, so a changed setting takes
        /// effect on the next call.
        /// </summary>
        public static int SerpentBrandMaxStacks => Tuning.BrandMaxStacks.Value;
        public static float SerpentBrandDuration => Tuning.BrandDuration.Value;
        public static float StunFatigueDuration => Tuning.StunFatigueDuration.Value;
        public static float StunFatigueBaseMultiplier => Tuning.SnakeTossStunFatigueBase.Value;
        public static float StunFatigueFloor => Tuning.SnakeTossStunFatigueFloor.Value;
        public static float StunFatigueChampionMultiplier => Tuning.SnakeTossStunFatigueChampion.Value;

        internal static bool initialized;

        internal static void Init()
        {
            // Init creates and registers the buffs only once; initialized is set only after every
            // buff has been created.
            if (initialized) return;
            SerpentBrand = Content.CreateAndAddBuff(
                "ObrenoSerpentBrand",
                Icons.LoadEmbeddedSprite("serpentsbrand_alt.png"),
                Color.white,
                canStack: true,
                isDebuff: true);
            StunFatigue = Content.CreateAndAddBuff(
                "ObrenoStunFatigue",
                Icons.CreateSolidSprite(new Color(0.6f, 0.6f, 0.6f)),
                new Color(0.6f, 0.6f, 0.6f),
                canStack: true,
                isDebuff: false);
            // A hidden buff shows no icon, so these stacks only serve as a counter for
            // StunFatigueMultiplier.
            StunFatigue.isHidden = true;
            Venom = Content.CreateAndAddBuff(
                "ObrenoVenom",
                Icons.CreateSolidSprite(new Color(0.5f, 0.85f, 0.2f)),
                new Color(0.5f, 0.85f, 0.2f),
                canStack: true,
                isDebuff: true);
            RitualMagic = Content.CreateAndAddBuff(
                "ObrenoRitualMagic",
                Icons.LoadEmbeddedSprite("ritualmagic_alt.png"),
                Color.white,
                canStack: true,
                isDebuff: false);
            Incorporeal = Content.CreateAndAddBuff(
                "ObrenoIncorporeal",
                Icons.LoadEmbeddedSprite("incorporeal_alt.png"),
                Color.white,
                canStack: false,
                isDebuff: false);

            Feared = Content.CreateAndAddBuff(
                "ObrenoFeared",
                Icons.LoadEmbeddedSprite("dreadserpentfear_alt.png"),
                Color.white,
                canStack: false,
                isDebuff: true);

            WekonosCurse = Content.CreateAndAddBuff(
                "ObrenoWekonosCurse",
                Icons.LoadEmbeddedSprite("wekonoscursetalent.png"),
                Color.white,
                canStack: true,
                isDebuff: false);
            SpiritPactDamage = Content.CreateAndAddBuff(
                "ObrenoSpiritPactDamage",
                Icons.LoadEmbeddedSprite("spiritpactdamagedebuff_alt.png"),
                Color.white,
                canStack: true,
                isDebuff: true);
            initialized = true;
        }

        internal static int GetSerpentBrand(CharacterBody body)
        {
            if (!body) return 0;
            return body.GetBuffCount(SerpentBrand);
        }

        internal static void AddSerpentBrand(CharacterBody body, int amount)
        {
            if (!body || amount <= 0) return;
            int current = body.GetBuffCount(SerpentBrand);
            // Adds only what fits under the cap: with a cap of 10, 8 current stacks and amount 5,
            // toAdd is 2. At or above the cap, toAdd is zero or negative and the loop adds
            // nothing.
            int toAdd = Mathf.Min(amount, Buffs.SerpentBrandMaxStacks - current);

            // Each stack gets its own independent timer (via AddTimedBuff) rather than all stacks
            // refreshing one shared timer.
            for (int i = 0; i < toAdd; i++)
                body.AddTimedBuff(SerpentBrand, SerpentBrandDuration);

            // Logs the total stack count after adding, not the number added.
            ActivationLog.Buff("APPLY", body, SerpentBrand, body.GetBuffCount(SerpentBrand),
                               SerpentBrandDuration);
        }

        // Removes every Serpent's Brand stack and returns how many there were.
        internal static int ConsumeAllSerpentBrand(CharacterBody body)
        {
            if (!body) return 0;
            // The count is read before removal so the caller gets the number consumed; RemoveBuff
            // takes one stack per call, hence the loop.
            int stacks = body.GetBuffCount(SerpentBrand);
            while (body.GetBuffCount(SerpentBrand) > 0)
                body.RemoveBuff(SerpentBrand);
            ActivationLog.Buff("REMOVE", body, SerpentBrand, 0, 0f);
            return stacks;
        }

        // +1 for every 5 stacks of Serpent's Brand, ignoring remainders
        // (14 stacks -> +2, 4 stacks -> +0).
        internal static int AfflictionBoost(CharacterBody body)
        {
            return GetSerpentBrand(body) / 5;
        }

        // The base multiplier raised to the number of earlier stacks; champions get an
        // additional multiplier on top.
        internal static float StunFatigueMultiplier(CharacterBody body, int stacksBeforeThisStun)
        {
            // With no earlier stacks Pow gives 1. If the base were 0.5, two earlier stacks give
            // 0.25, and a champion multiplier of 0.5 would make it 0.125.
            float multiplier = Mathf.Pow(Buffs.StunFatigueBaseMultiplier, stacksBeforeThisStun);
            if (body != null && body.isChampion)
                multiplier *= Buffs.StunFatigueChampionMultiplier;
            return multiplier;
        }

        internal static void AddStunFatigue(CharacterBody body)
        {
            if (!body) return;
            // Each call adds a separate timed stack, so the count is the number of stuns still
            // within the duration; read it with GetStunFatigue before calling this to get
            // stacksBeforeThisStun.
            body.AddTimedBuff(StunFatigue, StunFatigueDuration);
            ActivationLog.Buff("APPLY", body, StunFatigue, body.GetBuffCount(StunFatigue),
                               StunFatigueDuration);
        }

        internal static int GetStunFatigue(CharacterBody body)
        {
            if (!body) return 0;
            return body.GetBuffCount(StunFatigue);
        }

        // Venom: each stack inflicts its own poison DoT instance through DotController, for the
        // given duration. Without an attacker the victim is used as the DoT's attacker.
        internal static void ApplyVenom(CharacterBody victim, CharacterBody attacker,
                                        int stacks, float duration)
        {
            if (!victim || stacks <= 0) return;
            GameObject victimObject = victim.gameObject;
            GameObject attackerObject = attacker ? attacker.gameObject : victimObject;
            // Each stack is a separate poison instance with a damage multiplier of 1; the Venom
            // BuffDef itself is only passed to the log.
            for (int i = 0; i < stacks; i++)
                DotController.InflictDot(victimObject, attackerObject, null,
                                         DotController.DotIndex.Poison,
                                         duration, 1f);
            ActivationLog.Buff("APPLY", victim, Venom, stacks, duration);
        }

        internal static DotController.DotIndex VenomDotIndex = DotController.DotIndex.None;
    }
}
