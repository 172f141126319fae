/*
 * Runs a short utility cast whose effect is resolved once, on the server, along the aim ray. The
 * first hit that is not the caster decides the outcome. A living ally on the caster's team is
 * healed, but only with the Spirits Chosen talent because the base heal fraction is zero, and is
 * given Ritual Magic. A living enemy gets the SpiritPact damage-over-time effect and, with the
 * talent, an instant hit scaled by max health. Anything else draws a miss beam. When the ray finds
 * no valid character, a narrow cone search picks an assist target.
 */
using System;
using EntityStates;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.SkillStates
{
    /// <summary>
    /// "Enveloping Gaze" utility — a hitscan beam. Aim at an ally: heal them
    /// and apply the Ritual Magic buff. Aim at an enemy: apply a damage-over-time
    /// effect. Miss: a beam with no effect.
    /// </summary>
    public class SpiritPact : BaseSkillState
    {
        public const float Cooldown = 2f;
        /// <summary>
        /// Used as both the raycast length and the assist search distance; a missed beam is still
        /// drawn only 200 units long.
        /// </summary>
        public const float Range = 10000f;
        public const float DamageCoefficient = 0f;        // no direct damage — it's support/utility.
        public const float HealFraction = 0f;
        /// <summary>
        /// With Spirits Chosen an ally is healed for this share of max health, e.g. 0.12 × 500 =
        /// 60; HealFraction adds nothing at 0.
        /// </summary>
        public const float ChosenInstantHealFraction = 0.12f;
        /// <summary>
        /// Enemy max-health fractions for the Spirits Chosen hit. Resolve checks boss, then
        /// champion, then elite, so an elite boss uses the boss value.
        /// </summary>
        public const float ChosenEnemyDamageFraction = 0.06f;
        public const float ChosenEnemyDamageFractionElite = 0.045f;
        public const float ChosenEnemyDamageFractionChampion = 0.035f;
        public const float ChosenEnemyDamageFractionBoss = 0.025f;
        public const float ChosenDamageProcCoefficient = 0.3f;
        public const float ProtectionRedirectFraction = 0.1f;
        public const float ProtectionMaxRedirectFraction = 0.75f;
        public const float ProtectionRedirectRange = 15f;
        public const float BuffDuration = 5f;
        public const float BaseEffectDuration = 5f;
        public const float ChosenEffectDuration = 6f;
        public const float CastDuration = 0.1f;

        /// <summary>
        /// Set again in OnEnter. effectDuration holds 6 s with Spirits Chosen, else 5 s, and is
        /// passed to both the enemy effect and Ritual Magic.
        /// </summary>
        private float duration = CastDuration;
        private float effectDuration = BaseEffectDuration;
        private bool resolved;
        private bool spiritsChosen;

        public override void OnEnter()
        {
            base.OnEnter();

            PlayCrossfade("Gesture, Override", "SpiritPact", 0.05f);
            AnimatorUtil.ShowLayer(GetModelAnimator(), "Gesture, Override");
            Sounds.Play(Sounds.EnvelopingCast, gameObject);

            duration = CastDuration;
            // The talent is read once at entry, so selecting it mid-cast does not change this
            // cast.
            spiritsChosen = TalentSystem.IsSelected(characterBody, ObrenoTalent.SpiritsChosen);
            effectDuration = spiritsChosen ? ChosenEffectDuration : BaseEffectDuration;

            ActivationLog.OnEnter("Abilities", "SpiritPact", characterBody);

            // Only the server resolves hits, heals and damage; other copies only play animation
            // and sound. resolved prevents a second Resolve on this state instance.
            if (NetworkServer.active && !resolved)
            {
                resolved = true;
                Resolve();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The authority copy leaves after CastDuration (0.1 s), whatever Resolve found.
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void Resolve()
        {
            // Without an input bank there is no aim ray, so nothing is applied and no beam is
            // drawn.
            if (characterBody == null || characterBody.inputBank == null) return;

            Ray aimRay = characterBody.inputBank.GetAimRay();
            // The hit is traced from the aim origin, but the beam is drawn from the point returned
            // by Muzzle.GetOrigin, so hit detection follows the crosshair while the visual starts
            // at the muzzle.
            Vector3 start = Muzzle.GetOrigin(characterBody, aimRay.origin);

            // Precise hitscan over the full beam length — actors and world.
            RaycastHit[] allHits = Physics.RaycastAll(
                aimRay.origin, aimRay.direction, Range,
                LayerIndex.entityPrecise.mask | LayerIndex.world.mask,
                QueryTriggerInteraction.UseGlobal);
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first
            // before the first one is picked.
            Array.Sort(allHits, (a, b) => a.distance.CompareTo(b.distance));

            RaycastHit? firstHit = null;
            // Skips only hits on the caster's own hurt boxes. World geometry has no HurtBox and
            // counts as the first hit, so a wall in front blocks any character behind it.
            for (int i = 0; i < allHits.Length; i++)
            {
                HurtBox candidateHurt = allHits[i].collider != null ? allHits[i].collider.GetComponent<HurtBox>() : null;
                if (candidateHurt == null || candidateHurt.healthComponent == null ||
                    candidateHurt.healthComponent.body != characterBody)
                {
                    firstHit = allHits[i];
                    break;
                }
            }
            Vector3 beamEnd = firstHit.HasValue
                ? firstHit.Value.point
                : aimRay.origin + aimRay.direction * 200f;

            if (!firstHit.HasValue)
            {
                ShowBeam(start, beamEnd, true);
                Sounds.Play(Sounds.EnvelopingMiss, gameObject);
                ActivationLog.Debug("Abilities", "SpiritPact miss (no raycast hit)");
                return;
            }

            HurtBox hurtBox = firstHit.Value.collider != null
                ? firstHit.Value.collider.GetComponent<HurtBox>()
                : null;
            CharacterBody target = hurtBox != null && hurtBox.healthComponent != null
                ? hurtBox.healthComponent.body
                : null;

            // A world hit, the caster or a dead body falls back to the assist cone. If an assist
            // target is found, the beam end moves to that target's position.
            if (target == null || target == characterBody || !target.healthComponent.alive)
            {
                HurtBox assist = FindAssistTarget(aimRay, aimRay.origin);
                if (assist != null && assist.healthComponent != null)
                {
                    hurtBox = assist;
                    target = assist.healthComponent.body;
                    beamEnd = assist.transform.position;
                }
            }

            // With still no living non-caster target, the miss beam is drawn to the original hit
            // point.
            if (target == null || target == characterBody || !target.healthComponent.alive)
            {
                ShowBeam(start, beamEnd, true);
                Sounds.Play(Sounds.EnvelopingMiss, gameObject);
                ActivationLog.Debug("Abilities", "SpiritPact hit non-entity at " + firstHit.Value.point);
                return;
            }

            // Missing team components default to Player for the caster and Neutral for the target,
            // so a target without one is never treated as an enemy.
            TeamIndex selfTeam = characterBody.teamComponent != null
                ? characterBody.teamComponent.teamIndex : TeamIndex.Player;
            TeamIndex targetTeam = target.teamComponent != null
                ? target.teamComponent.teamIndex : TeamIndex.Neutral;

            bool isAlly = targetTeam == selfTeam;
            // Neutral targets are neither ally nor enemy and fall through to the miss branch at
            // the end.
            bool isEnemy = targetTeam != selfTeam && targetTeam != TeamIndex.Neutral;

            if (isAlly)
            {
                // Heal the ally and apply the baseline Ritual Magic buff.
                ShowBeam(start, beamEnd, true, hurtBox);
                Sounds.Play(Sounds.EnvelopingHeal, gameObject);
                float healAmount = target.maxHealth * HealFraction;
                if (spiritsChosen)
                    healAmount += target.maxHealth * ChosenInstantHealFraction;
                // Without the talent this heals 0, but Ritual Magic is still applied below.
                target.healthComponent.Heal(healAmount, default(ProcChainMask), true);
                ApplyRitualMagic(target);
                ActivationLog.Debug("Abilities", "SpiritPact ALLY heal=" + healAmount.ToString("0.0") + " target=" + target.name);
            }
            else if (isEnemy)
            {
                // Apply the damage-over-time effect.
                ShowBeam(start, beamEnd, false, hurtBox);
                Sounds.Play(Sounds.EnvelopingHit, gameObject);
                SpiritPactDotEffect.Apply(target, characterBody, effectDuration);
                if (spiritsChosen)
                {
                    // A non-boss, non-champion elite with 1000 max health takes 1000 × 0.045 = 45
                    // damage.
                    float fraction = target.isBoss
                        ? ChosenEnemyDamageFractionBoss
                        : (target.isChampion
                            ? ChosenEnemyDamageFractionChampion
                            : (target.isElite ? ChosenEnemyDamageFractionElite : ChosenEnemyDamageFraction));
                    // The extra hit is skipped if the target is no longer alive or has the
                    // Incorporeal buff; the damage-over-time effect above was applied either way.
                    if (target.healthComponent && target.healthComponent.alive &&
                        !target.HasBuff(Buffs.Incorporeal))
                    {
                        target.healthComponent.TakeDamage(new DamageInfo
                        {
                            damage = target.maxHealth * fraction,
                            attacker = gameObject,
                            inflictor = gameObject,
                            position = target.corePosition,
                            procCoefficient = ChosenDamageProcCoefficient,
                            damageType = (DamageType)67108864,
                            damageColorIndex = DamageColorIndex.Fragile,
                            crit = false
                        });
                    }
                }
                ActivationLog.Debug("Abilities", "SpiritPact ENEMY target=" + target.name + " dot applied");
            }
            else
            {
                ShowBeam(start, beamEnd, true);
                Sounds.Play(Sounds.EnvelopingMiss, gameObject);
            }
        }

        /// <summary>
        /// Adds a RitualMagicController to the ally on first use and reuses it afterwards, so
        /// repeated casts all go through that one controller.
        /// </summary>
        private void ApplyRitualMagic(CharacterBody target)
        {
            if (target == null)
                return;

            RitualMagicController ritual = target.GetComponent<RitualMagicController>();
            if (ritual == null)
                ritual = target.gameObject.AddComponent<RitualMagicController>();

            ritual.Apply(RitualMagicSource.SpiritPact, effectDuration, RitualMagicController.SpiritPactMaxStacks, 1);
        }

        /// <summary>
        /// Searches a 4° cone around the aim direction over all teams but Neutral, with line of
        /// sight, sorted by angle. Returns the living hurt box nearest the crosshair that is not
        /// the caster's, or null.
        /// </summary>
        private HurtBox FindAssistTarget(Ray aimRay, Vector3 origin)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = Range,
                maxAngleFilter = 4f,
                teamMaskFilter = TeamMask.allButNeutral,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            search.RefreshCandidates();
            // Removes the caster's own GameObject from the results; the loop below also skips any
            // hurt box whose body is the caster.
            search.FilterOutGameObject(gameObject);

            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (hurtBox == null || hurtBox.healthComponent == null || hurtBox.healthComponent.body == null)
                    continue;
                if (hurtBox.healthComponent.body == characterBody)
                    continue;
                if (!hurtBox.healthComponent.alive)
                    continue;

                return hurtBox;
            }

            return null;
        }

        /// <summary>
        /// The ally flag picks the ally or enemy prefabs, and misses use the ally look. Exceptions
        /// are caught and logged so that a visual failure cannot stop Resolve, which calls this
        /// before it heals or damages.
        /// </summary>
        private void ShowBeam(Vector3 start, Vector3 end, bool ally, HurtBox hurtBox = null)
        {
            try
            {
                GameObject prefab = ally
                    ? Projectiles.SpiritPactAllyPersistentBeamPrefab
                    : Projectiles.SpiritPactEnemyPersistentBeamPrefab;
                if (prefab != null)
                {
                    EffectData beamData = new EffectData
                    {
                        origin = end,
                        start = start
                    };
                    if (hurtBox != null)
                        beamData.SetHurtBoxReference(hurtBox);

                    EffectManager.SpawnEffect(prefab, beamData, true);
                }

                if (hurtBox != null)
                {
                    GameObject targetPrefab = ally
                        ? Projectiles.SpiritPactAllyTargetEffectPrefab
                        : Projectiles.SpiritPactEnemyTargetEffectPrefab;
                    // The enemy target effect falls back to the ally one when its prefab is
                    // missing.
                    if (targetPrefab == null)
                        targetPrefab = Projectiles.SpiritPactAllyTargetEffectPrefab;

                    if (targetPrefab != null)
                    {
                        EffectData targetData = new EffectData
                        {
                            origin = end
                        };
                        targetData.SetHurtBoxReference(hurtBox);
                        EffectManager.SpawnEffect(targetPrefab, targetData, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("SpiritPact beam visual failed: " + ex.Message);
            }
        }

        public override void OnExit()
        {
            ActivationLog.OnExit("Abilities", "SpiritPact", characterBody);
            base.OnExit();
        }

        /// <summary>
        /// Returns PrioritySkill before Resolve has run and Skill afterwards. Only the server sets
        /// resolved, so other copies keep returning PrioritySkill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return resolved
                ? InterruptPriority.Skill
                : InterruptPriority.PrioritySkill;
        }
    }
}
