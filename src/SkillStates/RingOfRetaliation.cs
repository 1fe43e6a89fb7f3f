/*
 * Timed damage-and-heal aura around the caster. On the server, a sphere search around the body's
 * core pulses damage at enemies every tickInterval, hitting each target at most once per
 * perTargetHitInterval. It also heals the caster and same-team bodies in the radius on entry and
 * then once per second. Clients run only the same tick timer to pulse the ring visual. The
 * authority ends the state after duration, and exit hands the visual to its vanish routine.
 */
using System.Collections.Generic;
using EntityStates;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class RingOfRetaliation : BaseSkillState
    {
        /// <summary>
        /// Static fields are copied from LucanaStaticValues when the class is first used and shared
        /// by every instance.
        /// </summary>
        public static float duration = LucanaStaticValues.ringDuration;

        public static float radius = LucanaStaticValues.ringRadius;
        public static float tickInterval = LucanaStaticValues.ringTickInterval;
        /// <summary>
        /// A per-target cooldown measured in this state's fixedAge. A target that stays in the
        /// radius through every tick is still hit at most once per interval.
        /// </summary>
        public static float perTargetHitInterval = LucanaStaticValues.ringPerTargetHitInterval;
        public static float damageCoefficient = LucanaStaticValues.ringDamageCoefficient;
        public static float procCoefficient = LucanaStaticValues.ringProcCoefficient;

        private LucanaRingVisual ringVisual;

        private float tickStopwatch;

        private float healStopwatch;

        /// <summary>
        /// Keyed by HealthComponent, so all hurt boxes of one body share a single cooldown; entries
        /// last only as long as this state.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> lastHitTimes = new Dictionary<HealthComponent, float>();

        /// <summary>
        /// Reused by both searches and cleared before each one.
        /// </summary>
        private readonly List<HurtBox> hurtBoxBuffer = new List<HurtBox>();

        private SphereSearch sphereSearch;

        public override void OnEnter()
        {
            base.OnEnter();

            ringVisual = LucanaRingVisual.Create(transform, LucanaAssets.ringMaterial);
            LucanaAudio.PlayOn(gameObject, LucanaAssets.ringClip, "lucana_ring");

            // The search exists only on the server, so damage and healing happen only there.
            // Clients pulse the visual once to match the server's entry pulse.
            if (NetworkServer.active)
            {
                sphereSearch = new SphereSearch
                {
                    mask = LayerIndex.entityPrecise.mask,
                    queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                    radius = radius
                };
                Pulse();
                HealAllies();
            }
            else if (ringVisual)
                ringVisual.Pulse();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (NetworkServer.active)
            {
                tickStopwatch += Time.fixedDeltaTime;
                // The while loop catches up when one step spans several intervals. For example,
                // with an interval of 0.25 and 0.6 accumulated, it runs two pulses and carries 0.1
                // forward.
                while (tickStopwatch >= tickInterval)
                {
                    tickStopwatch -= tickInterval;
                    Pulse();
                }

                healStopwatch += Time.fixedDeltaTime;
                // At most one heal per tick, even if more than a second has built up. The fixedAge
                // check stops healing once duration has passed.
                if (healStopwatch >= 1f && fixedAge < duration)
                {
                    healStopwatch -= 1f;
                    HealAllies();
                }
            }
            else if (ringVisual)
            {
                tickStopwatch += Time.fixedDeltaTime;
                while (tickStopwatch >= tickInterval)
                {
                    tickStopwatch -= tickInterval;
                    ringVisual.Pulse();
                }
            }

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        private void Pulse()
        {
            if (ringVisual)
                ringVisual.Pulse();

            hurtBoxBuffer.Clear();
            // The origin is refreshed on each pulse so the area follows the moving body.
            sphereSearch.origin = characterBody ? characterBody.corePosition : transform.position;
            sphereSearch.RefreshCandidates();
            // Keeps only enemy-team hurt boxes, then one hurt box per entity, so each body is
            // considered once per pulse.
            sphereSearch.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(GetTeam()));
            sphereSearch.FilterCandidatesByDistinctHurtBoxEntities();
            sphereSearch.GetHurtBoxes(hurtBoxBuffer);

            // One crit roll is shared by every target hit in this pulse.
            bool crit = RollCrit();
            foreach (HurtBox box in hurtBoxBuffer)
            {
                HealthComponent health = box.healthComponent;
                if (!health || !health.alive)
                    continue;

                // For example, with a 0.5 interval, a target hit at age 1.0 is skipped at 1.25 and
                // hit again at 1.5.
                if (lastHitTimes.TryGetValue(health, out float lastHit) && fixedAge - lastHit < perTargetHitInterval)
                    continue;

                lastHitTimes[health] = fixedAge;

                var damageInfo = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageCoefficient * damageStat,
                    crit = crit,
                    position = box.transform.position,
                    force = Vector3.zero,
                    procChainMask = default,
                    procCoefficient = procCoefficient,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageTypeCombo.GenericSecondary
                };

                health.TakeDamage(damageInfo);
                // Damage is applied directly here, so the hit is also reported by hand to the
                // global on-hit handlers.
                GlobalEventManager.instance.OnHitEnemy(damageInfo, health.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, health.gameObject);
            }
        }

        private void HealAllies()
        {
            if (characterBody && characterBody.healthComponent)
                HealOne(characterBody.healthComponent);

            // The caster is healed first, even when there is no search to find allies.
            if (sphereSearch == null)
                return;

            hurtBoxBuffer.Clear();
            sphereSearch.origin = characterBody ? characterBody.corePosition : transform.position;
            sphereSearch.radius = radius;
            // A mask holding only the caster's team, the opposite of the enemy filter used by
            // Pulse.
            TeamMask mask = default;
            mask.AddTeam(GetTeam());
            sphereSearch.RefreshCandidates();
            sphereSearch.FilterCandidatesByHurtBoxTeam(mask);
            sphereSearch.FilterCandidatesByDistinctHurtBoxEntities();
            sphereSearch.GetHurtBoxes(hurtBoxBuffer);

            foreach (HurtBox box in hurtBoxBuffer)
            {
                HealthComponent health = box.healthComponent;
                if (!health)
                    continue;
                // The caster was already healed above, so it is skipped here to avoid healing it
                // twice.
                if (health == (characterBody ? characterBody.healthComponent : null))
                    continue;
                HealOne(health);
            }
        }

        private static void HealOne(HealthComponent health)
        {
            if (!health || !health.alive || !health.body)
                return;
            // The heal is a fraction of max health; for example, 500 max health at a fraction of
            // 0.05 heals 25. A non-positive amount heals nothing.
            float amount = health.body.maxHealth * LucanaStaticValues.ringHealFraction;
            if (amount <= 0f)
                return;
            // Heals with the default proc chain mask and passes true for the non-regen flag.
            health.Heal(amount, default, true);
        }

        public override void OnExit()
        {
            if (ringVisual)
            {
                // The visual is left to vanish on its own and the reference is dropped, so this
                // state no longer touches it.
                ringVisual.BeginVanish();
                ringVisual = null;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }
}
