/*
 * Utility burst that damages and knocks up enemies around the caster's feet and launches the
 * caster upward. The sound plays on every instance. The authority spawns the burst effect, the
 * server runs the blast, and the authority sets the upward velocity. The state then waits for
 * duration before returning to main.
 */
using EntityStates;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class SkywardPlume : BaseSkillState
    {
        public static float duration = LucanaStaticValues.skywardPlumeDuration;

        public override void OnEnter()
        {
            base.OnEnter();

            LucanaAudio.PlayOn(gameObject, LucanaAssets.starPulseClip, "lucana_skyward_plume");

            Vector3 center = characterBody ? characterBody.footPosition : transform.position;
            SpawnBurstEffect(center);

            if (NetworkServer.active)
            {
                // No falloff and no line-of-sight check, so every enemy in the radius takes full
                // damage, even behind walls. Each is pushed by baseForce plus an upward bonus
                // force, and the caster itself is never hit.
                new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = center,
                    radius = LucanaStaticValues.skywardPlumeRadius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    losType = BlastAttack.LoSType.None,
                    baseDamage = LucanaStaticValues.skywardPlumeDamageCoefficient * damageStat,
                    baseForce = LucanaStaticValues.skywardPlumeForce,
                    bonusForce = Vector3.up * LucanaStaticValues.skywardPlumeUpForce,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    damageType = DamageTypeCombo.GenericUtility,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }

            if (isAuthority && characterMotor)
            {
                // Ungrounding first stops the motor from holding the body to the ground. Only the
                // vertical velocity is replaced, so horizontal speed carries over into the launch.
                characterMotor.Motor.ForceUnground(0.1f);
                Vector3 velocity = characterMotor.velocity;
                velocity.y = LucanaStaticValues.skywardPlumeLaunchSpeed;
                characterMotor.velocity = velocity;
            }
        }

        private void SpawnBurstEffect(Vector3 origin)
        {
            // Falls back to the blink effect prefab when no plume effect has been loaded.
            var prefab = LucanaAssets.skywardPlumeEffectPrefab
                ? LucanaAssets.skywardPlumeEffectPrefab
                : LucanaAssets.blinkEffectPrefab;
            if (!prefab || !isAuthority)
                return;

            // Spawned only by the authority with the transmit flag set to true, at a scale of 8,
            // facing straight up.
            EffectManager.SpawnEffect(prefab, new EffectData
            {
                origin = origin,
                rotation = Quaternion.LookRotation(Vector3.up),
                scale = 8f
            }, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
