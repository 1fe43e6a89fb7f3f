/*
 * Builds achievement language tokens from an identifier upper-cased by invariant rules: "abc"
 * gives "ACHIEVEMENT_ABC_NAME" and "ACHIEVEMENT_ABC_DESCRIPTION".
 */
namespace LucanaMod.Modules
{
    public static class Tokens
    {
        public static string GetAchievementNameToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_NAME";
        }

        public static string GetAchievementDescriptionToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_DESCRIPTION";
        }
    }
}
