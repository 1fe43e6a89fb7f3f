/*
 * Turns the spine, chest, neck and head of a humanoid model toward the body's aim direction after
 * the animator has posed it. Awake caches the five bone transforms once. Apply runs from
 * LateUpdate or from ApplyFor. It eases stored yaw and pitch toward targets read from the input
 * bank, then adds that twist on top of each bone's animated rotation, split by fixed shares.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public sealed class LucanaAimTwist : MonoBehaviour
    {
        private const float YawRange = 80f;
        private const float PitchRange = 60f;
        /// <summary>
        /// Aim more than this many degrees to either side, such as behind the model, drops the
        /// target back to zero instead of clamping it to YawRange.
        /// </summary>
        private const float GiveUpYaw = 115f;
        private const float Ease = 10f;

        private static readonly HumanBodyBones[] Bones =
        {
            HumanBodyBones.Spine,
            HumanBodyBones.Chest,
            HumanBodyBones.UpperChest,
            HumanBodyBones.Neck,
            HumanBodyBones.Head,
        };

        /// <summary>
        /// Share of the total yaw and pitch given to each entry of Bones, in the same order; each
        /// row adds up to 1.
        /// </summary>
        private static readonly float[] YawShare = { 0.3f, 0.3f, 0.2f, 0.05f, 0.15f };
        private static readonly float[] PitchShare = { 0.1f, 0.2f, 0.2f, 0.15f, 0.35f };
        private static readonly int GlidingHash = Animator.StringToHash("isGliding");

        private Animator animator;
        private RoR2.CharacterModel characterModel;
        private Transform[] bones;
        private float yaw;
        private float pitch;
        private int appliedFrame = -1;

        public static void Install(GameObject model)
        {
            if (!model || model.GetComponent<LucanaAimTwist>())
            {
                return;
            }
            model.AddComponent<LucanaAimTwist>();
        }

        /// <summary>
        /// Lets other code apply the twist on demand; the frame guard in Apply then makes the
        /// LateUpdate call do nothing that frame.
        /// </summary>
        public static void ApplyFor(Transform model)
        {
            var twist = model ? model.GetComponent<LucanaAimTwist>() : null;
            if (twist && twist.isActiveAndEnabled)
            {
                twist.Apply();
            }
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
            characterModel = GetComponent<RoR2.CharacterModel>();
            bones = new Transform[Bones.Length];
            if (animator && animator.isHuman)
            {
                for (int i = 0; i < Bones.Length; i++)
                {
                    bones[i] = animator.GetBoneTransform(Bones[i]);
                }
            }
        }

        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            // The twist is multiplied onto the bone's current rotation, so a second pass in one
            // frame would double it; a zero delta, as when paused, also skips.
            if (appliedFrame == Time.frameCount || Time.deltaTime <= 0f)
            {
                return;
            }
            appliedFrame = Time.frameCount;

            var body = characterModel ? characterModel.body : null;
            var input = body ? body.inputBank : null;
            if (!animator || !input)
            {
                return;
            }

            float targetYaw = 0f;
            float targetPitch = 0f;
            if ((!body.healthComponent || body.healthComponent.alive) && !animator.GetBool(GlidingHash))
            {
                Vector3 local = transform.InverseTransformDirection(input.aimDirection);
                // Example: aim 100° to the right is under GiveUpYaw and clamps to 80°; aim 130°
                // sets both targets to 0.
                float aimYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                if (Mathf.Abs(aimYaw) <= GiveUpYaw)
                {
                    targetYaw = Mathf.Clamp(aimYaw, -YawRange, YawRange);
                    targetPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg,
                        -PitchRange, PitchRange);
                }
            }

            // Frame-rate independent easing: at 60 fps ease is about 0.15, so each frame closes
            // 15% of the gap.
            float ease = 1f - Mathf.Exp(-Ease * Time.deltaTime);
            yaw = Mathf.Lerp(yaw, targetYaw, ease);
            pitch = Mathf.Lerp(pitch, targetPitch, ease);
            if (Mathf.Abs(yaw) < 0.05f && Mathf.Abs(pitch) < 0.05f)
            {
                return;
            }

            Vector3 upAxis = transform.up;
            float twisted = 0f;
            float yawWeight = 0f;
            float pitchWeight = 0f;
            for (int i = 0; i < bones.Length; i++)
            {
                // Weights are added before the missing-bone check, so an absent bone's share
                // carries to the next bone that exists; a missing Head's share is lost.
                yawWeight += YawShare[i];
                pitchWeight += PitchShare[i];
                var bone = bones[i];
                if (!bone)
                {
                    continue;
                }

                // twisted is the yaw applied so far down the chain, so each bone's pitch axis is
                // the model's right axis turned to match the bones above it.
                twisted += yaw * yawWeight;
                Vector3 pitchAxis = Quaternion.AngleAxis(twisted, upAxis) * transform.right;
                bone.rotation = Quaternion.AngleAxis(pitch * pitchWeight, pitchAxis)
                    * Quaternion.AngleAxis(yaw * yawWeight, upAxis)
                    * bone.rotation;

                yawWeight = 0f;
                pitchWeight = 0f;
            }
        }
    }
}
