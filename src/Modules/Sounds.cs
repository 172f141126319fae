/*
 * Loads a Wwise soundbank from the plugin folder and plays randomly chosen events from fixed name
 * pools. Init must run first, because UseWwise starts out false and every play method returns
 * early while it is false. One-shot sounds play on a temporary GameObject placed at a position.
 * Looping sounds play on the caller's own GameObject and return a playing id, which the caller
 * later passes to StopLoop.
 */
using System;
using System.IO;
using UnityEngine;

namespace DorriZo.Modules
{
    internal static class Sounds
    {
        /// <summary>
        /// Set only by Init, from the result of LoadBank. All playback is gated on this flag.
        /// </summary>
        internal static bool UseWwise;

        internal static void Init()
        {
            UseWwise = LoadBank();
            Log.Message("Obreno audio: " + (UseWwise ? "Wwise bank loaded" : "Wwise bank unavailable"));
        }

        private static bool LoadBank()
        {
            // The bank is looked for first in a SoundBanks subfolder next to the plugin assembly
            // and then in the plugin folder itself. If neither file exists, audio stays off.
            string dir = Path.GetDirectoryName(DorriZoPlugin.instance.Info.Location);
            string path = Path.Combine(dir, "SoundBanks", "ObrenoSoundbank.bnk");
            if (!File.Exists(path))
                path = Path.Combine(dir, "ObrenoSoundbank.bnk");
            if (!File.Exists(path))
            {
                Log.Warning("ObrenoSoundbank.bnk is missing. No audio will play.");
                return false;
            }

            byte[] data = File.ReadAllBytes(path);
            // The file must be at least 12 bytes long so that the version read at offset 8 stays
            // inside the array. It must also begin with the ASCII bytes B, K, H, D.
            if (data.Length < 12 || data[0] != (byte)'B' || data[1] != (byte)'K' || data[2] != (byte)'H' || data[3] != (byte)'D')
            {
                Log.Warning("ObrenoSoundbank.bnk header is invalid.");
                return false;
            }

            // Reads a 32-bit unsigned value at byte offset 8 in the platform's byte order. Any
            // value other than 150 turns audio off.
            uint version = BitConverter.ToUInt32(data, 8);
            if (version != 150)
            {
                Log.Warning("ObrenoSoundbank.bnk version " + version + " != 150.");
                return false;
            }

            // The bank bytes are handed to R2API's SoundAPI. The success log says the bank is
            // queued rather than loaded.
            R2API.SoundAPI.SoundBanks.Add(data);
            Log.Message("Obreno Wwise soundbank queued: " + path);
            return true;
        }

        internal static void Play(string[] events, GameObject source)
        {
            // A destroyed or null source plays nothing.
            if (!source) return;
            PlayAt(events, source.transform.position);
        }

        internal static void PlayAt(string[] events, Vector3 position)
        {
            if (!UseWwise || events == null || events.Length == 0) return;
            // Random.Range with int arguments excludes the upper bound. For the four-entry
            // WeaponFire pool, the index is therefore 0 to 3, and each entry has an equal chance.
            string selected = events[UnityEngine.Random.Range(0, events.Length)];
            if (string.IsNullOrEmpty(selected)) return;

            // Each one-shot gets its own object at the given position. Adding AkGameObj registers
            // that object with Wwise as the emitter.
            GameObject player = new GameObject("ObrenoOneShotSound");
            player.transform.position = position;
            player.AddComponent<AkGameObj>();
            uint id = RoR2.Util.PlaySound(selected, player);
            // A playing id of 0 means the event did not start. On success the emitter object is
            // kept for 6 seconds; on failure it is destroyed at once.
            if (id != 0)
            {
                Log.Debug("Audio", "Wwise started " + selected + " id=" + id);
                UnityEngine.Object.Destroy(player, 6f);
            }
            else
            {
                Log.Warning("Obreno Wwise event failed: " + selected);
                UnityEngine.Object.Destroy(player);
            }
        }

        /// <summary>
        /// Returns 0 when audio is off, the pool is empty, the source is missing or the event
        /// fails. Callers store that value and pass it to StopLoop unchanged.
        /// </summary>
        internal static uint PlayLoop(string[] events, GameObject source)
        {
            if (!UseWwise || events == null || events.Length == 0 || !source)
                return 0;

            // AkGameObj is added only when missing, so calling this again on the same object does
            // not stack components.
            if (source.GetComponent<AkGameObj>() == null)
                source.AddComponent<AkGameObj>();

            string selected = events[UnityEngine.Random.Range(0, events.Length)];
            uint id = RoR2.Util.PlaySound(selected, source);
            if (id == 0)
            {
                Log.Warning("Obreno Wwise loop failed: " + selected);
            }
            return id;
        }

        internal static void StopLoop(uint id)
        {
            if (!UseWwise || id == 0)
                return;

            // Stops only this playing id, with a 200 millisecond transition.
            AkSoundEngine.StopPlayingID(id, 200);
        }

        /// <summary>
        /// Each array below is a pool of event names. Every call picks one entry at random, so a
        /// single-entry pool always plays the same event.
        /// </summary>
        internal static readonly string[] GourdThrow = new string[]
        {
            "Play_obreno_sp_gourd_throw_play",
        };
        internal static readonly string[] GourdBuildup = new string[]
        {
            "Play_obreno_sp_gourd_buildup_1p_play",
            "Play_obreno_sp_gourd_buildup_play",
        };
        internal static readonly string[] GourdBounce = new string[]
        {
            "Play_obreno_sp_gourd_bounce_play",
        };
        internal static readonly string[] GourdSmash = new string[]
        {
            "Play_obreno_sp_gourd_smash_play",
        };
        internal static readonly string[] Slither = new string[]
        {
            "Play_obreno_sp_slither_1p_play",
            "Play_obreno_sp_slither_play",
        };
        internal static readonly string[] EnvelopingCast = new string[]
        {
            "Play_obreno_sp_envelopingspirits_cast_1p_play",
            "Play_obreno_sp_envelopingspirits_cast_play",
        };
        internal static readonly string[] EnvelopingHeal = new string[]
        {
            "Play_obreno_sp_envelopingspirits_heal_1p_play",
            "Play_obreno_sp_envelopingspirits_heal_play",
        };
        internal static readonly string[] EnvelopingHit = new string[]
        {
            "Play_obreno_envelopingspirits_hit_1p_play",
            "Play_obreno_envelopingspirits_hit_play",
        };
        internal static readonly string[] EnvelopingMiss = new string[]
        {
            "Play_obreno_envelopingspirits_miss_play",
        };
        internal static readonly string[] VoodooProj = new string[]
        {
            "Play_obreno_sp_voodoo_proj_play",
        };
        internal static readonly string[] VoodooAura = new string[]
        {
            "Play_obreno_sp_voodoo_aura_play",
        };
        internal static readonly string[] SnakeThrowImpact = new string[]
        {
            "Play_obreno_sp_snakethrow_impact_play",
        };
        internal static readonly string[] WeaponReload = new string[]
        {
            "Play_wep_obreno_foley_reload_1p_play",
            "Play_wep_obreno_foley_reload_play",
        };
        internal static readonly string[] WeaponRetrieve = new string[]
        {
            "Play_wep_obreno_foley_retrieve_1p_play",
            "Play_wep_obreno_foley_retrieve_play",
        };
        /// <summary>
        /// Four fire variants, so consecutive shots can play different events, and the same one can
        /// repeat.
        /// </summary>
        internal static readonly string[] WeaponFire = new string[]
        {
            "Play_obreno_wep_fire_play_01",
            "Play_obreno_wep_fire_play_02",
            "Play_obreno_wep_fire_play_03",
            "Play_obreno_wep_fire_play_04",
        };
        internal static readonly string[] DemoUltimate = new string[]
        {
            "Play_obreno_demo_ultimate_activate_play",
        };
        /// <summary>
        /// Fifteen entries, drawn from both the names with and without 1p. Each call picks from the
        /// whole list.
        /// </summary>
        internal static readonly string[] Footstep = new string[]
        {
            "Play_obreno_mvt_footstep_1p_play_01",
            "Play_obreno_mvt_footstep_1p_play_02",
            "Play_obreno_mvt_footstep_1p_play_03",
            "Play_obreno_mvt_footstep_1p_play_04",
            "Play_obreno_mvt_footstep_1p_play_05",
            "Play_obreno_mvt_footstep_1p_play_06",
            "Play_obreno_mvt_footstep_1p_play_07",
            "Play_obreno_mvt_footstep_play_01",
            "Play_obreno_mvt_footstep_play_02",
            "Play_obreno_mvt_footstep_play_03",
            "Play_obreno_mvt_footstep_play_04",
            "Play_obreno_mvt_footstep_play_05",
            "Play_obreno_mvt_footstep_play_06",
            "Play_obreno_mvt_footstep_play_07",
            "Play_obreno_mvt_footstep_play_08",
        };
        /// <summary>
        /// Twelve entries, drawn the same way as the footstep pool.
        /// </summary>
        internal static readonly string[] Jump = new string[]
        {
            "Play_obreno_mvt_jump_1p_play_01",
            "Play_obreno_mvt_jump_1p_play_02",
            "Play_obreno_mvt_jump_1p_play_03",
            "Play_obreno_mvt_jump_1p_play_04",
            "Play_obreno_mvt_jump_1p_play_05",
            "Play_obreno_mvt_jump_1p_play_06",
            "Play_obreno_mvt_jump_play_01",
            "Play_obreno_mvt_jump_play_02",
            "Play_obreno_mvt_jump_play_03",
            "Play_obreno_mvt_jump_play_04",
            "Play_obreno_mvt_jump_play_05",
            "Play_obreno_mvt_jump_play_06",
        };
        /// <summary>
        /// Twelve entries, drawn the same way as the footstep and jump pools.
        /// </summary>
        internal static readonly string[] Land = new string[]
        {
            "Play_obreno_mvt_land_1p_play_01",
            "Play_obreno_mvt_land_1p_play_02",
            "Play_obreno_mvt_land_1p_play_03",
            "Play_obreno_mvt_land_1p_play_04",
            "Play_obreno_mvt_land_1p_play_05",
            "Play_obreno_mvt_land_1p_play_06",
            "Play_obreno_mvt_land_play_01",
            "Play_obreno_mvt_land_play_02",
            "Play_obreno_mvt_land_play_03",
            "Play_obreno_mvt_land_play_04",
            "Play_obreno_mvt_land_play_05",
            "Play_obreno_mvt_land_play_06",
        };
    }
}
