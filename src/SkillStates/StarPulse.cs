/*
 * Skill state for a short dash. On entry it hides the model and hurtboxes, grants a server-side
 * timed invincibility buff and picks a direction. Each physics tick moves the body along that
 * direction through root motion until the duration ends. On exit it plays an end sound, spawns a
 * second effect and restores visibility and hurtboxes. The counters raised in OnEnter are lowered
 * in OnExit, so each entry needs exactly one matching exit.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LucanaMod.Survivors.Lucana.Components;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class StarPulse : BaseSkillState
    {
        public static float duration = LucanaStaticValues.starPulseDuration;
        public static float distance = LucanaStaticValues.starPulseDistance;
        public static float invulnerabilityDuration = LucanaStaticValues.starPulseInvulnerabilityDuration;

        public static string beginSoundString = "Play_huntress_shift_mini_blink";
        public static string endSoundString = "Play_huntress_shift_end";

        private Vector3 blinkVector;
        private CharacterModel characterModel;
        private HurtBoxGroup hurtboxGroup;

        public override void OnEnter()
        {
            base.OnEnter();

            LucanaAudio.PlayOn(gameObject, LucanaAssets.starPulseClip, "lucana_star_pulse");

            var modelTransform = GetModelTransform();
            if (modelTransform)
            {
                characterModel = modelTransform.GetComponent<CharacterModel>();
                hurtboxGroup = modelTransform.GetComponent<HurtBoxGroup>();
            }

            if (characterModel)
            {
                // These are counters rather than flags, so other sources hiding the model or
                // hurtboxes stay in effect; each increment is undone in OnExit.
                characterModel.invisibilityCount++;
            }
            if (hurtboxGroup)
            {
                hurtboxGroup.hurtBoxesDeactivatorCounter++;
            }

            blinkVector = GetBlinkVector();
            CreateBlinkEffect(Util.GetCorePosition(gameObject));

            if (NetworkServer.active)
            {
                // The buff is added on the server only, and its length is set apart from the dash
                // duration.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, invulnerabilityDuration);
            }
        }

        private Vector3 GetBlinkVector()
        {
            // Held movement input sets the direction; with none the dash follows
            // characterDirection's facing, or the transform's forward if that is absent.
            if (inputBank && inputBank.moveVector != Vector3.zero)
            {
                return inputBank.moveVector.normalized;
            }

            if (!characterDirection)
            {
                return transform.forward;
            }

            return characterDirection.forward;
        }

        private void CreateBlinkEffect(Vector3 origin)
        {
            if (!LucanaAssets.blinkEffectPrefab)
            {
                return;
            }

            EffectData effectData = new EffectData
            {
                rotation = Util.QuaternionSafeLookRotation(blinkVector),
                origin = origin,
            };

            EffectManager.SpawnEffect(LucanaAssets.blinkEffectPrefab, effectData, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (characterMotor && characterDirection)
            {
                // Velocity is zeroed every tick so built-up speed, gravity included, does not add
                // to the dash. Speed is distance / duration: for example 10 units over 0.2 s is 50
                // per second, or 1 unit per tick at a 0.02 s fixed step.
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion += blinkVector * (distance / duration * Time.fixedDeltaTime);
            }

            // Only the authority ends the state; the motion runs on every instance executing it.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // The end sound and effect are skipped while the state machine is being destroyed, but
            // the counters are restored either way.
            if (!outer.destroying)
            {
                Util.PlaySound(endSoundString, gameObject);
                CreateBlinkEffect(Util.GetCorePosition(gameObject));
            }

            if (characterModel)
            {
                characterModel.invisibilityCount--;
            }
            if (hurtboxGroup)
            {
                hurtboxGroup.hurtBoxesDeactivatorCounter--;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Nothing below Death priority can interrupt the dash.
            return InterruptPriority.Death;
        }
    }
}
