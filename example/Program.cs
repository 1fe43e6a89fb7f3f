// The example: starts the plug-in as the host would, shows what it registered, spawns a
// player-controlled Lucana and the enemies the command line places, then runs its inputs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    /// <summary>
    /// Parses the command line into a start point, enemy entries, skill variants, three flags and
    /// an ordered list of steps, then plays the steps against one spawned body and reports changes
    /// through Watch.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for --help, which exits with 0, and for any step whose name before the first
        /// colon is unknown, which exits with 2.
        /// </summary>
        const string Usage = "usage: [--at x,y,z] [--enemy x,y,z[,health]]... [--variant utility=1] [--scepter] [--options] [--ai] steps...\n"
            + "steps: press:B  hold:B  release:B (B = primary|secondary|utility|special|jump|sprint), move:x,z, aim:x,y,z, wait:S,\n"
            + "       hurt:N, skin:I, run:C, end:victory|obliteration|loss, config:Key=Value, model, skins, sounds, scepter";

        public static int Main(string[] args)
        {
            Vector3 start = Vector3.zero;
            // Each entry is the raw comma list of one --enemy: three coordinates and an optional
            // fourth health value; values past the fourth are ignored.
            var enemies = new List<float[]>();
            // Keys are skill slot names, parsed case-insensitively against SkillSlot when applied;
            // giving the same slot twice keeps the last value.
            var variants = new Dictionary<string, int>();
            bool scepter = false, options = false, ai = false;
            var steps = new List<string>();
            // Options consume the argument after them through ++i, so an option given last reads
            // past the end and throws. Any other word, including an unknown one starting with
            // "--", becomes a step and is only rejected when the steps run.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--at": start = Vec(args[++i]); break;
                    case "--enemy": enemies.Add(Floats(args[++i])); break;
                    case "--scepter": scepter = true; break;
                    case "--options": options = true; break;
                    case "--ai": ai = true; break;
                    case "--variant":
                        // "utility=1" splits into "utility" and "1"; text without '=' has no kv[1]
                        // and throws.
                        string[] kv = args[++i].Split('=');
                        variants[kv[0]] = int.Parse(kv[1]);
                        break;
                    // Returns before the host starts, even if other arguments came earlier.
                    case "--help": Console.WriteLine(Usage); return 0;
                    default: steps.Add(args[i]); break;
                }
            }

            // Content has to be registered by this start, because the body prefab is looked up in
            // BodyCatalog right after it; an empty lookup ends with exit code 1.
            Host.Start(scepter, options);
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab("LucanaBody");
            if (!bodyPrefab)
            {
                Console.WriteLine("LucanaBody was not registered.");
                return 1;
            }
            // Runs before the variants are applied, so the families it lists are as registered.
            PrintRegistration(bodyPrefab);
            // The variant is set on the prefab's skill family before the body is spawned; an
            // unknown slot name makes Enum.Parse throw.
            foreach (var variant in variants)
                Loadout.SetSkillVariant(bodyPrefab.GetComponent<SkillLocator>().GetSkill(Enum.Parse<SkillSlot>(variant.Key, true)).skillFamily, variant.Value);

            // With --ai the enemies below are spawned on the player team instead of the monster
            // team.
            CharacterBody lucana = ai ? Host.SpawnLucanaAI(start) : Host.SpawnLucana(start);
            // The scepter is marked held only with --scepter, the same flag that was passed to
            // Host.Start.
            if (scepter)
                AncientScepter.AncientScepterItem.instance.SetHeld(lucana, true);
            // An entry such as "5,0,2,300" spawns at (5, 0, 2) with 300; a three-value entry
            // passes 0 as the health argument.
            var enemyBodies = enemies.Select(e => Host.SpawnEnemy(new Vector3(e[0], e[1], e[2]), ai ? TeamIndex.Player : TeamIndex.Monster, e.Length > 3 ? e[3] : 0f)).ToList();
            Console.WriteLine("spawned " + lucana.name + " at " + start + " with " + enemyBodies.Count + " enemies");

            // Created after spawning, with an empty history, so its first Print reports every
            // watched value.
            var watch = new Watch(lucana, enemyBodies);
            // Steps run strictly in command-line order, and each is split on every colon, so
            // parts[1] is only the text up to a second colon.
            foreach (string step in steps)
            {
                string[] parts = step.Split(':');
                Console.WriteLine($"t={Time.time:0.00} > {step}");
                switch (parts[0])
                {
                    // press queues the button and advances one fixed step. hold and release only
                    // change Host.held and advance no time themselves.
                    case "press": Host.pressed.Add(parts[1]); Host.Run(lucana, EngineLoop.FixedStep, watch.Print); break;
                    case "hold": Host.held.Add(parts[1]); break;
                    case "release": Host.held.Remove(parts[1]); break;
                    case "move":
                        float[] m = Floats(parts[1]);
                        // move takes two values, x and z; the vertical part is always zero.
                        lucana.inputBank.moveVector = new Vector3(m[0], 0f, m[1]);
                        break;
                    case "aim": lucana.inputBank.aimDirection = Vec(parts[1]); break;
                    // "wait:0.5" runs half a second; the number is parsed with the invariant
                    // culture, and watch.Print is handed to Host.Run.
                    case "wait": Host.Run(lucana, float.Parse(parts[1], CultureInfo.InvariantCulture), watch.Print); break;
                    // The damage source is the first spawned enemy, or null when none were
                    // spawned.
                    case "hurt": Host.Hurt(lucana, float.Parse(parts[1], CultureInfo.InvariantCulture), enemyBodies.FirstOrDefault()); break;
                    case "skin": Host.ApplySkin(lucana, int.Parse(parts[1])); break;
                    case "run": Host.BeginRun(float.Parse(parts[1], CultureInfo.InvariantCulture)); break;
                    case "end": Host.EndRun(parts[1]); break;
                    // Takes everything after "config:" instead of parts[1], so "config:A=B:C"
                    // keeps "A=B:C".
                    case "config": Host.SetConfig(step.Substring("config:".Length)); break;
                    case "model": ModelReadout.Print(lucana); break;
                    case "skins": SkinReadout.Print(lucana); break;
                    case "scepter": ScepterReadout.Print(lucana, enemyBodies); break;
                    case "sounds": SoundReadout.Print(); break;
                    // Ends at once with 2: the steps before it have already run, and the final run
                    // and the exception count are skipped.
                    default: Console.WriteLine(Usage); return 2;
                }
            }
            // A last tenth of a second is run so that what the final step started is still
            // reported.
            Host.Run(lucana, 0.1f, watch.Print);
            Console.WriteLine(EngineLoop.exceptions.Count == 0 ? "done, no exception" : "done, exceptions: " + EngineLoop.exceptions.Count);
            // The exit code is 1 when EngineLoop recorded any exception.
            return EngineLoop.exceptions.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Reads back what the registration put on the prefab and in the catalogs, as plain console
        /// lines.
        /// </summary>
        static void PrintRegistration(GameObject bodyPrefab)
        {
            // First throws if no survivor entry refers to this prefab.
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.bodyPrefab == bodyPrefab);
            Console.WriteLine("survivor " + survivor.cachedName + ": " + RoR2.Language.GetString(survivor.displayNameToken)
                + ", " + RoR2.Language.GetString(bodyPrefab.GetComponent<CharacterBody>().subtitleNameToken));
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            Console.WriteLine("body " + bodyPrefab.name + ": health " + body.baseMaxHealth + ", regen " + body.baseRegen);
            foreach (GenericSkill skill in bodyPrefab.GetComponents<GenericSkill>())
                Console.WriteLine("skill family " + skill.skillName + ": "
                    + string.Join(", ", skill.skillFamily.variants.Select(v => v.skillDef.skillName)));
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
                Console.WriteLine("state machine " + machine.customName + " (main " + machine.mainStateType.stateType.Name + ")");
            Console.WriteLine("death state " + bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState.stateType.Name);
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            Console.WriteLine("hurt stun " + hurt.targetStateMachine.customName + ", idles " + string.Join(", ", hurt.idleStateMachine.Select(m => m.customName)));
            GameObject model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            Console.WriteLine("skins " + string.Join(", ", model.GetComponent<ModelSkinController>().skins.Select(s => RoR2.Language.GetString(s.nameToken))));
            foreach (var entry in Host.ConfigEntries())
                Console.WriteLine("config [" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.BoxedValue + " in " + entry.ConfigFile.ConfigFilePath);
            // A SliderConfig prints its key with its min-max range; any other option config is
            // printed as a checkbox.
            foreach (var option in RiskOfOptions.ModSettingsManager.options)
                Console.WriteLine("option " + (option.Config is RiskOfOptions.OptionConfigs.SliderConfig range ? $"slider {option.Entry.Definition.Key} {range.min}-{range.max}"
                    : "checkbox " + option.Entry.Definition.Key) + ", restart required " + option.Config.restartRequired);
        }

        /// <summary>
        /// Splits on commas and parses each piece with the invariant culture, so "1.5,0,-2" gives
        /// 1.5, 0 and -2 in any locale.
        /// </summary>
        static float[] Floats(string text) => text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Uses the first three values; fewer than three throws.
        /// </summary>
        static Vector3 Vec(string text)
        {
            float[] v = Floats(text);
            return new Vector3(v[0], v[1], v[2]);
        }

        // Prints what changed since the last step: her states, position and velocity, and each
        // enemy's health and buffs.
        class Watch
        {
            /// <summary>
            /// Checked with Unity's bool test on each Print, so a destroyed body is reported as
            /// gone instead of being read.
            /// </summary>
            readonly CharacterBody lucana;
            /// <summary>
            /// The same list Program built, indexed in spawn order.
            /// </summary>
            readonly List<CharacterBody> enemies;
            /// <summary>
            /// Last printed text per watched object: a state machine, the transform, a component,
            /// the body, this Watch for a missing body, or an enemy's boxed index. Boxed ints
            /// compare by value, so index 0 matches the entry stored by an earlier call.
            /// </summary>
            readonly Dictionary<object, string> last = new Dictionary<object, string>();

            public Watch(CharacterBody lucana, List<CharacterBody> enemies)
            {
                this.lucana = lucana;
                this.enemies = enemies;
            }

            /// <summary>
            /// Each watched value is turned into text and passed to Changed, which prints only what
            /// differs from the last call.
            /// </summary>
            public void Print()
            {
                if (lucana)
                {
                    foreach (EntityStateMachine machine in lucana.GetComponents<EntityStateMachine>())
                        Changed(machine, machine.customName + " state", machine.state?.GetType().Name ?? "none");
                    Changed(lucana.transform, "position", lucana.transform.position.ToString("0.0") + " velocity "
                        + (lucana.characterMotor ? lucana.characterMotor.velocity.ToString("0.0") : "-"));
                    Changed(lucana.healthComponent, "Lucana health", lucana.healthComponent.health.ToString("0.##"));
                    Changed(lucana.skillLocator, "Lucana skills", string.Join(", ", new[] { lucana.skillLocator.primary, lucana.skillLocator.secondary, lucana.skillLocator.utility, lucana.skillLocator.special }.Select(s => s.skillDef.skillName)));
                    Changed(lucana, "Lucana buffs", Buffs(lucana));
                }
                else
                    Changed(this, "Lucana", "gone");
                for (int i = 0; i < enemies.Count; i++)
                {
                    CharacterBody enemy = enemies[i];
                    string text = enemy ? enemy.healthComponent.health.ToString("0.##") + " at " + enemy.transform.position.ToString("0.0") + " buffs [" + Buffs(enemy) + "]" : "gone";
                    // Keyed by index, not by the body, so a destroyed enemy's line turns into
                    // "gone" once instead of being lost.
                    Changed(i, "enemy " + i + " health", text);
                }
            }

            /// <summary>
            /// Walks buff indices upward from 0 and stops at the first index with no BuffDef; a
            /// count of 3 gives "Name x3", a count of 1 just the name.
            /// </summary>
            static string Buffs(CharacterBody body)
            {
                var buffs = new List<string>();
                BuffDef def;
                for (int i = 0; (def = BuffCatalog.GetBuffDef((BuffIndex)i)) != null; i++)
                {
                    int count = body.GetBuffCount(def);
                    if (count > 0)
                        buffs.Add(def.name + (count > 1 ? " x" + count : ""));
                }
                return string.Join(", ", buffs);
            }

            /// <summary>
            /// The first call for a key always prints. After that it prints only when the text
            /// differs; the label is not part of the key.
            /// </summary>
            void Changed(object key, string label, string value)
            {
                if (last.TryGetValue(key, out string before) && before == value)
                    return;
                last[key] = value;
                Console.WriteLine($"t={Time.time:0.00} {label}: {value}");
            }
        }
    }
}
