/*
 * Holds the shared setup helpers that other test classes call, StartFresh, StartWithLucana and
 * Press, plus a test of what a fresh start registers for Lucana. Parallel test runs are turned off
 * for the assembly, because the helpers change process-wide state: the config path, a static field
 * on the collapse component, Host's pressed buttons and the engine loop.
 */
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using LucanaExample;
using LucanaMod.Survivors.Lucana;
using LucanaMod.Survivors.Lucana.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LucanaMod.Tests
{
    public class StartTests
    {
        // Each test starts from a fresh world and a config folder of its own.
        internal static void StartFresh(bool withScepter = false, bool withOptions = false)
        {
            // A new GUID folder, formatted without hyphens, for every call keeps a config written
            // by one test from being read by the next.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "lucana-tests-" + System.Guid.NewGuid().ToString("N"));
            // The collapse's load hook is subscribed once per process; each world here is a new start.
            typeof(LucanaMod.Survivors.Lucana.Components.LucanaVoidCollapse).GetField("loadHooked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Host.Start(withScepter, withOptions);
        }

        /// <summary>
        /// Fresh world plus one spawned Lucana who has run 0.1 seconds, for tests that need no
        /// scepter or options.
        /// </summary>
        internal static CharacterBody StartWithLucana()
        {
            StartTests.StartFresh();
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            Host.Run(lucana, 0.1f);
            return lucana;
        }

        /// <summary>
        /// Adds the button to Host.pressed, then runs one step of this body, so that step sees the
        /// press.
        /// </summary>
        internal static void Press(CharacterBody body, string button)
        {
            Host.pressed.Add(button);
            Host.Step(body);
        }

        [Fact]
        public void StartRegistersLucana()
        {
            StartFresh();

            // The survivor def is found through its body prefab, and Single fails if the prefab is
            // registered as a survivor zero times or more than once.
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab("LucanaBody");
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == bodyPrefab);
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal("Lucana", RoR2.Language.GetString(survivor.displayNameToken));
            Assert.Equal("Songbird of the Veil", RoR2.Language.GetString(body.subtitleNameToken));
            Assert.Equal(110f, body.baseMaxHealth);
            Assert.Equal(1.5f, body.baseRegen);

            SkillLocator skills = bodyPrefab.GetComponent<SkillLocator>();
            Assert.Equal("LucanaChakram", skills.primary.skillFamily.variants.Single().skillDef.skillName);
            Assert.Equal("LucanaRing", skills.secondary.skillFamily.variants.Single().skillDef.skillName);
            Assert.Equal(new[] { "LucanaStarPulse", "LucanaSkywardPlume" }, skills.utility.skillFamily.variants.Select(v => v.skillDef.skillName));
            Assert.Equal("LucanaEclipseAria", skills.special.skillFamily.variants.Single().skillDef.skillName);
            // The two display skills follow the four slot skills in this exact order.
            Assert.Equal(new[] { "Primary", "Secondary", "Utility", "Special", "PlumeKnivesDisplay", "DespairParadoxDisplay" },
                bodyPrefab.GetComponents<GenericSkill>().Select(s => s.skillName));

            // Five state machines in this order. Getting hurt sets only Weapon back to idle, and
            // her death state is LucanaCharacterDeath.
            Assert.Equal(new[] { "Body", "Weapon", "Ring", "Despair", "Paradox" },
                bodyPrefab.GetComponents<EntityStateMachine>().Select(m => m.customName));
            Assert.Equal(typeof(LucanaCharacterDeath), bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState.stateType);
            Assert.Equal(new[] { "Weapon" }, bodyPrefab.GetComponent<SetStateOnHurt>().idleStateMachine.Select(m => m.customName));

            GameObject model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            Assert.Equal(new[] { "DEFAULT_SKIN", "Hooded", "Noble" },
                model.GetComponent<ModelSkinController>().skins.Select(s => RoR2.Language.GetString(s.nameToken)));
            Assert.Equal("SFX Volume", LucanaConfig.sfxVolume.Definition.Key);

            // A one-second run must raise no engine exceptions and leave her Body machine in
            // LucanaMain.
            CharacterBody lucana = Host.SpawnLucana(Vector3.zero);
            Host.Run(lucana, 1f);
            Assert.Empty(EngineLoop.exceptions);
            Assert.IsType<LucanaMain>(EntityStateMachine.FindByCustomName(lucana.gameObject, "Body").state);
        }
    }
}
