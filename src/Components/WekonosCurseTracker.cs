/*
 * Runs on the server and, every 0.2 s, sets a display buff on its body to the total serpent brand
 * count of the living enemies within the armor radius, capped at 100. The count is zero when the
 * WekonosCurse talent is not selected, which clears the buff.
 */
using RoR2;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace DorriZo.Components
{
	public class WekonosCurseTracker : MonoBehaviour
	{
		public const int MaxDisplayStacks = 100;
		public const float RefreshInterval = 0.2f;

		private CharacterBody body;
		private float timer;

		void Awake()
		{
			body = GetComponent<CharacterBody>();
		}

		void FixedUpdate()
		{
			// While the body is dead the early return freezes the buff at its last count.
			if (!NetworkServer.active || body == null || Modules.Buffs.WekonosCurse == null || !body.healthComponent || !body.healthComponent.alive)
			{
				return;
			}

			timer += Time.fixedDeltaTime;
			if (timer < RefreshInterval)
			{
				return;
			}

			// Resetting to zero instead of subtracting drops any leftover time, so refreshes come
			// at 0.2 s or slightly later.
			timer = 0f;

			int desired = Modules.TalentSystem.IsSelected(body, Modules.ObrenoTalent.WekonosCurse) ? CountNearbyBrand() : 0;
			desired = Mathf.Min(desired, MaxDisplayStacks);
			// The buff count is written only when it changes, so an unchanged total causes no buff
			// update.
			if (body.GetBuffCount(Modules.Buffs.WekonosCurse) != desired)
			{
				body.SetBuffCount(Modules.Buffs.WekonosCurse.buffIndex, desired);
			}
		}

		private int CountNearbyBrand()
		{
			if (body.teamComponent == null)
			{
				return 0;
			}

			TeamIndex friendlyTeam = body.teamComponent.teamIndex;
			int brand = 0;
			// Distances are compared squared, which avoids a square root for each body.
			const float rangeSqr = Modules.WekonosCurseSystem.ArmorRadius * Modules.WekonosCurseSystem.ArmorRadius;

			ReadOnlyCollection<CharacterBody> instances = CharacterBody.readOnlyInstancesList;
			for (int i = 0; i < instances.Count; i++)
			{
				CharacterBody other = instances[i];
				if (other == null || other == body || !other.healthComponent || !other.healthComponent.alive)
				{
					continue;
				}

				// Bodies of the tracker's own team are skipped, as are bodies with no team
				// component.
				if (other.teamComponent == null || other.teamComponent.teamIndex == friendlyTeam)
				{
					continue;
				}

				if ((other.corePosition - body.corePosition).sqrMagnitude > rangeSqr)
				{
					continue;
				}

				brand += Modules.Buffs.GetSerpentBrand(other);
			}

			return brand;
		}
	}
}
