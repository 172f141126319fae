/*
 * Drives a thrown snake projectile from flight through impact to a retract animation and removal.
 * Each frame, Update polls the private alive flag of ProjectileSingleTargetImpact by reflection;
 * once it turns false, a piercing throw may set it back to true and keep flying, otherwise
 * BeginRetract freezes the projectile and collects the worm ghost's bones. The retract then pulls
 * every bone toward the head over a fixed time and destroys the object. RegisterHit is fed from
 * outside and supplies the per-target hit record that the pierce decision reads.
 */
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
	public class SnakeTossProjectile : MonoBehaviour
	{
		public bool IsPiercing { get; private set; }
		public int CurrentHitIndex { get; private set; }
		/// <summary>
		/// Set in Start to 4 when the WekonosWrath talent is selected for the owner, otherwise 1;
		/// it limits how many distinct targets a pierce can reach.
		/// </summary>
		public int MaxTargets { get; private set; } = 1;

		const float RetractDuration = 0.4f;
		const float EnemyHitWindow = 0.25f;
		/// <summary>
		/// Shared by all instances and filled by HasImpacted on first use, so ResetImpact can only
		/// act after HasImpacted has run at least once.
		/// </summary>
		private static FieldInfo aliveField;

		ProjectileSingleTargetImpact singleImpact;
		ProjectileWormGhostController worm;
		Transform[] bones;
		Vector3[] boneStartPositions;
		Vector3 headPosition;

		/// <summary>
		/// BeginRetract sets this to 0 before the retract path reads it, so the initial -1 never
		/// reaches the interpolation.
		/// </summary>
		float retractTime = -1f;
		readonly HashSet<HealthComponent> hitTargets = new HashSet<HealthComponent>();
		float lastEnemyHitTime = float.NegativeInfinity;
		bool retracting;

		void Awake()
		{
			singleImpact = GetComponent<ProjectileSingleTargetImpact>();
		}

		void Start()
		{
			var controller = GetComponent<ProjectileController>();
			var owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
			IsPiercing = Modules.TalentSystem.IsSelected(owner, Modules.ObrenoTalent.WekonosWrath);
			MaxTargets = IsPiercing ? 4 : 1;
		}

		/// <summary>
		/// Returns the zero-based order of a new target (first 0, second 1), or -1 for null or an
		/// already-hit target, which leaves the index and the hit time unchanged.
		/// </summary>
		public int RegisterHit(HealthComponent target)
		{
			if (target == null || hitTargets.Contains(target))
			{
				return -1;
			}

			hitTargets.Add(target);
			CurrentHitIndex = hitTargets.Count - 1;
			lastEnemyHitTime = Time.time;
			return CurrentHitIndex;
		}

		void Update()
		{
			if (!retracting)
			{
				if (!HasImpacted())
				{
					return;
				}

				// A hit registered within 0.25 s of the impact counts as an enemy hit; an impact
				// with no fresh hit means terrain or a repeat target and ends the throw.
				bool recentHit = Time.time - lastEnemyHitTime <= EnemyHitWindow;
				if (IsPiercing && recentHit && hitTargets.Count < MaxTargets)
				{
					// Setting alive back to true lets the impact component accept another
					// collision, so the projectile flies on.
					ResetImpact();
					return;
				}

				BeginRetract();
				return;
			}

			retractTime += Time.deltaTime;
			float t = Mathf.Clamp01(retractTime / RetractDuration);
			// Smoothstep easing: at 0.1 s t is 0.25 and smooth is 0.0625 × 2.5 = 0.156; at 0.2 s
			// both are 0.5.
			float smooth = t * t * (3f - 2f * t);

			if (bones != null)
			{
				for (int i = 0; i < bones.Length; i++)
				{
					if (bones[i] != null)
					{
						bones[i].position = Vector3.Lerp(boneStartPositions[i], headPosition, smooth);
					}
				}
			}

			// Removal happens after 0.4 s even when no bones were found.
			if (t >= 1f)
			{
				DestroySelf();
			}
		}

		bool HasImpacted()
		{
			if (singleImpact == null)
			{
				return false;
			}

			if (aliveField == null)
			{
				aliveField = typeof(ProjectileSingleTargetImpact).GetField("alive", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			}

			// If the field cannot be found, the projectile is treated as never having impacted.
			return aliveField != null && !(bool)aliveField.GetValue(singleImpact);
		}

		void ResetImpact()
		{
			if (singleImpact == null || aliveField == null)
			{
				return;
			}

			aliveField.SetValue(singleImpact, true);
		}

		void BeginRetract()
		{
			retracting = true;
			retractTime = 0f;

			var rb = GetComponent<Rigidbody>();
			if (rb != null)
			{
				// Zeroing velocity and making the body kinematic keeps physics from moving the
				// projectile while the bones are pulled in.
				rb.velocity = Vector3.zero;
				rb.angularVelocity = Vector3.zero;
				rb.isKinematic = true;
			}

			// Passing true also reaches inactive children, so no collider can trigger another
			// impact during the retract.
			var colliders = GetComponentsInChildren<Collider>(true);
			for (int i = 0; i < colliders.Length; i++)
			{
				if (colliders[i] != null)
				{
					colliders[i].enabled = false;
				}
			}

			// Movement and scaling components are switched off so they don't overwrite the
			// positions set during the retract.
			var simple = GetComponent<ProjectileSimple>();
			if (simple != null)
			{
				simple.enabled = false;
			}

			var reducedGravity = GetComponent<ReducedGravity>();
			if (reducedGravity != null)
			{
				reducedGravity.enabled = false;
			}

			// The worm controller lives on the ghost, which the projectile controller spawns when it
			// starts, so it is taken here rather than in Awake.
			var controller = GetComponent<ProjectileController>();
			worm = controller != null && controller.ghost != null ? controller.ghost.GetComponent<ProjectileWormGhostController>() : null;

			if (worm != null)
			{
				worm.enabled = false;
			}

			if (controller == null || controller.ghost == null)
			{
				return;
			}

			var ghostObject = controller.ghost.gameObject;
			var scaleUpOverTime = ghostObject.GetComponent<ScaleUpOverTime>();
			if (scaleUpOverTime != null)
			{
				scaleUpOverTime.enabled = false;
			}

			var childLocator = ghostObject.GetComponent<ChildLocator>();
			if (childLocator == null || worm == null)
			{
				return;
			}

			// The worm controller's private transforms array lists its segments by child name;
			// these names are resolved through the ghost's ChildLocator.
			var transformsField = typeof(ProjectileWormGhostController).GetField("transforms", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (transformsField == null)
			{
				return;
			}

			var transforms = transformsField.GetValue(worm) as System.Array;
			if (transforms == null)
			{
				return;
			}

			var childNameField = transformsField.FieldType.GetElementType().GetField("childName");
			if (childNameField == null)
			{
				return;
			}

			bones = new Transform[transforms.Length];
			boneStartPositions = new Vector3[transforms.Length];

			int boneCount = 0;
			// Bones that are found are packed to the front of the arrays, skipping entries with an
			// empty name or no matching child; their positions at this moment become the start
			// points of the lerp.
			for (int i = 0; i < transforms.Length; i++)
			{
				string childName = childNameField.GetValue(transforms.GetValue(i)) as string;
				Transform bone = string.IsNullOrEmpty(childName) ? null : childLocator.FindChild(childName);
				if (bone == null)
				{
					continue;
				}

				bones[boneCount] = bone;
				boneStartPositions[boneCount] = bone.position;
				boneCount++;
			}

			if (boneCount == 0)
			{
				bones = null;
				return;
			}

			if (boneCount < bones.Length)
			{
				System.Array.Resize(ref bones, boneCount);
				System.Array.Resize(ref boneStartPositions, boneCount);
			}

			// The head is the first bone found, in the order of the transforms array, and stays
			// fixed for the whole retract.
			headPosition = bones[0] != null ? bones[0].position : ghostObject.transform.position;
		}

		void DestroySelf()
		{
			// On the server the destroy is sent over the network so clients drop the object too;
			// otherwise only the local copy is removed.
			if (NetworkServer.active)
			{
				NetworkServer.Destroy(gameObject);
			}
			else
			{
				Object.Destroy(gameObject);
			}
		}
	}
}
