/*
 * Tests Despair Paradox in the Eclipse form: holding and releasing the secondary places a well
 * where the aim meets the ground. The well pulls grounded enemies toward it, and it detonates
 * either on a second press or when its timer runs out. Both detonation paths set the secondary's
 * recharge in different ways, and placement is refused when the form ends mid-aim or when she is
 * frozen. StartInEclipse and Place are shared by every test, so they fix the aim and the hold
 * timing for all of them.
 */
using System.Collections.Generic;
using LucanaExample;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 7: Despair Paradox aims, places, pulls and detonates.
    public class ParadoxTests
    {
        // Eclipse form on, aiming at the ground 10 m ahead.
        static CharacterBody StartInEclipse()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            StartTests.Press(lucana, "special");
            Host.Run(lucana, 0.5f);
            // The ray falls 0.14 m per metre forward, so meeting the ground 10 m ahead means it
            // starts 1.4 m above it.
            lucana.inputBank.aimDirection = new Vector3(0f, -0.14f, 1f);
            return lucana;
        }

        /// <summary>
        /// Holds secondary for 0.3 s to aim, releases it, and waits 0.1 s for the well to appear.
        /// The result is false when no well was placed.
        /// </summary>
        static LucanaDespairParadoxWell Place(CharacterBody lucana)
        {
            Host.held.Add("secondary");
            Host.Run(lucana, 0.3f);
            Host.held.Remove("secondary");
            Host.Run(lucana, 0.1f);
            return LucanaDespairParadoxWell.FindFor(lucana);
        }

        [Fact]
        public void WellPullsThenDetonatesOnPress()
        {
            CharacterBody lucana = StartInEclipse();
            CharacterBody enemy = Host.SpawnEnemy(new Vector3(0f, 0f, 16f), TeamIndex.Monster, 500f);
            LucanaDespairParadoxWell well = Place(lucana);
            // Positions are compared as strings formatted to one decimal, which tolerates small
            // offsets.
            Assert.Equal(new Vector3(0f, 0.35f, 10f).ToString("0.0"), well.transform.position.ToString("0.0"));

            // After 0.6 s of pull, z is sampled on five consecutive frames.
            Host.Run(lucana, 0.6f);
            var distances = new List<float>();
            for (int i = 0; i < 5; i++)
            {
                Host.Step(lucana);
                distances.Add(enemy.transform.position.z);
            }
            // The enemy has to start inside z = 16 and move closer to the well at z = 10 on every
            // frame.
            Assert.True(distances[0] < 16f && distances[4] < distances[3] && distances[3] < distances[2] && distances[2] < distances[1]);

            StartTests.Press(lucana, "secondary");
            Host.Run(lucana, 0.35f);
            // The detonation takes 60 health off the 500 and removes the well.
            Assert.Equal(440f, enemy.healthComponent.health);
            Assert.False(LucanaDespairParadoxWell.FindFor(lucana));
        }

        // Nothing is placed when the form ends during the aim, or when frozen.
        [Fact]
        public void AimIsRefused()
        {
            CharacterBody lucana = StartInEclipse();
            Host.held.Add("secondary");
            // The stage starts while secondary is still held mid-aim, so the form ends during the
            // aim.
            Host.Run(lucana, 0.1f);
            Stage.BeginStage();
            Assert.False(Place(lucana));

            lucana = StartInEclipse();
            // A frozen state alone refuses placement.
            lucana.healthComponent.isInFrozenState = true;
            Assert.False(Place(lucana));
        }

        // A timer collapse restarts the full recharge; a press credits the well's age.
        [Fact]
        public void CollapseSetsTheRecharge()
        {
            CharacterBody lucana = StartInEclipse();
            GenericSkill secondary = lucana.skillLocator.secondary;
            Place(lucana);
            // Pressing after 4 s triggers the detonation path; 0.4 s later the stopwatch stands at
            // 4.3 to 4.9 s, which shows the well's lifetime was credited toward the recharge.
            Host.Run(lucana, 4f);
            StartTests.Press(lucana, "secondary");
            Host.Run(lucana, 0.4f);
            Assert.Equal(0, secondary.stock);
            Assert.InRange(secondary.rechargeStopwatch, 4.3f, 4.9f);

            // Six more seconds are waited before placing again.
            Host.Run(lucana, 6f);
            Place(lucana);
            // 8.6 s without a press lets the well's timer collapse it, and the recharge restarts
            // near 0.
            Host.Run(lucana, 8.6f);
            Assert.Equal(0, secondary.stock);
            Assert.InRange(secondary.rechargeStopwatch, 0f, 0.3f);
        }

        // Flying bodies are never pulled.
        [Fact]
        public void PullSkipsFlyingBodies()
        {
            CharacterBody lucana = StartInEclipse();
            CharacterBody flyer = Host.SpawnEnemy(new Vector3(4f, 0f, 10f));
            // The flyer sits 4 m to the side of the well, mirroring the walker.
            flyer.characterMotor.isFlying = true;
            CharacterBody walker = Host.SpawnEnemy(new Vector3(-4f, 0f, 10f));
            Place(lucana);
            Host.Run(lucana, 1f);

            // The flyer stays at x = 4 to two decimals, while the walker is pulled in past -3.
            Assert.Equal(4f, flyer.transform.position.x, 2);
            Assert.True(walker.transform.position.x > -3f);
        }
    }
}
