/*
 * Registers an achievement paired with an unlockable, whose requirements are the survivor
 * instance's body name and a required difficulty coefficient of 3 for the mastery base class.
 */
using LucanaMod.Modules.Achievements;
using LucanaMod.Modules.Characters;
using RoR2;

namespace LucanaMod.Survivors.Lucana.Achievements {
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class LucanaMasteryAchievement : BaseMasteryAchievement {
        public const string identifier = "PELVIBEX_LUCANA_masteryAchievement";
        public const string unlockableIdentifier = "PELVIBEX_LUCANA_masteryUnlockable";

        public override string RequiredCharacterBody => LucanaSurvivor.instance.bodyName;
        public override float RequiredDifficultyCoefficient => 3f;
    }
}
