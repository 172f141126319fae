/*
 * Hooks HealthComponent.TakeDamage once and reshapes each hit around the original call. Before the
 * call, damageInfo.damage may be raised (Fear DoT bonus, snake-toss pierce scaling) or lowered
 * (ward redirection), and brand stacks or a stun may be applied. After the call, the brand stacks
 * the victim had before this hit decide how much of the final damage spreads to nearby enemies.
 * The redirect and share steps call TakeDamage on other bodies, which re-enters this hook. Two
 * static flags stop those nested hits from redirecting or sharing again. The scratch lists and the
 * VFX cooldown map are static and reused across calls.
 */
using DorriZo.Components;
using DorriZo.SkillStates;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Modules {
    /// <summary>
    /// Server-side hook on HealthComponent.TakeDamage. In order, it drops hits on Incorporeal
    /// bodies, raises DoT damage on Feared bodies, lets nearby warded enemies soak Obreno's
    /// damage, applies brand and snake-toss effects, runs the original, then passes part of the hit
    /// on from branded victims.
    /// </summary>
    internal static class SerpentBrandSystem {
        /// <summary>
        /// Guards Init so the hook is subscribed only once, however often Init is called.
        /// </summary>
        internal static bool initialized;

        /// <summary>
        /// True only while ShareBrandDamage is dealing its shared hits. The nested hook calls see
        /// it and skip sharing, so shared damage never chains from one branded body to the next.
        /// </summary>
        private static bool isSharingBrandDamage;
        /// <summary>
        /// True only while TryRedirectWardDamage is damaging wards, so a nested hit cannot start a
        /// second redirect.
        /// </summary>
        private static bool isRedirectingWardDamage;
        /// <summary>
        /// Looked up once on first use. If "ObrenoBody" is not found, the checked flag still
        /// stays set, so IsObreno returns false from then on.
        /// </summary>
        private static BodyIndex obrenoBodyIndex = BodyIndex.None;
        private static bool obrenoBodyIndexChecked;
        /// <summary>
        /// Reused scratch list; ShareBrandDamage clears it before each search.
        /// </summary>
        private static readonly List<CharacterBody> shareTargets = new List<CharacterBody>();
        /// <summary>
        /// Reused scratch list; TryRedirectWardDamage clears it before each search.
        /// </summary>
        private static readonly List<CharacterBody> wardTargets = new List<CharacterBody>();
        /// <summary>
        /// Keyed by the branded source body's instance ID. The value is the Time.time before which
        /// no new share feedback is shown for that source.
        /// </summary>
        private static readonly Dictionary<int, float> nextShareVfxTime = new Dictionary<int, float>();
        private const float ShareVfxInterval = 0.2f;
        /// <summary>
        /// Only the first three entries of the sorted target list can get a feedback effect per
        /// share.
        /// </summary>
        private const int MaxShareFeedbackTargets = 3;

        private static bool IsObreno(CharacterBody body) {
            if (obrenoBodyIndexChecked == false) {
                obrenoBodyIndex = BodyCatalog.FindBodyIndex("ObrenoBody");
                obrenoBodyIndexChecked = true;
            }

            return obrenoBodyIndex != BodyIndex.None && body.bodyIndex == obrenoBodyIndex;
        }

        internal static void Init() {
            if (initialized) return;
            On.RoR2.HealthComponent.TakeDamage += HandleTakeDamage;
            initialized = true;
        }

        private static void HandleTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo) {
            // A null target or null damage info goes straight to the original with none of the
            // effects below.
            if (self == null || damageInfo == null) {
                orig(self, damageInfo);
                return;
            }

            // Returns without calling the original, so the whole hit is dropped, including brand
            // and sharing. This check is not gated on NetworkServer.active, so it also runs on
            // clients.
            if (self.body && Buffs.Incorporeal && self.body.HasBuff(Buffs.Incorporeal)) {
                return;
            }

            // Read before a cobra hit below adds brand. A hit that first brands a target therefore
            // does not share itself, and sharing uses the stacks from earlier hits.
            int serpentStacks = self.body ? Buffs.GetSerpentBrand(self.body) : 0;

            if (NetworkServer.active && self.body != null) {
                // Only damage-over-time ticks on Feared bodies are raised. This runs before the
                // ward redirect, so the redirect fractions apply to the already raised damage.
                if (Buffs.Feared && self.body.HasBuff(Buffs.Feared) &&
                    damageInfo.damage > 0f &&
                    (damageInfo.damageType.damageType & DamageType.DoT) != 0) {
                    float multiplier = FearSystem.TerrorDoTBonus;
                    // With WekonosHarvest on the attacker, the enhanced bonus replaces the base
                    // bonus rather than adding to it.
                    if (TalentSystem.IsSelected(damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null, ObrenoTalent.WekonosHarvest)) {
                        multiplier = FearSystem.EnhancedTerrorDoTBonus;
                    }

                    // For example, if the bonus were 0.5, a 10-damage tick would become 15.
                    damageInfo.damage *= 1f + multiplier;
                }
            }

            // Redirection only runs when the victim is Obreno and no redirect is already in
            // progress.
            if (NetworkServer.active &&
                !isRedirectingWardDamage &&
                damageInfo.damage > 0f &&
                self.body != null &&
                IsObreno(self.body)) {
                TryRedirectWardDamage(self.body, damageInfo);
            }

            if (NetworkServer.active && damageInfo.damage > 0f && self.body && damageInfo.inflictor) {
                if (damageInfo.inflictor.GetComponent<CobraProjectile>()) {
                    // Each cobra projectile hit adds 1 brand stack, or 2 when the attacker has
                    // WekonosCurse.
                    int brandToAdd = TalentSystem.IsSelected(damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null, ObrenoTalent.WekonosCurse) ? 2 : 1;
                    Buffs.AddSerpentBrand(self.body, brandToAdd);
                    if (ObrenoConfig.IsDebugTagEnabled("SerpentBrand")) {
                        Log.Debug("SerpentBrand", "+" + brandToAdd + " SerpentBrand on " + self.body.name + " (now " + Buffs.GetSerpentBrand(self.body) + ")");
                    }
                }

                SnakeTossProjectile projectile = damageInfo.inflictor.GetComponent<SnakeTossProjectile>();
                if (projectile != null) {
                    // A negative result skips the payoff. Zero or more is passed on as the pierce
                    // index that scales damage and stun.
                    int pierceIndex = projectile.RegisterHit(self);
                    if (pierceIndex >= 0) {
                        ApplySnakeTossPayoff(self.body, damageInfo, projectile, pierceIndex);
                    }
                }
            }

            // The original receives damageInfo with every change made above.
            orig(self, damageInfo);

            if (NetworkServer.active) {
                // The share uses damageInfo.damage as it stands after the original call. It is
                // skipped if the original rejected the hit.
                if (!isSharingBrandDamage &&
                    !damageInfo.rejected &&
                    serpentStacks > 0 &&
                    self.body != null &&
                    damageInfo.damage > 0f) {
                    ShareBrandDamage(self.body, damageInfo, serpentStacks);
                }
            }
        }

        private static void TryRedirectWardDamage(
            CharacterBody body,
            DamageInfo damageInfo) {
            // Without the ward buff or a team, there is nothing to match against, and Obreno takes
            // the full hit.
            if (Buffs.SpiritPactDamage == null || body.teamComponent == null) {
                return;
            }

            TeamIndex sourceTeamIndex = body.teamComponent.teamIndex;
            float sqrRadius = SpiritPact.ProtectionRedirectRange * SpiritPact.ProtectionRedirectRange;
            wardTargets.Clear();

            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++) {
                CharacterBody other = bodies[i];
                // Only living bodies on a team other than Obreno's can soak.
                if (other == null || other == body || !other.healthComponent || !other.healthComponent.alive || other.teamComponent == null || other.teamComponent.teamIndex == sourceTeamIndex) {
                    continue;
                }

                if (!other.HasBuff(Buffs.SpiritPactDamage)) {
                    continue;
                }

                if ((other.corePosition - body.corePosition).sqrMagnitude > sqrRadius) {
                    continue;
                }

                wardTargets.Add(other);
            }

            if (wardTargets.Count == 0) {
                return;
            }
            // Sorted nearest first, so when the total cap runs out, the closest wards are the ones
            // that soak.
            wardTargets.Sort((CharacterBody a, CharacterBody b) => {
                float sqrA = (a.corePosition - body.corePosition).sqrMagnitude;
                return sqrA.CompareTo((b.corePosition - body.corePosition).sqrMagnitude);
            });

            // Example with 200 damage: each ward takes up to 20, and the total is capped at 150.
            // Three wards redirect 60, so Obreno takes 140. The cap is only reached at the 8th
            // ward, which gets 10.
            float redirectPerWardCap = damageInfo.damage * SpiritPact.ProtectionRedirectFraction;
            float redirectTotalCap = damageInfo.damage * SpiritPact.ProtectionMaxRedirectFraction;
            float totalRedirected = 0f;

            isRedirectingWardDamage = true;
            try {
                for (int i = 0; i < wardTargets.Count; i++) {
                    if (totalRedirected >= redirectTotalCap) {
                        break;
                    }

                    CharacterBody ward = wardTargets[i];
                    if (ward == null || !ward.healthComponent || !ward.healthComponent.alive) {
                        continue;
                    }

                    float share = Mathf.Min(redirectPerWardCap, redirectTotalCap - totalRedirected);
                    if (share <= 0f) {
                        break;
                    }

                    totalRedirected += share;
                    // The soaked portion is dealt as Obreno's own generic hit with no proc and no
                    // crit. It re-enters the hook for the ward.
                    DamageInfo redirected = new DamageInfo {
                        damage = share,
                        attacker = body.gameObject,
                        inflictor = body.gameObject,
                        position = ward.corePosition,
                        procCoefficient = 0f,
                        damageType = DamageType.Generic,
                        damageColorIndex = DamageColorIndex.Default,
                        crit = false
                    };

                    ward.healthComponent.TakeDamage(redirected);
                }
            }
            finally {
                isRedirectingWardDamage = false;
            }

            // The clamp keeps the damage from going negative if the total cap fraction exceeds 1.
            damageInfo.damage = Mathf.Max(0f, damageInfo.damage - totalRedirected);
        }

        /// <summary>
        /// Example without WekonosCurse at 10 stacks: radius 15, up to 2 targets, 4% each, so a
        /// 100-damage hit deals 4 to each of the 2 nearest enemies. With the curse: radius 20, 3
        /// targets, 8%. Even 1 stack gives CeilToInt(0.2) = 1 target.
        /// </summary>
        private static void ShareBrandDamage(CharacterBody source, DamageInfo sourceDamage, int brandStacks) {
            CharacterBody attackerBody = sourceDamage.attacker ? sourceDamage.attacker.GetComponent<CharacterBody>() : null;
            // A hit with no attacker body, such as environmental damage, shares nothing.
            if (attackerBody == null) {
                return;
            }

            bool curseOfWekono = TalentSystem.IsSelected(attackerBody, ObrenoTalent.WekonosCurse);
            float radius = 10f + 0.5f * brandStacks + (curseOfWekono ? 5f : 0f);
            int maxTargets = Mathf.CeilToInt(brandStacks / 5f) + (curseOfWekono ? 1 : 0);
            float shareFraction = 0.02f + 0.002f * brandStacks + (curseOfWekono ? 0.04f : 0f);

            shareTargets.Clear();

            // An attacker with no TeamComponent is treated as on the Player team.
            TeamIndex sourceTeamIndex = attackerBody.teamComponent != null ? attackerBody.teamComponent.teamIndex : TeamIndex.Player;
            float sqrRadius = radius * radius;
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++) {
                CharacterBody candidate = bodies[i];
                // Skips the victim, the attacker, dead or teamless bodies, and the attacker's own
                // team. The victim's allies are the ones that receive shared damage.
                if (candidate == null || candidate == source || candidate == attackerBody || !candidate.healthComponent || !candidate.healthComponent.alive || candidate.teamComponent == null || candidate.teamComponent.teamIndex == sourceTeamIndex) {
                    continue;
                }

                if ((candidate.corePosition - source.corePosition).sqrMagnitude > sqrRadius) {
                    continue;
                }

                shareTargets.Add(candidate);
            }

            shareTargets.Sort((CharacterBody a, CharacterBody b) => {
                float sqrA = (a.corePosition - source.corePosition).sqrMagnitude;
                return sqrA.CompareTo((b.corePosition - source.corePosition).sqrMagnitude);
            });
            int targetCount = Mathf.Min(maxTargets, shareTargets.Count);
            if (targetCount <= 0) {
                return;
            }

            // The cooldown is checked once per share, so a throttled source shows no effect on any
            // of its targets.
            bool showShareVfx = ShouldShowShareVfx(source);

            isSharingBrandDamage = true;
            try {
                for (int i = 0; i < targetCount; i++) {
                    CharacterBody target = shareTargets[i];
                    if (target == null || !target.healthComponent || !target.healthComponent.alive) {
                        continue;
                    }

                    // The attacker is both attacker and inflictor, so the nested hit is not a
                    // cobra hit and adds no brand. Its Generic type also skips the Fear DoT bonus.
                    DamageInfo shared = new DamageInfo {
                        damage = sourceDamage.damage * shareFraction,
                        attacker = sourceDamage.attacker,
                        inflictor = sourceDamage.attacker,
                        position = target.corePosition,
                        procCoefficient = 0f,
                        damageType = DamageType.Generic,
                        damageColorIndex = DamageColorIndex.Default,
                        crit = false
                    };

                    target.healthComponent.TakeDamage(shared);
                    // i counts skipped dead targets too, so fewer than three effects may be shown.
                    if (showShareVfx && i < MaxShareFeedbackTargets) {
                        ShowShareFeedback(source, target);
                    }
                }
            }
            finally {
                isSharingBrandDamage = false;
            }
        }

        /// <summary>
        /// Returns true at most once per 0.2 s per source. For example, if feedback is shown at
        /// t=1.0, the next is allowed from t=1.2.
        /// </summary>
        private static bool ShouldShowShareVfx(CharacterBody source) {
            int id = source.GetInstanceID();
            if (nextShareVfxTime.TryGetValue(id, out float nextTime) && Time.time < nextTime) {
                return false;
            }

            // Past 512 entries the whole map is dropped to bound its size. Sources that are
            // dropped can show feedback again at once.
            if (nextShareVfxTime.Count > 512) {
                nextShareVfxTime.Clear();
            }

            nextShareVfxTime[id] = Time.time + ShareVfxInterval;
            return true;
        }

        private static void ShowShareFeedback(CharacterBody source, CharacterBody target) {
            if (source == null || target == null) {
                return;
            }

            GameObject effectPrefab = Projectiles.SpiritPactEnemyTargetEffectPrefab;
            if (effectPrefab != null) {
                EffectData effectData = new EffectData {
                    origin = target.corePosition,
                };

                // Without a hurtbox, the effect is placed at the target's core position only.
                if (target.mainHurtBox != null) {
                    effectData.SetHurtBoxReference(target.mainHurtBox);
                }

                // The true argument sends the effect to clients as well.
                EffectManager.SpawnEffect(effectPrefab, effectData, true);
            }
        }

        /// <summary>
        /// Example for a piercing toss at pierce index 2: damage ×1.5 and stun ×0.6. From index 4
        /// on, the stun factor stays at 0.2. The result is then raised to StunFatigueFloor if
        /// lower.
        /// </summary>
        private static void ApplySnakeTossPayoff(CharacterBody victim, DamageInfo damageInfo, SnakeTossProjectile projectile, int pierceIndex) {
            int serpentStacks = Buffs.GetSerpentBrand(victim);
            if (ObrenoConfig.IsDebugTagEnabled("SnakeToss")) {
                Log.Debug("SnakeToss", serpentStacks + " SerpentBrand on " + victim.name + " pierce=" + pierceIndex);
            }

            float damageMultiplier = 1f;
            if (projectile != null && projectile.IsPiercing) {
                damageMultiplier *= 1f + 0.25f * pierceIndex;
            }
            damageInfo.damage *= damageMultiplier;

            float stunBase = Tuning.SnakeTossStunBase.Value;
            // Fatigue is read before AddStunFatigue, so this stun uses the count from earlier
            // stuns.
            int fatigue = Buffs.GetStunFatigue(victim);
            float stunDuration = stunBase * Buffs.StunFatigueMultiplier(victim, fatigue);
            if (projectile != null && projectile.IsPiercing) {
                stunDuration *= Mathf.Max(0.2f, 1f - 0.2f * pierceIndex);
            }
            stunDuration = Mathf.Max(Buffs.StunFatigueFloor, stunDuration);

            ApplyStun(victim, stunDuration);
            // Fatigue is added even when ApplyStun returns early for a body that cannot be
            // stunned.
            Buffs.AddStunFatigue(victim);

            Sounds.PlayAt(Sounds.SnakeThrowImpact, victim.corePosition);
        }

        /// <summary>
        /// Does nothing for bodies without SetStateOnHurt, bodies that cannot be stunned, or
        /// Incorporeal bodies.
        /// </summary>
        private static void ApplyStun(CharacterBody victim, float duration) {
            SetStateOnHurt setState = victim.GetComponent<SetStateOnHurt>();
            if (setState == null) return;
            if (!setState.canBeStunned) return;
            if (victim.HasBuff(Buffs.Incorporeal)) return;
            setState.SetStun(duration);
        }
    }
}
