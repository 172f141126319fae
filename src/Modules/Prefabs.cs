/*
 * Attaches extra named entity state machines to a body prefab and clones one of the game's monster
 * masters onto a given body. The new machine can be listed in the body's SetStateOnHurt and
 * CharacterDeathBehavior, which reset it on a stun or a death. The cloned master is registered
 * through Content.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace DorriZo.Modules
{
    /// <summary>
    /// Prefab helpers: extra entity state machines on the body and the AI master cloned from the
    /// game's own.
    /// </summary>
    internal static class Prefabs
    {
        /// <summary>
        /// A null state type falls back to Idle. The reset flags only work if the prefab already
        /// has the matching component, so call this after those components are added.
        /// </summary>
        internal static void AddEntityStateMachine(GameObject prefab, string machineName, Type mainStateType, Type initialStateType,
            bool resetOnStun, bool resetOnDeath)
        {
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            // A machine with no states of its own idles.
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(Idle));

            // A stun or a death sets these machines back to Idle.
            if (resetOnStun)
            {
                SetStateOnHurt setStateOnHurt = prefab.GetComponent<SetStateOnHurt>();
                if (setStateOnHurt)
                    setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, machine);
            }
            if (resetOnDeath)
            {
                CharacterDeathBehavior deathBehavior = prefab.GetComponent<CharacterDeathBehavior>();
                if (deathBehavior)
                    deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);
            }
        }

        /// <summary>
        /// Returns a new array one longer with the machine at the end, and treats a null array as
        /// empty. For example, 2 entries become 3, and null becomes 1. The caller has to assign the
        /// result back.
        /// </summary>
        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            machines = machines ?? Array.Empty<EntityStateMachine>();
            Array.Resize(ref machines, machines.Length + 1);
            machines[machines.Length - 1] = machine;
            return machines;
        }

        /// <summary>
        /// Loads "Prefabs/CharacterMasters/" + copiedName + "MonsterMaster", so copiedName X loads
        /// XMonsterMaster. On a failed load it logs and returns null, and callers must check for
        /// that.
        /// </summary>
        internal static GameObject CloneDopplegangerMaster(GameObject bodyPrefab, string masterName, string copiedName)
        {
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + copiedName + "MonsterMaster");
            if (!source)
            {
                Log.Error("Could not load " + copiedName + "MonsterMaster.");
                return null;
            }
            GameObject master = PrefabAPI.InstantiateClone(source, masterName, true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            Content.AddMasterPrefab(master);
            return master;
        }
    }
}
