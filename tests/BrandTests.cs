/*
 * Checks the brand debuff left by the primary chakram. A chakram thrown straight ahead damages and
 * brands only the enemy in its path. The brand then deals periodic damage until it expires. A
 * second hit refreshes the single brand instead of adding another. Only a direct, non-periodic hit
 * from an inflictor carrying LucanaBrandOnHit, landed on a body other than the attacker, applies
 * it.
 */
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace LucanaMod.Tests
{
    // Issue 3: Chakram Manifesting hits and brands.
    public class BrandTests
    {
        [Fact]
        public void ChakramHitsAndBrandsTheEnemyAhead()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterBody ahead = Host.SpawnEnemy(new Vector3(0f, 0f, 20f));
            CharacterBody offLine = Host.SpawnEnemy(new Vector3(5f, 0f, 20f));

            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.2f);
            // The untouched enemy still has 80 health at the end, so enemies start at 80, and this
            // 56 means the chakram hit dealt 24.
            Assert.Equal(56f, ahead.healthComponent.health);
            Assert.True(ahead.HasBuff(LucanaBuffs.brandBuff));

            // 3 every 0.5 s for 5 s.
            Host.Run(lucana, 2.5f);
            // 2.7 s after the press, five ticks of 3 have landed: 56 − 15 = 41.
            Assert.Equal(41f, ahead.healthComponent.health);
            Host.Run(lucana, 2.8f);
            // After 5.5 s in all, ten ticks (30 damage) have landed: 56 − 30 = 26. The brand has
            // then run out, so health stops falling there.
            Assert.Equal(26f, ahead.healthComponent.health);
            Assert.False(ahead.HasBuff(LucanaBuffs.brandBuff));
            // The second enemy sits 5 m to the side of the line of fire, so it is never hit and
            // keeps its 80 health.
            Assert.Equal(80f, offLine.healthComponent.health);
        }

        [Fact]
        public void SecondHitRefreshesTheBrand()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            // 500 health keeps the enemy alive through both hits, so the brand state can still be
            // inspected afterwards.
            CharacterBody ahead = Host.SpawnEnemy(new Vector3(0f, 0f, 20f), TeamIndex.Monster, 500f);
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 2f);
            StartTests.Press(lucana, "primary");
            Host.Run(lucana, 0.3f);

            // One buff and one damage-over-time stack after two hits means the second hit did not
            // add a stack.
            Assert.Equal(1, ahead.GetBuffCount(LucanaBuffs.brandBuff));
            var stacks = DotController.FindDotController(ahead.gameObject).dotStackList;
            Assert.Single(stacks);
            // The first brand, applied near 0.2 s, would have about 2.9 s left by 2.3 s. A timer
            // above 4.5 therefore shows that the second hit reset it to nearly the full 5 s.
            Assert.True(stacks[0].timer > 4.5f);
        }

        // No brand from damage-over-time, from an inflictor without LucanaBrandOnHit, or on herself.
        [Fact]
        public void BrandOnlyFromBrandingHitsOnOthers()
        {
            CharacterBody lucana = StartTests.StartWithLucana();
            CharacterBody enemy = Host.SpawnEnemy(new Vector3(0f, 0f, 5f), TeamIndex.Monster, 500f);
            GameObject brander = new GameObject("Brander", typeof(LucanaBrandOnHit));

            enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = lucana.gameObject, inflictor = brander, damageType = DamageType.DoT });
            enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = lucana.gameObject, inflictor = lucana.gameObject });
            lucana.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = lucana.gameObject, inflictor = brander });
            Assert.False(enemy.HasBuff(LucanaBuffs.brandBuff));
            Assert.False(lucana.HasBuff(LucanaBuffs.brandBuff));

            // The same brander brands on a plain hit against another body. This shows the three
            // refusals above come from their conditions, not from the brander itself.
            enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = lucana.gameObject, inflictor = brander });
            Assert.True(enemy.HasBuff(LucanaBuffs.brandBuff));
        }
    }
}
