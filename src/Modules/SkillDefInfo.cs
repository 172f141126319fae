/*
 * Plain data holder for the settings used to build one skill definition. The field initializers
 * set the defaults: one stock recharged and used per activation, the "Weapon" state machine, Skill
 * interrupt priority, and a combat skill that cancels sprinting and fully restocks on assign.
 * Every other flag and the recharge interval start at false or zero.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DorriZo.Modules {
    internal class SkillDefInfo {
        public string skillName;

        public string skillNameToken;

        public string skillDescriptionToken;

        public Sprite skillIcon;

        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public string[] keywordTokens = System.Array.Empty<string>();

        public SerializableEntityStateType activationState;

        public string activationStateMachineName = "Weapon";

        public InterruptPriority interruptPriority = InterruptPriority.Skill;

        public float baseRechargeInterval;

        public int baseMaxStock = 1;

        public int rechargeStock = 1;

        public int requiredStock = 1;

        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse;

        public bool fullRestockOnAssign = true;

        public bool dontAllowPastMaxStocks;

        public bool beginSkillCooldownOnSkillEnd;

        public bool isCombatSkill = true;

        public bool mustKeyPress;

        public bool cancelSprintingOnActivation = true;

        public bool forceSprintDuringState;

        public bool canceledFromSprinting;
    }
}
