/*
 * Starts the plugin once through Host.Start and checks what it produced: a config file with three
 * sections, the survivor and its content entries, each slot's skill names and a Harmony finalizer.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace DorriZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsThePluginAndRegistersItsPack()
        {
            Host.Start();

            // The file is read from disk, so this also checks that Start wrote it.
            string config = File.ReadAllText(Path.Combine(Host.ConfigFolder, "com.Personal.DorriZo.cfg"));
            Assert.Contains("[General]", config);
            Assert.Contains("[Debug]", config);
            Assert.Contains("[Tuning]", config);

            SurvivorDef survivor = Host.Survivor;
            Assert.Equal("ObrenoBody", survivor.bodyPrefab.name);
            Assert.Equal("ObrenoDisplay", survivor.displayPrefab.name);
            Assert.Equal("Mal'Damba", Language.GetString(survivor.displayNameToken));
            Assert.Equal(new[] { "ObrenoMonsterMaster" }, ContentManager.masterPrefabs.Select(m => m.name));
            // The counts are exact, so adding a buff or projectile means updating them here.
            Assert.Equal(8, ContentManager.buffDefs.Length);
            Assert.Equal(4, ContentManager.projectilePrefabs.Length);
            Assert.NotEmpty(ContentManager.effectDefs);
            Assert.Contains(typeof(SkillStates.SpittingCobraFire), ContentManager.entityStateTypes);

            // Takes the single GenericSkill named for the slot and joins its variants' display
            // names in family order; Single throws if the slot is missing or repeated.
            string Names(string slot) => string.Join(",", survivor.bodyPrefab.GetComponents<GenericSkill>()
                .Single(s => s.skillName == slot).skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
            Assert.Equal("Spitting Cobra", Names("Primary"));
            Assert.Equal("Spirit Pact", Names("Secondary"));
            Assert.Equal("Slither", Names("Utility"));
            Assert.Equal("Gourd,Dread Serpent", Names("Special"));
            // Order counts, since the names are compared as one joined string.
            Assert.Equal("Spirit's Chosen,Wekono's Wrath,Wekono's Harvest,Wekono's Curse", Names("Talent"));
            Assert.Equal("Snake Toss", Language.GetString(survivor.bodyPrefab.GetComponent<SkillLocator>().passiveSkill.skillNameToken));

            // A Harmony finalizer runs after the patched method, even when that method throws.
            var patch = Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterModel), "GetNearestHurtBoxDistance"));
            Assert.NotEmpty(patch.Finalizers);
        }
    }
}
