// Stand-in for the game's monster AI brain on a master; not the game.
using UnityEngine;

namespace RoR2.CharacterAI
{
    // Each fixed step: pick the nearest living body of another team, then aim at it, walk toward
    // it when far, and hold primary. Both steps run through their On hooks.
    public class BaseAI : MonoBehaviour
    {
        const float ApproachDistance = 15f;

        public class Target
        {
            public GameObject gameObject;
            public HurtBox bestHurtBox;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        }

        public CharacterMaster master;
        public Target currentEnemy = new Target();

        public CharacterBody body => master ? master.GetBody() : null;

        void Awake() => master = GetComponent<CharacterMaster>();

        void FixedUpdate()
        {
            if (!body) return;
            UpdateTargets();
            UpdateBodyInputs();
        }

        public void UpdateTargets() => global::On.RoR2.CharacterAI.BaseAI.RunUpdateTargets(this, s => s.UpdateTargetsBody());
        public void UpdateBodyInputs() => global::On.RoR2.CharacterAI.BaseAI.RunUpdateBodyInputs(this, s => s.UpdateBodyInputsBody());

        void UpdateTargetsBody()
        {
            CharacterBody self = body;
            if (!self) return;
            TeamIndex team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestSqr = float.MaxValue;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && other.teamComponent.teamIndex == team) continue;
                float sqr = (other.corePosition - self.corePosition).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = other; }
            }
            currentEnemy.gameObject = best ? best.gameObject : null;
            currentEnemy.bestHurtBox = best ? best.mainHurtBox : null;
        }

        void UpdateBodyInputsBody()
        {
            CharacterBody self = body;
            InputBankTest bank = self ? self.inputBank : null;
            if (!bank) return;
            CharacterBody enemy = currentEnemy.characterBody;
            if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive)
            {
                bank.moveVector = Vector3.zero;
                bank.skill1.PushState(false);
                return;
            }
            Vector3 aimAt = currentEnemy.bestHurtBox ? currentEnemy.bestHurtBox.transform.position : enemy.corePosition;
            bank.aimDirection = aimAt - bank.aimOrigin;
            Vector3 toward = enemy.corePosition - self.corePosition;
            toward.y = 0f;
            bank.moveVector = toward.magnitude > ApproachDistance ? toward.normalized : Vector3.zero;
            // Primary is held whenever a living enemy exists, at any range, and the body walks
            // until within 15 units; the game's BaseAI chooses its skills and movement through
            // AISkillDriver components instead.
            bank.skill1.PushState(true);
        }
    }
}
