/*
 * Checks the survivor's bundled model, skins and display prefab, a guard on hurt box distances,
 * and the sound bank check that turns audio on or off. The tests run one after another and change
 * shared state: the loaded bundle table, the plug-in's location, Sounds.UseWwise, the display
 * prefab and a private static log flag. All but the log flag are put back in finally blocks, so
 * later tests see the shipped setup. One test instead runs the example in its own dotnet process
 * to watch a start without the bundle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    // Jobs 3 (model, skins, display), 14 (model fix) and 15 (sound).
    public class ModelTests
    {
        /// <summary>
        /// Routes Console.Out to a StringWriter while act runs and returns what was written. The
        /// finally restores the old writer even if act throws.
        /// </summary>
        static string Capture(Action act)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { act(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void BundleModelHasItsHurtBoxMuzzleSkinsAndDisplay()
        {
            Host.Stage();
            CharacterBody body = Host.Obreno(new Vector3(0f, 1f, 0f));
            Host.Step(0.1f);
            Transform model = body.modelLocator.modelTransform;
            Assert.StartsWith("mdlObreno", model.name);

            // One capsule hurt box spanning the body and head renderers.
            SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Single throws unless exactly one renderer has the name, so a renamed or duplicated
            // mesh fails here.
            SkinnedMeshRenderer Role(string n) => renderers.Single(r => r.name == n);
            Bounds covered = Role("pc_obreno").bounds;
            covered.Encapsulate(Role("pc_obreno_head").bounds);
            // Assert.Single also returns the one hurt box, and fails if the group has none or
            // several.
            HurtBox hurtBox = Assert.Single(model.GetComponent<HurtBoxGroup>().hurtBoxes);
            var capsule = hurtBox.GetComponent<CapsuleCollider>();
            // The collider height is local, so it is scaled by the world y scale: a height of 2 at
            // scale 0.9 covers 1.8 m, which must match the renderers' combined height.
            Assert.Equal(covered.size.y, capsule.height * hurtBox.transform.lossyScale.y, 2);
            Assert.Equal(covered.center.y, hurtBox.transform.position.y, 2);
            Assert.Same(hurtBox, body.mainHurtBox);

            Assert.Equal("fangs_bn", model.GetComponent<ChildLocator>().FindChild("Muzzle").name);

            // Chancellor (skin 1) swaps every role's mesh and material for its own, skin 0 restores them.
            var skins = model.GetComponent<ModelSkinController>();
            Assert.Equal(2, skins.skins.Length);
            // One "mesh/material" string per renderer, in array order, so a skin is compared role
            // by role; under skin 1, "meshObreno/matObreno" must read
            // "meshObrenoChancellor/matObrenoChancellor".
            string[] Look() => renderers.Select(r => r.sharedMesh.name + "/" + r.sharedMaterial.name).ToArray();
            string[] start = Look();
            skins.ApplySkin(1);
            Assert.Equal(start.Select(s => s.Replace("meshObreno", "meshObrenoChancellor").Replace("matObreno", "matObrenoChancellor")), Look());
            skins.ApplySkin(0);
            Assert.Equal(start, Look());

            // The display plays Idle and, on the full-body layer, Intro.
            GameObject display = UnityEngine.Object.Instantiate(Host.Survivor.displayPrefab);
            Animator animator = display.GetComponentInChildren<Animator>();
            Assert.Equal(Animator.StringToHash("Idle"), animator.GetCurrentAnimatorStateInfo(0).shortNameHash);
            Assert.Equal(Animator.StringToHash("Intro"),
                animator.GetCurrentAnimatorStateInfo(animator.GetLayerIndex("FullBody, Override")).shortNameHash);

            // A bundle without the display: the body's model is cloned at the body's size, into a
            // prefab that the next stage keeps.
            var obreno = Survivors.Obreno.DorriZo.instance;
            // The shipped prefab and bundle entry are saved for the finally, and the body's world
            // scale is taken before the bundle is hidden.
            GameObject shipped = obreno.displayPrefab;
            AssetBundle bundle = Asset.loadedBundles["obrenoassetbundle"];
            float size = model.lossyScale.y;
            Asset.loadedBundles["obrenoassetbundle"] = null;
            try
            {
                // CreateDisplay is private, so it is called by reflection, with the bundle entry
                // set to null.
                typeof(Survivors.Obreno.DorriZo).GetMethod("CreateDisplay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(obreno, null);
                Host.Stage();
                // Host.Stage clears the world, so this confirms that the new prefab outlived it; a
                // destroyed object would compare as false.
                Assert.True(obreno.displayPrefab);
                Assert.Equal(size, obreno.displayPrefab.GetComponentInChildren<CharacterModel>().transform.lossyScale.y, 4);
            }
            finally
            {
                Asset.loadedBundles["obrenoassetbundle"] = bundle;
                obreno.displayPrefab = shipped;
            }
        }

        [Fact]
        public void WithoutTheBundleCommandoModelStaysAndTheSurvivorRuns()
        {
            // A fresh start: the example in its own process, from a copy of the plug-in folder without the bundle.
            string dir = Path.Combine(Path.GetTempPath(), "nobundle-" + Guid.NewGuid().ToString("N"));
            // Only the listed files are copied, which leaves the bundle out. The SoundBanks folder
            // is made first because File.Copy does not create directories.
            Directory.CreateDirectory(Path.Combine(dir, "SoundBanks"));
            foreach (string f in new[] { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "DorriZo.dll", "StandIn.dll", "0Harmony.dll", "SoundBanks/ObrenoSoundbank.bnk" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f));
            try
            {
                var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(dir, "Example.dll")}\" \"{Path.Combine(dir, "config")}\"")
                { RedirectStandardOutput = true, RedirectStandardError = true });
                // Standard output is read to its end before waiting, so the child cannot stall on
                // a full pipe while this process waits for it to exit.
                string output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("[Warning:DorriZo] obrenoassetbundle/mdlObreno not found; using Commando placeholder model.", output);
                Assert.Contains("Survivor Obreno: Mal'Damba (body ObrenoBody", output);
                // The \1 back-reference requires current health to equal maximum, as in "health
                // 110/110".
                Assert.Matches(@"After 1 s: ObrenoBody.*health (\S+)/\1, model mdlCommando", output);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void DestroyedHurtBoxGivesInfinityAndLogsOnce()
        {
            Host.Stage();
            CharacterBody body = Host.Obreno(Vector3.up);
            Host.Step(0.1f);
            CharacterModel model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Assert.True(float.IsFinite(model.GetNearestHurtBoxDistance(Vector3.zero)));

            UnityEngine.Object.DestroyImmediate(body.mainHurtBox.gameObject);
            // The private flag is reset so that the single-log check does not depend on an earlier
            // test having logged.
            typeof(CharacterModelFix).GetField("logged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            float first = 0f, second = 0f;
            string log = Capture(() => { first = model.GetNearestHurtBoxDistance(Vector3.zero); second = model.GetNearestHurtBoxDistance(Vector3.zero); });
            Assert.Equal(float.PositiveInfinity, first);
            Assert.Equal(float.PositiveInfinity, second);
            Assert.Single(log.Split('\n'), l => l.Contains("CharacterModelFix"));
        }

        /// <summary>
        /// Returns the stocks spent: a stock of 4 falling to 3 gives 1.
        /// </summary>
        static int FireOnce(CharacterBody body)
        {
            GenericSkill primary = body.skillLocator.primary;
            int stock = primary.stock;
            body.inputBank.skill1.down = true;
            Host.Step(0.1f);
            body.inputBank.skill1.down = false;
            return stock - primary.stock;
        }

        [Fact]
        public void ShippedBankTurnsAudioOnAndASkillSoundGetsAnId()
        {
            Host.Stage();
            Assert.True(Sounds.UseWwise);
            CharacterBody body = Host.Obreno(Vector3.up);
            // Only events posted after this count are searched, so earlier sounds cannot satisfy
            // the check.
            int posted = AkSoundEngine.Posted.Count;
            Assert.Equal(1, FireOnce(body));
            Assert.Contains(AkSoundEngine.Posted.Skip(posted), e => Sounds.WeaponFire.Contains(e));
        }

        // null: no bank file; otherwise the file's bytes.
        [Theory]
        [InlineData(null, "ObrenoSoundbank.bnk is missing. No audio will play.")]
        [InlineData("RIFF", "ObrenoSoundbank.bnk header is invalid.")]
        [InlineData("BKHD", "ObrenoSoundbank.bnk version 151 != 150.")]
        public void UnusableBankTurnsAudioOffWithAWarningAndNothingElse(string tag, string warning)
        {
            Host.Stage();
            BepInEx.PluginInfo info = DorriZoPlugin.instance.Info;
            string location = info.Location;
            // Saved because Sounds.Init below changes this process-wide state; the finally
            // restores it.
            bool audio = Sounds.UseWwise;
            string dir = Path.Combine(Path.GetTempPath(), "bank-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (tag != null)
            {
                // A 16-byte file starting with the theory's tag, with 151 written from byte 8.
                byte[] bank = new byte[16];
                System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(bank, 0);
                BitConverter.GetBytes(151u).CopyTo(bank, 8);
                File.WriteAllBytes(Path.Combine(dir, "ObrenoSoundbank.bnk"), bank);
            }
            int banks = R2API.SoundAPI.SoundBanks.banks.Count;
            try
            {
                // With the plug-in's location moved into the temporary folder, Sounds.Init looks
                // for the bank there.
                info.Location = Path.Combine(dir, "DorriZo.dll");
                string log = Capture(Sounds.Init);
                Assert.False(Sounds.UseWwise);
                Assert.Contains("[Warning:DorriZo] " + warning, log);
                // An unchanged bank count shows that none of these files was registered.
                Assert.Equal(banks, R2API.SoundAPI.SoundBanks.banks.Count);

                // The primary still fires, silently.
                CharacterBody body = Host.Obreno(Vector3.up);
                int posted = AkSoundEngine.Posted.Count;
                Assert.Equal(1, FireOnce(body));
                // With audio off the primary still spends its stock but posts no event.
                Assert.Equal(posted, AkSoundEngine.Posted.Count);
            }
            finally
            {
                info.Location = location;
                Sounds.UseWwise = audio;
                Directory.Delete(dir, true);
            }
        }
    }
}
