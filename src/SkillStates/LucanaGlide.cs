/*
 * Airborne glide state, entered from the main state when CanGlide holds. It replaces normal
 * movement with a heading-and-speed model: the heading turns toward the move input, speed eases
 * toward a target, and vertical velocity eases toward a fixed sink rate. Entry and exit set the
 * animator's isGliding bool and the LucanaGlidePose component. The authority leaves the glide once
 * jump is released or the body is grounded.
 */
using LucanaMod.Survivors.Lucana.Components;
using EntityStates;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.SkillStates
{
    public class LucanaGlide : EntityStates.GenericCharacterMain
    {
        // Holding jump while airborne and falling opens a wide, floaty glide.
        public const string GlidingParam = "isGliding";

        /// <summary>
        /// Unit horizontal direction of travel. HandleMovements keeps it flat and normalised.
        /// </summary>
        private Vector3 heading;
        /// <summary>
        /// Current horizontal speed, seeded from the horizontal velocity on entry and then eased
        /// toward the target.
        /// </summary>
        private float speed;

        // The single entry rule, shared with LucanaMain.
        public static bool CanGlide(EntityStates.BaseState state)
            => state.inputBank && state.inputBank.jump.down
               && state.characterMotor && !state.characterMotor.isGrounded
               && state.characterMotor.velocity.y < 0f
               && !state.characterMotor.disableAirControlUntilCollision;

        public override void OnEnter()
        {
            base.OnEnter();

            // Carry the fall's momentum rather than snapping to walk speed.
            if (characterMotor)
            {
                Vector3 flat = characterMotor.velocity;
                flat.y = 0f;
                speed = flat.magnitude;
                // Below 1 m/s the velocity's direction is unreliable, so the facing direction is
                // used instead. For example, velocity (3, -8, 4) gives speed 5 and heading (0.6,
                // 0, 0.8).
                heading = speed > 1f
                    ? flat / speed
                    : Flat(characterDirection ? characterDirection.forward : transform.forward);
            }

            var animator = GetModelAnimator();
            if (animator)
                animator.SetBool(GlidingParam, true);
            PlayCrossfade("Body", "Glide", 0.25f);

            LucanaGlidePose.Get(modelLocator)?.SetGliding(true);
        }

        public override void OnExit()
        {
            var animator = GetModelAnimator();
            if (animator)
                animator.SetBool(GlidingParam, false);

            var pose = LucanaGlidePose.Get(modelLocator);
            if (pose)
            {
                // On death, snap the pose instead of easing it back.
                if (healthComponent && !healthComponent.alive)
                    pose.Snap();
                else
                    pose.SetGliding(false);
            }

            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && !CanGlideOn())
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Staying in has fewer conditions than entering. Downward velocity and air control are not
        /// re-checked, only that jump is held and the body is airborne.
        /// </summary>
        private bool CanGlideOn()
            => inputBank && inputBank.jump.down
               && characterMotor && !characterMotor.isGrounded;

        // Jump does nothing while gliding.
        public override void ProcessJump()
        {
        }

        public override void HandleMovements()
        {
            if (!isAuthority || !characterMotor || !characterBody)
                return;

            float dt = Time.fixedDeltaTime;
            Vector3 wish = Flat(moveVector);

            if (wish.sqrMagnitude > 0.01f)
            {
                // Maximum turn per tick in radians, scaled by input strength, so a half-pushed
                // stick turns half as fast. For example, 90 degrees per second at 50 Hz with full
                // input allows about 0.031 rad per tick.
                float maxTurn = LucanaStaticValues.glideTurnRate * Mathf.Deg2Rad * dt
                    * Mathf.Clamp01(wish.magnitude);
                heading = Vector3.RotateTowards(heading, wish.normalized, maxTurn, 0f);
                heading.y = 0f;
                heading.Normalize();
            }

            // Target speed is the body's move speed times the glide scale, never below
            // glideMinSpeed.
            float target = Mathf.Max(
                LucanaStaticValues.glideMinSpeed,
                characterBody.moveSpeed * LucanaStaticValues.glideSpeedScale);

            speed = Mathf.MoveTowards(speed, target,
                LucanaStaticValues.glideSpeedEase * dt);

            // Vertical velocity moves toward -glideSinkSpeed by at most glideCatchRate per second,
            // so a fast fall is slowed over several ticks instead of stopped at once.
            float descent = Mathf.MoveTowards(characterMotor.velocity.y,
                -LucanaStaticValues.glideSinkSpeed,
                LucanaStaticValues.glideCatchRate * dt);

            characterMotor.velocity = heading * speed + Vector3.up * descent;

            float walkSpeed = Mathf.Max(characterMotor.walkSpeed, 0.01f);
            // moveDirection is given relative to walk speed, with walk speed floored at 0.01 so
            // the division never divides by zero.
            characterMotor.moveDirection = heading * (speed / walkSpeed);
            if (characterDirection)
                characterDirection.moveVector = characterBody.shouldAim ? aimDirection : heading;
            // Sprint needs both the sprint input and movement input above half strength.
            characterBody.isSprinting = sprintInputReceived && moveVector.magnitude > 0.5f;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
