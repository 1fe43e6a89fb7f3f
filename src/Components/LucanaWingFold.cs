/*
 * Drives two wing-closing blendshapes on each child skinned mesh that has them, folding the wings
 * while the animator reports grounded, moving and not gliding, less so as sprintBlend rises. Awake
 * caches humanoid arm bones and OnEnable collects the mesh targets. Each LateUpdate, after
 * animation has posed the bones, eases a weight toward that target, measures how far each
 * upper-to-lower arm points along the model's forward, subtracts a slowly tracked center, and
 * writes the resulting 0 to 100 blendshape weights.
 */
using System.Collections.Generic;
using LucanaMod.Modules;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components {
    // Blendshapes of the body mesh, not bone rotations.
    public sealed class LucanaWingFold : MonoBehaviour {
        private const string LeftShape = "Wing_Close_L";
        private const string RightShape = "Wing_Close_R";
        /// <summary>
        /// Fold weight when the swing sits exactly at its center.
        /// </summary>
        private const float BaseFold = 55f;
        // Amplitude at the peak of the forward swing.
        private const float SwingFold = 30f;
        // Forward component used as full swing.
        private const float SwingRange = 0.35f;
        /// <summary>
        /// Exponential easing rate; at 60 fps each frame closes 1 − e^(−8/60) ≈ 12.5% of the gap to
        /// the target.
        /// </summary>
        private const float Ease = 8f;

        private static readonly int GroundedHash = Animator.StringToHash("isGrounded");
        private static readonly int MovingHash = Animator.StringToHash("isMoving");
        private static readonly int GlidingHash = Animator.StringToHash("isGliding");
        private static readonly int SprintBlendHash = Animator.StringToHash("sprintBlend");

        private struct Target {
            public SkinnedMeshRenderer renderer;
            public int left;
            public int right;
        }

        private readonly List<Target> targets = new List<Target>();
        private Animator animator;
        private Transform leftArm;
        private Transform leftForearm;
        private Transform rightArm;
        private Transform rightForearm;
        private float weight;
        /// <summary>
        /// Starts true so a model that never folds never has its shapes written.
        /// </summary>
        private bool cleared = true;
        // Fold is swing minus its own slow average, so the resting wing
        // angle and gentle drift stay still and only the oscillation shows.
        private const float CenterSmoothing = 1.5f;
        private float leftCenter;
        private float rightCenter;
        /// <summary>
        /// The first frame seeds both centers with the current swing so the fold does not start
        /// from a jump.
        /// </summary>
        private bool hasCenter;

        /// <summary>
        /// Does nothing for a missing or destroyed model or one that already has the component.
        /// </summary>
        public static void Install(GameObject model) {
            if (!model || model.GetComponent<LucanaWingFold>()) {
                return;
            }
            model.AddComponent<LucanaWingFold>();
        }

        /// <summary>
        /// Bones are looked up only on a humanoid animator; otherwise they stay null, Swing returns
        /// 0 and the fold stays at BaseFold times the weight.
        /// </summary>
        private void Awake() {
            animator = GetComponent<Animator>();
            if (animator && animator.isHuman) {
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            }
        }

        /// <summary>
        /// Rebuilt on every enable and includes inactive children; a mesh with only one of the two
        /// shapes is kept, its missing index of -1 skipped by Write.
        /// </summary>
        private void OnEnable() {
            targets.Clear();
            SkinnedMeshRenderer[] meshes = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++) {
                Mesh mesh = meshes[i].sharedMesh;
                if (!mesh) {
                    continue;
                }
                int left = mesh.GetBlendShapeIndex(LeftShape);
                int right = mesh.GetBlendShapeIndex(RightShape);
                if (left < 0 && right < 0) {
                    continue;
                }
                targets.Add(new Target { renderer = meshes[i], left = left, right = right });
            }
            if (targets.Count == 0) {
                Log.Warning("LucanaWingFold found no mesh with " + LeftShape + "/" + RightShape);
            }
        }

        private void LateUpdate() {
            float dt = Time.deltaTime;
            // A zero delta, as while paused, skips the frame entirely.
            if (!animator || targets.Count == 0 || dt <= 0f) {
                return;
            }
            float target = 0f;
            if (animator.GetBool(GroundedHash) && animator.GetBool(MovingHash)
                && !animator.GetBool(GlidingHash)) {
                // sprintBlend 0 gives a full fold target of 1, 0.5 gives 0.5, and 1 or more gives
                // 0.
                target = 1f - Mathf.Clamp01(animator.GetFloat(SprintBlendHash));
            }
            weight = Mathf.Lerp(weight, target, 1f - Mathf.Exp(-Ease * dt));
            float leftSwing = Swing(leftArm, leftForearm);
            float rightSwing = Swing(rightArm, rightForearm);
            if (!hasCenter) {
                leftCenter = leftSwing;
                rightCenter = rightSwing;
                hasCenter = true;
            }
            float amount = 1f - Mathf.Exp(-CenterSmoothing * dt);
            leftCenter = Mathf.Lerp(leftCenter, leftSwing, amount);
            rightCenter = Mathf.Lerp(rightCenter, rightSwing, amount);
            if (weight < 0.001f) {
                // Zero once, then leave the shapes alone so other components
                // on the model can own them.
                if (!cleared) {
                    Write(0f, 0f);
                }
                cleared = true;
                return;
            }
            cleared = false;
            Write(Fold(leftSwing - leftCenter), Fold(rightSwing - rightCenter));
        }

        /// <summary>
        /// A forward offset opens the wing: offset 0.175 gives delta 0.5 and 55 − 15 = 40; offsets
        /// at or beyond ±0.35 give 25 or 85, then all are scaled by the weight.
        /// </summary>
        private float Fold(float swing) {
            float delta = Mathf.Clamp(swing / SwingRange, -1f, 1f);
            return weight * Mathf.Clamp(BaseFold - delta * SwingFold, 0f, 100f);
        }

        /// <summary>
        /// Dot product of the normalized upper-arm direction with the model's forward, from -1 to
        /// 1; the negated comparison returns 0 for a near-zero or NaN length.
        /// </summary>
        private float Swing(Transform arm, Transform forearm) {
            if (!arm || !forearm) {
                return 0f;
            }
            Vector3 bone = forearm.position - arm.position;
            if (!(bone.sqrMagnitude > 0.00000001f)) {
                return 0f;
            }
            return Vector3.Dot(bone.normalized, transform.forward);
        }

        /// <summary>
        /// Renderers destroyed since OnEnable are skipped.
        /// </summary>
        private void Write(float left, float right) {
            for (int i = 0; i < targets.Count; i++) {
                Target target = targets[i];
                if (!target.renderer) {
                    continue;
                }
                if (target.left >= 0) {
                    target.renderer.SetBlendShapeWeight(target.left, left);
                }
                if (target.right >= 0) {
                    target.renderer.SetBlendShapeWeight(target.right, right);
                }
            }
        }
    }
}
