/*
 * Creates the mastery skin's unlockable, tied to the mastery achievement's name token and to an
 * icon loaded from the survivor's asset bundle. The character unlockable is left null.
 */
using LucanaMod.Modules;
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana
{
    public static class LucanaUnlockables
    {
        public static UnlockableDef characterUnlockableDef = null;
        public static UnlockableDef masterySkinUnlockableDef = null;

        public static void Init()
        {
            masterySkinUnlockableDef = Content.CreateAndAddUnlockbleDef(
                "PELVIBEX_LUCANA_masteryUnlockable",
                Tokens.GetAchievementNameToken("PELVIBEX_LUCANA_masteryAchievement"),
                LucanaSurvivor.instance.assetBundle.LoadAsset<Sprite>("texMasteryAchievement"));
        }
    }
}
