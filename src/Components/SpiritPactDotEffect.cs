/*
 * Runs a stacking damage-over-time effect on the server. Apply adds one component per stack to the
 * victim, up to 10, each with its own timer. The crit roll is made once, when the stack is
 * applied, and adds a timed damage buff. Every stack's FixedUpdate ticks damage through
 * HealthComponent.TakeDamage and fires on-hit events, and the component removes itself when its
 * time runs out or the victim dies.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
	public class SpiritPactDotEffect : MonoBehaviour
	{
		public CharacterBody attackerBody;
		public GameObject attackerObject;
		public float duration = 5f;
		public float tickInterval = 0.2f;
		public float damageCoefficientPerTick = 0.25f;
		public float procCoefficient = 0.12f;
		public int stackIndex;

		const int MaxStacks = 10;
		const float ProcBonusPerExtraStack = 0.02f;
		const float MaxProcCoefficient = 0.2f;

		float age;
		float tickTimer;
		bool crit;
		CharacterBody victimBody;

		public static void Apply(CharacterBody victim, CharacterBody attacker, float duration)
		{
			if (!NetworkServer.active || victim == null)
			{
				return;
			}

			// The stack count is the number of these components already on the victim, so the new
			// stack's index is 0 to 9.
			int existing = victim.GetComponents<SpiritPactDotEffect>().Length;
			if (existing >= MaxStacks)
			{
				return;
			}

			var dot = victim.gameObject.AddComponent<SpiritPactDotEffect>();
			dot.victimBody = victim;
			dot.attackerBody = attacker;
			dot.attackerObject = attacker ? attacker.gameObject : null;
			dot.duration = duration;
			dot.age = 0f;
			// Crit is decided once per stack and reused for every tick; without the SpiritsChosen
			// talent no stack crits.
			dot.crit = attacker != null && Modules.TalentSystem.IsSelected(attacker, Modules.ObrenoTalent.SpiritsChosen) && attacker.RollCrit();
			dot.stackIndex = existing;

			if (Modules.Buffs.SpiritPactDamage != null)
			{
				victim.AddTimedBuff(Modules.Buffs.SpiritPactDamage, duration);
			}
		}

		void Awake()
		{
			victimBody = GetComponent<CharacterBody>();
		}

		void FixedUpdate()
		{
			if (!NetworkServer.active)
			{
				return;
			}

			if (victimBody == null || !victimBody.healthComponent || !victimBody.healthComponent.alive)
			{
				Destroy(this);
				return;
			}

			age += Time.fixedDeltaTime;
			tickTimer += Time.fixedDeltaTime;

			// Subtracting the interval keeps the leftover time, so at most one tick fires per
			// fixed step and the 0.2 s spacing does not drift; a 5 s stack gives about 25 ticks.
			if (tickTimer >= tickInterval)
			{
				tickTimer -= tickInterval;
				Tick();
			}

			if (age >= duration)
			{
				Destroy(this);
			}
		}

		void Tick()
		{
			if (victimBody == null || victimBody.healthComponent == null)
			{
				return;
			}

			// If the attacker's body is gone, ticks fall back to a base damage of 12.
			float baseDamage = attackerBody ? attackerBody.damage : 12f;
			// Later stacks proc harder: index 2 gives 0.12 + 0.04 = 0.16, and index 4 or above
			// hits the 0.2 cap.
			float procCoefficient = Mathf.Min(this.procCoefficient + ProcBonusPerExtraStack * stackIndex, MaxProcCoefficient);

			DamageInfo info = new DamageInfo
			{
				attacker = attackerObject,
				inflictor = attackerObject,
				// Not multiplied for a crit here: the crit flag has the host's damage handling do it.
				damage = baseDamage * damageCoefficientPerTick,
				position = victimBody.corePosition,
				procCoefficient = procCoefficient,
				damageType = DamageType.DoT,
				damageColorIndex = DamageColorIndex.Default,
				crit = crit
			};

			victimBody.healthComponent.TakeDamage(info);

			if (GlobalEventManager.instance != null)
			{
				// Calling OnHitEnemy lets on-hit effects fire for each tick, scaled by the proc
				// coefficient above.
				GlobalEventManager.instance.OnHitEnemy(info, victimBody.gameObject);
			}
		}
	}
}
