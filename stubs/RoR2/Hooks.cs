// Stand-in for the game's hook assembly (On.RoR2.*: the last added hook runs first, the game's own
// method at the bottom) and its console variables (RoR2.Console, RoR2.ConVar).
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_Start(global::RoR2.CharacterBody self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody self);

        static readonly List<hook_Start> hooks = new List<hook_Start>();

        static CharacterBody() => EngineLoop.onReset += hooks.Clear;

        public static event hook_Start Start
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        internal static void Call(global::RoR2.CharacterBody self, orig_Start original)
        {
            orig_Start chain = original;
            foreach (hook_Start hook in hooks.ToArray())
            {
                orig_Start next = chain;
                chain = s => hook(next, s);
            }
            chain(self);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        static readonly List<hook_TakeDamage> hooks = new List<hook_TakeDamage>();

        static HealthComponent() => EngineLoop.onReset += hooks.Clear;

        public static event hook_TakeDamage TakeDamage
        {
            add => hooks.Add(value);
            remove => hooks.Remove(value);
        }

        internal static void Call(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage original)
        {
            orig_TakeDamage chain = original;
            foreach (hook_TakeDamage hook in hooks.ToArray())
            {
                orig_TakeDamage next = chain;
                chain = (s, d) => hook(next, s, d);
            }
            chain(self, damageInfo);
        }
    }
}

namespace RoR2
{
    public class Console
    {
        public static Console instance { get; private set; } = new Console();

        readonly Dictionary<string, ConVar.BaseConVar> conVars = new Dictionary<string, ConVar.BaseConVar>();

        // A reset brings the variables back to their defaults.
        static Console() => EngineLoop.onReset += () => instance = new Console();

        Console()
        {
            // Only these two variables exist in this stub. FindConVar gives null for any other
            // name, even one the game's console defines.
            foreach (string name in new[] { "volume_sfx", "volume_master" })
                conVars[name] = new ConVar.BaseConVar("100");
        }

        public ConVar.BaseConVar FindConVar(string name) => conVars.TryGetValue(name, out ConVar.BaseConVar conVar) ? conVar : null;
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        string value;

        public BaseConVar(string defaultValue)
        {
            value = defaultValue;
        }

        public string GetString() => value;

        public void SetString(string newValue) => value = newValue;
    }
}
