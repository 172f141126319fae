/*
 * A skill definition that is ready only when its base conditions hold, the body lacks the
 * Incorporeal buff, and any ReloadController on the body reports the primary fire ready.
 */
using RoR2;
using RoR2.Skills;

namespace DorriZo.Components
{
	public class SpittingCobraSkillDef : SkillDef
	{
		public override bool IsReady(GenericSkill skillSlot = null)
		{
			if (!base.IsReady(skillSlot))
			{
				return false;
			}

			CharacterBody body = skillSlot ? skillSlot.characterBody : null;
			if (body != null && Modules.Buffs.Incorporeal != null && body.HasBuff(Modules.Buffs.Incorporeal))
			{
				return false;
			}

			var reload = body ? body.GetComponent<ReloadController>() : null;
			// A body without a ReloadController does not block the skill.
			return reload == null || reload.IsPrimaryFireReady;
		}
	}
}
