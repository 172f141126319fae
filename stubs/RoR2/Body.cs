// Stand-in for the game's character body, health, teams, buffs and their catalogs; not the game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public struct TeamMask
    {
        public int bits;
        public static readonly TeamMask allButNeutral = new TeamMask { bits = (1 << (int)TeamIndex.Player) | (1 << (int)TeamIndex.Monster) };
        public bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team) =>
            new TeamMask { bits = allButNeutral.bits & ~(team >= 0 ? 1 << (int)team : 0) };
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public class EliteDef : ScriptableObject { }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public EliteDef eliteDef;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        static BuffDef[] defs = new BuffDef[0];
        public static BuffIndex[] nonHiddenBuffIndices = new BuffIndex[0];

        // The game's own buffs are always in the catalog, first, even before content loads.
        static BuffCatalog() { Register(new BuffDef[0]); }

        public static int buffCount => defs.Length;

        public static BuffDef GetBuffDef(BuffIndex index) =>
            index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        // Called by ContentManager.LoadContent with the packs' buff defs; the game's own are added here.
        internal static void Register(BuffDef[] packDefs)
        {
            // Only these two of the game's buffs exist here, while the game's catalog holds every
            // buff of the game.
            var all = new List<BuffDef> { RoR2Content.Buffs.Slow50, DLC4Content.Buffs.Ethereal };
            foreach (BuffDef def in packDefs)
                if (def && !all.Contains(def)) all.Add(def);
            defs = all.ToArray();
            var shown = new List<BuffIndex>();
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].buffIndex = (BuffIndex)i;
                if (!defs[i].isHidden) shown.Add((BuffIndex)i);
            }
            nonHiddenBuffIndices = shown.ToArray();
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < prefabs.Length; i++)
                if (prefabs[i] && prefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        // Called by ContentManager.LoadContent; the index is written on each prefab's body, so clones carry it.
        internal static void Register(GameObject[] bodyPrefabs)
        {
            prefabs = (GameObject[])bodyPrefabs.Clone();
            for (int i = 0; i < prefabs.Length; i++)
            {
                CharacterBody body = prefabs[i] ? prefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            // Halves move speed (see CharacterBody.RecalculateStats).
            public static readonly BuffDef Slow50 = GameBuff.Make("bdSlow50", canStack: false, isDebuff: true);
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Ethereal = GameBuff.Make("bdEthereal", canStack: false, isDebuff: false);
        }
    }

    static class GameBuff
    {
        internal static BuffDef Make(string name, bool canStack, bool isDebuff)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            return def;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public Transform overrideCoreTransform;
        public Transform aimOriginTransform;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isChampion;
        public bool isBoss;
        public bool isPlayerControlled;
        public bool alwaysAim;

        public float baseMaxHealth = 100f;
        public float baseRegen = 1f;
        public float baseDamage = 12f;
        public float baseMoveSpeed = 7f;
        public float baseArmor;
        public float baseCrit = 1f;
        public float baseAttackSpeed = 1f;
        public float baseJumpPower = 15f;
        public int baseJumpCount = 1;
        /// <summary>
        /// Nothing in this stub reads this flag, and stats never grow with level.
        /// </summary>
        public bool autoCalculateLevelStats;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float jumpPower { get; private set; }
        public bool isSprinting { get; set; }
        public CharacterMaster master { get; internal set; }

        public bool isElite
        {
            get
            {
                for (int i = 0; i < buffs.Length; i++)
                {
                    BuffDef def = buffs[i] > 0 ? BuffCatalog.GetBuffDef((BuffIndex)i) : null;
                    if (def && def.eliteDef) return true;
                }
                return false;
            }
        }

        TeamComponent _team; HealthComponent _health; InputBankTest _input; CharacterMotor _motor;
        CharacterDirection _direction; ModelLocator _modelLocator; SkillLocator _skills;
        T Link<T>(ref T cache) where T : Component { if (!cache) cache = GetComponent<T>(); return cache; }
        public TeamComponent teamComponent => Link(ref _team);
        public HealthComponent healthComponent => Link(ref _health);
        public InputBankTest inputBank => Link(ref _input);
        public CharacterMotor characterMotor => Link(ref _motor);
        public CharacterDirection characterDirection => Link(ref _direction);
        public ModelLocator modelLocator => Link(ref _modelLocator);
        public SkillLocator skillLocator => Link(ref _skills);

        public HurtBox mainHurtBox
        {
            get
            {
                Transform model = modelLocator ? modelLocator.modelTransform : null;
                HurtBoxGroup group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }

        public Vector3 corePosition => overrideCoreTransform ? overrideCoreTransform.position : transform.position;

        void Awake()
        {
            if (!aimOriginTransform) aimOriginTransform = transform.Find("AimOrigin");
            // A clone is named "X(Clone)": a body whose prefab was not registered is looked up by the prefab's name.
            if (bodyIndex == BodyIndex.None) bodyIndex = BodyCatalog.FindBodyIndex(name.Replace("(Clone)", ""));
            RecalculateStats();
        }

        void Start() => RecalculateStats();
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() => instances.Remove(this);
        void OnDestroy() => instances.Remove(this);

        public void RecalculateStats() =>
            global::On.RoR2.CharacterBody.RunRecalculateStats(this, s => s.RecalculateStatsBody());

        void RecalculateStatsBody()
        {
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            // Stats come straight from the base values, with no level growth, items or sprint
            // bonus, unlike the game's RecalculateStats, which scales them by level, items and
            // sprinting; only Slow50 and the handlers' armor change them here.
            maxHealth = baseMaxHealth;
            regen = baseRegen;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed * (HasBuff(RoR2Content.Buffs.Slow50) ? 0.5f : 1f);
            armor = baseArmor + args.armorAdd;
            crit = baseCrit;
            critMultiplier = 2f;
            jumpPower = baseJumpPower;
            // No items in the stand-in, so every skill's cooldown scale comes out as 1.
            SkillLocator skills = skillLocator;
            if (skills)
                foreach (GenericSkill skill in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                    if (skill) skill.cooldownScale = 1f;
            if (healthComponent) healthComponent.OnStatsChanged();
        }

        /// <summary>
        /// Luck plays no part here, unlike the game's roll through Util.CheckRoll with the body's
        /// master.
        /// </summary>
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        int[] buffs = new int[0];
        sealed class TimedBuff { public BuffIndex index; public float timer; }
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        static BuffIndex IndexOf(BuffDef def)
        {
            int _ = BuffCatalog.buffCount; // first touch registers the game's own buffs
            return def ? def.buffIndex : BuffIndex.None;
        }

        public int GetBuffCount(BuffDef def) => GetBuffCount(IndexOf(def));
        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void AddBuff(BuffDef def) { BuffIndex i = IndexOf(def); SetBuffCount(i, GetBuffCount(i) + 1); }
        public void RemoveBuff(BuffDef def) { BuffIndex i = IndexOf(def); SetBuffCount(i, GetBuffCount(i) - 1); }

        public void SetBuffCount(BuffIndex index, int count)
        {
            BuffDef def = BuffCatalog.GetBuffDef(index);
            if (!def) return;
            count = Mathf.Clamp(count, 0, def.canStack ? int.MaxValue : 1);
            if (buffs.Length <= (int)index) Array.Resize(ref buffs, BuffCatalog.buffCount);
            if (buffs[(int)index] == count) return;
            buffs[(int)index] = count;
            // Never more timers than stacks: when stacks go, the oldest timers go with them.
            int timed = 0;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].index == index && ++timed > count) timedBuffs.RemoveAt(i);
            RecalculateStats();
        }

        // One stack per call with its own timer; a non-stacking buff keeps one stack and refreshes its timer.
        public void AddTimedBuff(BuffDef def, float duration)
        {
            BuffIndex index = IndexOf(def);
            if (index == BuffIndex.None) return;
            if (!def.canStack && GetBuffCount(index) > 0)
            {
                TimedBuff existing = timedBuffs.Find(t => t.index == index);
                if (existing != null) existing.timer = Mathf.Max(existing.timer, duration);
                else timedBuffs.Add(new TimedBuff { index = index, timer = duration });
                return;
            }
            timedBuffs.Add(new TimedBuff { index = index, timer = duration });
            SetBuffCount(index, GetBuffCount(index) + 1);
        }

        // The oldest is the stack added first.
        public void RemoveOldestTimedBuff(BuffDef def)
        {
            BuffIndex index = IndexOf(def);
            int at = timedBuffs.FindIndex(t => t.index == index);
            if (at < 0) return;
            timedBuffs.RemoveAt(at);
            SetBuffCount(index, GetBuffCount(index) - 1);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = 0; i < timedBuffs.Count; i++)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) continue;
                timedBuffs.RemoveAt(i--);
                SetBuffCount(t.index, GetBuffCount(t.index) - 1);
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        CharacterBody _body;
        bool started;
        public CharacterBody body { get { if (!_body) _body = GetComponent<CharacterBody>(); return _body; } }
        public float health { get; private set; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        // The first stat pass fills the body up; later ones keep health under the new maximum.
        internal void OnStatsChanged()
        {
            if (!started) { started = true; health = fullHealth; }
            else health = Mathf.Min(health, fullHealth);
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            global::On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo, (s, d) => s.TakeDamageBody(d));

        void TakeDamageBody(DamageInfo damageInfo)
        {
            // Shields, barrier, blocked hits and the on-hit item effects of the game's TakeDamage
            // are absent; only crit and armor change the amount, and health alone absorbs it.
            if (!alive || damageInfo == null) return;
            // A crit hit is multiplied here by its attacker's critMultiplier, then armor lowers it.
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float crit = damageInfo.crit ? (attacker ? attacker.critMultiplier : 2f) : 1f;
            float armor = body ? body.armor : 0f;
            float factor = armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float dealt = Mathf.Max(0f, damageInfo.damage * crit * factor);
            health = Mathf.Max(0f, health - dealt);
            if (alive) return;
            GlobalEventManager.RaiseCharacterDeath(new DamageReport(damageInfo, this));
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!machine) return;
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) SetStateOnHurt.SetIdle(death.idleStateMachine);
            machine.SetNextState((death ? death.deathState.Create() : null) ?? new EntityStates.GenericCharacterDeath());
        }

        /// <summary>
        /// The procChainMask and nonRegen arguments are ignored here, while the game uses them for
        /// item effects on healing.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float healed = Mathf.Min(amount, fullHealth - health);
            if (healed <= 0f) return 0f;
            health += healed;
            return healed;
        }

        void FixedUpdate()
        {
            if (alive && body && body.regen > 0f)
                health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        CharacterBody body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            CharacterBody spawned = bodyObject.GetComponent<CharacterBody>();
            if (!spawned) return null;
            spawned.master = this;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            body = spawned;
            spawned.RecalculateStats();
            return spawned;
        }

        public CharacterBody GetBody() => body;
    }

    public struct LayerIndex
    {
        // Fixed layer numbers for the stand-in's world geometry and precise hurt boxes.
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
        public int intVal;
        public LayerMask mask => 1 << intVal;
    }
}
