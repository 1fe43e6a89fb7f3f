/*
 * Subscribes to the run's client game-over event only while the body requirement holds, and
 * unsubscribes when it breaks. On game over it checks the ending and then the difficulty before
 * granting.
 */
using RoR2;
using RoR2.Achievements;

namespace LucanaMod.Modules.Achievements
{
    // Granted when a run played as the required body ends in victory or obliteration at the
    // required difficulty coefficient or higher.
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }
        public abstract float RequiredDifficultyCoefficient { get; }

        /// <summary>
        /// The body name is resolved through BodyCatalog each time the base class asks.
        /// </summary>
        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Subscribed after the base call so the handler is only attached while the requirement
            // is met.
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnBodyRequirementBroken()
        {
            // Unsubscribed before the base call, mirroring the subscription order.
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        private void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            GameEndingDef ending = runReport.gameEnding;
            // A missing ending returns without granting; a win or the ending named
            // ObliterationEnding continues.
            if (!ending || !(ending.isWin || ending.cachedName == "ObliterationEnding"))
                return;
            // With a required coefficient of 3, a scaling value of 3 or more grants; a null
            // difficulty never does.
            if (run.selectedDifficulty != null && run.selectedDifficulty.scalingValue >= RequiredDifficultyCoefficient)
                Grant();
        }
    }
}
