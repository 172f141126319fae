using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using DorriZo.Modules;
using Xunit;

namespace DorriZo.Tests
{
    // Job 2: the .cfg drives the next start; the Debug section switches the debug log categories.
    public class ConfigTests
    {
        // A start as the user makes it: the example in its own process, with the given config folder.
        static string RunExample(string configFolder)
        {
            var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" \"{configFolder}\"")
            { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            return Regex.Replace(output, "<[^>]+>", "");
        }

        [Fact]
        public void EditedCfgIsWhatTheNextStartUses()
        {
            Host.Start();
            float health = Tuning.BaseMaxHealth.Value * 3f + 0.5f;
            int stock = Tuning.PrimaryMaxStock.Value - 3;
            string folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            try
            {
                string first = RunExample(folder);
                Assert.Contains($"Spitting Cobra (stock {Tuning.PrimaryMaxStock.Value});", first);

                string file = Path.Combine(folder, DorriZoPlugin.MODUID + ".cfg");
                string cfg = File.ReadAllText(file);
                string Set(string text, string key, string value)
                {
                    Assert.Matches($"(?m)^{key} = ", text);
                    return Regex.Replace(text, $"(?m)^{key} = .*$", $"{key} = {value}");
                }
                cfg = Set(cfg, "BaseMaxHealth", health.ToString(CultureInfo.InvariantCulture));
                cfg = Set(cfg, "PrimaryMaxStock", stock.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(file, cfg);

                string second = RunExample(folder);
                string h = health.ToString(CultureInfo.InvariantCulture);
                Assert.Contains($"health {h}/{h}, model", second);
                Assert.Contains($"Spitting Cobra (stock {stock});", second);
                Assert.Contains($"Holds up to {stock}.", second);
                // The edited values are kept in the file.
                Assert.Contains($"PrimaryMaxStock = {stock}", File.ReadAllText(file));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        // The body's default aim is its forward, +z; the offset turns the model from it, a negative one to the left.
        [Fact]
        public void EditedFacingOffsetAndJumpPowerAreWhatTheNextStartUses()
        {
            Host.Start();
            float jump = Host.Survivor.bodyPrefab.GetComponent<RoR2.CharacterBody>().baseJumpPower * 2f;
            string folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, DorriZoPlugin.MODUID + ".cfg"),
                    "[General]\nAimFacingYawOffset = -30\n\n[Tuning]\nBaseJumpPower = 2\n");
                string output = RunExample(folder);
                Assert.Contains($"jump power {jump.ToString(CultureInfo.InvariantCulture)}, facing (-0.50, 0.00, 0.87)", output);
            }
            finally { Directory.Delete(folder, true); }
        }

        static ConfigEntry<bool>[] DebugEntries => typeof(ObrenoConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.Name.StartsWith("Debug") && f.FieldType == typeof(ConfigEntry<bool>))
            .Select(f => (ConfigEntry<bool>)f.GetValue(null)).ToArray();

        // Sets the master switch and the named categories on (all others off), logs one line per tag,
        // and returns the tags whose line was written.
        static string[] Shown(bool enabled, string[] on, params string[] tags)
        {
            ConfigEntry<bool>[] entries = DebugEntries;
            bool[] saved = entries.Select(e => e.Value).ToArray();
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            try
            {
                foreach (ConfigEntry<bool> e in entries) e.Value = on.Contains(e.Key);
                ObrenoConfig.DebugEnabled.Value = enabled;
                Console.SetOut(sw);
                foreach (string tag in tags) Log.Debug(tag, "probe-" + tag);
                Log.Debug("probe-untagged");
            }
            finally
            {
                Console.SetOut(old);
                for (int i = 0; i < entries.Length; i++) entries[i].Value = saved[i];
            }
            string log = sw.ToString();
            Assert.All(log.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.StartsWith("[Debug", l));
            return tags.Append("untagged").Where(t => log.Contains("probe-" + t + "\n") || log.Contains("probe-" + t + "\r")).ToArray();
        }

        [Fact]
        public void DebugSwitchesSelectTheCategories()
        {
            Host.Start();
            string[] tags = { "General", "Abilities", "Buffs", "Reload", "abilities", "NoSuchTag" };
            string[] all = DebugEntries.Select(e => e.Key).ToArray();

            // The master switch off silences every category.
            Assert.Empty(Shown(false, all, tags));
            // One category on shows its lines and no other.
            Assert.Equal(new[] { "Abilities" }, Shown(true, new[] { "Abilities" }, tags));
            // General also takes unknown (and wrongly cased) tags and untagged lines.
            Assert.Equal(new[] { "General", "abilities", "NoSuchTag", "untagged" }, Shown(true, new[] { "General" }, tags));
        }
    }
}
