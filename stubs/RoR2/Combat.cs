// Stand-in for the game's damage and teams (RoR2): health, damage through the TakeDamage hooks,
// healing, the damage and death events, teams and hurt boxes.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0, DoT = 1 }

    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo { damageSource = DamageSource.Primary };
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo { damageSource = DamageSource.Secondary };
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo { damageSource = DamageSource.Utility };

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public enum DamageColorIndex { Default, Fragile, Void }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        static readonly On.RoR2.HealthComponent.orig_TakeDamage original = (self, info) => self.TakeDamageProcess(info);

        public float health;
        public bool isInFrozenState;
        internal float knownMaxHealth;
        internal bool killed;
        CharacterBody cachedBody;

        public CharacterBody body => cachedBody ? cachedBody : (cachedBody = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : knownMaxHealth;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call(this, damageInfo, original);

        // The game's own damage, at the bottom of the hook chain: crit doubles, armor reduces.
        void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive)
                return;
            CharacterBody victimBody = body;
            if (victimBody && victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                damageInfo.rejected = true;
            if (damageInfo.rejected)
                return;
            float armor = victimBody ? victimBody.armor : 0f;
            // Shield, barrier and the game's item and buff damage effects are not modelled here,
            // unlike the game's own method. The whole hit, after the crit and armor factors, comes
            // straight off health.
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f) * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            amount = Mathf.Max(0f, amount);
            health = Mathf.Max(0f, health - amount);
            if (damageInfo.force != Vector3.zero && victimBody && victimBody.characterMotor && (victimBody.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) == 0)
                victimBody.characterMotor.ApplyForce(damageInfo.force);
            var report = new DamageReport(damageInfo, this);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f && !killed)
            {
                killed = true;
                CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
                if (death)
                    death.OnDeath();
                GlobalEventManager.CharacterDeath(report);
            }
        }

        /// <summary>
        /// In this stub, procChainMask and nonRegen are ignored and no healing multiplier applies.
        /// The game's own Heal uses them for item effects. Here the result is only the health
        /// actually gained, capped at fullHealth.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f)
                return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return Mathf.Max(0f, health - before);
        }
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance { get; } = new GlobalEventManager();

        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;

        // Handlers belong to one run of the world: a reset drops them.
        static GlobalEventManager() => EngineLoop.onReset += () => onServerDamageDealt = onCharacterDeathGlobal = null;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // The stand-in world has no items, so hits proc nothing.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    /// <summary>
    /// Only three real teams exist here, while the game also has Lunar and Void teams. Count, and
    /// every TeamMask built from it, therefore covers fewer teams than in the game.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count }

    public struct TeamMask
    {
        public byte a;

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;

        public void AddTeam(TeamIndex team)
        {
            if (team >= 0 && team < TeamIndex.Count)
                a |= (byte)(1 << (int)team);
        }

        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
            if (team >= 0 && team < TeamIndex.Count)
                mask.a &= (byte)~(1 << (int)team);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class HurtBox : MonoBehaviour
    {
        public bool isBullseye;
        HealthComponent health;
        HurtBoxGroup group;

        public HealthComponent healthComponent
        {
            get => health ? health : (health = GetComponentInParent<HealthComponent>());
            set => health = value;
        }

        public HurtBoxGroup hurtBoxGroup
        {
            get => group ? group : (group = GetComponentInParent<HurtBoxGroup>());
            set => group = value;
        }

        public Collider collider => GetComponent<Collider>();

        public TeamIndex teamIndex
        {
            get
            {
                TeamComponent team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : TeamIndex.None;
            }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        int deactivators;

        // While above 0 the hurt boxes' objects are inactive, so nothing finds them.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                bool wasOn = deactivators <= 0;
                deactivators = value;
                if (wasOn != value <= 0)
                    foreach (HurtBox box in hurtBoxes)
                        if (box)
                            box.gameObject.SetActive(value <= 0);
            }
        }
    }
}
