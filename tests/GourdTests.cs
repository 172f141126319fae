using System;
using System.Collections.Generic;
using System.Linq;
using DorriZo.Components;
using DorriZo.Modules;
using RoR2;
using UnityEngine;
using Xunit;

namespace DorriZo.Tests
{
    public class GourdTests : IDisposable
    {
        // Aimed at Aim from the spawn below, the gourd lands near Spot.
        static readonly Vector3 Aim = new Vector3(0f, 2.5f, 20f), Spot = new Vector3(0f, 0f, 19f);

        sealed class Hit { public CharacterBody victim; public float damage, time; public bool crit; public string by; }

        sealed class Scene
        {
            public CharacterBody obreno, ally, farAlly, enemy, edgeEnemy;
            public GourdZone zone;
            public float landed;
            public Vector3 lastFlight;
        }

        // Every hit taken while a test runs: the zone's ticks come from "ObrenoGourdZone", poison from Obreno.
        readonly List<Hit> hits = new List<Hit>();
        readonly On.RoR2.HealthComponent.hook_TakeDamage record;
        IEnumerable<Hit> Hits(CharacterBody b, string by) => hits.Where(h => h.victim == b && h.by == by);

        public GourdTests()
        {
            record = (orig, self, d) =>
            {
                hits.Add(new Hit { victim = self.body, damage = d.damage, crit = d.crit, time = Time.time, by = d.inflictor ? d.inflictor.name : null });
                orig(self, d);
            };
            On.RoR2.HealthComponent.TakeDamage += record;
        }

        public void Dispose() => On.RoR2.HealthComponent.TakeDamage -= record;

        // Obreno (sure to crit) throws the Gourd at Spot: an ally and an enemy 3 m from it, an enemy
        // just past the plain radius but inside the ripened one, and a hurt ally 12 m away.
        static Scene Throw(string talent)
        {
            Host.Stage();
            var s = new Scene { obreno = Host.Obreno(new Vector3(0f, 1f, 0f), talent, "ObrenoGourd") };
            s.obreno.baseCrit = 100f;
            s.obreno.RecalculateStats();
            s.ally = Host.Commando(Spot + new Vector3(3f, 1f, 0f), TeamIndex.Player);
            s.farAlly = Host.Commando(Spot + new Vector3(12f, 1f, 0f), TeamIndex.Player);
            s.enemy = Host.Commando(Spot + new Vector3(-3f, 1f, 0f));
            s.edgeEnemy = Host.Commando(Spot + new Vector3(GourdZone.DefaultRadius * 1.2f, 1f, 0f));
            Host.Step(0.1f);
            foreach (var hurt in new[] { s.ally, s.farAlly })
                hurt.healthComponent.TakeDamage(new DamageInfo { damage = hurt.maxHealth / 2f });
            Host.Aim(s.obreno, Aim);
            s.obreno.inputBank.skill4.down = true;
            for (int i = 0; i < 180 && !s.zone; i++)
            {
                GourdProjectile gourd = UnityEngine.Object.FindObjectOfType<GourdProjectile>();
                if (gourd) s.lastFlight = gourd.transform.position;
                Host.Step(1f / 60f);
                s.zone = UnityEngine.Object.FindObjectOfType<GourdZone>();
            }
            s.landed = Time.time;
            return s;
        }

        [Fact]
        public void GourdZoneHealsAlliesAndPoisonsEnemies()
        {
            Scene s = Throw(null);
            Assert.NotNull(s.zone);
            Assert.Null(UnityEngine.Object.FindObjectOfType<GourdProjectile>());
            Vector3 at = s.zone.transform.position;
            Assert.InRange(at.y, -0.05f, 0.05f); // on the floor, where the gourd came down
            Assert.InRange(Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(s.lastFlight.x, 0f, s.lastFlight.z)), 0f, 1f);
            Assert.Equal(1f, s.obreno.skillLocator.special.cooldownScale);

            Host.Step(s.zone.duration / 2f);
            Assert.Equal(1, s.ally.GetBuffCount(Buffs.RitualMagic));
            Assert.Equal(0, s.farAlly.GetBuffCount(Buffs.RitualMagic));
            Host.Step(s.zone.duration / 2f + GourdZone.FadeDuration + 0.1f);
            Assert.Null(UnityEngine.Object.FindObjectOfType<GourdZone>());

            List<Hit> ticks = Hits(s.enemy, "ObrenoGourdZone").ToList();
            float ticksInZone = GourdZone.DefaultDuration / GourdZone.TickInterval;
            Assert.InRange(ticks.Count, ticksInZone - 1f, ticksInZone);
            Assert.All(ticks, h => Assert.Equal(s.obreno.damage * GourdZone.TickDamageCoefficient, h.damage, 3));
            Assert.All(ticks, h => Assert.False(h.crit)); // only a ripened gourd crits
            Assert.All(ticks, h => Assert.InRange(h.time, s.landed, s.landed + GourdZone.DefaultDuration));
            Assert.NotEmpty(Hits(s.enemy, s.obreno.name)); // Venom's poison, ticking from Obreno
            Assert.DoesNotContain(hits, h => h.victim == s.edgeEnemy);

            // Both allies were hurt alike; the one in the zone got Ritual Magic's heals on top.
            float heals = (s.ally.healthComponent.health - s.farAlly.healthComponent.health)
                / (RitualMagicController.HealPerTickFraction * s.ally.maxHealth);
            float healsInZone = GourdZone.DefaultDuration / RitualMagicController.TickInterval;
            Assert.InRange(heals, healsInZone - 2f, healsInZone + 1f);
        }

        [Fact]
        public void WekonosHarvestRipensTheGourd()
        {
            Scene s = Throw(TalentSystem.WekonosHarvestSkillName);
            GenericSkill special = s.obreno.skillLocator.special;
            Assert.InRange(special.cooldownScale, 0f, 0.8f);
            Host.Step(1f);
            Assert.Equal(2, s.ally.GetBuffCount(Buffs.RitualMagic));

            List<Hit> ticks = Hits(s.enemy, "ObrenoGourdZone").ToList();
            Assert.NotEmpty(ticks);
            Assert.All(ticks, h => Assert.True(h.crit));
            Assert.All(ticks, h => Assert.Equal(s.obreno.damage * 0.4f, h.damage, 3)); // the host multiplies a crit
            Assert.Empty(Hits(s.enemy, s.obreno.name)); // no poison
            Assert.NotEmpty(Hits(s.edgeEnemy, "ObrenoGourdZone")); // the wider radius reaches it
        }

        // A wall hit (the block 6 m ahead) plays the bounce and a ceiling hit (4 m up) nothing;
        // neither opens the zone, the floor below them does.
        [Theory]
        [InlineData(5f, 6f, 10f, 1f, true)]
        [InlineData(4.5f, 14f, 1f, 20f, false)]
        public void GourdBreaksOnlyOnTheFloor(float y, float z, float height, float depth, bool bounce)
        {
            Host.Stage();
            Host.Box("Block", new Vector3(0f, y, z), new Vector3(20f, height, depth));
            CharacterBody obreno = Host.Obreno(new Vector3(0f, 1f, 0f), special: "ObrenoGourd");
            Host.Aim(obreno, bounce ? Aim : new Vector3(0f, 10f, 10f));
            obreno.inputBank.skill4.down = true;
            int posted = AkSoundEngine.Posted.Count;
            bool bounced = false, flying = false;
            GourdZone zone = null;
            for (int i = 0; i < 300 && !zone; i++)
            {
                Host.Step(1f / 60f);
                zone = UnityEngine.Object.FindObjectOfType<GourdZone>();
                flying |= UnityEngine.Object.FindObjectOfType<GourdProjectile>();
                if (!bounced && AkSoundEngine.Posted.Skip(posted).Any(e => Sounds.GourdBounce.Contains(e)))
                {
                    bounced = true;
                    Assert.Null(zone);
                }
            }
            Assert.True(flying);
            Assert.Equal(bounce, bounced);
            Assert.NotNull(zone);
            Assert.InRange(zone.transform.position.y, -0.05f, 0.05f);
        }
    }
}
