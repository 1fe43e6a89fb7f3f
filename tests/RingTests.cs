using LucanaExample;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 4: Ring of Light damages enemies and heals allies around Lucana.
    public class RingTests
    {
        [Fact]
        public void RingDamagesEnemiesAndHealsAllies()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterBody near = Host.SpawnEnemy(new Vector3(4f, 0f, 0f), TeamIndex.Monster, 500f);
            CharacterBody far = Host.SpawnEnemy(new Vector3(10f, 0f, 0f), TeamIndex.Monster, 500f);
            CharacterBody ally = Host.SpawnEnemy(new Vector3(0f, 0f, 3f), TeamIndex.Player);
            Host.Hurt(lucana, 50f, null);
            Host.Hurt(ally, 40f, null);

            StartTests.Press(lucana, "secondary");
            Host.Run(lucana, 5.1f);

            Assert.Equal(320f, near.healthComponent.health);
            Assert.Equal(500f, far.healthComponent.health);
            Assert.Equal(110f, lucana.healthComponent.health);
            Assert.Equal(80f, ally.healthComponent.health);
            Assert.NotEmpty(Object.FindObjectsOfType<LucanaRingVisual>());

            // The 8 s cooldown starts when the ring ends; its visual is gone about 1.15 s after.
            Host.Run(lucana, 1.2f);
            Assert.Empty(Object.FindObjectsOfType<LucanaRingVisual>());
            Host.Run(lucana, 6.6f);
            Assert.False(lucana.skillLocator.secondary.IsReady());
            Host.Run(lucana, 0.3f);
            Assert.True(lucana.skillLocator.secondary.IsReady());
        }

        // Once a second per target across the 0.25 s pulses; the owner healed once per heal; no
        // heal at or after 5 s.
        [Fact]
        public void RingPacesItsHitsAndHeals()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterBody near = Host.SpawnEnemy(new Vector3(4f, 0f, 0f), TeamIndex.Monster, 500f);
            Host.Hurt(lucana, 100f, null);

            StartTests.Press(lucana, "secondary");
            Assert.Equal(21f, lucana.healthComponent.health);
            Host.Run(lucana, 0.9f);
            Assert.Equal(464f, near.healthComponent.health);

            Host.Run(lucana, 5f);
            Assert.Equal(65f, lucana.healthComponent.health);
        }
    }
}
