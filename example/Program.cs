// The host's part: loads the plug-in into the stand-in host, prints what it registered, then runs a
// short stage with the survivor spawned on a floor.
using System;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

// Plug-in DLLs are searched for under the program's own folder. The first command-line argument,
// if given, sets the config folder; otherwise a config folder next to the program is used.
string pluginsFolder = AppContext.BaseDirectory;
string configFolder = args.Length > 0 ? args[0] : Path.Combine(pluginsFolder, "config");
// The chainloader runs before LoadContent, so plug-ins can register their content before the lists
// below are read.
Chainloader.Start(pluginsFolder, configFolder);
ContentManager.LoadContent();

foreach (SurvivorDef survivor in ContentManager.survivorDefs)
{
    Console.WriteLine($"Survivor {survivor.cachedName}: {Language.GetString(survivor.displayNameToken)} (body {survivor.bodyPrefab.name}, display {survivor.displayPrefab.name})");
    // Prints only the text before the first '<'. A description with no '<' prints whole.
    Console.WriteLine("  " + Language.GetString(survivor.descriptionToken).Split('<')[0]);
    CharacterBody prefabBody = survivor.bodyPrefab.GetComponent<CharacterBody>();
    Console.WriteLine($"  Max health {prefabBody.baseMaxHealth}, damage {prefabBody.baseDamage}, armor {prefabBody.baseArmor}");
    foreach (GenericSkill slot in survivor.bodyPrefab.GetComponents<GenericSkill>())
    {
        Console.Write($"  Slot {slot.skillName}:");
        foreach (var variant in slot.skillFamily.variants)
            Console.Write($" {Language.GetString(variant.skillDef.skillNameToken)} (stock {variant.skillDef.baseMaxStock});");
        Console.WriteLine();
    }
    SkillLocator.PassiveSkill passive = survivor.bodyPrefab.GetComponent<SkillLocator>().passiveSkill;
    Console.WriteLine($"  Passive: {Language.GetString(passive.skillNameToken)}");
    // Variant 0 is the first def added to the family, so this prints the first primary skill's
    // description.
    Console.WriteLine("  Primary: " + Language.GetString(survivor.bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef.skillDescriptionToken));
}
foreach (GameObject master in ContentManager.masterPrefabs) Console.WriteLine("Master: " + master.name);
foreach (BuffDef buff in ContentManager.buffDefs) Console.WriteLine("Buff: " + buff.name);
foreach (GameObject projectile in ContentManager.projectilePrefabs) Console.WriteLine("Projectile: " + projectile.name);

// A stage: a floor on the world layer and the survivor's body standing on it.
var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
// The box is 200 by 1 by 200 units. Centred at y -0.5, its top face lies at y 0, so the body
// placed at y 1 starts one unit above it.
floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
floor.transform.position = new Vector3(0f, -0.5f, 0f);
// Takes the first survivor listed. If no survivor was registered, this index throws.
GameObject body = UnityEngine.Object.Instantiate(ContentManager.survivorDefs[0].bodyPrefab, new Vector3(0f, 1f, 0f), Quaternion.identity);
body.GetComponent<CharacterBody>().isPlayerControlled = true;
// Advances one second, as the printout says, during which the body can fall onto the floor before
// its state is printed.
StandIn.World.Step(1f);
CharacterBody spawned = body.GetComponent<CharacterBody>();
Console.WriteLine($"After 1 s: {spawned.name} at {spawned.transform.position}, health {spawned.healthComponent.health}/{spawned.maxHealth}, model {spawned.modelLocator.modelTransform.name}, jump power {spawned.jumpPower}, facing {spawned.modelLocator.modelBaseTransform.forward}");
