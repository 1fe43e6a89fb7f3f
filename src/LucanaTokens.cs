/*
 * Builds the survivor's display strings and registers them with Language.Add under keys that all
 * start with one prefix. The strings cover the character page, skins, the seven skills and the
 * mastery achievement. Numbers in the text pass through three small formatters. Each figure is
 * written as a literal here rather than read from the skill code, so changing a skill's values
 * needs a matching edit in this file.
 */
using LucanaMod.Modules;

namespace LucanaMod.Survivors.Lucana
{
    public static class LucanaTokens
    {
        public static void Init()
        {
            // Init only forwards to AddLucanaTokens, which registers every token in one pass.
            AddLucanaTokens();
        }

        // all of the tokens you add go here
        public static void AddLucanaTokens()
        {
            // Every key below is built from this prefix. Tokens named elsewhere must match it,
            // such as the Requiem tokens in LucanaScepter and the mastery achievement token used
            // by LucanaUnlockables.
            string prefix = "PELVIBEX_LUCANA_";

            // The long description repeats the same figures as the per-skill descriptions below,
            // so a balance change has to be made in both places. For example, Percent(2f) renders
            // "200" and Percent(0.1f) renders "10".
            string desc = "A gothic harpy who shifts between forms, branding and wearing foes down from afar in protective light, or tearing them apart up close in shadow." +
             $"<color=#CCD3E0>\n\n< ! > Chakram Manifesting: Fire a manifested chakram for <style=cIsDamage>{Percent(2f)}% damage</style>. Enemies hit are <style=cIsDamage>Branded</style>, burning for <style=cIsDamage>{Percent(0.5f)}% damage</style> per second for <style=cIsUtility>{Seconds(5f)}s</style>." +

             $"\n\n< ! > Ring of Light: Summon a golden ring for <style=cIsUtility>{Seconds(5f)}s</style>, dealing <style=cIsDamage>{Percent(3f)}% damage</style> per second to enemies and <style=cIsHealth>healing allies for {Percent(0.1f)}% max health</style> per second." +

             $"\n\n< ! > Star Pulse: <style=cIsUtility>Blink</style> <style=cIsUtility>{Meters(15f)}m</style> in the direction you're moving." +

             $"\n\n< ! > Skyward Plume: <style=cIsUtility>Launch</style> straight up with a wingbeat, dealing <style=cIsDamage>{Percent(3f)}% damage</style> and knocking back enemies within <style=cIsUtility>{Meters(8f)}m</style>. <style=cIsUtility>Hold jump while falling to glide.</style>" +

             "\n\n< ! > Eclipse Aria: Switch forms. In Veil-Form, strike from range with Chakram Manifesting and Ring of Light. In Eclipse-Form, devour up close with Plume Knives and Despair Paradox." +

             $"\n\n< ! > Plume Knives: In Eclipse-Form, fan out <style=cIsDamage>5</style> knives in a short cone, each dealing <style=cIsDamage>{Percent(1f)}% damage</style> and <style=cIsDamage>Branding</style> enemies hit." +

             $"\n\n< ! > Despair Paradox: In Eclipse-Form, hold to aim a void well, then release to place it. The well pulls nearby enemies in. Activate again, or wait <style=cIsUtility>{Seconds(8f)}s</style>, to collapse it for <style=cIsDamage>{Percent(5f)}% damage</style> in an <style=cIsUtility>{Meters(8f)}m</style> blast.";

            // Only the text is built here; the OUTRO_FLAVOR and OUTRO_FAILURE keys they go under
            // are registered further down.
            string outroFlavor = "..and so they left, the veil drawn closed behind them.";
            string outroFailure = "..and so they vanished, their song unfinished.";

            // Character presentation
            Language.Add(prefix + "NAME", "Lucana");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "Songbird of the Veil");
            Language.Add(prefix + "LORE", "Little is known of Lucana, a child among the stars: an onyx-winged harpy who soars and drifts between this world and the veil beyond it. Those who have seen them wondered if they had only been dreaming, for surely no such creature could exist. Many refused to believe, dismissing it as a mere illusion. Yet some chose to believe that Lucana is real, and in doing so, those who had lost hope in humanity found a little of it again, enough to linger a while longer, striving to survive in this dying world. No matter how futile it may be.");
            Language.Add(prefix + "OUTRO_FLAVOR", outroFlavor);
            Language.Add(prefix + "OUTRO_FAILURE", outroFailure);

            Language.Add(prefix + "HOOD_SKIN_NAME", "Hooded");
            Language.Add(prefix + "NOBLE_SKIN_NAME", "Noble");
            // Three skin-name keys are registered (hood, noble, mastery); the mastery skin's
            // unlock is created in LucanaUnlockables.
            Language.Add(prefix + "MASTERY_SKIN_NAME", "Alternate");
            // Skills
            Language.Add(prefix + "PRIMARY_CHAKRAM_NAME", "Chakram Manifesting");
            // Percent(0.5f) gives "50" and Seconds(5f) gives "5", so this reads 50% damage per
            // second for 5s.
            Language.Add(prefix + "PRIMARY_CHAKRAM_DESCRIPTION",
                $"Fire a manifested chakram for <style=cIsDamage>{Percent(2f)}% damage</style>, <style=cIsDamage>branding</style> enemies for <style=cIsDamage>{Percent(0.5f)}%</style> damage per second for <style=cIsUtility>{Seconds(5f)}s</style>. Re-applying the brand refreshes its duration.");

            Language.Add(prefix + "SECONDARY_RING_NAME", "Ring of Light");
            Language.Add(prefix + "SECONDARY_RING_DESCRIPTION",
                $"Summon a golden ring for <style=cIsUtility>{Seconds(5f)}s</style>, dealing <style=cIsDamage>{Percent(3f)}% damage</style> per second to enemies and <style=cIsHealth>healing allies for {Percent(0.1f)}% max health</style> per second.");

            Language.Add(prefix + "UTILITY_STARPULSE_NAME", "Star Pulse");
            Language.Add(prefix + "UTILITY_STARPULSE_DESCRIPTION",
                $"<style=cIsUtility>Blink</style> {Meters(15f)}m in the direction you are moving. <style=cIsUtility>You cannot be hit during the blink.</style>");

            Language.Add(prefix + "UTILITY_SKYWARDPLUME_NAME", "Skyward Plume");
            Language.Add(prefix + "UTILITY_SKYWARDPLUME_DESCRIPTION",
                $"<style=cIsUtility>Launch</style> straight up with a wingbeat, dealing <style=cIsDamage>{Percent(3f)}% damage</style> and knocking back enemies within {Meters(8f)}m. <style=cIsUtility>Hold jump while falling to glide.</style>");

            Language.Add(prefix + "PRIMARY_PLUME_NAME", "Plume Knives");
            Language.Add(prefix + "PRIMARY_PLUME_DESCRIPTION",
                $"Eclipse-Form primary. Fan out <style=cIsDamage>5</style> knives in a short cone, " +
                $"each dealing <style=cIsDamage>{Percent(1f)}% damage</style> and <style=cIsDamage>branding</style> enemies hit.");
            Language.Add(prefix + "SECONDARY_PARADOX_NAME", "Despair Paradox");
            Language.Add(prefix + "SECONDARY_PARADOX_DESCRIPTION",
                $"Eclipse-Form secondary. Hold to aim a void well, then release to place it. The well pulls nearby enemies in. Activate again, or wait <style=cIsUtility>{Seconds(8f)}s</style>, to collapse it for <style=cIsDamage>{Percent(5f)}% damage</style> in an <style=cIsUtility>{Meters(8f)}m</style> blast.");

            Language.Add(prefix + "SPECIAL_ECLIPSE_NAME", "Eclipse Aria");
            // The 3s cooldown is a literal; changing the skill's cooldown does not update this
            // text.
            Language.Add(prefix + "SPECIAL_ECLIPSE_DESCRIPTION",
                $"Lucana conjures their Eclipse form, shifting their primary and secondary into <style=cIsDamage>Plume Knives</style> and <style=cIsDamage>Despair Paradox</style>. Press again to return to Veil form. <style=cIsUtility>{Seconds(3f)}s</style> cooldown.");

            // Achievements
            Language.Add(Tokens.GetAchievementNameToken(prefix + "masteryAchievement"), "Lucana: Mastery");
            // The achievement tokens are derived from prefix + "masteryAchievement", which gives
            // the same "PELVIBEX_LUCANA_masteryAchievement" string that LucanaUnlockables passes
            // to GetAchievementNameToken, so the two must stay identical.
            Language.Add(Tokens.GetAchievementDescriptionToken(prefix + "masteryAchievement"), "As Lucana, beat the game or obliterate on Monsoon.");
        }

        /// <summary>
        /// Scales a coefficient to a percentage and formats it with "0.##", which drops trailing
        /// zeros and keeps at most two decimals: 2f gives "200" and 0.005f gives "0.5". With no
        /// culture argument, the decimal separator follows the current culture.
        /// </summary>
        static string Percent(float coefficient) => (coefficient * 100f).ToString("0.##");
        /// <summary>
        /// Seconds and Meters use the same "0.##" format without scaling, so 2.5f becomes "2.5" and
        /// 8f becomes "8".
        /// </summary>
        static string Seconds(float seconds) => seconds.ToString("0.##");
        static string Meters(float meters) => meters.ToString("0.##");
    }
}
