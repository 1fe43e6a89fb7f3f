/*
 * Attaches one pose component per model through Get, which also binds the locator and health.
 * SetGliding switches the target and enables the component, and Snap drops the pose at once.
 * LateUpdate eases pitch toward the glide pitch and roll toward a bank derived from the smoothed
 * horizontal turn rate. Once gliding stops and both angles settle near zero, it hands the
 * transform back and disables itself.
 */
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    // Procedural gliding pose applied to the model transform. While the pose is held
    // the model locator's automatic update is suspended, and every LateUpdate the
    // anchor's position and rotation are re-applied before pitch and roll are added.
    //
    // The rotation is pivoted at the height of the model's hips bone, directly above
    // the model origin, rather than on the feet.
    public sealed class LucanaGlidePose : MonoBehaviour
    {
        private const float PoseEase = 6f;
        private const float TurnSmoothing = 8f;
        private const float PivotHeight = 1f;
        private bool gliding;
        private float pitch, roll, turnRate;
        private Vector3 lastPosition;
        private float lastYaw;
        private bool hasYaw;
        private Vector3 pivot;
        private ModelLocator locator;
        private bool ownsTransform, locatorAutoUpdate;
        private HealthComponent health;
        /// <summary>
        /// Roll always lies within ±glideMaxBank, so this normalizes it to the range -1..1.
        /// </summary>
        public float Bank => roll / LucanaStaticValues.glideMaxBank;

        public static LucanaGlidePose Get(ModelLocator modelLocator)
        {
            var model = modelLocator ? modelLocator.modelTransform : null;
            if (!model) return null;
            var pose = model.GetComponent<LucanaGlidePose>();
            if (!pose) pose = model.gameObject.AddComponent<LucanaGlidePose>();
            // The locator and health are rebound on every call, even when the component already
            // existed.
            pose.locator = modelLocator;
            pose.health = modelLocator.GetComponent<HealthComponent>();
            return pose;
        }

        private Transform Anchor()
        {
            if (!locator) return null;
            return locator.modelBaseTransform ? locator.modelBaseTransform : locator.transform;
        }

        public void SetGliding(bool value)
        {
            gliding = value;
            // Clearing the heading history and position prevents a turn being read from stale data
            // on the first frame after switching.
            hasYaw = false;
            turnRate = 0f;
            var anchor = Anchor();
            lastPosition = anchor ? anchor.position : transform.position;
            // Stays enabled after gliding stops so LateUpdate can ease the pose back to neutral.
            enabled = true;
        }

        public void Snap()
        {
            gliding = false;
            pitch = roll = turnRate = 0f;
            Release();
            enabled = false;
        }

        private void TakeTransform()
        {
            // The guard keeps repeated calls from overwriting the saved setting with false.
            if (ownsTransform) return;
            if (locator)
            {
                locatorAutoUpdate = locator.autoUpdateModelTransform;
                locator.autoUpdateModelTransform = false;
            }
            ownsTransform = true;
        }

        private void Release()
        {
            if (!ownsTransform) return;
            var anchor = Anchor();
            // Restores the untilted anchor pose before automatic updates resume, so no tilt
            // lingers.
            if (anchor) transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            if (locator) locator.autoUpdateModelTransform = locatorAutoUpdate;
            ownsTransform = false;
        }

        private void OnDisable() { Release(); }

        private void Awake()
        {
            // Pivot at the hips' height, directly above the model origin.
            var animator = GetComponent<Animator>();
            var hips = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            pivot = hips ? transform.InverseTransformPoint(hips.position) : Vector3.up * PivotHeight;
            pivot.x = 0f;
            pivot.z = 0f;
            if (pivot.y <= 0.1f) pivot.y = PivotHeight;
        }

        private void LateUpdate()
        {
            if ((health && !health.alive) || !locator) { Snap(); return; }
            float dt = Time.deltaTime;
            // Skipping a zero dt avoids dividing by it in the turn rate.
            if (dt <= 0f) return;
            float targetPitch = 0f, targetRoll = 0f;
            if (gliding)
            {
                var anchor = Anchor();
                var position = anchor ? anchor.position : transform.position;
                var delta = position - lastPosition;
                lastPosition = position;
                delta.y = 0f;
                // Ignores horizontal moves under 1 mm so heading noise while nearly still does not
                // register as turning.
                if (delta.sqrMagnitude > 1e-6f)
                {
                    float yaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                    if (hasYaw)
                    {
                        // DeltaAngle wraps across ±180. For example, 170° to -170° is 20°, which
                        // over 0.02 s gives 1000°/s before smoothing.
                        float instantaneous = Mathf.DeltaAngle(lastYaw, yaw) / dt;
                        turnRate = Mathf.Lerp(turnRate, instantaneous, 1f - Mathf.Exp(-TurnSmoothing * dt));
                    }
                    lastYaw = yaw;
                    hasYaw = true;
                }
                targetPitch = LucanaStaticValues.glidePitch;
                // Roll takes the opposite sign of the turn rate, clamped to the maximum bank.
                targetRoll = Mathf.Clamp(-turnRate * LucanaStaticValues.glideBankPerTurn, -LucanaStaticValues.glideMaxBank, LucanaStaticValues.glideMaxBank);
            }
            // Easing is frame-rate independent. At 60 fps, amount = 1−e^−0.1 ≈ 0.095 per frame.
            float amount = 1f - Mathf.Exp(-PoseEase * dt);
            pitch = Mathf.Lerp(pitch, targetPitch, amount);
            roll = Mathf.Lerp(roll, targetRoll, amount);
            if (!gliding && Mathf.Abs(pitch) < 0.05f && Mathf.Abs(roll) < 0.05f)
            {
                pitch = roll = 0f;
                Release();
                enabled = false;
                return;
            }
            var anchorTransform = Anchor();
            if (!anchorTransform) return;
            TakeTransform();
            // Automatic updates are off, so the anchor pose must be copied in every frame before
            // the tilt is added.
            transform.SetPositionAndRotation(anchorTransform.position, anchorTransform.rotation);
            var origin = transform.rotation;
            var atPivot = transform.TransformPoint(pivot);
            var turn = Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.AngleAxis(pitch, Vector3.right);
            transform.rotation = origin * turn;
            // Rotating about the origin moves the hips, so shifting by the pivot's world
            // displacement keeps the hips fixed in place.
            transform.position += atPivot - transform.TransformPoint(pivot);
        }
    }
}
