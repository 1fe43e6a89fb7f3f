/*
 * Sets up the skills of a cloned character body prefab in RoR2's layout. In that layout a body's
 * SkillLocator points at up to four GenericSkill slots, each slot draws its choices from a
 * SkillFamily, and each choice is a SkillDef. The slots inherited from the clone are destroyed
 * first, and each new slot then gets a fresh, empty family of its own. SkillDefs built from a
 * SkillDefInfo are appended to those families as variants, and every family and def is passed to
 * Content as it is made. The order of calls matters, because adding skills reads the slot from the
 * SkillLocator and throws if that slot was not created after the clearing.
 */
using System.Reflection;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace LucanaMod.Modules
{
    public static class Skills
    {
        // Removes the cloned body's skill slots, so only the ones added after this exist.
        public static void ClearGenericSkills(GameObject bodyPrefab)
        {
            // The true argument also covers inactive children. DestroyImmediate removes each
            // component at once rather than at the end of the frame, so the slots added right
            // after never sit beside the old ones in lookups.
            foreach (GenericSkill skill in bodyPrefab.GetComponentsInChildren<GenericSkill>(true))
                Object.DestroyImmediate(skill);
            // Without this step the locator would still refer to the destroyed components. A
            // prefab without a SkillLocator throws a NullReferenceException here.
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            skillLocator.primary = null;
            skillLocator.secondary = null;
            skillLocator.utility = null;
            skillLocator.special = null;
        }

        // A slot for one of the four skill buttons, put in the skill locator.
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot)
        {
            SkillLocator skillLocator = targetPrefab.GetComponent<SkillLocator>();
            // Each case stores the new slot in the locator and returns it as the value of the
            // assignment. Any other SkillSlot value adds nothing and returns null.
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    return skillLocator.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary");
                case SkillSlot.Secondary:
                    return skillLocator.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary");
                case SkillSlot.Utility:
                    return skillLocator.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility");
                case SkillSlot.Special:
                    return skillLocator.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special");
            }
            return null;
        }

        // A named slot with its own empty family.
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName)
        {
            // A new component is added on every call, so using the same name twice gives two
            // slots.
            GenericSkill skill = targetPrefab.AddComponent<GenericSkill>();
            skill.skillName = familyName;

            SkillFamily newFamily = ScriptableObject.CreateInstance<SkillFamily>();
            // For a prefab named ExampleBody and the name Primary, this gives
            // ExampleBodyPrimaryFamily.
            newFamily.name = targetPrefab.name + familyName + "Family";
            // The array is empty but not null, and AddSkillsToFamily grows it later.
            newFamily.variants = new SkillFamily.Variant[0];
            // The field is not public, so reflection sets it. The slot's skillFamily, which the
            // Add*Skills methods read, then returns this family.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(skill, newFamily);

            Content.AddSkillFamily(newFamily);
            return skill;
        }

        public static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            return CreateSkillDef<SkillDef>(skillDefInfo);
        }

        /// <summary>
        /// T may be a subclass of SkillDef, but only the fields it shares with SkillDef are copied.
        /// Its other fields stay at their defaults for the caller to set on the returned object.
        /// </summary>
        public static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            T skillDef = ScriptableObject.CreateInstance<T>();
            skillDef.skillName = skillDefInfo.skillName;
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.icon = skillDefInfo.skillIcon;

            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;

            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;

            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;

            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;

            // The def is registered before it is returned, so it ends up in Content even if it is
            // never added to any family.
            Content.AddSkillDef(skillDef);
            return skillDef;
        }

        public static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            foreach (SkillDef skillDef in skillDefs)
            {
                // Resize makes a copy one element longer and puts it back into the family's field.
                // So defs are appended in the order given, a def already present is added again,
                // and an empty argument list leaves the family unchanged.
                System.Array.Resize(ref skillFamily.variants, skillFamily.variants.Length + 1);
                skillFamily.variants[skillFamily.variants.Length - 1] = new SkillFamily.Variant { skillDef = skillDef };
            }
        }

        /// <summary>
        /// This needs the primary slot created since the last ClearGenericSkills; otherwise primary
        /// is null and this throws a NullReferenceException. The other three methods work the same
        /// way on their own slots.
        /// </summary>
        public static void AddPrimarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        public static void AddSecondarySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        public static void AddUtilitySkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        public static void AddSpecialSkills(GameObject targetPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(targetPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }
    }
}
