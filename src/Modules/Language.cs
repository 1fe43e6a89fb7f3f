using System.Collections.Generic;
using RoR2;

namespace LucanaMod.Modules
{
    // The mod's English text by token, handed to the game's token table when the game loads.
    public static class Language
    {
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Init()
        {
            RoR2Application.onLoad += AddTokensToGame;
        }

        public static void Add(string token, string text)
        {
            tokens[token] = text;
        }

        private static void AddTokensToGame()
        {
            foreach (KeyValuePair<string, string> token in tokens)
                RoR2.Language.SetStringByToken(token.Key, token.Value);
        }
    }
}
