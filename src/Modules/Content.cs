/*
 * Every method appends to a list in ContentPacks.pending, so the order of calls is the order in
 * those lists. The Create methods build a fresh ScriptableObject or EffectDef first, fill its
 * fields and return it for the caller to keep.
 */
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace LucanaMod.Modules
{
    // Creates the mod's content objects and collects them in ContentPacks for the game.
    public static class Content
    {
        public static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            ContentPacks.pending.bodyPrefabs.Add(bodyPrefab);
        }

        public static void AddMasterPrefab(GameObject masterPrefab)
        {
            ContentPacks.pending.masterPrefabs.Add(masterPrefab);
        }

        public static void AddProjectilePrefab(GameObject projectilePrefab)
        {
            ContentPacks.pending.projectilePrefabs.Add(projectilePrefab);
        }

        public static void CreateSurvivor(GameObject bodyPrefab, GameObject displayPrefab, Color charColor, string tokenPrefix, UnlockableDef unlockableDef, float sortPosition)
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = charColor;
            // "LucanaBody" gives "Lucana"; Replace removes every "Body" in the name, not only a
            // suffix.
            survivorDef.cachedName = bodyPrefab.name.Replace("Body", "");
            // All four tokens are the prefix plus a fixed suffix, so a prefix "X_" gives "X_NAME",
            // "X_DESCRIPTION" and so on.
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = sortPosition;
            survivorDef.unlockableDef = unlockableDef;
            ContentPacks.pending.survivorDefs.Add(survivorDef);
        }

        /// <summary>
        /// The def is returned so it can be passed to CreateSurvivor as its unlockable.
        /// </summary>
        public static UnlockableDef CreateAndAddUnlockbleDef(string identifier, string nameToken, Sprite achievementIcon)
        {
            UnlockableDef unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockableDef.cachedName = identifier;
            unlockableDef.nameToken = nameToken;
            unlockableDef.achievementIcon = achievementIcon;
            ContentPacks.pending.unlockableDefs.Add(unlockableDef);
            return unlockableDef;
        }

        public static void AddSkillDef(SkillDef skillDef)
        {
            ContentPacks.pending.skillDefs.Add(skillDef);
        }

        public static void AddSkillFamily(SkillFamily skillFamily)
        {
            ContentPacks.pending.skillFamilies.Add(skillFamily);
        }

        public static void AddEntityState(Type entityState)
        {
            ContentPacks.pending.entityStateTypes.Add(entityState);
        }

        /// <summary>
        /// canStack decides whether counts above one are possible; the returned def is what callers
        /// test and apply.
        /// </summary>
        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;
            ContentPacks.pending.buffDefs.Add(buffDef);
            return buffDef;
        }

        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // The effect def wraps the prefab as given.
            EffectDef effectDef = new EffectDef(effectPrefab);
            ContentPacks.pending.effectDefs.Add(effectDef);
            return effectDef;
        }
    }
}
