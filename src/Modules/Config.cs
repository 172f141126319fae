/*
 * Wraps BepInEx config binding for this plugin. Every overload ends in the one that takes min and
 * max. That overload uses the name when the description is empty, adds a restart note when asked,
 * and then binds to the plugin's ConfigFile. GetKeyPressed checks a KeyboardShortcut against
 * Unity's legacy Input each frame.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DorriZo.Modules
{
    public static class Config
    {
        /// <summary>
        /// DorriZoPlugin.instance must be set before the first bind.
        /// </summary>
        public static ConfigFile MyConfig => DorriZoPlugin.instance.Config;

        public static ConfigEntry<bool> CharacterEnableConfig(string section, string characterName, string description = "",
            bool enabledByDefault = true)
        {
            if (string.IsNullOrEmpty(description))
                description = ("Set to false to disable this character and as much of its code and content as possible");

            // Passes restartRequired as true, so the description always ends with the restart
            // note.
            return BindAndOptions(section, "Enable " + characterName, enabledByDefault, description, true);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "",
            bool restartRequired = false)
        {
            // Defaults the range to 0 through 20.
            return BindAndOptions<T>(section, name, defaultValue, 0, 20, description, restartRequired);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, float min, float max,
            string description = "", bool restartRequired = false)
        {
            if (string.IsNullOrEmpty(description))
                description = name;

            if (restartRequired)
                description += " (restart required)";

            // The description is final at this point, because it is written into the config file
            // when the entry is bound.
            var configEntry = MyConfig.Bind(section, name, defaultValue, description);

            return configEntry;
        }

        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description,
            float min = 0f, float max = 20f, bool restartRequired = false)
        {
            return BindAndOptions(section, name, defaultValue, min, max, description, restartRequired);
        }

        public static bool GetKeyPressed(KeyboardShortcut entry)
        {
            // Every modifier must be held; with no modifiers only the main key matters.
            foreach (var key in entry.Modifiers)
            {
                if (!Input.GetKey(key))
                {
                    return false;
                }
            }
            // GetKeyDown is true only on the frame the key goes down, so holding the keys does not
            // repeat the result.
            return Input.GetKeyDown(entry.MainKey);
        }
    }
}
