// Stand-in for the game's skills (RoR2.Skills, GenericSkill, SkillLocator, Loadout): plain stock, recharge, overrides and execution.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    // The loadout's choice of a variant per skill family, set by the host before a body spawns.
    public static class Loadout
    {
        /// <summary>
        /// One process-wide table keyed by family. The game keeps a separate loadout for each
        /// player.
        /// </summary>
        private static readonly Dictionary<SkillFamily, int> variants = new Dictionary<SkillFamily, int>();

        static Loadout()
        {
            EngineLoop.onReset += variants.Clear;
        }

        public static void SetSkillVariant(SkillFamily family, int variantIndex) => variants[family] = variantIndex;

        public static int GetSkillVariant(SkillFamily family)
            => variants.TryGetValue(family, out int index) ? index : (int)family.defaultVariantIndex;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
            }
            return null;
        }

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }
    }

    // A skill slot: its def comes from the loadout's variant of its family, or the strongest override.
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Upgrade, Contextual }

        private struct Override
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;
        [SerializeField]
        private SkillFamily _skillFamily;
        private readonly List<Override> overrides = new List<Override>();

        public int stock;
        public float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        /// <summary>
        /// Max stock and recharge interval come straight from the def. This stub has none of the
        /// game's bonus stocks or cooldown scaling from the body.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;

        private void Awake()
        {
            if (skillFamily && skillFamily.variants.Length > 0)
                baseSkill = skillFamily.variants[Mathf.Clamp(Loadout.GetSkillVariant(skillFamily), 0, skillFamily.variants.Length - 1)].skillDef;
            UpdateSkill();
            stock = maxStock;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority) < 0)
                overrides.Add(new Override { source = source, skillDef = skillDef, priority = priority });
            UpdateSkill();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            UpdateSkill();
        }

        // The latest of the highest-priority overrides wins over the base skill.
        private void UpdateSkill()
        {
            SkillDef def = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            foreach (Override o in overrides)
                if (o.priority >= best)
                {
                    best = o.priority;
                    def = o.skillDef;
                }
            if (def == skillDef)
                return;
            skillDef = def;
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            if (def && def.fullRestockOnAssign)
            {
                stock = maxStock;
                rechargeStopwatch = 0f;
            }
            else
                stock = Mathf.Min(stock, maxStock);
        }

        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;

        public bool CanExecute() => IsReady() && stateMachine && !stateMachine.HasPendingState()
            && stateMachine.CanInterruptState(skillDef.interruptPriority);

        public bool ExecuteIfReady()
        {
            if (!CanExecute())
                return false;
            OnExecute();
            return true;
        }

        private void OnExecute()
        {
            var state = (EntityState)Activator.CreateInstance(skillDef.activationState.stateType);
            stateMachine.SetInterruptState(state, skillDef.interruptPriority);
            CharacterBody body = GetComponent<CharacterBody>();
            if (skillDef.cancelSprintingOnActivation && body)
                body.isSprinting = false;
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse)
                rechargeStopwatch = 0f;
        }

        // With beginSkillCooldownOnSkillEnd the recharge waits while the machine is in the skill's state.
        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock)
                return;
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null
                && stateMachine.state.GetType() == skillDef.activationState.stateType)
                return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                stock = Mathf.Min(stock + skillDef.rechargeStock, maxStock);
                rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
            }
        }
    }
}
