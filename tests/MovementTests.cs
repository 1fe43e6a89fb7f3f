/*
 * Tests the movement skills and the glide by driving move, aim and held inputs, then checking the
 * Body state machine's state, velocities, positions, damage and cooldowns at set times. Star Pulse
 * is checked for hiding the model, deactivating hurtboxes, invincibility and its blink distance.
 * Skyward Plume is checked for its launch and its blast. The glide is checked for when it may
 * start, its fall speed and returning to LucanaMain when jump is released.
 */
using LucanaExample;
using LucanaMod.Survivors.Lucana.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 5: Star Pulse, Skyward Plume and the glide.
    public class MovementTests
    {
        /// <summary>
        /// Looks up the state machine named "Body", where the movement states run.
        /// </summary>
        static EntityStateMachine Body(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body");

        [Fact]
        public void StarPulseBlinksAlongTheMoveInput()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterModel model = lucana.modelLocator.modelTransform.GetComponent<CharacterModel>();
            HurtBoxGroup hurtBoxes = lucana.modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
            // Move input points right, so the blink should travel along +x regardless of facing.
            lucana.inputBank.moveVector = Vector3.right;

            StartTests.Press(lucana, "utility");
            // 0.06 s into the skill it is still in StarPulse, with the model hidden, the hurtboxes
            // off and HiddenInvincibility applied.
            Host.Run(lucana, 0.06f);
            Assert.IsType<StarPulse>(Body(lucana).state);
            Assert.True(model.invisibilityCount > 0 && hurtBoxes.hurtBoxesDeactivatorCounter > 0);
            Assert.True(lucana.HasBuff(RoR2Content.Buffs.HiddenInvincibility));

            // At 0.2 s in total she has moved 14.5 to 16.5 m along x with no drift in z, and both
            // counters are back at 0.
            Host.Run(lucana, 0.14f);
            Assert.InRange(lucana.transform.position.x, 14.5f, 16.5f);
            Assert.Equal(0f, lucana.transform.position.z, 3);
            Assert.True(model.invisibilityCount == 0 && hurtBoxes.hurtBoxesDeactivatorCounter == 0);
            // The invincibility outlasts the blink but is gone by 0.5 s.
            Host.Run(lucana, 0.3f);
            Assert.False(lucana.HasBuff(RoR2Content.Buffs.HiddenInvincibility));

            // Cumulative time reaches 2.9 s, at which point the utility is still recharging. By
            // 3.2 s it is ready, which places the cooldown between those two times.
            Host.Run(lucana, 2.4f);
            Assert.False(lucana.skillLocator.utility.IsReady());
            Host.Run(lucana, 0.3f);
            Assert.True(lucana.skillLocator.utility.IsReady());
        }

        [Fact]
        public void SkywardPlumeBlastsAndLaunches()
        {
            StartTests.StartFresh();
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab("LucanaBody");
            // Variant 1 is set on the prefab's family before the spawn, so the new body starts
            // with Skyward Plume. Setting it after the spawn would not affect this body.
            Loadout.SetSkillVariant(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily, 1);
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            CharacterBody near = Host.SpawnEnemy(new Vector3(5f, 0f, 0f));
            CharacterBody far = Host.SpawnEnemy(new Vector3(10f, 0f, 0f));
            Host.Run(lucana, 0.1f);
            lucana.inputBank.moveVector = Vector3.forward;
            // Half a second of forward input builds the horizontal speed that the launch must
            // keep.
            Host.Run(lucana, 0.5f);
            float horizontal = lucana.characterMotor.velocity.z;

            StartTests.Press(lucana, "utility");
            Host.Step(lucana);
            Assert.IsType<SkywardPlume>(Body(lucana).state);
            // The launch sets vertical speed to 33.5 to 34 and leaves forward speed unchanged to
            // one decimal.
            Assert.InRange(lucana.characterMotor.velocity.y, 33.5f, 34f);
            Assert.Equal(horizontal, lucana.characterMotor.velocity.z, 1);
            // The blast takes the enemy 5 m away from 80 to 44, misses the one at 10 m, and leaves
            // Lucana at 110.
            Assert.Equal(44f, near.healthComponent.health);
            Assert.Equal(80f, far.healthComponent.health);
            Assert.Equal(110f, lucana.healthComponent.health);
            Host.Run(lucana, 0.2f);
            Assert.True(lucana.transform.position.y > 5f);
            // The near enemy is knocked outward past x = 5.5.
            Assert.True(near.transform.position.x > 5.5f);
        }

        [Fact]
        public void HoldingJumpWhileFallingGlides()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            StartTests.Press(lucana, "jump");
            // Steps until the apex, so the glide is entered while falling.
            while (lucana.characterMotor.velocity.y >= 0f)
                Host.Step(lucana);
            lucana.inputBank.moveVector = Vector3.forward;
            Host.held.Add("jump");
            Host.Run(lucana, 1.2f);

            Assert.IsType<LucanaGlide>(Body(lucana).state);
            // Gliding holds the fall at about -4 while forward speed is 10.5 to 11.3.
            Assert.Equal(-4f, lucana.characterMotor.velocity.y, 1);
            Assert.InRange(lucana.characterMotor.velocity.z, 10.5f, 11.3f);

            Host.held.Remove("jump");
            Host.Run(lucana, 0.5f);
            Assert.IsType<LucanaMain>(Body(lucana).state);
            // Releasing jump returns to LucanaMain, and the fall speeds up past -6.
            Assert.True(lucana.characterMotor.velocity.y < -6f);
        }

        // The counters come back to where they were; no move input blinks along her facing; no
        // glide while rising or with air control disabled.
        [Fact]
        public void StarPulseAndGlideRules()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterModel model = lucana.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // Starting from 2 checks that the blink puts back the earlier count rather than
            // resetting it to 0.
            model.invisibilityCount = 2;
            StartTests.Press(lucana, "utility");
            Host.Run(lucana, 0.3f);
            Assert.Equal(2, model.invisibilityCount);
            // With no move input, the blink goes along her facing (+z) by the same distance.
            Assert.InRange(lucana.transform.position.z, 14.5f, 16.5f);

            // Holding jump while still rising must not start a glide.
            Host.held.Add("jump");
            Host.Run(lucana, 0.5f);
            Assert.True(lucana.characterMotor.velocity.y > 0f);
            Assert.IsType<LucanaMain>(Body(lucana).state);
            // While air control is disabled, she falls past -3 without gliding.
            lucana.characterMotor.disableAirControlUntilCollision = true;
            while (lucana.characterMotor.velocity.y > -3f)
                Host.Step(lucana);
            Assert.IsType<LucanaMain>(Body(lucana).state);
            // Once the flag is cleared, two frames are enough to enter the glide.
            lucana.characterMotor.disableAirControlUntilCollision = false;
            Host.Step(lucana);
            Host.Step(lucana);
            Assert.IsType<LucanaGlide>(Body(lucana).state);
        }
    }
}
