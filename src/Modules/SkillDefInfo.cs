/*
 * Holds the settings for one skill def. The field initializers describe a skill with one stock
 * that recharges one at a time, can be interrupted by anything, restocks fully when assigned,
 * counts as a combat skill and cancels sprinting. The empty constructor keeps all of these. The
 * primary constructor fills in the names, icon and state, and changes only the stock and sprint
 * settings.
 */
using EntityStates;
using UnityEngine;

namespace LucanaMod.Modules
{
    // The fields of a skill def, with the defaults most skills share.
    public class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;

        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;

        public SkillDefInfo() { }

        // A typical primary: no cooldown and no stock, so it fires for as long as it is held. An
        // agile one can be used while sprinting.
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            // With no stock required or consumed, every activation can fire, whatever baseMaxStock
            // or the recharge interval are.
            requiredStock = 0;
            stockToConsume = 0;
            // An agile primary leaves sprinting on and carries the agile keyword. Otherwise
            // keywordTokens stays an empty array.
            cancelSprintingOnActivation = !agile;
            if (agile)
                keywordTokens = new string[] { "KEYWORD_AGILE" };
        }
    }
}
