using EntityStates;
using LucanaMod.Survivors.Lucana;
using RoR2;
using RoR2.Skills;
using RoR2.Projectile;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    //basic projectile skill. clicking the skill button will throw a chakram in the direction of your aim
    public class ChakramManifesting : GenericProjectileBaseState
    {
        public static float BaseDuration = LucanaStaticValues.chakramBaseDuration;

        public static float BaseDelayDuration = 0f;
        public static float DamageCoefficient = LucanaStaticValues.chakramDamageCoefficient;

        /// <summary>
        /// Fields are set before base.OnEnter, because the base state reads them when it starts.
        /// </summary>
        public override void OnEnter()
        {
            // Null here if asset setup failed during survivor init.
            projectilePrefab = LucanaAssets.chakramProjectilePrefab;

            attackSoundString = null;

            baseDuration = BaseDuration;

            baseDelayBeforeFiringProjectile = BaseDelayDuration; // delays the spawning of the projectile. if you have a fire animation of 0.2 seconds for a certain attack and want the bullet to spawn when the gun seems to be shooting instead of right when the animation begins, add a delay

            damageCoefficient = DamageCoefficient;
            force = 100f;

            projectilePitchBonus = 0f;
            // Zero spread means every disc flies straight along the aim ray.
            minSpread = 0f;
            maxSpread = 0f;
            recoilAmplitude = 0.5f; // how much recoil do you want before firing
            bloom = 1;

            base.OnEnter();
        }

        public override void FireProjectile()
        {
            // Logs the prefab, ghost, mesh, material and shader names on every throw; each missing
            // one shows as "null".
            ProjectileController chakramController = projectilePrefab ? projectilePrefab.GetComponent<ProjectileController>() : null;
            GameObject chakramGhost = chakramController ? chakramController.ghostPrefab : null;
            Material chakramMaterial = Lucana.Components.LucanaChakramDisc.SharedMaterial;
            Log.Debug("Chakram shot prefab=" + (projectilePrefab ? projectilePrefab.name : "null")
                + " ghost=" + (chakramGhost ? chakramGhost.name : "null")
                + " mesh=" + (Lucana.Components.LucanaChakramDisc.SharedMesh ? Lucana.Components.LucanaChakramDisc.SharedMesh.name : "null")
                + " material=" + (chakramMaterial ? chakramMaterial.name : "null")
                + " shader=" + (chakramMaterial && chakramMaterial.shader ? chakramMaterial.shader.name : "null")
                + " voices=" + Components.LucanaWaveOut.ActiveVoices);
            // Her own throw sound, played from the aim origin.
            Ray throwRay = GetAimRay();
            Components.LucanaAudio.Launch(throwRay.origin, throwRay.direction, LucanaStaticValues.chakramSpeed,
                LucanaAssets.chakramThrowClip, "lucana_attack_chakram");
            // The throw sound is started before base.FireProjectile spawns the disc.
            base.FireProjectile();
        }

        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo)
        {
            base.ModifyProjectileInfo(ref fireProjectileInfo);
            // Marks the disc's damage as primary-skill damage in place of the base state's type.
            fireProjectileInfo.damageTypeOverride = DamageTypeCombo.GenericPrimary;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // The throw can be cut off only by states above Skill priority.
            return InterruptPriority.Skill;
        }
        public override void PlayAnimation(float duration)
        {
            if (GetModelAnimator())
            {
                PlayCrossfade("Gesture, Override", "ThrowBomb", "ThrowBomb.playbackRate", this.duration, 0.1f);
            }
        }
    }
}
