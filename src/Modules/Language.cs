using R2API;

namespace DorriZo.Modules
{
    /// <summary>
    /// Registers the survivor's text with R2API's LanguageAPI, which the game reads through its
    /// language tables.
    /// </summary>
    internal static class Language
    {
        // LanguageAPI keeps its own table, so there is nothing to prepare before the first Add.
        internal static void Init() { }

        internal static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }
    }
}
