/*
 * Primary attack that throws a fan of knives. OnEnter fills the base projectile state's fields
 * from LucanaStaticValues before calling base.OnEnter. FireProjectile replaces the base single
 * shot with plumeKnivesCount projectiles spread evenly across a 20-degree yaw arc. The launch
 * sound plays on every instance, while only the authority spawns projectiles, each passing through
 * ModifyProjectileInfo to be tagged as primary damage.
 */
using LucanaMod.Survivors.Lucana.Components;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class PlumeKnives : EntityStates.GenericProjectileBaseState
    {
        public override void OnEnter()
        {
            // These fields are assigned before base.OnEnter so the base state reads these values
            // rather than its defaults.
            projectilePrefab = LucanaAssets.plumeKnivesProjectilePrefab;
            // No sound string is set; PlayVolleySound plays its own clip instead.
            attackSoundString = null;
            baseDuration = LucanaStaticValues.plumeKnivesBaseDuration;
            baseDelayBeforeFiringProjectile = 0f;
            damageCoefficient = LucanaStaticValues.plumeKnivesDamageCoefficient;
            force = 40f;
            projectilePitchBonus = 0f;
            minSpread = 0f;
            maxSpread = 0f;
            recoilAmplitude = 0.5f;
            bloom = 1f;
            base.OnEnter();
        }

        public override void FireProjectile()
        {
            PlayVolleySound();

            // The sound above plays on every instance, but only the authority spawns projectiles.
            if (!isAuthority)
                return;

            if (!projectilePrefab || !ProjectileManager.instance)
            {
                Log.Error("Plume Knives fire skipped. prefab=" + (projectilePrefab ? projectilePrefab.name : "null"));
                return;
            }

            Ray aimRay = ModifyProjectileAimRay(GetAimRay());
            bool crit = RollCrit();
            int count = LucanaStaticValues.plumeKnivesCount;
            float spread = 10f;
            Quaternion baseRotation = Util.QuaternionSafeLookRotation(aimRay.direction);
            float fireDamage = damageCoefficient * damageStat;
            // ProjectileSimple is read only for the log line. Knives keep the prefab's own speed
            // because speedOverride is -1.
            var projectileCheck = projectilePrefab.GetComponent<ProjectileSimple>();
            float desiredForwardSpeed = projectileCheck ? projectileCheck.desiredForwardSpeed : 0f;
            float projectileLifetime = projectileCheck ? projectileCheck.lifetime : 0f;
            Log.Info("Plume Knives fire prefab=" + projectilePrefab.name
                + " count=" + count
                + " damage=" + fireDamage.ToString("0.##")
                + " speed=" + desiredForwardSpeed.ToString("0.##")
                + " lifetime=" + projectileLifetime.ToString("0.###"));

            for (int i = 0; i < count; i += 1)
            {
                // Evenly spaced yaw from -10 to +10 degrees. With 5 knives the angles are -10, -5,
                // 0, 5 and 10; a single knife flies straight.
                float yaw = count == 1 ? 0f : Mathf.Lerp(-spread, spread, i / (float)(count - 1));
                var info = new FireProjectileInfo
                {
                    projectilePrefab = projectilePrefab,
                    position = aimRay.origin,
                    rotation = baseRotation * Quaternion.Euler(0f, yaw, 0f),
                    owner = gameObject,
                    damage = fireDamage,
                    force = force,
                    crit = crit,
                    damageColorIndex = DamageColorIndex.Void,
                    speedOverride = -1f,
                    fuseOverride = -1f
                };

                // Called by hand because this override builds and fires its own projectiles.
                ModifyProjectileInfo(ref info);
                ProjectileManager.instance.FireProjectile(info);
            }
        }

        private void PlayVolleySound()
        {
            AudioClip clip = LucanaAssets.plumeKnivesClip;
            if (!clip)
                return;

            Ray aimRay = ModifyProjectileAimRay(GetAimRay());
            // Falls back to the body's forward direction if the aim direction is near zero length.
            Vector3 direction = aimRay.direction.sqrMagnitude > 0.0001f ? aimRay.direction.normalized : transform.forward;
            float muzzleSpeed = LucanaStaticValues.plumeKnivesSpeed;
            if (projectilePrefab)
            {
                var projectile = projectilePrefab.GetComponent<ProjectileSimple>();
                // The prefab's speed is used only when it is above 1; otherwise plumeKnivesSpeed
                // is used.
                if (projectile && projectile.desiredForwardSpeed > 1f)
                    muzzleSpeed = projectile.desiredForwardSpeed;
            }

            LucanaAudio.Launch(aimRay.origin, direction, muzzleSpeed, clip, "lucana_plume_knives");
        }

        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
            // Applied after the base adjustments, so every knife is always tagged as generic
            // primary damage.
            fireProjectileInfo.damageTypeOverride = DamageTypeCombo.GenericPrimary;
        }

        public override void PlayAnimation(float duration)
        {
            // The duration argument is ignored; this.duration is passed as the playback length.
            if (GetModelAnimator())
                PlayCrossfade("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", this.duration, 0.1f);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
