// Stand-in for the game's Language (token -> text lookup); not the game.
namespace RoR2
{
    public static class Language
    {
        // Text added through R2API's LanguageAPI; an unknown token reads as itself.
        public static string GetString(string token)
            => token != null && R2API.LanguageAPI.tokens.TryGetValue(token, out string text) ? text : token;
    }
}
