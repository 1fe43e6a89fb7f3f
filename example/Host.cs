// The host's part, no more: what BepInEx and the game do around the plug-in. It starts the
// plug-in, loads the registered content, spawns bodies and presses their buttons each step.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LucanaMod;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace LucanaExample
{
    public static class Host
    {
        // The buttons a player holds, pushed into the body's input bank every step.
        public static readonly HashSet<string> held = new HashSet<string>();
        public static readonly HashSet<string> pressed = new HashSet<string>();

        // A fresh world, the plug-in started as BepInEx starts it (the scepter and options add-ons
        // first when they are loaded), and the game's content load.
        public static void Start(bool withScepter = false, bool withOptions = false)
        {
            EngineLoop.Reset();
            held.Clear();
            pressed.Clear();
            var plugins = new List<Type>();
            if (withScepter)
                plugins.Add(typeof(AncientScepter.AncientScepterMain));
            if (withOptions)
                plugins.Add(typeof(RiskOfOptions.RiskOfOptionsPlugin));
            plugins.Add(typeof(LucanaPlugin));
            Chainloader.Start(plugins.ToArray());
            ContentManager.Load();
        }

        public static CharacterBody SpawnLucana(Vector3 position, bool player = true)
        {
            CharacterMaster characterMaster = NewMaster(player ? "PlayerMaster" : "LucanaAIMaster", BodyCatalog.FindBodyPrefab("LucanaBody"), TeamIndex.Player);
            if (player)
                characterMaster.gameObject.AddComponent<PlayerCharacterMasterController>();
            CharacterBody body = characterMaster.SpawnBody(position, Quaternion.identity);
            // The local player's camera follows her body, as the game's camera rig does.
            if (player)
            {
                GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
                CameraRigController rig = camera.AddComponent<CameraRigController>();
                rig.sceneCam = camera.AddComponent<Camera>();
                rig.target = body.gameObject;
            }
            return body;
        }

        // The AI master the plug-in registered, spawned as the game spawns a monster.
        public static CharacterBody SpawnLucanaAI(Vector3 position)
        {
            GameObject master = UnityEngine.Object.Instantiate(MasterCatalog.FindMasterPrefab("PelviBexsterMaster"));
            return master.GetComponent<CharacterMaster>().SpawnBody(position, Quaternion.identity);
        }

        // A stock Lemurian; maxHealth, when given, replaces its own 80.
        public static CharacterBody SpawnEnemy(Vector3 position, TeamIndex team = TeamIndex.Monster, float maxHealth = 0f)
        {
            CharacterMaster characterMaster = NewMaster("EnemyMaster", LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), team);
            CharacterBody body = characterMaster.SpawnBody(position, Quaternion.identity);
            if (maxHealth > 0f)
            {
                body.baseMaxHealth = maxHealth;
                body.RecalculateStats();
                body.healthComponent.health = maxHealth;
            }
            return body;
        }

        static CharacterMaster NewMaster(string name, GameObject bodyPrefab, TeamIndex team)
        {
            CharacterMaster characterMaster = new GameObject(name).AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = bodyPrefab;
            characterMaster.teamIndex = team;
            return characterMaster;
        }

        // One 0.02 s step with the player's buttons pushed first; a press lasts one step.
        public static void Step(CharacterBody player)
        {
            InputBankTest input = player ? player.inputBank : null;
            if (input)
            {
                input.skill1.PushState(Down("primary"));
                input.skill2.PushState(Down("secondary"));
                input.skill3.PushState(Down("utility"));
                input.skill4.PushState(Down("special"));
                input.jump.PushState(Down("jump"));
                input.sprint.PushState(Down("sprint"));
            }
            pressed.Clear();
            EngineLoop.Step();
        }

        public static void Run(CharacterBody player, float seconds, Action afterStep = null)
        {
            int steps = Mathf.RoundToInt(seconds / EngineLoop.FixedStep);
            for (int i = 0; i < steps; i++)
            {
                Step(player);
                afterStep?.Invoke();
            }
        }

        static bool Down(string button) => held.Contains(button) || pressed.Contains(button);
    
        // Damage on her, as an enemy's hit (or the world's, with no attacker).
        public static void Hurt(CharacterBody body, float damage, CharacterBody attacker)
        {
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker ? attacker.gameObject : null,
                position = body.corePosition,
            });
        }

        public static void ApplySkin(CharacterBody body, int skinIndex)
        {
            body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(skinIndex);
        }

        public static RoR2.Run BeginRun(float difficultyCoefficient)
        {
            RoR2.Run run = new GameObject("Run").AddComponent<RoR2.Run>();
            run.selectedDifficulty = new DifficultyDef { scalingValue = difficultyCoefficient };
            return run;
        }

        // Ends the run: victory and obliteration are the game's two endings that count as finished.
        public static void EndRun(string ending)
        {
            GameEndingDef def = ScriptableObject.CreateInstance<GameEndingDef>();
            def.cachedName = ending == "victory" ? "MainEnding" : ending == "obliteration" ? "ObliterationEnding" : "StandardLoss";
            def.isWin = ending == "victory";
            RoR2.Run.instance.BeginGameOver(def);
        }

        // The plug-in's config entries, as LucanaConfig bound them.
        public static IEnumerable<ConfigEntryBase> ConfigEntries()
        {
            foreach (var field in typeof(LucanaMod.Survivors.Lucana.LucanaConfig).GetFields())
                if (field.GetValue(null) is ConfigEntryBase entry)
                    yield return entry;
        }

        // Sets an entry of the plug-in's config as a player would in game: "Key=Value", through
        // its option in the mod options menu when it has one.
        public static void SetConfig(string assignment)
        {
            string[] kv = assignment.Split('=');
            RiskOfOptions.Options.BaseOption option = RiskOfOptions.ModSettingsManager.options.Find(o => o.Entry.Definition.Key == kv[0]);
            if (option != null)
            {
                option.Set(kv[1]);
                return;
            }
            foreach (ConfigEntryBase entry in ConfigEntries())
                if (entry.Definition.Key == kv[0])
                    entry.BoxedValue = Convert.ChangeType(kv[1], entry.DefaultBoxedValue.GetType(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
