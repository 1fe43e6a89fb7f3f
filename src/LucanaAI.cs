using LucanaMod.Modules;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana
{
    // The master the game uses for an AI-controlled Lucana. Its skill drivers are tried in order:
    // the first whose conditions hold against the current enemy drives her.
    public static class LucanaAI
    {
        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject master = PrefabAPI.CreateEmptyPrefab(masterName);
            master.AddComponent<NetworkIdentity>();
            CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = bodyPrefab;
            characterMaster.teamIndex = TeamIndex.Monster;
            master.AddComponent<BaseAI>();

            // Close in: the ring, then a blink away.
            AddDriver(master, "RingClose", SkillSlot.Secondary, 6f, AISkillDriver.MovementType.StrafeMovetarget);
            AddDriver(master, "PulseAway", SkillSlot.Utility, 8f, AISkillDriver.MovementType.FleeMoveTarget);
            // Mid range: switch forms, and throw chakrams (or knives) while strafing.
            AddDriver(master, "SwitchForm", SkillSlot.Special, 30f, AISkillDriver.MovementType.StrafeMovetarget);
            AddDriver(master, "Throw", SkillSlot.Primary, 60f, AISkillDriver.MovementType.StrafeMovetarget);
            // Out of range: walk toward the enemy.
            AddDriver(master, "Chase", SkillSlot.None, float.PositiveInfinity, AISkillDriver.MovementType.ChaseMoveTarget);

            Content.AddMasterPrefab(master);
        }

        private static void AddDriver(GameObject master, string customName, SkillSlot skillSlot, float maxDistance, AISkillDriver.MovementType movementType)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = customName;
            driver.skillSlot = skillSlot;
            driver.requireSkillReady = skillSlot != SkillSlot.None;
            driver.maxDistance = maxDistance;
            driver.selectionRequiresTargetLoS = skillSlot != SkillSlot.None;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.movementType = movementType;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
        }
    }
}
