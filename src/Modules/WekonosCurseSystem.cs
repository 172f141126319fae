/*
 * Applies the Wekonos Curse talent on the server. A body with the talent gains armor from the
 * Serpent's Brand stacks on nearby enemies, and when it kills a branded enemy, brand spreads to
 * other enemies near the victim. Both hooks are registered once in Init and do nothing unless the
 * talent is selected.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using DorriZo.Modules;

namespace DorriZo.Modules
{
    internal static class WekonosCurseSystem
    {
        public const float ArmorRadius = 25f;
        public const float ArmorPerStack = 0.25f;
        public const float ArmorCap = 25f;
        public const float SpreadRadius = 15f;

        /// <summary>
        /// Keeps Init from subscribing the handlers a second time.
        /// </summary>
        internal static bool initialized;

        internal static void Init()
        {
            if (initialized)
                return;

            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            RecalculateStatsAPI.GetStatCoefficients += AddArmorFromNearbyBrand;
            initialized = true;
        }

        private static void AddArmorFromNearbyBrand(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender == null || !NetworkServer.active || !TalentSystem.IsSelected(sender, ObrenoTalent.WekonosCurse))
                return;

            // A body without a team component is treated as a Player-team body when deciding who
            // counts as an enemy.
            TeamIndex teamIndex = sender.teamComponent ? sender.teamComponent.teamIndex : TeamIndex.Player;
            int nearbyBrand = 0;
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                // Only living bodies on a different team are counted, and the sender itself is
                // skipped.
                if (body == null || body == sender || !body.healthComponent || !body.healthComponent.alive || body.teamComponent == null || body.teamComponent.teamIndex == teamIndex)
                    continue;

                // Compares squared distances, so the 25-unit radius is tested against 625.
                if ((body.corePosition - sender.corePosition).sqrMagnitude > (ArmorRadius * ArmorRadius))
                    continue;

                nearbyBrand += Buffs.GetSerpentBrand(body);
            }

            // Each stack adds 0.25 armor, up to 25. For example, 40 stacks add 10 armor, while 120
            // stacks would add 30 and are capped at 25.
            if (nearbyBrand > 0)
                args.armorAdd += Mathf.Min(nearbyBrand * ArmorPerStack, ArmorCap);
        }

        private static void OnCharacterDeathServer(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.attackerBody == null || report.victimBody == null)
                return;

            if (!TalentSystem.IsSelected(report.attackerBody, ObrenoTalent.WekonosCurse))
                return;

            int victimBrand = Buffs.GetSerpentBrand(report.victimBody);
            if (victimBrand <= 0)
                return;

            // Integer division halves the victim's stacks and rounds down, so 5 stacks spread 2
            // each. A single stack would give 0, which is raised to 1.
            int spread = Mathf.Max(1, victimBrand / 2);
            TeamIndex teamIndex = report.attackerBody.teamComponent ? report.attackerBody.teamComponent.teamIndex : TeamIndex.Player;
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                // The victim is excluded. Every living enemy of the attacker within 15 units of
                // the victim receives the same number of stacks.
                if (body == null || body == report.victimBody || !body.healthComponent || !body.healthComponent.alive || body.teamComponent == null || body.teamComponent.teamIndex == teamIndex)
                    continue;

                if ((body.corePosition - report.victimBody.corePosition).sqrMagnitude > (SpreadRadius * SpreadRadius))
                    continue;

                Buffs.AddSerpentBrand(body, spread);
            }
        }
    }
}
