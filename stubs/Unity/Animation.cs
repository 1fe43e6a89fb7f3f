// Stand-in for Unity's animation types (UnityEngine): an Animator that holds parameters, layers and played states, and a humanoid bone map; no clips are sampled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftEye, RightEye, UpperChest, LastBone
    }

    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorUpdateMode { Normal }

    public class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public struct AnimatorStateInfo
    {
        internal string layerName, stateName;

        public bool IsName(string name) => stateName != null && (name == stateName || name == layerName + "." + stateName);
    }

    public class Animator : Behaviour
    {
        private class Layer
        {
            public float weight = 1f;
            public string state, previous;
            public float fadeEnd;
        }

        // Set by the AssetBundle stand-in from the placeholder bundle.
        internal string[] layerNames = { "Base Layer" };
        internal HashSet<string> stateNames = new HashSet<string>();
        private Layer[] layers;
        private Dictionary<int, float> parameters = new Dictionary<int, float>();
        private Avatar boneAvatar;
        private Transform[] bones;
        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;

        public bool isHuman => avatar && avatar.isHuman;
        /// <summary>
        /// Unity's humanScale depends on the avatar; this stub always gives 1, for any avatar and
        /// for none.
        /// </summary>
        public float humanScale => 1f;
        public int layerCount => layerNames.Length;

        // Stable name hash (FNV-1a).
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        // The animator's clock: engine time.
        private float Now => Time.time;

        // The engine's animation pass, between Update and LateUpdate. With no clips to sample, the
        // animated pose is the avatar's reference pose: human bone rotations and the hips position.
        private void Update() => WritePose();

        private void WritePose()
        {
            if (!isHuman)
            {
                return;
            }
            Transform[] found = Bones();
            foreach (var pair in avatar.human)
            {
                Transform bone = found[(int)pair.Key];
                if (bone && avatar.skeleton.TryGetValue(pair.Value, out SkeletonBone rest))
                {
                    bone.localRotation = rest.rotation;
                    if (pair.Key == HumanBodyBones.Hips)
                    {
                        bone.localPosition = rest.position;
                    }
                }
            }
        }

        private Transform[] Bones()
        {
            if (bones == null || boneAvatar != avatar)
            {
                bones = new Transform[(int)HumanBodyBones.LastBone];
                foreach (var pair in avatar.human)
                {
                    bones[(int)pair.Key] = FindBone(transform, pair.Value);
                }
                boneAvatar = avatar;
            }
            return bones;
        }

        private Layer L(int index)
        {
            if (layers == null || layers.Length != layerNames.Length)
            {
                layers = new Layer[layerNames.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    layers[i] = new Layer();
                }
            }
            // Any negative index falls to the base layer, and an index past the layer count
            // throws.
            return layers[index < 0 ? 0 : index];
        }

        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => GetFloat(id) != 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => parameters[id] = value ? 1f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => parameters[id] = value;

        // Eases toward the value, about 63% of the way per dampTime.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            parameters[id] = dampTime <= 0f ? value : current + (value - current) * (1f - Mathf.Exp(-deltaTime / dampTime));
        }

        public int GetLayerIndex(string layerName) => Array.IndexOf(layerNames, layerName);
        public string GetLayerName(int layerIndex) => layerNames[layerIndex];
        public float GetLayerWeight(int layerIndex) => L(layerIndex).weight;
        public void SetLayerWeight(int layerIndex, float weight) => L(layerIndex).weight = weight;

        /// <summary>
        /// The layer index is ignored here, so a state the bundle listed matches on every layer,
        /// while Unity checks only the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID)
        {
            foreach (string state in stateNames)
            {
                if (StringToHash(state) == stateID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With the default layer of -1 this stub always uses the base layer, whereas Unity plays
        /// the first layer that holds the named state.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1)
        {
            Layer l = L(layer);
            l.previous = l.state;
            l.state = stateName;
            l.fadeEnd = Now + fixedTransitionDuration;
        }

        // Stand-in member for tests: the state last played or crossfaded to on the layer.
        public string GetStateName(int layerIndex) => L(layerIndex).state;

        public bool IsInTransition(int layerIndex) => L(layerIndex).previous != null && Now < L(layerIndex).fadeEnd;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Layer l = L(layerIndex);
            return Info(layerIndex, IsInTransition(layerIndex) ? l.previous : l.state);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => IsInTransition(layerIndex) ? Info(layerIndex, L(layerIndex).state) : default;

        private AnimatorStateInfo Info(int layerIndex, string state) => new AnimatorStateInfo
        {
            layerName = layerNames[Math.Max(layerIndex, 0)],
            stateName = state
        };

        // The placeholder models have no clips.
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return isHuman && humanBoneId < HumanBodyBones.LastBone ? Bones()[(int)humanBoneId] : null;
        }

        // First transform named `name` under root in hierarchy order, skipping nested models with their own Animator.
        internal static Transform FindBone(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.GetComponent<Animator>())
                {
                    continue;
                }
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindBone(child, name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Avatar : Object
    {
        internal Dictionary<HumanBodyBones, string> human = new Dictionary<HumanBodyBones, string>();
        // The reference pose by transform name.
        internal Dictionary<string, SkeletonBone> skeleton = new Dictionary<string, SkeletonBone>();

        public bool isHuman => human.Count > 0;
        public bool isValid { get; internal set; }
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string boneName, humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float armStretch, legStretch, upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, feetSpacing;
        public bool hasTranslationDoF;
    }

    public static class AvatarBuilder
    {
        // Valid when every mapped bone exists under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription description)
        {
            var avatar = new Avatar { isValid = true };
            foreach (SkeletonBone bone in description.skeleton)
            {
                avatar.skeleton.TryAdd(bone.name, bone);
            }
            foreach (HumanBone bone in description.human)
            {
                if (Enum.TryParse(bone.humanName, out HumanBodyBones id) && id != HumanBodyBones.LastBone)
                {
                    avatar.human[id] = bone.boneName;
                    avatar.isValid &= Animator.FindBone(go.transform, bone.boneName);
                }
            }
            return avatar;
        }
    }

    // Muscles here are each mapped bone's local rotation (x, y, z, w at index * 4).
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public sealed class HumanPoseHandler : IDisposable
    {
        private readonly Transform root;
        private readonly Transform[] bones = new Transform[(int)HumanBodyBones.LastBone];

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (!avatar || !avatar.isHuman || !root)
            {
                throw new ArgumentException("HumanPoseHandler needs a human avatar and a root");
            }
            this.root = root;
            foreach (var pair in avatar.human)
            {
                bones[(int)pair.Key] = Animator.FindBone(root, pair.Value);
            }
        }

        // The body (hips) in world space, the other bones as local rotations.
        public void GetHumanPose(ref HumanPose humanPose)
        {
            Transform hips = bones[(int)HumanBodyBones.Hips] ?? root;
            humanPose.bodyPosition = hips.position;
            humanPose.bodyRotation = hips.rotation;
            humanPose.muscles = new float[bones.Length * 4];
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i])
                {
                    Quaternion q = bones[i].localRotation;
                    humanPose.muscles[i * 4] = q.x;
                    humanPose.muscles[i * 4 + 1] = q.y;
                    humanPose.muscles[i * 4 + 2] = q.z;
                    humanPose.muscles[i * 4 + 3] = q.w;
                }
            }
        }

        // The body relative to this handler's root, the other bones' local rotations as read.
        public void SetHumanPose(ref HumanPose humanPose)
        {
            Transform hips = bones[(int)HumanBodyBones.Hips];
            if (hips)
            {
                hips.position = root.TransformPoint(humanPose.bodyPosition);
                hips.rotation = root.rotation * humanPose.bodyRotation;
            }
            float[] m = humanPose.muscles;
            for (int i = 1; m != null && i < bones.Length && i * 4 + 3 < m.Length; i++)
            {
                var q = new Quaternion(m[i * 4], m[i * 4 + 1], m[i * 4 + 2], m[i * 4 + 3]);
                if (bones[i] && Quaternion.Dot(q, q) > 0.5f)
                {
                    bones[i].localRotation = q;
                }
            }
        }

        /// <summary>
        /// Unity's handler releases native pose data here; this one holds none, so the body is
        /// empty.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
