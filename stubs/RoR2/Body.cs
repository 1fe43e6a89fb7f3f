// Stand-in for the game's character body (RoR2.CharacterBody, CharacterDeathBehavior, SetStateOnHurt): stats
// from base values, buffs and timed buffs, and the Start that runs the On.RoR2.CharacterBody hooks.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreKnockback = 1 }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly IReadOnlyList<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject preferredPodPrefab, _defaultCrosshairPrefab;
        public BodyFlags bodyFlags;
        public bool isChampion, canAimWhileRunning, isPlayerControlled;
        public Transform aimOriginTransform, coreTransform;

        public float baseMaxHealth, baseRegen, baseArmor, baseDamage, baseAttackSpeed = 1f, baseCrit;
        public float baseMoveSpeed, baseAcceleration, baseJumpPower;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        public float maxHealth { get; private set; }
        public float armor { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }

        struct TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        readonly List<int> buffs = new List<int>();
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool sprinting;
        float aimTimer;
        HealthComponent health;
        TeamComponent team;
        InputBankTest input;
        CharacterMotor motor;
        CharacterDirection direction;
        SkillLocator skills;
        ModelLocator models;
        Rigidbody body;

        T Find<T>(ref T cached) where T : Component => cached ? cached : (cached = GetComponent<T>());

        public HealthComponent healthComponent => Find(ref health);
        public TeamComponent teamComponent => Find(ref team);
        public InputBankTest inputBank => Find(ref input);
        public CharacterMotor characterMotor => Find(ref motor);
        public CharacterDirection characterDirection => Find(ref direction);
        public SkillLocator skillLocator => Find(ref skills);
        public ModelLocator modelLocator => Find(ref models);
        public Rigidbody rigidbody => Find(ref body);

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;

        // The stand-in motor keeps the feet at the body's origin.
        public Vector3 footPosition => transform.position;

        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public bool isFlying => characterMotor && characterMotor.isFlying;

        public bool shouldAim => aimTimer > 0f;

        public void SetAimTimer(float duration) => aimTimer = duration;

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting == value)
                    return;
                sprinting = value;
                RecalculateStats();
            }
        }

        public bool RollCrit() => crit > 0f && UnityEngine.Random.Range(0f, 100f) < crit;

        /// <summary>
        /// Stats come only from the base values and the sprint multiplier. The game's version also
        /// adds level growth and the effects of items and buffs.
        /// </summary>
        public void RecalculateStats()
        {
            maxHealth = baseMaxHealth;
            armor = baseArmor;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            moveSpeed = baseMoveSpeed * (sprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            // A higher max health adds the difference (all of it when the body first gets its stats).
            HealthComponent hc = healthComponent;
            if (hc && !hc.killed)
            {
                hc.health = Mathf.Min(hc.health + Mathf.Max(0f, maxHealth - hc.knownMaxHealth), maxHealth);
                hc.knownMaxHealth = maxHealth;
            }
        }

        private void Awake() => RecalculateStats();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        private void Start() => On.RoR2.CharacterBody.Call(this, self => self.RecalculateStats());

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer -= dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timed = timedBuffs[i];
                timed.timer -= dt;
                timedBuffs[i] = timed;
                if (timed.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                }
            }
        }

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Count ? buffs[(int)index] : 0;

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;

        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0)
                return;
            while (buffs.Count <= (int)index)
                buffs.Add(0);
            buffs[(int)index] = Math.Max(0, count);
        }

        public void AddBuff(BuffIndex index)
        {
            BuffDef def = BuffCatalog.GetBuffDef(index);
            if (def && (def.canStack || !HasBuff(index)))
                SetBuffCount(index, GetBuffCount(index) + 1);
        }

        public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);

        // A buff that cannot stack keeps one timer, raised to the new duration if longer.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef)
                return;
            BuffIndex index = buffDef.buffIndex;
            if (!buffDef.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buffIndex == index)
                    {
                        timedBuffs[i] = new TimedBuff { buffIndex = index, timer = Mathf.Max(timedBuffs[i].timer, duration) };
                        return;
                    }
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(index);
        }
    }

    // On death, puts the death machine into the death state and the idle machines into Idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine && deathState.stateType != null)
                deathStateMachine.SetNextState((EntityState)Activator.CreateInstance(deathState.stateType));
            foreach (EntityStateMachine machine in idleStateMachine ?? new EntityStateMachine[0])
                if (machine)
                    machine.SetNextState(new Idle());
        }
    }

    // The hurt stun: the machine a stun puts in its stun state, and the machines it sets idle.
    public class SetStateOnHurt : MonoBehaviour
    {
        /// <summary>
        /// Only the fields are kept here. The game's component also stuns, freezes or staggers the
        /// body when it takes damage.
        /// </summary>
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }
}
