using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriZo.Tests
{
    // Drives the stand-in host the way the game does: one start per test run, then a stage per test.
    public static class Host
    {
        public static readonly string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "testconfig");
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
            Chainloader.Start(AppContext.BaseDirectory, ConfigFolder);
            ContentManager.LoadContent();
        }

        // A new stage: a 200 m floor on the world layer, and nothing else.
        public static void Stage()
        {
            Start();
            StandIn.World.Clear();
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        }

        public static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            var box = new GameObject(name) { layer = LayerIndex.world.intVal };
            box.AddComponent<BoxCollider>().size = size;
            box.transform.position = position;
            return box;
        }

        public static SurvivorDef Survivor => ContentManager.survivorDefs.Single();

        // The player's Obreno, with the talent and special chosen in the loadout.
        public static CharacterBody Obreno(Vector3 position, string talent = null, string special = null)
        {
            GameObject body = UnityEngine.Object.Instantiate(Survivor.bodyPrefab, position, Quaternion.identity);
            body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            CharacterBody characterBody = body.GetComponent<CharacterBody>();
            characterBody.isPlayerControlled = true;
            // No crit chance unless a test gives one, so each hit deals its plain damage.
            characterBody.baseCrit = 0f;
            if (talent != null) Choose(characterBody, "Talent", talent);
            if (special != null) Choose(characterBody, "Special", special);
            return characterBody;
        }

        public static void Choose(CharacterBody body, string slot, string skillName)
        {
            GenericSkill skill = body.GetComponents<GenericSkill>().Single(s => s.skillName == slot);
            skill.SetBaseSkill(skill.skillFamily.variants.Select(v => v.skillDef).Single(d => d.skillName == skillName));
        }

        // A game body on the given team, standing still.
        public static CharacterBody Commando(Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            GameObject body = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            body.GetComponent<TeamComponent>().teamIndex = team;
            return body.GetComponent<CharacterBody>();
        }

        public static void Aim(CharacterBody body, Vector3 point)
        {
            body.inputBank.aimDirection = (point - body.inputBank.aimOrigin).normalized;
        }

        public static void Step(float seconds) => StandIn.World.Step(seconds);
    }
}
