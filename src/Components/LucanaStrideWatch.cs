/*
 * Corrects a player-controlled humanoid model's stance after animation each frame and logs timed
 * stride samples. It snaps the model transform back onto its parent when it has drifted and
 * returns the hips' parent bone to its captured base pose. Then, only while the body is grounded,
 * moving, not aiming and not dying, it shifts that bone to cancel sideways hip drift and deep hip
 * drops, measured against an idle reference, and tilts it so the hips stand nearly upright. Awake
 * must find a hips bone with a parent, or LateUpdate does nothing.
 */
using UnityEngine;
using RoR2;

namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaStrideWatch : MonoBehaviour
    {
        private CharacterBody body;
        private Animator animator;
        private Transform armature;
        private Transform hips;

        /// <summary>
        /// Base pose captured in Awake. Every LateUpdate starts from it, so corrections never build
        /// up across frames.
        /// </summary>
        private Vector3 armatureBasePos;
        private Quaternion armatureBaseRot;

        /// <summary>
        /// Hip position sampled once the body has stood still for over 0.3 s. Movement offsets are
        /// measured against it.
        /// </summary>
        private Vector3 idleHipsLocal;
        private bool idleReady;
        private float idleHold;

        private bool noted;
        private bool loggedModelDrift;

        private int jogSamples;
        private int sprintSamples;
        private float sampleWait;
        private float jogTime = -1f;
        private float sprintTime = -1f;

        /// <summary>
        /// Degrees by which the target hips up-axis is turned about the model's right axis, away
        /// from world up.
        /// </summary>
        private const float KeepPitch = 3f;
        private const int SampleCount = 30;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            hips = animator ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            armature = hips ? hips.parent : null;
            if (armature)
            {
                armatureBasePos = armature.localPosition;
                armatureBaseRot = armature.localRotation;
            }
            body = GetComponentInParent<CharacterBody>();
        }

        private void LateUpdate()
        {
            if (!body || !animator || !hips || !armature) return;
            if (!body.isPlayerControlled) return;

            if (!noted)
            {
                noted = true;
                Log.Info("stride watch. isSprinting is the game bool, not a Lucana setter.");
            }

            bool dying = animator.GetCurrentAnimatorStateInfo(0).IsName("Death");

            Vector3 modelPos = transform.localPosition;
            Vector3 modelEuler = transform.localEulerAngles;
            // Drift means more than 0.02 units of offset (0.0004 squared) or more than 0.5° on any
            // Euler axis. The death state is exempt.
            if (!dying && (modelPos.sqrMagnitude > 0.0004f || EulerOff(modelEuler)))
            {
                if (!loggedModelDrift)
                {
                    loggedModelDrift = true;
                    Log.Info("stride modelTransform drift localPos=" + modelPos.ToString("0.###")
                        + " localEuler=" + modelEuler.ToString("0.#") + ". Reset to the parent.");
                }
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
            }

            // A child can't be trusted to stay, so the offsets live on the parent,
            // which no animation has a curve for.
            armature.localPosition = armatureBasePos;
            armature.localRotation = armatureBaseRot;

            // hips.localPosition is relative to the armature, so the reset above leaves it
            // unchanged and it reflects the animation alone.
            Vector3 hipsLocal = hips.localPosition;
            Vector3 hipsWorld = hips.position;

            float lean = LeanDegrees(transform.forward);
            float roll = LeanDegrees(transform.right);

            bool sprinting = body.isSprinting;
            // Moving means grounded with an input vector longer than 0.5, which is 0.25 squared.
            bool moving = body.characterMotor && body.characterMotor.isGrounded
                          && body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.25f;
            // Counts as aiming when either aim cycle parameter is more than 0.08 away from 0.5.
            bool aiming = Mathf.Abs(animator.GetFloat("aimPitchCycle") - 0.5f) > 0.08f
                          || Mathf.Abs(animator.GetFloat("aimYawCycle") - 0.5f) > 0.08f;

            // Once stillness passes 0.3 s, the idle reference refreshes every frame, and it stays
            // valid after movement resumes.
            if (!moving)
            {
                idleHold += Time.deltaTime;
                if (idleHold > 0.3f)
                {
                    idleHipsLocal = hipsLocal;
                    idleReady = true;
                }
            }
            else
            {
                idleHold = 0f;
            }

            // Called before the early return, so samples are still logged while aiming or dying.
            LogSamples(sprinting, moving, hipsLocal, hipsWorld, modelPos, modelEuler, lean, roll);

            if (dying || !moving || aiming) return;

            Vector3 pos = armatureBasePos;

            if (idleReady)
            {
                // Sideways drift beyond 0.02 is cancelled in full. Hips 0.04 right of the idle
                // reference move the armature 0.04 left.
                float drift = hipsLocal.x - idleHipsLocal.x;
                if (Mathf.Abs(drift) > 0.02f) pos.x -= drift;

                // A drop of up to 0.08 is allowed, and only the excess is lifted back. A drop of
                // -0.12 raises the armature by 0.04.
                float drop = hipsLocal.y - idleHipsLocal.y;
                if (drop < -0.08f) pos.y -= drop + 0.08f;
            }

            armature.localPosition = pos;

            // The target axis is world up turned KeepPitch degrees about the model's right. The
            // rotation that carries hips.up onto it is applied in world space, and corrections
            // under 0.4° are skipped.
            Vector3 axis = Quaternion.AngleAxis(KeepPitch, transform.right) * Vector3.up;
            Quaternion adjust = Quaternion.FromToRotation(hips.up, axis);
            if (Quaternion.Angle(Quaternion.identity, adjust) < 0.4f) return;

            armature.rotation = adjust * armature.rotation;
        }

        private void LogSamples(bool sprinting, bool moving, Vector3 hipsLocal, Vector3 hipsWorld,
                                Vector3 modelPos, Vector3 modelEuler, float pitch, float roll)
        {
            if (!moving) return;
            string mode = sprinting ? "sprint" : "jog";

            if (sprinting)
            {
                if (sprintSamples >= SampleCount) return;
                if (sprintTime < 0f) sprintTime = 0f;
            }
            else
            {
                if (jogSamples >= SampleCount) return;
                if (jogTime < 0f) jogTime = 0f;
            }

            // Both modes share the 0.1 s wait. t advances 0.1 per logged sample, so it counts
            // samples rather than elapsed time.
            sampleWait += Time.deltaTime;
            if (sampleWait < 0.1f) return;
            sampleWait = 0f;

            float t = sprinting ? sprintTime : jogTime;
            if (sprinting) { sprintTime += 0.1f; sprintSamples++; }
            else { jogTime += 0.1f; jogSamples++; }

            var clips = animator.GetCurrentAnimatorClipInfo(0);
            string clip = clips.Length > 0 && clips[0].clip ? clips[0].clip.name : "none";

            Log.Info("stride mode=" + mode
                + " t=" + t.ToString("0.0")
                + " stateClip=" + clip
                + " bodySprint=" + body.isSprinting
                + " animSprint=" + animator.GetBool("isSprinting")
                + " modelLocal=" + modelPos.ToString("0.###")
                + " modelEuler=" + modelEuler.ToString("0.#")
                + " hipsLocal=" + hipsLocal.ToString("0.###")
                + " hipsWorld=" + hipsWorld.ToString("0.###")
                + " pitch=" + pitch.ToString("0.0")
                + " roll=" + roll.ToString("0.0"));
        }

        private float LeanDegrees(Vector3 axis)
        {
            Vector3 flatAxis = Vector3.ProjectOnPlane(axis, Vector3.up);
            if (flatAxis.sqrMagnitude < 0.0001f) return 0f;
            flatAxis.Normalize();
            // Gives the hips' tilt toward the horizontal axis, in degrees. A hips up-axis tipped
            // 10° toward that axis gives 10.
            return Mathf.Asin(Mathf.Clamp(Vector3.Dot(hips.up, flatAxis), -1f, 1f)) * Mathf.Rad2Deg;
        }

        private static bool EulerOff(Vector3 euler)
        {
            // DeltaAngle wraps each reading, so 359.8° counts as -0.2° and isn't flagged.
            return Mathf.Abs(Mathf.DeltaAngle(0f, euler.x)) > 0.5f
                || Mathf.Abs(Mathf.DeltaAngle(0f, euler.y)) > 0.5f
                || Mathf.Abs(Mathf.DeltaAngle(0f, euler.z)) > 0.5f;
        }
    }
}
