// Stand-in for the game's masters and AI (CharacterMaster, PlayerCharacterMasterController, RoR2.CharacterAI): plain body spawning and a nearest-enemy skill-driver AI.
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        private CharacterBody body;

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.isPlayerControlled = GetComponent<PlayerCharacterMasterController>();
            if (body.teamComponent)
                body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }

    // Marks a master as a player's: its bodies are player controlled.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtCurrentEnemy }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float maxDistance = float.PositiveInfinity;
        // The flat stand-in world has no walls: every target is in sight.
        public bool selectionRequiresTargetLoS;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
    }

    // Each step the nearest living enemy is the target, and the first driver whose conditions hold
    // against it aims at it, holds its skill's button and moves as it says.
    public class BaseAI : MonoBehaviour
    {
        private void FixedUpdate()
        {
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            InputBankTest input = body ? body.inputBank : null;
            if (!input || !body.healthComponent || !body.healthComponent.alive)
                return;
            CharacterBody enemy = FindEnemy(body);
            AISkillDriver driver = null;
            foreach (AISkillDriver candidate in GetComponents<AISkillDriver>())
                if (CanSelect(candidate, body, enemy))
                {
                    driver = candidate;
                    break;
                }
            Vector3 toEnemy = enemy ? enemy.corePosition - body.corePosition : Vector3.zero;
            Vector3 flat = new Vector3(toEnemy.x, 0f, toEnemy.z).normalized;
            Vector3 move = Vector3.zero;
            SkillSlot slot = SkillSlot.None;
            if (driver)
            {
                slot = driver.skillSlot;
                if (driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget)
                    move = flat;
                else if (driver.movementType == AISkillDriver.MovementType.FleeMoveTarget)
                    move = -flat;
                else if (driver.movementType == AISkillDriver.MovementType.StrafeMovetarget)
                    move = Vector3.Cross(Vector3.up, flat);
                if (driver.aimType == AISkillDriver.AimType.AtCurrentEnemy && enemy)
                    input.aimDirection = enemy.corePosition - input.aimOrigin;
            }
            input.moveVector = move;
            input.skill1.PushState(slot == SkillSlot.Primary);
            input.skill2.PushState(slot == SkillSlot.Secondary);
            input.skill3.PushState(slot == SkillSlot.Utility);
            input.skill4.PushState(slot == SkillSlot.Special);
            input.jump.PushState(false);
            input.sprint.PushState(false);
        }

        private static CharacterBody FindEnemy(CharacterBody body)
        {
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            CharacterBody nearest = null;
            float best = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.teamComponent || !enemies.HasTeam(other.teamComponent.teamIndex)
                    || !other.healthComponent || !other.healthComponent.alive)
                    continue;
                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = other;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Only skillSlot, requireSkillReady and maxDistance decide a driver here. moveTargetType,
        /// selectionRequiresTargetLoS and the game's other driver conditions are never read, unlike
        /// in the game's own AI.
        /// </summary>
        private static bool CanSelect(AISkillDriver driver, CharacterBody body, CharacterBody enemy)
        {
            if (!enemy)
                return false;
            if (driver.skillSlot != SkillSlot.None)
            {
                GenericSkill skill = body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                if (!skill || (driver.requireSkillReady && !skill.IsReady()))
                    return false;
            }
            float distance = Vector3.Distance(body.corePosition, enemy.corePosition);
            return distance <= driver.maxDistance;
        }
    }
}
