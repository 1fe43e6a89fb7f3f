// Stand-in for the game's buffs and damage-over-time (RoR2.BuffDef, BuffCatalog, RoR2Content.Buffs,
// DotController): dots tick through TakeDamage and hold their buff on the victim while they last.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;

        /// <summary>
        /// In the game a def that has not been registered reads BuffIndex.None (-1). Here, reading
        /// the index registers the def.
        /// </summary>
        public BuffIndex buffIndex => BuffCatalog.Register(this);
    }

    // Indices are given in registration order; a def first used before the content load gets one then.
    public static class BuffCatalog
    {
        static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static void SetBuffDefs(BuffDef[] defs)
        {
            foreach (BuffDef def in defs)
                Register(def);
        }

        internal static BuffIndex Register(BuffDef def)
        {
            int index = buffDefs.FindIndex(d => ReferenceEquals(d, def));
            if (index < 0)
            {
                index = buffDefs.Count;
                buffDefs.Add(def);
            }
            return (BuffIndex)index;
        }

        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Count ? buffDefs[(int)index] : null;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            static BuffDef hiddenInvincibility, bleeding;

            // Built on first use, and again if a reset destroyed it. Stock icons are blank.
            static BuffDef Stock(ref BuffDef def, string name, bool canStack, bool isDebuff, bool isHidden)
            {
                if (!def)
                {
                    var icon = Sprite.Create(new Texture2D(1, 1) { name = "tex" + name + "Icon" }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
                    def = new BuffDef { name = "bd" + name, canStack = canStack, isDebuff = isDebuff, isHidden = isHidden, iconSprite = icon };
                }
                return def;
            }

            // Damage is rejected while a body has it.
            public static BuffDef HiddenInvincibility => Stock(ref hiddenInvincibility, "HiddenInvincibility", false, false, true);

            public static BuffDef Bleeding => Stock(ref bleeding, "Bleeding", true, true, false);
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        // 0 means no limit; at the limit the attacker's stack with least time left is refreshed.
        public int maxStacksFromAttacker;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { }

        public class DotDef
        {
            public float interval, damageCoefficient;
            public DamageColorIndex damageColorIndex;
            public BuffDef associatedBuff;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            // Time left; each tick of its dot takes one interval off.
            public float timer;
            public float damage;
        }

        static readonly List<DotDef> dotDefs = new List<DotDef>();

        public readonly List<DotStack> dotStackList = new List<DotStack>();
        readonly List<float> tickTimers = new List<float>();

        internal static DotIndex RegisterDotDef(DotDef def)
        {
            dotDefs.Add(def);
            return (DotIndex)(dotDefs.Count - 1);
        }

        public static DotDef GetDotDef(DotIndex index) => index >= 0 && (int)index < dotDefs.Count ? dotDefs[(int)index] : null;

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;

        /// <summary>
        /// The game's InflictDot runs only on the server and returns with a warning elsewhere; this
        /// stub has no such check.
        /// </summary>
        public static void InflictDot(ref InflictDotInfo info)
        {
            DotDef def = GetDotDef(info.dotIndex);
            HealthComponent victim = info.victimObject ? info.victimObject.GetComponent<HealthComponent>() : null;
            if (def == null || !victim || !victim.alive)
                return;
            // Here the controller is a component added to the victim. In the game it is a separate
            // networked object that refers to its victim, and FindDotController searches all
            // controllers for it.
            DotController controller = FindDotController(info.victimObject);
            if (!controller)
                controller = info.victimObject.AddComponent<DotController>();
            controller.AddDot(info, def);
        }

        void AddDot(InflictDotInfo info, DotDef def)
        {
            CharacterBody attacker = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
            float damage = (attacker ? attacker.damage : 0f) * def.damageCoefficient * info.damageMultiplier;
            if (info.maxStacksFromAttacker > 0)
            {
                DotStack oldest = null;
                int count = 0;
                foreach (DotStack stack in dotStackList)
                    if (stack.dotIndex == info.dotIndex && stack.attackerObject == info.attackerObject)
                    {
                        count++;
                        if (oldest == null || stack.timer < oldest.timer)
                            oldest = stack;
                    }
                if (count >= info.maxStacksFromAttacker)
                {
                    oldest.timer = Mathf.Max(oldest.timer, info.duration);
                    oldest.damage = damage;
                    return;
                }
            }
            while (tickTimers.Count <= (int)info.dotIndex)
                tickTimers.Add(0f);
            if (StackCount(info.dotIndex) == 0)
                tickTimers[(int)info.dotIndex] = def.interval;
            dotStackList.Add(new DotStack { dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = info.duration, damage = damage });
            UpdateBuff(info.dotIndex, def);
        }

        int StackCount(DotIndex index) => dotStackList.FindAll(s => s.dotIndex == index).Count;

        void UpdateBuff(DotIndex index, DotDef def)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            if (body && def.associatedBuff)
            {
                int count = StackCount(index);
                body.SetBuffCount(def.associatedBuff.buffIndex, def.associatedBuff.canStack ? count : Mathf.Min(count, 1));
            }
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < tickTimers.Count; i++)
            {
                var index = (DotIndex)i;
                if (StackCount(index) == 0)
                    continue;
                // The small margin keeps a tick due after n steps of 0.02 s from slipping a step.
                tickTimers[i] -= Time.fixedDeltaTime;
                if (tickTimers[i] > 0.0001f)
                    continue;
                tickTimers[i] += dotDefs[i].interval;
                Tick(index, dotDefs[i]);
            }
        }

        void Tick(DotIndex index, DotDef def)
        {
            HealthComponent victim = GetComponent<HealthComponent>();
            foreach (DotStack stack in dotStackList.ToArray())
            {
                if (stack.dotIndex != index)
                    continue;
                stack.timer -= def.interval;
                if (victim && victim.alive && stack.damage > 0f)
                    victim.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attackerObject,
                        inflictor = stack.attackerObject,
                        damage = stack.damage,
                        position = victim.body ? victim.body.corePosition : transform.position,
                        procCoefficient = 0f,
                        damageColorIndex = def.damageColorIndex,
                        damageType = DamageType.DoT
                    });
                if (stack.timer <= 0.0001f)
                    dotStackList.Remove(stack);
            }
            UpdateBuff(index, def);
        }
    }
}
