/*
 * Tests the survivor's special under the Ancient Scepter add-on, and tests her AI master, each on
 * a freshly started world driven through Host and StartTests. Small helpers build a Lucana who
 * holds the scepter, put the brand damage-over-time on a body directly, read its remaining timer,
 * and capture console output. The first press of Eclipse Requiem blasts branded enemies. A later
 * press grants the Dawn Chorus buff and raises the brands. Without a working add-on, the special
 * stays Eclipse Aria. The AI test steps the engine loop frame by frame and records every state her
 * state machines reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AncientScepter;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using Console = System.Console;

namespace LucanaMod.Tests
{
    // Issue 10: Eclipse Requiem with the Ancient Scepter add-on, and the AI master.
    public class ScepterAITests
    {
        /// <summary>
        /// Marks the scepter as held on a newly spawned Lucana, then runs 0.1 seconds, so each test
        /// reads her special only after the world has stepped with the item held.
        /// </summary>
        static CharacterBody SpawnWithScepter()
        {
            StartTests.StartFresh(withScepter: true);
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            AncientScepterItem.instance.SetHeld(lucana, true);
            Host.Run(lucana, 0.1f);
            return lucana;
        }

        static void Brand(CharacterBody lucana, CharacterBody enemy)
        {
            // Brands a body directly instead of through her primary: five seconds, multiplier 1,
            // and at most one stack from her, which keeps the Single in BrandTimeLeft down to one
            // matching stack.
            var info = new InflictDotInfo { victimObject = enemy.gameObject, attackerObject = lucana.gameObject, dotIndex = LucanaBuffs.brandDotIndex, duration = 5f, damageMultiplier = 1f, maxStacksFromAttacker = 1 };
            DotController.InflictDot(ref info);
        }

        /// <summary>
        /// Returns the timer of the enemy's single brand stack; Single throws if the enemy has no
        /// brand stack or more than one.
        /// </summary>
        static float BrandTimeLeft(CharacterBody enemy)
            => DotController.FindDotController(enemy.gameObject).dotStackList.Single(s => s.dotIndex == LucanaBuffs.brandDotIndex).timer;

        /// <summary>
        /// Redirects Console.Out into a buffer only while the action runs; the finally restores the
        /// earlier writer even when the action throws, so later output is not swallowed.
        /// </summary>
        static string CaptureLog(Action action)
        {
            TextWriter before = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(before); }
            return log.ToString();
        }

        [Fact]
        public void EclipseRequiemBlastsBrandedThenGivesDawnChorus()
        {
            CharacterBody lucana = SpawnWithScepter();
            SkillDef requiem = lucana.skillLocator.special.skillDef;
            Assert.Equal("LucanaEclipseRequiem", requiem.skillName);
            Assert.Equal("Eclipse Requiem", RoR2.Language.GetString(requiem.skillNameToken));
            Assert.Equal("texLucanaEclipseRequiem", requiem.icon.name);
            Assert.Contains(requiem, SkillCatalog.allSkillDefs);

            // The third enemy stands between the two aimed-at enemies and two units further out,
            // about 5.4 units from each, while left and right are 10 apart. The asserts below show
            // that it takes one blast from each branded enemy, 8 × her damage, while left and
            // right take only their own 4 ×.
            CharacterBody left = Host.SpawnEnemy(new Vector3(-5f, 0f, 20f), TeamIndex.Monster, 1000f);
            CharacterBody right = Host.SpawnEnemy(new Vector3(5f, 0f, 20f), TeamIndex.Monster, 1000f);
            CharacterBody between = Host.SpawnEnemy(new Vector3(0f, 0f, 22f), TeamIndex.Monster, 1000f);
            lucana.inputBank.aimDirection = left.corePosition - lucana.inputBank.aimOrigin;
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.8f);
            lucana.inputBank.aimDirection = right.corePosition - lucana.inputBank.aimOrigin;
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.8f);
            Assert.True(left.HasBuff(LucanaBuffs.brandBuff) && right.HasBuff(LucanaBuffs.brandBuff));
            Assert.False(between.HasBuff(LucanaBuffs.brandBuff));

            // The first press of the special blasts at once and keeps the brands, but does not yet
            // give Dawn Chorus.
            float[] before = { left.healthComponent.health, right.healthComponent.health, between.healthComponent.health };
            StartTests.Press(lucana, "special");
            float blast = 4f * lucana.damage;
            Assert.Equal(before[0] - blast, left.healthComponent.health, 3);
            Assert.Equal(before[1] - blast, right.healthComponent.health, 3);
            Assert.Equal(before[2] - 2f * blast, between.healthComponent.health, 3);
            Assert.True(left.HasBuff(LucanaBuffs.brandBuff) && right.HasBuff(LucanaBuffs.brandBuff));
            Assert.False(lucana.HasBuff(LucanaScepter.dawnBuff));

            // After 3.2 seconds of cooldown, the second press gives the buff and shows the halo,
            // and it raises both brands to at least 5 seconds. It also scales hits she takes by
            // 0.7, so a 10-damage hit costs her 7.
            Host.Run(lucana, 3.2f);
            StartTests.Press(lucana, "special");
            Assert.True(lucana.HasBuff(LucanaScepter.dawnBuff));
            Transform halo = lucana.transform.Find("DawnChorusHalo");
            Assert.True(halo && halo.gameObject.activeSelf);
            Assert.True(BrandTimeLeft(left) >= 5f && BrandTimeLeft(right) >= 5f);
            float health = lucana.healthComponent.health;
            Host.Hurt(lucana, 10f, left);
            Assert.Equal(health - 7f, lucana.healthComponent.health, 3);

            // The buff lasts roughly four seconds: it is still present after 3.9 seconds and gone,
            // with the halo hidden, after 0.2 more.
            Host.Run(lucana, 3.9f);
            Assert.True(lucana.HasBuff(LucanaScepter.dawnBuff));
            Host.Run(lucana, 0.2f);
            Assert.False(lucana.HasBuff(LucanaScepter.dawnBuff));
            Assert.False(halo.gameObject.activeSelf);
            Assert.Empty(EngineLoop.exceptions);
        }

        [Fact]
        public void WithoutTheAddOnTheSpecialStaysEclipseAria()
        {
            // The start log must not mention the scepter, yet the Requiem skill def and the dawn
            // buff are registered anyway. Only the special she is given depends on the add-on.
            string log = CaptureLog(() => StartTests.StartFresh());
            Assert.DoesNotContain("Ancient Scepter", log);
            Assert.Contains(SkillCatalog.allSkillDefs, d => d.skillName == "LucanaEclipseRequiem");
            Assert.NotNull(LucanaScepter.dawnBuff);

            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            CharacterBody enemy = Host.SpawnEnemy(new Vector3(0f, 0f, 10f), TeamIndex.Monster, 1000f);
            Host.Run(lucana, 0.1f);
            Assert.Equal("LucanaEclipseAria", lucana.skillLocator.special.skillDef.skillName);
            Brand(lucana, enemy);
            float health = enemy.healthComponent.health;
            StartTests.Press(lucana, "special");
            // Without the add-on, pressing the special puts her Despair machine into EclipseAria,
            // and the branded enemy loses no health on that press.
            Assert.IsType<LucanaMod.Survivors.Lucana.SkillStates.EclipseAria>(EntityStateMachine.FindByCustomName(lucana.gameObject, "Despair").state);
            Assert.Equal(health, enemy.healthComponent.health);
            Host.Run(lucana, 3.2f);
            StartTests.Press(lucana, "special");
            Assert.False(lucana.HasBuff(LucanaScepter.dawnBuff));
        }

        [Fact]
        public void OnlyLivingBrandedEnemiesInRangeAreBlastedAndRefreshed()
        {
            CharacterBody lucana = SpawnWithScepter();
            CharacterBody inRange = Host.SpawnEnemy(new Vector3(0f, 0f, 10f), TeamIndex.Monster, 1000f);
            CharacterBody unbranded = Host.SpawnEnemy(new Vector3(0f, 0f, -10f), TeamIndex.Monster, 1000f);
            CharacterBody far = Host.SpawnEnemy(new Vector3(0f, 0f, 30f), TeamIndex.Monster, 1000f);
            // The dead enemy is branded and then killed by 5000 damage against 1000 health. The
            // unbranded enemy three units from it staying untouched shows that a dead branded body
            // gives off no blast.
            CharacterBody dead = Host.SpawnEnemy(new Vector3(10f, 0f, 0f), TeamIndex.Monster, 1000f);
            CharacterBody besideDead = Host.SpawnEnemy(new Vector3(13f, 0f, 0f), TeamIndex.Monster, 1000f);
            // The ally is on the Player team and branded, so neither the blast nor the refresh may
            // reach it; the enemy at 30 units is branded but out of range.
            CharacterBody ally = Host.SpawnEnemy(new Vector3(-10f, 0f, 0f), TeamIndex.Player, 1000f);
            foreach (CharacterBody enemy in new[] { inRange, far, dead, ally })
                Brand(lucana, enemy);
            Host.Hurt(dead, 5000f, null);
            Assert.True(dead && !dead.healthComponent.alive);

            var before = new[] { inRange, unbranded, far, besideDead, ally }.ToDictionary(b => b, b => b.healthComponent.health);
            StartTests.Press(lucana, "special");
            Assert.Equal(before[inRange] - 4f * lucana.damage, inRange.healthComponent.health, 3);
            foreach (CharacterBody untouched in new[] { unbranded, far, besideDead, ally })
                Assert.Equal(before[untouched], untouched.healthComponent.health);

            // Veil after the cooldown: only the living branded enemy in range has its brand raised.
            Host.Run(lucana, 3.2f);
            // The out-of-range enemy must keep exactly the timer read before the press, while the
            // ally's brand stays under its original 5 seconds.
            float farLeft = BrandTimeLeft(far);
            StartTests.Press(lucana, "special");
            Assert.True(lucana.HasBuff(LucanaScepter.dawnBuff));
            Assert.True(BrandTimeLeft(inRange) >= 5f);
            Assert.Equal(farLeft, BrandTimeLeft(far));
            Assert.True(BrandTimeLeft(ally) < 5f);
        }

        // The 0.7 only with the buff, and only on hits she takes: not before it, and not on her
        // hit on an enemy while she has it.
        [Fact]
        public void DawnChorusOnlyReducesItsHolder()
        {
            // Before the buff, a 10-damage hit costs her the full 10.
            CharacterBody lucana = SpawnWithScepter();
            CharacterBody enemy = Host.SpawnEnemy(new Vector3(0f, 0f, 10f), TeamIndex.Monster, 1000f);
            float health = lucana.healthComponent.health;
            Host.Hurt(lucana, 10f, enemy);
            Assert.Equal(health - 10f, lucana.healthComponent.health, 3);

            StartTests.Press(lucana, "special");
            Host.Run(lucana, 3.2f);
            StartTests.Press(lucana, "special");
            Assert.True(lucana.HasBuff(LucanaScepter.dawnBuff));
            float enemyHealth = enemy.healthComponent.health;
            // While she holds the buff, her own 10-damage hit on the enemy is not reduced.
            Host.Hurt(enemy, 10f, lucana);
            Assert.Equal(enemyHealth - 10f, enemy.healthComponent.health, 3);
        }

        // An add-on under the scepter's GUID without its item class.
        [BepInPlugin("com.DestroyedClone.AncientScepter", "BrokenScepter", "1.0.0")]
        public class BrokenScepter : BaseUnityPlugin
        {
        }

        [Fact]
        public void FailedRegistrationIsLoggedAndTheModStillLoads()
        {
            StartTests.StartFresh();
            string log = CaptureLog(() =>
            {
                // Resets the engine loop, then starts the broken add-on together with LucanaPlugin
                // and loads content, all while the log is captured. The log must report the
                // failure and no registration, and she still spawns with Eclipse Aria.
                EngineLoop.Reset();
                Chainloader.Start(typeof(BrokenScepter), typeof(LucanaPlugin));
                ContentManager.Load();
            });
            Assert.Contains("Eclipse Requiem compatibility failed", log);
            Assert.DoesNotContain("Registered Eclipse Requiem", log);
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            Host.Run(lucana, 0.1f);
            Assert.Equal("LucanaEclipseAria", lucana.skillLocator.special.skillDef.skillName);
        }

        /// <summary>
        /// Starts a fresh world with an AI-driven Lucana and a 5000-health Player-team body, then
        /// performs one EngineLoop.Step per fixed step, seconds / FixedStep rounded. After every
        /// step it adds each state machine's current state type to a set, so repeats count once.
        /// </summary>
        static HashSet<Type> RunAI(Vector3 enemyAt, float seconds, out CharacterBody enemy)
        {
            StartTests.StartFresh();
            CharacterBody lucana = Host.SpawnLucanaAI(Vector3.zero);
            enemy = Host.SpawnEnemy(enemyAt, TeamIndex.Player, 5000f);
            var states = new HashSet<Type>();
            for (int i = 0; i < Mathf.RoundToInt(seconds / EngineLoop.FixedStep); i++)
            {
                EngineLoop.Step();
                foreach (EntityStateMachine machine in lucana.GetComponents<EntityStateMachine>())
                    states.Add(machine.state.GetType());
            }
            Assert.False(lucana.isPlayerControlled);
            Assert.Empty(EngineLoop.exceptions);
            return states;
        }

        /// <summary>
        /// With the body 4 units ahead for 3 seconds, the AI must enter the ring, the pulse and the
        /// aria, and either of the two primary states. The body must also end up branded and below
        /// its starting 5000 health.
        /// </summary>
        [Fact]
        public void AIMasterUsesHerSkillsOnAnEnemy()
        {
            HashSet<Type> states = RunAI(new Vector3(0f, 0f, 4f), 3f, out CharacterBody enemy);
            Assert.Contains(states, t => t.Name == "RingOfRetaliation");
            Assert.Contains(states, t => t.Name == "StarPulse");
            Assert.Contains(states, t => t.Name == "EclipseAria");
            Assert.Contains(states, t => t.Name == "PlumeKnives" || t.Name == "ChakramManifesting");
            Assert.True(enemy.HasBuff(LucanaBuffs.brandBuff));
            Assert.True(enemy.healthComponent.health < 5000f);
        }
    }
}
