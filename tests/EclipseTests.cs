/*
 * Checks that the special skill toggles the Eclipse form and what the form changes: the primary
 * and secondary skill pair, the eclipse buff, the scatter burst with its palette and knockback,
 * and the brand left by Plume Knives. It also checks that a manual toggle-off leaves a
 * LucanaLastFeather, while a stage start or death ends the form quietly. Each test spawns Lucana
 * and enemies at fixed positions and reads positions, health and buffs after set run times.
 */
using System.Linq;
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 6: Eclipse Aria switches forms; Plume Knives are the Eclipse primary.
    public class EclipseTests
    {
        /// <summary>
        /// Joins the primary and secondary skill names with a comma, so one string comparison
        /// covers both slot overrides.
        /// </summary>
        static string Skills(CharacterBody body) => body.skillLocator.primary.skillDef.skillName + "," + body.skillLocator.secondary.skillDef.skillName;

        [Fact]
        public void EclipseAriaTogglesTheFormAndPlumeKnivesBrand()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            // The near enemy sits 3 m ahead with 500 health. The far one uses the default spawn,
            // whose health of 80 the test treats as full.
            CharacterBody close = Host.SpawnEnemy(new Vector3(0f, 0f, 3f), TeamIndex.Monster, 500f);
            CharacterBody far = Host.SpawnEnemy(new Vector3(3f, 0f, 30f));

            StartTests.Press(lucana, "special");
            // The transition object must already exist right after the press.
            Assert.NotEmpty(Object.FindObjectsOfType<LucanaEclipseTransition>());
            Host.Run(lucana, 0.5f);
            // Single requires exactly one scatter.
            LucanaVoidCollapsePlayer scatter = Object.FindObjectsOfType<LucanaVoidCollapsePlayer>().Single();
            Assert.Equal(LucanaCollapsePalette.Eclipse.rampName, scatter.palette.rampName);
            // The stock blast is fitted to the scatter's 6 m radius: emitter, 0.4 s of travel and
            // half a particle, times its scale.
            ParticleSystem blast = scatter.transform.Find("Burst/VoidBlast").GetComponent<ParticleSystem>();
            float edge = blast.shape.radius + blast.main.startSpeed.constant * 0.4f + blast.main.startSize.constant / 2f;
            // A precision of 1 rounds both values to one decimal place before comparing them.
            Assert.Equal(6f, edge * blast.transform.localScale.x, 1);
            Assert.Equal("LucanaPlumeKnives,LucanaDespairParadox", Skills(lucana));
            Assert.True(lucana.HasBuff(LucanaBuffs.eclipseBuff));
            // The scatter pushes the near enemy from z = 3 out to z = 5.
            Assert.Equal(5f, close.transform.position.z, 1);

            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.3f);
            // One knife volley takes 60 health off the near enemy (500 to 440) and brands it,
            // while the far enemy keeps its 80.
            Assert.Equal(440f, close.healthComponent.health);
            Assert.True(close.HasBuff(LucanaBuffs.brandBuff));
            Assert.Equal(80f, far.healthComponent.health);

            Host.Run(lucana, 2.5f);
            // A second press, 3.3 s after the first, ends the form through the transition path,
            // which is what leaves a LucanaLastFeather.
            StartTests.Press(lucana, "special");
            Host.Step(lucana);
            Assert.Equal("LucanaChakram,LucanaRing", Skills(lucana));
            Assert.False(lucana.HasBuff(LucanaBuffs.eclipseBuff));
            Assert.NotEmpty(Object.FindObjectsOfType<LucanaLastFeather>());
        }

        // Five knives fan at -10, -5, 0, 5 and 10 degrees of yaw around the aim.
        [Fact]
        public void PlumeKnivesFanAcrossTheAim()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            StartTests.Press(lucana, "special");
            Host.Run(lucana, 0.5f);
            StartTests.Press(lucana, "primary");
            Host.Step(lucana);

            // Only projectiles owned by Lucana are counted. Yaw is atan2(x, z) in whole degrees,
            // and sorting makes the spawn order irrelevant.
            var yaws = Object.FindObjectsOfType<ProjectileController>().Where(p => p.owner == lucana.gameObject)
                .Select(p => System.MathF.Round(System.MathF.Atan2(p.transform.forward.x, p.transform.forward.z) * Mathf.Rad2Deg)).OrderBy(y => y);
            Assert.Equal(new[] { -10f, -5f, 0f, 5f, 10f }, yaws);
        }

        // Death and a stage start end the form with no transition; the scatter skips bodies that
        // ignore knockback.
        [Fact]
        public void FormEndsQuietlyAndScatterSkips()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterBody heavy = Host.SpawnEnemy(new Vector3(0f, 0f, 3f));
            // Setting IgnoreKnockback makes the scatter skip this enemy.
            heavy.bodyFlags |= CharacterBody.BodyFlags.IgnoreKnockback;
            LucanaEclipseForm form = lucana.GetComponent<LucanaEclipseForm>();

            StartTests.Press(lucana, "special");
            Host.Run(lucana, 3f);
            // After 3 s the flagged enemy is still at z = 3 to two decimals.
            Assert.Equal(3f, heavy.transform.position.z, 2);
            Assert.True(form.IsActive);
            // The entry transition is gone by the time the checks run.
            Assert.Empty(Object.FindObjectsOfType<LucanaEclipseTransition>());

            // A stage start alone restores the default skills and starts no transition.
            Stage.BeginStage();
            Assert.False(form.IsActive);
            Assert.Equal("LucanaChakram,LucanaRing", Skills(lucana));
            Assert.Empty(Object.FindObjectsOfType<LucanaEclipseTransition>());

            StartTests.Press(lucana, "special");
            Host.Run(lucana, 3f);
            Assert.True(form.IsActive);
            // The killing blow ends the form at once, without a frame step, and leaves neither a
            // transition nor a feather.
            Host.Hurt(lucana, 500f, null);
            Assert.False(form.IsActive);
            Assert.Empty(Object.FindObjectsOfType<LucanaEclipseTransition>());
            Assert.Empty(Object.FindObjectsOfType<LucanaLastFeather>());
        }
    }
}
