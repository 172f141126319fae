using DorriZo.Modules;
using RoR2;
using RoR2.Skills;

namespace DorriZo.Components
{
    // Skill definition that is never ready while the user has the Incorporeal buff.
    public class ObrenoSkillDef : SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot)
        {
            if (!base.IsReady(skillSlot))
                return false;
            CharacterBody body = skillSlot ? skillSlot.characterBody : null;
            // A missing body or an unregistered buff never blocks the skill.
            return body == null || Buffs.Incorporeal == null || !body.HasBuff(Buffs.Incorporeal);
        }
    }
}
