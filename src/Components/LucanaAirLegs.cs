/*
 * Swings a humanoid model's upper legs while it is airborne. They lean sideways and back against
 * its horizontal motion, or cross and follow the bank while gliding. Awake caches both upper-leg
 * bones. Apply runs once per frame from LateUpdate or ApplyFor. It estimates velocity from the
 * body's position change, picks targets from the animator's grounded and gliding flags, eases
 * three stored amounts toward them and adds the result onto the animated leg rotations.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public sealed class LucanaAirLegs : MonoBehaviour
    {
        /// <summary>
        /// Degrees reached when side is ±1 or back is 1; GlideCross and GlideStagger are the
        /// per-leg angles at full cross.
        /// </summary>
        private const float MaxSideSwing = 25f;
        private const float MaxBackSwing = 30f;
        private const float GlideCross = 9f;
        private const float GlideStagger = 4f;
        private const float Ease = 8f;
        private const float VelocitySmoothing = 12f;

        private static readonly int GroundedHash = Animator.StringToHash("isGrounded");
        private static readonly int GlidingHash = Animator.StringToHash("isGliding");

        private Animator animator;
        private RoR2.CharacterModel characterModel;
        private Transform leftLeg;
        private Transform rightLeg;
        private Vector3 lastPosition;
        private Vector3 velocity;
        private bool hasPosition;
        private LucanaGlidePose glidePose;
        private float side;
        private float back;
        private float cross;
        private int appliedFrame = -1;

        public static void Install(GameObject model)
        {
            if (!model || model.GetComponent<LucanaAirLegs>())
            {
                return;
            }
            model.AddComponent<LucanaAirLegs>();
        }

        public static void ApplyFor(Transform model)
        {
            var legs = model ? model.GetComponent<LucanaAirLegs>() : null;
            if (legs && legs.isActiveAndEnabled)
            {
                legs.Apply();
            }
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
            characterModel = GetComponent<RoR2.CharacterModel>();
            if (animator && animator.isHuman)
            {
                leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                rightLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            }
        }

        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            float delta = Time.deltaTime;
            if (appliedFrame == Time.frameCount || delta <= 0f)
            {
                return;
            }
            appliedFrame = Time.frameCount;
            var body = characterModel ? characterModel.body : null;
            if (!animator || !body || !leftLeg || !rightLeg)
            {
                return;
            }

            Vector3 currentPosition = body.transform.position;
            if (hasPosition)
            {
                // Velocity comes from the change in position, with vertical motion dropped, and is
                // smoothed so single-frame jumps do not jolt the legs; the first frame only
                // records a position.
                Vector3 measured = (currentPosition - lastPosition) / delta;
                measured.y = 0f;
                velocity = Vector3.Lerp(velocity, measured,
                    1f - Mathf.Exp(-VelocitySmoothing * delta));
            }
            lastPosition = currentPosition;
            hasPosition = true;

            float targetSide = 0f;
            float targetBack = 0f;
            float targetCross = 0f;
            if ((!body.healthComponent || body.healthComponent.alive) && !animator.GetBool(GroundedHash))
            {
                if (animator.GetBool(GlidingHash))
                {
                    if (!glidePose)
                    {
                        glidePose = GetComponent<LucanaGlidePose>();
                    }
                    // The bank from LucanaGlidePose, fetched once and kept, is clamped to ±1 and
                    // negated so the legs swing opposite to it; without that component side eases
                    // to 0.
                    targetSide = glidePose ? -Mathf.Clamp(glidePose.Bank, -1f, 1f) : 0f;
                    targetCross = 1f;
                }
                else
                {
                    // Dividing by moveSpeed, at least 1, gives velocity as a fraction of run
                    // speed. Example: backing off at full speed gives local.z = -1, so back is 1
                    // and the legs swing 30°; drifting right at half speed gives side 0.5, a 12.5°
                    // swing.
                    Vector3 local = transform.InverseTransformDirection(velocity)
                        / Mathf.Max(body.moveSpeed, 1f);
                    targetSide = Mathf.Clamp(local.x, -1f, 1f);
                    // Only backward motion counts; forward motion clamps to 0.
                    targetBack = Mathf.Clamp(-local.z, 0f, 1f);
                }
            }

            float ease = 1f - Mathf.Exp(-Ease * delta);
            side = Mathf.Lerp(side, targetSide, ease);
            back = Mathf.Lerp(back, targetBack, ease);
            cross = Mathf.Lerp(cross, targetCross, ease);
            // back and cross only ease between values of 0 or more, so only side needs Abs.
            if (Mathf.Abs(side) < 0.002f && back < 0.002f && cross < 0.002f)
            {
                return;
            }

            Vector3 fore = transform.forward;
            Vector3 lateral = transform.right;
            Quaternion swing = Quaternion.AngleAxis(-side * MaxSideSwing, fore)
                * Quaternion.AngleAxis(-back * MaxBackSwing, lateral);
            // crossed and counter are mirror images: at full cross the left leg turns +9° about
            // forward and -4° about right, and the right leg the opposite.
            Quaternion crossed = Quaternion.AngleAxis(cross * GlideCross, fore)
                * Quaternion.AngleAxis(-cross * GlideStagger, lateral);
            Quaternion counter = Quaternion.AngleAxis(-cross * GlideCross, fore)
                * Quaternion.AngleAxis(cross * GlideStagger, lateral);
            // Swings are premultiplied onto the animated pose, which is why Apply refuses to run
            // twice in one frame.
            leftLeg.rotation = swing * crossed * leftLeg.rotation;
            rightLeg.rotation = swing * counter * rightLeg.rotation;
        }
    }
}
