/*
 * Runs a simple tail-point spring simulation for secondary bones such as ears, braids, wings, tail
 * and skin-specific cloth, and rotates those bones after animation has posed them. Install
 * prepares the Animator and skinned renderers, then adds or reuses this component and calls
 * Configure. Configure walks named root bones into a flat Joint array and builds two collider
 * sets: a short sphere list for deflecting joints and body spheres and capsules for colliding
 * joints. Each LateUpdate applies the procedural pose, seeds tails on the first timed frame, then
 * integrates, constrains and ground-lifts every joint's tail point and aims its bone at it. The
 * root pose saved at the end of each frame lets wing and hood tails ride along with body motion
 * and detects teleports that snap the wings back to rest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components;

/// <summary>Swings cloak, ears, braids, and pendant joints to the moving performer.</summary>
[DefaultExecutionOrder(11000)]
public class LucanaSpringBone : MonoBehaviour
{
    /// <summary>
    /// Base radii of the body colliders in local units; every use multiplies them by the bone's
    /// largest lossy scale axis.
    /// </summary>
    const float HipRadius = 0.145f;
    const float SpineRadius = 0.118f;
    const float ChestRadius = 0.150f;
    const float UpperLegRadius = 0.120f;
    const float LowerLegRadius = 0.100f;
    const float NobleThighRadius = 0.075f;
    const float NobleShinRadius = 0.055f;
    /// <summary>
    /// Pendant group settings, passed to AddGroup in Configure when the Noble skin is active.
    /// </summary>
    const float PendantStiffness = 0.80f;
    const float PendantDrag = 0.40f;
    const float PendantGravity = 0.30f;
    const float PendantRestBias = 3f;
    /// <summary>
    /// Tail contact radius and rest pull. Dress and cloak groups reuse TailRestBias times four,
    /// which is 10.
    /// </summary>
    const float TailHitRadius = 0.04f;
    const float TailRestBias = 2.5f;
    /// <summary>
    /// Each debug ring is drawn as 16 segments, which is 17 line points including the closing one.
    /// </summary>
    const int DebugRingSegments = 16;
    /// <summary>
    /// Wing tuning. WingMaxDegrees caps how far a wing tail may leave its rest direction, and
    /// WingMaxStep caps the implied per-frame tail travel before scale.
    /// </summary>
    const float WingStiffness = 4f;
    const float WingDrag = 0.94f;
    const float WingGravity = 0f;
    const float WingHitRadius = 0.02f;
    const bool WingCollide = false;
    const bool WingDeflect = false;
    const float WingRestBias = 14f;
    const float WingMaxDegrees = 4f;
    const float WingMaxStep = 0.004f;
    /// <summary>
    /// A value of 1 carries stored wing tails through the full root translation of each frame.
    /// </summary>
    const float WingRootFollow = 1f;
    /// <summary>
    /// If the root moves more than 2.5 units or turns more than 90 degrees in one frame, every wing
    /// joint is snapped to rest instead of simulated.
    /// </summary>
    const float WingTeleportDistance = 2.5f;
    const float WingTeleportAngle = 90f;
    /// <summary>
    /// Angle in degrees that the bone's local rotation must drift from the last written rotation
    /// before a wing adopts it as its new rest.
    /// </summary>
    const float WingPoseDeadband = 0.75f;
    /// <summary>
    /// Extra height above the ray-cast floor that ground-clearing tips must keep.
    /// </summary>
    const float GroundClearance = 0.03f;
    /// <summary>
    /// Length added past the simulated tail to reach the visible mesh tip, scaled by bone scale.
    /// </summary>
    const float TipOverhang = 0.06f;
    /// <summary>
    /// Joint is a struct, so the update loop copies each entry, edits the copy and writes it back;
    /// a skipped write-back loses that frame's changes.
    /// </summary>
    Joint[] joints;
    /// <summary>
    /// Sphere colliders used only by joints with Deflect set and Collide clear.
    /// </summary>
    Sphere[] spheres;
    /// <summary>
    /// Body spheres and capsules used only by joints with Collide set.
    /// </summary>
    BodyCollider[] bodyColliders;
    /// <summary>
    /// False when Configure found no joints, which stops LateUpdate entirely, including the
    /// procedural pose call.
    /// </summary>
    bool ready;
    /// <summary>
    /// Cleared by Configure so the next timed frame resets tails and the root pose instead of
    /// simulating.
    /// </summary>
    bool seeded;
    /// <summary>
    /// Root pose at the end of the last simulated frame; wing and hood tails are moved by the
    /// change from it.
    /// </summary>
    Vector3 previousRootPosition;
    Quaternion previousRootRotation;
    /// <summary>
    /// Logging state: the attach log fires once per component, and the motion log fires once after
    /// 90 simulated frames.
    /// </summary>
    bool attachLogged;
    bool motionLogged;
    int frames;
    int zeroDtFrames;
    float maxDegrees;
    float maxInertia;
    string attachReport;
    /// <summary>
    /// Set once the collider size log has been written for the current debug session, so it is not
    /// repeated every frame.
    /// </summary>
    bool colliderDebugArmed;
    /// <summary>
    /// Set when no line shader can be found, which stops further debug draw attempts until
    /// Configure clears it.
    /// </summary>
    bool debugDrawFailed;
    /// <summary>
    /// Request from ResetWings, consumed at the next simulated frame.
    /// </summary>
    bool resetWings;
    GameObject debugRoot;
    LineRenderer[] debugLines;
    Material debugMaterial;

    /// <summary>
    /// Prepares a model for the spring simulation and returns quietly on a missing model. It can be
    /// called again on the same model, because the existing component is reused and reconfigured.
    /// </summary>
    public static void Install(GameObject model)
    {
        if (!model)
        {
            return;
        }

        Animator animator = model.GetComponent<Animator>();
        if (animator)
        {
            // Bones must animate even offscreen, or the simulation would read a stale pose.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
            animator.updateMode = AnimatorUpdateMode.Normal;
            TryUnmapEyes(model, animator);
        }

        // Includes inactive renderers, so hidden meshes also update offscreen and get their blink
        // shapes zeroed.
        foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            renderer.enabled = true;
            renderer.updateWhenOffscreen = true;
            ZeroBlink(renderer);
        }

        LucanaSpringBone spring = model.GetComponent<LucanaSpringBone>();
        if (!spring)
        {
            spring = model.AddComponent<LucanaSpringBone>();
        }

        // Rebuilds joints and colliders even if OnEnable already configured a newly added
        // component.
        spring.Configure();
    }

    /// <summary>
    /// Marks every spring component under the model, including inactive ones. The wings snap to
    /// rest on the next simulated LateUpdate, not immediately.
    /// </summary>
    public static void ResetWings(Transform model)
    {
        if (!model)
        {
            return;
        }

        LucanaSpringBone[] springs = model.GetComponentsInChildren<LucanaSpringBone>(true);
        for (int i = 0; i < springs.Length; i++)
        {
            if (springs[i])
            {
                springs[i].resetWings = true;
            }
        }
    }

    /// <summary>
    /// Replaces a humanoid avatar that maps at least one eye with one that maps none. Generic
    /// avatars and rigs without eye bones are left alone.
    /// </summary>
    static void TryUnmapEyes(GameObject model, Animator animator)
    {
        if (!animator.avatar || !animator.avatar.isHuman)
        {
            return;
        }

        if (!animator.GetBoneTransform(HumanBodyBones.LeftEye) && !animator.GetBoneTransform(HumanBodyBones.RightEye))
        {
            return;
        }

        // A failure to build the avatar is logged and the current avatar is kept.
        try
        {
            Avatar avatar = BuildAvatarWithoutEyes(model, animator);
            // The new avatar is assigned only if it is valid and humanoid. Otherwise the original
            // mapping stays.
            if (avatar && avatar.isValid && avatar.isHuman)
            {
                animator.avatar = avatar;
            }
        }
        catch (Exception error)
        {
            Debug.LogWarning("Lucana eye-bone unmap failed: " + error.Message);
        }
    }

    /// <summary>
    /// Builds a humanoid description from the current Animator mapping without the eyes. The
    /// skeleton lists every transform under the model, including inactive ones, with its current
    /// local pose, so the new avatar's reference pose is the pose at call time.
    /// </summary>
    static Avatar BuildAvatarWithoutEyes(GameObject model, Animator animator)
    {
        List<HumanBone> humanBones = new List<HumanBone>();
        foreach (HumanBodyBones body in Enum.GetValues(typeof(HumanBodyBones)))
        {
            // LastBone is the end marker of the enum, not a bone, so it is skipped along with both
            // eyes.
            if (body == HumanBodyBones.LastBone || body == HumanBodyBones.LeftEye || body == HumanBodyBones.RightEye)
            {
                continue;
            }

            Transform bone = animator.GetBoneTransform(body);
            if (!bone)
            {
                continue;
            }

            humanBones.Add(new HumanBone
            {
                boneName = bone.name,
                humanName = body.ToString(),
                limit = new HumanLimit { useDefaultValues = true }
            });
        }

        List<SkeletonBone> skeleton = new List<SkeletonBone>();
        Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform transform = transforms[i];
            skeleton.Add(new SkeletonBone
            {
                name = transform.name,
                position = transform.localPosition,
                rotation = transform.localRotation,
                scale = transform.localScale
            });
        }

        // Stretch and twist values are fixed here rather than copied from the old avatar. No
        // translation degrees of freedom are enabled.
        HumanDescription description = new HumanDescription
        {
            human = humanBones.ToArray(),
            skeleton = skeleton.ToArray(),
            armStretch = 0.05f,
            legStretch = 0.05f,
            upperArmTwist = 0.5f,
            lowerArmTwist = 0.5f,
            upperLegTwist = 0.5f,
            lowerLegTwist = 0.5f,
            feetSpacing = 0f,
            hasTranslationDoF = false
        };

        Avatar avatar = AvatarBuilder.BuildHumanAvatar(model, description);
        avatar.name = "LucanaAvatar";
        return avatar;
    }

    /// <summary>Zeroes blink blendshapes so the eyes stay open.</summary>
    static void ZeroBlink(SkinnedMeshRenderer renderer)
    {
        // Renderers without a shared mesh have no blend shapes to clear.
        Mesh mesh = renderer.sharedMesh;
        if (!mesh)
        {
            return;
        }

        for (int i = 0; i < mesh.blendShapeCount; i++)
        {
            string name = mesh.GetBlendShapeName(i);
            // Matching is a case-insensitive substring test on the shape name, so any name
            // containing one of the three words is zeroed. Weights are set once here; nothing in
            // this component keeps them at zero afterward.
            if (name.IndexOf("blink", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("eyeclose", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("eye_close", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                renderer.SetBlendShapeWeight(i, 0f);
            }
        }
    }

    /// <summary>
    /// Rebuilds all joints and colliders and resets the simulation state. It runs from Install and
    /// from every OnEnable. Rest rotations are taken from the bones' local rotations at this
    /// moment.
    /// </summary>
    public void Configure()
    {
        List<Joint> built = new List<Joint>();
        // Shared across all groups, so a bone reachable from two groups keeps the settings of the
        // first group that reached it. That makes the order of the AddGroup calls below
        // meaningful.
        HashSet<Transform> seen = new HashSet<Transform>();
        StringBuilder report = new StringBuilder();
        LucanaHoodSkin hoodSkin = GetComponent<LucanaHoodSkin>();
        // Three skin cases: Noble adds dress and pendant, any other hood skin adds cloak and
        // mantle, and no hood skin adds neither.
        bool noble = hoodSkin && hoodSkin.Noble;

        // Arguments after the name are stiffness, drag, gravity, hit radius, collide, rest bias,
        // deflect and track pose. This group has no rest pull and deflects off the sphere list
        // instead of the body colliders.
        AddGroup(built, seen, report, "ears/braids/cloth", 0.77369654f, 0.568f, 0f, WingHitRadius, false, 0f, true, false,
            "Ear_L.001", "Ear_L.004", "Ear_R.001", "Ear_R.004",
            "braid_joint_01_2", "braid_joint_01_3", "Coft.L.001", "Coft.R.001", "Cot_Font.001");
        // The group name "wings" is what turns on the wing handling in AddGroup, so renaming it
        // changes behaviour.
        AddGroup(built, seen, report, "wings", WingStiffness, WingDrag, WingGravity, WingHitRadius, WingCollide, WingRestBias, WingDeflect, false,
            "Wing.R.003", "Wing.R.013", "Wing.R.024", "Wing.L.003", "Wing.L.013", "Wing.L.024");
        // The tail collides with the body colliders. Because of its group name, it is also kept
        // above the ground.
        AddGroup(built, seen, report, "tail", 1.0f, PendantDrag, 0f, TailHitRadius, true, TailRestBias, true, false, "Tail_Rt");

        if (noble)
        {
            // The rest pull is TailRestBias times four, which is 10, so at a 0.05 s step the tail
            // moves halfway to rest each frame.
            AddGroup(built, seen, report, "dress", 1.52184224f, 0.568f, PendantGravity, WingHitRadius, true, TailRestBias * 4f, true, false,
                "LV_BackL_A_00", "LV_BackL_B_00", "LV_FrontL_A_01", "LV_FrontL_B_00",
                "LV_BackR_A_00", "LV_BackR_B_00", "LV_FrontR_A_01", "LV_FrontR_B_00");
            AddGroup(built, seen, report, "pendant", PendantStiffness, PendantDrag, PendantGravity, WingHitRadius, false, PendantRestBias, true, false,
                "LV_Pendant_00");
        }
        else if (hoodSkin)
        {
            // The cloak bones start with the LC_ prefix, so AddChain marks them as hood cloth and
            // they get the 25-degree swing cap and root following.
            AddGroup(built, seen, report, "cloak", 1.25f, 0.80f, 0.150f, WingHitRadius, true, TailRestBias * 4f, true, false,
                "LC_Cloak00_00", "LC_Cloak01_00", "LC_Cloak02_00", "LC_Cloak03_00", "LC_Cloak04_00",
                "LC_Cloak05_00", "LC_Cloak06_00", "LC_Cloak07_00", "LC_Cloak08_00", "LC_Cloak09_00");
            AddGroup(built, seen, report, "mantle/hood", 1.30f, 0.85f, 0.05f, WingHitRadius, true, 13.5f, true, false,
                "LC_Mantle00_00", "LC_Mantle01_00", "LC_Mantle02_00", "LC_Mantle03_00", "LC_Mantle04_00", "LC_Mantle05_00",
                "LC_HoodSideL_00", "LC_HoodSideR_00", "LC_HoodDrape_00");
        }

        // If no root was found, the array is empty and ready becomes false.
        joints = built.ToArray();

        Animator animator = GetComponent<Animator>();
        // Sphere list for deflecting joints. Bones the Animator does not map are skipped.
        List<Sphere> colliders = new List<Sphere>();
        AddCollider(colliders, animator, HumanBodyBones.Hips, 0.110f);
        AddCollider(colliders, animator, HumanBodyBones.Chest, 0.130f);
        AddCollider(colliders, animator, HumanBodyBones.Head, 0.100f);
        AddCollider(colliders, animator, HumanBodyBones.LeftUpperLeg, 0.070f);
        AddCollider(colliders, animator, HumanBodyBones.RightUpperLeg, 0.070f);
        spheres = colliders.ToArray();

        // Body collider list for colliding joints. Capsule entries run from the first bone to the
        // second.
        List<BodyCollider> body = new List<BodyCollider>();
        AddBodySphere(body, animator, HumanBodyBones.Hips, "Hips", HipRadius);
        AddBodyCapsule(body, animator, HumanBodyBones.Spine, HumanBodyBones.Chest, "Spine", SpineRadius);
        AddBodyCapsule(body, animator, HumanBodyBones.Chest, HumanBodyBones.Neck, "Chest", ChestRadius);
        // The Noble skin uses spheres on dedicated leg collider bones instead of humanoid leg
        // capsules. AddChain never simulates those bones.
        if (noble)
        {
            AddNamedSphere(body, "LV_LegColliderL", NobleThighRadius);
            AddNamedSphere(body, "LV_LegColliderR", NobleThighRadius);
            AddNamedSphere(body, "LV_ShinColliderL", NobleShinRadius);
            AddNamedSphere(body, "LV_ShinColliderR", NobleShinRadius);
        }
        else
        {
            AddBodyCapsule(body, animator, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, "LeftUpperLeg", UpperLegRadius);
            AddBodyCapsule(body, animator, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, "RightUpperLeg", UpperLegRadius);
            AddBodyCapsule(body, animator, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, "LeftLowerLeg", LowerLegRadius);
            AddBodyCapsule(body, animator, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, "RightLowerLeg", LowerLegRadius);
        }
        if (hoodSkin)
        {
            AddBodyCapsule(body, animator, HumanBodyBones.Hips, HumanBodyBones.Spine, "LowerTorso", HipRadius);
            AddBodyCapsule(body, animator, HumanBodyBones.Neck, HumanBodyBones.Head, "Neck", 0.075f);
            AddBodySphere(body, animator, HumanBodyBones.Head, "Head", 0.11f);
            AddBodyCapsule(body, animator, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, "LeftUpperArm", 0.075f);
            AddBodyCapsule(body, animator, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, "RightUpperArm", 0.075f);
        }
        bodyColliders = body.ToArray();
        // The collider set may have changed, so old debug lines are destroyed, and drawing is
        // rebuilt on the next debug frame.
        ClearDebugDraw();
        colliderDebugArmed = false;
        debugDrawFailed = false;

        ready = joints.Length > 0;
        seeded = false;
        resetWings = false;
        motionLogged = false;
        frames = 0;
        zeroDtFrames = 0;
        maxDegrees = 0f;
        maxInertia = 0f;
        attachReport = report.ToString();
        // Only the first Configure on this component can log, because attachLogged is never
        // cleared.
        LogAttach();
    }

    /// <summary>
    /// Adds a sphere for a humanoid bone and skips it silently when there is no Animator or the
    /// bone is not mapped.
    /// </summary>
    void AddCollider(List<Sphere> list, Animator animator, HumanBodyBones bone, float radius)
    {
        Transform transform = animator ? animator.GetBoneTransform(bone) : null;
        if (!transform)
        {
            return;
        }

        list.Add(new Sphere { Bone = transform, Radius = radius });
    }

    /// <summary>
    /// Same as AddCollider but for body colliders, with a warning only while collider debug is on.
    /// </summary>
    void AddBodySphere(List<BodyCollider> list, Animator animator, HumanBodyBones bone, string label, float radius)
    {
        Transform transform = animator ? animator.GetBoneTransform(bone) : null;
        if (!transform)
        {
            if (ColliderDebugEnabled())
            {
                Debug.LogWarning("Lucana spring collider missing " + label);
            }
            return;
        }

        list.Add(new BodyCollider { Name = label, Bone = transform, Radius = radius });
    }

    /// <summary>
    /// Looks the bone up by name under this Animator's hierarchy. The throwaway report builder
    /// means duplicate names are not reported for collider bones.
    /// </summary>
    void AddNamedSphere(List<BodyCollider> list, string boneName, float radius)
    {
        Transform transform = FindNamed(boneName, new StringBuilder());
        if (!transform)
        {
            if (ColliderDebugEnabled())
            {
                Debug.LogWarning("Lucana spring collider missing " + boneName);
            }
            return;
        }

        list.Add(new BodyCollider { Name = boneName, Bone = transform, Radius = radius });
    }

    /// <summary>
    /// A capsule needs both end bones mapped; if either is missing, nothing is added.
    /// </summary>
    void AddBodyCapsule(List<BodyCollider> list, Animator animator, HumanBodyBones bone, HumanBodyBones endBone, string label, float radius)
    {
        Transform transform = animator ? animator.GetBoneTransform(bone) : null;
        Transform end = animator ? animator.GetBoneTransform(endBone) : null;
        if (!transform || !end)
        {
            if (ColliderDebugEnabled())
            {
                Debug.LogWarning("Lucana spring collider missing " + label);
            }
            return;
        }

        list.Add(new BodyCollider { Name = label, Bone = transform, End = end, Radius = radius });
    }

    /// <summary>
    /// Adds a joint chain for each named root and appends to the report, for example " wings
    /// roots=Wing.R.003=3,Wing.L.003=MISSING joints=3;". A missing root is recorded and skipped,
    /// and the other roots still build.
    /// </summary>
    void AddGroup(List<Joint> built, HashSet<Transform> seen, StringBuilder report, string groupName, float stiffness, float drag, float gravity, float radius, bool collide, float restBias, bool deflect, bool trackPose, params string[] roots)
    {
        int before = built.Count;
        report.Append(" ").Append(groupName).Append(" roots=");
        for (int i = 0; i < roots.Length; i++)
        {
            if (i > 0)
            {
                report.Append(",");
            }

            Transform root = FindNamed(roots[i], report);
            if (!root)
            {
                report.Append(roots[i]).Append("=MISSING");
                if (ColliderDebugEnabled())
                {
                    Debug.LogWarning("Lucana spring bone missing " + roots[i] + " on " + name);
                }
                continue;
            }

            // Wing behaviour and ground clearing are chosen by the group name string: wings get
            // both, the tail gets only ground clearing.
            bool wing = groupName == "wings";
            bool clearGround = wing || groupName == "tail";
            int added = AddChain(built, seen, root, stiffness, drag, gravity, radius, collide, restBias, deflect, trackPose, wing, clearGround);
            report.Append(roots[i]).Append("=").Append(added);
        }

        report.Append(" joints=").Append(built.Count - before).Append(";");
    }

    /// <summary>
    /// Walks the bone and all its descendants depth first, turning each measurable bone into a
    /// joint with the group's settings, and returns how many joints it added.
    /// </summary>
    int AddChain(List<Joint> built, HashSet<Transform> seen, Transform bone, float stiffness, float drag, float gravity, float radius, bool collide, float restBias, bool deflect, bool trackPose, bool wing, bool clearGround)
    {
        // Cloth-prefixed bones ending in "Collider" are skipped along with their whole subtree. A
        // bone already seen also stops the descent, so no transform is simulated twice.
        if (!bone || (IsClothBone(bone.name) && bone.name.EndsWith("Collider")) || !seen.Add(bone))
        {
            return 0;
        }

        int added = 0;
        Vector3 axis;
        float length;
        // A bone without a measurable axis gets no joint, but its children are still visited.
        if (TryMeasure(bone, out axis, out length))
        {
            Quaternion rest = bone.localRotation;
            // Both tail points start at the rest tail, so the first step has no velocity.
            Vector3 tail = RestTail(bone, rest, axis, length);
            built.Add(new Joint
            {
                Bone = bone,
                BoneAxis = axis,
                Length = length,
                ReferenceScale = UniformScale(bone),
                LocalRotation = rest,
                CurrentTail = tail,
                PrevTail = tail,
                Stiffness = stiffness,
                Drag = drag,
                GravityPower = gravity,
                HitRadius = radius,
                Collide = collide,
                Deflect = deflect,
                TrackPose = trackPose,
                RestBias = restBias,
                HoodCloth = IsClothBone(bone.name),
                Wing = wing,
                ClearGround = clearGround,
                AppliedLocal = rest,
                HasApplied = false
            });
            added = 1;
        }

        for (int i = 0; i < bone.childCount; i++)
        {
            added += AddChain(built, seen, bone.GetChild(i), stiffness, drag, gravity, radius, collide, restBias, deflect, trackPose, wing, clearGround);
        }

        return added;
    }

    /// <summary>
    /// Bones prefixed LC_ or LV_ count as cloth. That sets HoodCloth, which gets root following and
    /// a 25-degree swing cap.
    /// </summary>
    static bool IsClothBone(string boneName)
    {
        return boneName.StartsWith("LC_") || boneName.StartsWith("LV_");
    }

    /// <summary>
    /// Finds the bone's local pointing axis and its length. A bone with children points at its
    /// first child, with the distance as length. A leaf points away from its parent, with a fixed
    /// length of 0.07 times scale, or straight down if it sits on its parent.
    /// </summary>
    static bool TryMeasure(Transform bone, out Vector3 boneAxis, out float length)
    {
        boneAxis = Vector3.forward;
        length = 0f;
        Vector3 towardChild;
        if (bone.childCount == 0)
        {
            Vector3 outward = bone.position - (bone.parent ? bone.parent.position : bone.position);
            float scale = UniformScale(bone);
            if (outward.sqrMagnitude < 0.0000001f)
            {
                outward = Vector3.down;
            }

            towardChild = outward.normalized;
            length = 0.070f * scale;
        }
        else
        {
            // Only the first child is used. For example, a child 0.2 units below an unrotated bone
            // gives an axis of (0,-1,0) and a length of 0.2.
            towardChild = bone.GetChild(0).position - bone.position;
            length = towardChild.magnitude;
            if (length < 0.0001f)
            {
                // A child at the bone's own position gives no direction, so the bone is not
                // simulated.
                return false;
            }

            towardChild /= length;
        }

        // The axis is stored in the bone's local space, so it follows the rest rotation when
        // turned back into a world direction.
        boneAxis = bone.InverseTransformDirection(towardChild);
        if (boneAxis.sqrMagnitude < 0.0000001f)
        {
            return false;
        }

        boneAxis.Normalize();
        return true;
    }

    /// <summary>
    /// Scans every transform under this object, including inactive ones, for an exact name match
    /// owned by this object's Animator. When names repeat, the match with the most children wins,
    /// and the first one found wins ties.
    /// </summary>
    Transform FindNamed(string boneName, StringBuilder report)
    {
        Animator animator = GetComponent<Animator>();
        Transform match = null;
        int count = 0;
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            if (!BelongsToAnimator(candidate, animator) || candidate.name != boneName)
            {
                continue;
            }

            count++;
            if (!match || candidate.childCount > match.childCount)
            {
                match = candidate;
            }
        }

        if (count > 1)
        {
            report.Append(" duplicate ").Append(boneName).Append(" x").Append(count).Append(";");
        }

        return match;
    }

    /// <summary>
    /// Walks up from the transform itself to the nearest Animator and compares it with the given
    /// one. With no Animator in the chain, the result is false; with no Animator on this object,
    /// nothing matches.
    /// </summary>
    static bool BelongsToAnimator(Transform transform, Animator animator)
    {
        for (Transform current = transform; current; current = current.parent)
        {
            Animator owner = current.GetComponent<Animator>();
            if (owner)
            {
                return owner == animator;
            }
        }

        return false;
    }

    /// <summary>
    /// Every enable rebuilds joints, so the rest rotations become the local rotations at that
    /// moment. OnDisable first restores rest on wings, and on all joints for hood skins.
    /// </summary>
    void OnEnable()
    {
        Configure();
    }

    /// <summary>
    /// Returns false while the config entry is not bound.
    /// </summary>
    static bool ColliderDebugEnabled()
    {
        return LucanaConfig.debugSpringColliders != null && LucanaConfig.debugSpringColliders.Value;
    }

    void LogAttach()
    {
        if (attachLogged)
        {
            return;
        }

        attachLogged = true;
        if (!ColliderDebugEnabled())
        {
            return;
        }

        // The role is a guess from names: a body whose name contains "(Clone)" counts as a
        // gameplay body, and otherwise the object's own name decides between display and prefab.
        CharacterBody body = GetComponentInParent<CharacterBody>();
        string role = body ? (body.name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0 ? "gameplay-body" : "body-prefab")
            : (name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0 ? "display" : "display-prefab");
        float scale = UniformScale(transform);
        Debug.Log("LucanaSpringBone attach role=" + role
            + " object=" + name
            + " body=" + (body ? body.name : "none")
            + " scene=" + gameObject.scene.name
            + " active=" + isActiveAndEnabled
            + " scale=" + scale.ToString("0.###")
            + " executionOrder=11000"
            + " joints=" + (joints != null ? joints.Length : 0)
            + attachReport);
    }

    /// <summary>
    /// World position of a joint's tail at rest, built from the parent's current world rotation and
    /// the stored rest local rotation, not the bone's present rotation.
    /// </summary>
    static Vector3 RestTail(Transform bone, Quaternion localRotation, Vector3 boneAxis, float length)
    {
        Transform parent = bone.parent;
        Quaternion parentWorldRotation = parent ? parent.rotation : Quaternion.identity;
        return bone.position + (parentWorldRotation * localRotation) * boneAxis * length;
    }

    void OnDisable()
    {
        SetDebugVisible(false);
        if (joints == null)
        {
            return;
        }

        // Wings always return to rest rotation on disable. With a hood skin, every joint does, so
        // the next Configure reads clean rest poses.
        bool hood = GetComponent<LucanaHoodSkin>();
        for (int i = 0; i < joints.Length; i++)
        {
            Joint joint = joints[i];
            if (joint.Bone && (hood || joint.Wing))
            {
                joint.Bone.localRotation = joint.LocalRotation;
            }
        }
    }

    void OnDestroy()
    {
        ClearDebugDraw();
    }

    /// <summary>
    /// Runs after animation because of the execution order. The procedural pose is applied first,
    /// so the simulation reads and builds on that pose.
    /// </summary>
    void LateUpdate()
    {
        if (!ready || joints == null)
        {
            return;
        }

        LucanaProceduralPose.ApplyFor(transform);
        UpdateColliderDebug();
        // An unbound config entry counts as enabled. When disabled, the pose and debug still
        // update but the bones are not simulated.
        if (LucanaConfig.springBones != null && !LucanaConfig.springBones.Value)
        {
            return;
        }

        float delta = Time.deltaTime;
        // A zero or negative step, such as while paused, is counted and skipped without touching
        // any state.
        if (delta <= 0f)
        {
            zeroDtFrames++;
            return;
        }

        // Long frames are clamped to 0.05 s, so a hitch integrates at most like a 20 fps frame.
        if (delta > 0.05f)
        {
            delta = 0.05f;
        }

        // The first timed frame only resets tails and the root pose. Simulation starts on the next
        // frame.
        if (!seeded)
        {
            SeedToPose();
            seeded = true;
            return;
        }

        Vector3 rootMove = transform.position - previousRootPosition;
        // World rotation change of the root since the last simulated frame, applied around the
        // previous root position below.
        Quaternion rootTurn = transform.rotation * Quaternion.Inverse(previousRootRotation);
        bool wingSnap = resetWings || rootMove.sqrMagnitude > (WingTeleportDistance * WingTeleportDistance)
            || Quaternion.Angle(Quaternion.identity, rootTurn) > WingTeleportAngle;
        // The reset request is consumed whether or not any wing joint exists.
        resetWings = false;
        for (int i = 0; i < joints.Length; i++)
        {
            Joint joint = joints[i];
            Transform bone = joint.Bone;
            if (!bone)
            {
                continue;
            }

            float currentScale = UniformScale(bone);
            // When the bone's scale changes, the length is rescaled and the tail is reset with no
            // velocity. For example, a length of 0.2 at scale 1 becomes 0.3 at scale 1.5.
            if (joint.ReferenceScale > 0f && !Mathf.Approximately(currentScale, joint.ReferenceScale))
            {
                joint.Length *= currentScale / joint.ReferenceScale;
                joint.ReferenceScale = currentScale;
                joint.CurrentTail = RestTail(bone, joint.LocalRotation, joint.BoneAxis, joint.Length);
                joint.PrevTail = joint.CurrentTail;
            }

            Transform parent = bone.parent;
            Quaternion parentWorldRotation = parent ? parent.rotation : Quaternion.identity;
            if (joint.Wing)
            {
                // Wings take a new rest only when something other than this component rotated the
                // bone past the deadband. TrackPose joints instead follow the current local
                // rotation every frame.
                AdoptWingRest(ref joint, bone);
            }
            else if (joint.TrackPose)
            {
                joint.LocalRotation = bone.localRotation;
            }

            Vector3 tail = joint.CurrentTail;
            Vector3 previousTail = joint.PrevTail;
            if (joint.Wing && wingSnap)
            {
                SnapWing(ref joint);
                joints[i] = joint;
                continue;
            }

            // Wing tails are carried rigidly with the root: translated by the root move and
            // rotated about the previous root position, both the current and previous points, so
            // root motion adds no swing.
            if (joint.Wing)
            {
                Vector3 anchorNow = previousRootPosition + rootMove * WingRootFollow;
                tail = anchorNow + rootTurn * (tail - previousRootPosition);
                previousTail = anchorNow + rootTurn * (previousTail - previousRootPosition);
            }
            else if (joint.HoodCloth)
            {
                // Hood cloth follows 90% of the root move, so some lag becomes swing. A move above
                // 2 units (squared above 4) anchors to the current root, which is a full follow.
                Vector3 anchorNow = rootMove.sqrMagnitude > 4f ? transform.position : previousRootPosition + rootMove * 0.9f;
                tail = anchorNow + rootTurn * (tail - previousRootPosition);
                previousTail = anchorNow + rootTurn * (previousTail - previousRootPosition);
            }

            // A tail far from its bone is treated as a teleport. For example, a length of 0.2
            // allows 3.6 units before the tail is reset to rest, or snapped for wings.
            float teleportLimit = joint.Length * 8f + 2f;
            if ((tail - bone.position).sqrMagnitude > teleportLimit * teleportLimit)
            {
                if (joint.Wing)
                {
                    SnapWing(ref joint);
                }
                else
                {
                    Vector3 reset = RestTail(bone, joint.LocalRotation, joint.BoneAxis, joint.Length);
                    joint.CurrentTail = reset;
                    joint.PrevTail = reset;
                }
                joints[i] = joint;
                continue;
            }

            // Inertia is tracked only for the motion log.
            float inertia = (tail - previousTail).magnitude;
            if (inertia > maxInertia)
            {
                maxInertia = inertia;
            }

            // World rest direction of the bone. It has unit length, because the axis is normalized
            // and rotations keep length.
            Vector3 restDirection = parentWorldRotation * joint.LocalRotation * joint.BoneAxis;
            // Verlet step: the last frame's motion is kept at 1 minus drag, so a drag of 0.4 keeps
            // 60%. Stiffness pushes along the rest direction and gravity pulls down, both scaled
            // by the step.
            Vector3 next = tail + (tail - previousTail) * (1f - joint.Drag)
                + restDirection * joint.Stiffness * delta
                + Vector3.down * joint.GravityPower * delta;

            if (joint.RestBias > 0f && restDirection.sqrMagnitude > 0.0000001f)
            {
                Vector3 restTarget = bone.position + restDirection.normalized * joint.Length;
                // Blend toward the rest tail, with pull capped at 1. For example, the wing bias of
                // 14 at a 0.016 s step pulls 22.4% of the way; at the clamped 0.05 s step it pulls
                // 70%.
                float pull = joint.RestBias * delta;
                if (pull > 1f)
                {
                    pull = 1f;
                }

                next += (restTarget - next) * pull;
            }

            float boneScale = UniformScale(bone);
            float pointRadius = joint.HitRadius * boneScale;
            if (joint.Collide)
            {
                // Pushing out and keeping the length alternate six times, because reprojecting
                // onto the length sphere can move the point back into a collider.
                for (int pass = 0; pass < 6; pass++)
                {
                    next = PushOutOfBody(next, pointRadius, restDirection);
                    next = ClampToLength(bone.position, next, joint.Length);
                }

                // If the point still penetrates, it restarts from the rest direction and is pushed
                // out once more.
                if (PenetratesBody(next, pointRadius))
                {
                    Vector3 flee = restDirection.sqrMagnitude > 0.0000001f ? restDirection.normalized : Vector3.back;
                    next = PushOutOfBody(bone.position + flee * joint.Length, pointRadius, restDirection);
                    next = ClampToLength(bone.position, next, joint.Length);
                }
            }
            else if (joint.Deflect)
            {
                next = ClampToLength(bone.position, next, joint.Length);
                for (int sphereIndex = 0; sphereIndex < spheres.Length; sphereIndex++)
                {
                    Transform collider = spheres[sphereIndex].Bone;
                    if (!collider)
                    {
                        continue;
                    }

                    float listedRadius = spheres[sphereIndex].Radius * UniformScale(collider);
                    float contact = pointRadius + listedRadius;
                    Vector3 center = collider.position;
                    if ((next - center).sqrMagnitude <= contact * contact)
                    {
                        Vector3 deflect = next - center;
                        if (deflect.sqrMagnitude < 0.0000001f)
                        {
                            deflect = Vector3.up;
                        }

                        Vector3 moved = center + deflect.normalized * contact;
                        next = ClampToLength(bone.position, moved, joint.Length);
                    }
                }
            }
            else
            {
                next = ClampToLength(bone.position, next, joint.Length);
            }

            if (joint.HoodCloth)
            {
                // Cap how far hood cloth swings off the rest direction.
                Vector3 headDirection = Vector3.RotateTowards(restDirection.normalized,
                    (next - bone.position).normalized, 25f * Mathf.Deg2Rad, 0f);
                Vector3 capped = bone.position + headDirection * joint.Length;
                tail += capped - next;
                next = capped;
            }

            if (joint.Wing && restDirection.sqrMagnitude > 0.0000001f)
            {
                // Wings may leave their rest direction by at most 4 degrees. The previous tail is
                // then set so the implied per-frame motion is at most 0.004 times scale, which
                // limits next frame's inertia.
                Vector3 desiredDirection = restDirection.normalized;
                Vector3 vector = next - bone.position;
                Vector3 actual = vector.sqrMagnitude > 0.0000001f ? vector.normalized : desiredDirection;
                Vector3 capped = Vector3.RotateTowards(desiredDirection, actual, WingMaxDegrees * Mathf.Deg2Rad, 0f);
                next = bone.position + capped * joint.Length;
                float maxMove = WingMaxStep * boneScale;
                Vector3 move = next - tail;
                if (maxMove > 0f && move.sqrMagnitude > maxMove * maxMove)
                {
                    move = move.normalized * maxMove;
                }
                else if (maxMove <= 0f)
                {
                    move = Vector3.zero;
                }

                tail = next - move;
            }

            // Runs after every other constraint, so the ground lift has the final say on tail
            // position for wings and the tail.
            if (joint.ClearGround)
            {
                LiftAboveGround(bone, joint.Length, joint.HitRadius, ref tail, ref next);
            }

            joint.PrevTail = tail;
            joint.CurrentTail = next;
            // The bone is turned by the smallest rotation that takes the rest axis to the tail
            // direction, applied on top of the rest rotation. Twist about the axis always comes
            // from rest.
            Quaternion restWorldRotation = parentWorldRotation * joint.LocalRotation;
            Vector3 currentAxis = restWorldRotation * joint.BoneAxis;
            Vector3 desired = next - bone.position;
            if (desired.sqrMagnitude > 0.0000001f)
            {
                bone.rotation = Quaternion.FromToRotation(currentAxis, desired) * restWorldRotation;
                float degrees = Vector3.Angle(currentAxis, desired);
                if (degrees > maxDegrees)
                {
                    maxDegrees = degrees;
                }
            }

            // Stores what was written, so AdoptWingRest can tell later animator changes apart from
            // this component's own output.
            if (joint.Wing)
            {
                joint.AppliedLocal = bone.localRotation;
                joint.HasApplied = true;
            }

            joints[i] = joint;
        }

        // The root pose is saved after all joints, because wing and hood anchoring above use the
        // previous value.
        previousRootPosition = transform.position;
        previousRootRotation = transform.rotation;
        frames++;
        // Logs once after 90 simulated frames, and only while collider debug is enabled.
        if (!motionLogged && frames >= 90)
        {
            motionLogged = true;
            if (!ColliderDebugEnabled())
            {
                return;
            }

            CharacterBody body = GetComponentInParent<CharacterBody>();
            string role = body ? (body.name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0 ? "gameplay-body" : "body-prefab")
                : (name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0 ? "display" : "display-prefab");
            Debug.Log("LucanaSpringBone motion role=" + role + " object=" + name
                + " frames=" + frames
                + " maxDegrees=" + maxDegrees.ToString("0.0")
                + " maxInertia=" + maxInertia.ToString("0.000")
                + " zeroDtFrames=" + zeroDtFrames
                + " joints=" + joints.Length);
        }
    }

    /// <summary>
    /// Before a wing has been written, its rest follows the current local rotation. After that, it
    /// changes only when the bone differs from the last written rotation by more than 0.75 degrees,
    /// which means another system posed it.
    /// </summary>
    void AdoptWingRest(ref Joint joint, Transform bone)
    {
        Quaternion now = bone.localRotation;
        bool moved = joint.HasApplied && Quaternion.Angle(now, joint.AppliedLocal) > WingPoseDeadband;
        if (!joint.HasApplied || moved)
        {
            joint.LocalRotation = now;
        }
    }

    /// <summary>
    /// Puts the wing bone at rest, zeroes its velocity by setting both tail points to the rest
    /// tail, and marks the rotation as written so the deadband check starts from rest.
    /// </summary>
    void SnapWing(ref Joint joint)
    {
        Transform bone = joint.Bone;
        if (!bone)
        {
            return;
        }

        AdoptWingRest(ref joint, bone);
        bone.localRotation = joint.LocalRotation;
        Vector3 reset = RestTail(bone, joint.LocalRotation, joint.BoneAxis, joint.Length);
        joint.CurrentTail = reset;
        joint.PrevTail = reset;
        joint.AppliedLocal = joint.LocalRotation;
        joint.HasApplied = true;
    }

    /// <summary>
    /// Resets the saved root pose and every tail to rest with no velocity, snapping wings as well,
    /// and clears any pending wing reset.
    /// </summary>
    void SeedToPose()
    {
        previousRootPosition = transform.position;
        previousRootRotation = transform.rotation;
        for (int i = 0; i < joints.Length; i++)
        {
            Joint joint = joints[i];
            if (!joint.Bone)
            {
                continue;
            }

            if (joint.Wing)
            {
                SnapWing(ref joint);
                joints[i] = joint;
                continue;
            }

            Vector3 reset = RestTail(joint.Bone, joint.LocalRotation, joint.BoneAxis, joint.Length);
            joint.CurrentTail = reset;
            joint.PrevTail = reset;
            joints[i] = joint;
        }

        resetWings = false;
    }

    /// <summary>
    /// Uses the largest lossy scale axis, so (1, 2, 0.5) gives 2. Non-uniform scaling is treated as
    /// uniform.
    /// </summary>
    static float UniformScale(Transform transform)
    {
        Vector3 scale = transform.lossyScale;
        return Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
    }

    /// <summary>
    /// Projects the point onto the sphere of the given length around the origin. A point on the
    /// origin has no direction and is returned unchanged.
    /// </summary>
    static Vector3 ClampToLength(Vector3 origin, Vector3 point, float length)
    {
        Vector3 offset = point - origin;
        if (offset.sqrMagnitude > 0.0000001f)
        {
            return origin + offset.normalized * length;
        }

        return point;
    }

    /// <summary>
    /// Applies only when the tip, after the overhang, is no more than 0.85 units above the root and
    /// below a found floor. It turns the tail upward and shifts the previous tail by the same
    /// amount, which keeps the joint's velocity.
    /// </summary>
    void LiftAboveGround(Transform bone, float length, float hitRadius, ref Vector3 currentTail, ref Vector3 nextTail)
    {
        if (!bone || length <= 0.0001f)
        {
            return;
        }

        float scale = UniformScale(bone);
        Vector3 tipNow = TipPast(bone.position, nextTail, scale);

        if (tipNow.y > transform.position.y + 0.85f)
        {
            return;
        }

        float floor;
        if (!TryFloorY(tipNow, hitRadius * scale, out floor) || tipNow.y >= floor)
        {
            return;
        }

        // The floor is checked again under the raised tip, because rotating the tail moves the tip
        // sideways onto ground that may be higher.
        Vector3 raised = RaiseTailToFloor(bone.position, nextTail, length, scale, floor);
        Vector3 raisedTip = TipPast(bone.position, raised, scale);
        float raisedFloor;
        if (TryFloorY(raisedTip, hitRadius * scale, out raisedFloor) && raisedTip.y < raisedFloor)
        {
            raised = RaiseTailToFloor(bone.position, raised, length, scale, raisedFloor);
        }
        currentTail = currentTail + (raised - nextTail);
        nextTail = raised;
    }

    /// <summary>Rotates the tail toward up just far enough that its tip clears the floor.</summary>
    Vector3 RaiseTailToFloor(Vector3 origin, Vector3 tail, float length, float scale, float minY)
    {
        Vector3 down = tail - origin;
        if (down.sqrMagnitude < 0.0001f)
        {
            down = Vector3.down;
        }

        down.Normalize();
        if (TipPast(origin, origin + down * length, scale).y >= minY)
        {
            return origin + down * length;
        }

        Vector3 best = origin + Vector3.up * length;
        float lo = 0f;
        float hi = Mathf.PI;
        bool found = false;
        for (int i = 0; i < 8; i++)
        {
            float mid = (lo + hi) * 0.5f;
            // Rotating by an angle past the angle to up stops at up, so the search range of 0 to
            // pi covers every case.
            Vector3 candidate = Vector3.RotateTowards(down, Vector3.up, mid, 0f);
            Vector3 point = origin + candidate * length;
            if (TipPast(origin, point, scale).y >= minY)
            {
                best = point;
                hi = mid;
                found = true;
            }
            else
            {
                lo = mid;
            }
        }

        return found ? best : origin + Vector3.up * length;
    }

    /// <summary>Extends the swing tip by the visible mesh overhang.</summary>
    static Vector3 TipPast(Vector3 origin, Vector3 tail, float scale)
    {
        Vector3 direction = tail - origin;
        if (direction.sqrMagnitude < 0.0001f)
        {
            return tail;
        }

        return tail + direction.normalized * (TipOverhang * scale);
    }

    /// <summary>
    /// Casts down on the world layer, ignoring triggers, from 1.5 units above the higher of the tip
    /// and the root, over 4.5 units. For example, a hit at y 0 with an extra of 0.04 gives a
    /// minimum of 0.07.
    /// </summary>
    bool TryFloorY(Vector3 tip, float extra, out float minY)
    {
        minY = 0f;
        float origin = Mathf.Max(tip.y, transform.position.y) + 1.5f;
        RaycastHit hit;
        if (!Physics.Raycast(new Vector3(tip.x, origin, tip.z), Vector3.down, out hit, 4.5f,
            RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        minY = hit.point.y + GroundClearance + extra;
        return true;
    }

    /// <summary>
    /// Each overlapping collider moves the point to its surface along the line from the nearest
    /// point on the collider. Later colliders can push it back into earlier ones, which is why
    /// callers repeat and re-check. With no separation, the preferred direction is used, or up.
    /// </summary>
    Vector3 PushOutOfBody(Vector3 point, float pointRadius, Vector3 prefer)
    {
        if (bodyColliders == null)
        {
            return point;
        }

        for (int i = 0; i < bodyColliders.Length; i++)
        {
            BodyCollider col = bodyColliders[i];
            if (!col.Bone)
            {
                continue;
            }

            float radius = col.Radius * UniformScale(col.Bone) + pointRadius;
            Vector3 nearest = ClosestOnCollider(col, point);
            Vector3 offset = point - nearest;
            float distanceSquared = offset.sqrMagnitude;
            if (distanceSquared >= radius * radius)
            {
                continue;
            }

            Vector3 normal;
            if (distanceSquared > 0.0000001f)
            {
                normal = offset * (1f / Mathf.Sqrt(distanceSquared));
            }
            else if (prefer.sqrMagnitude > 0.0000001f)
            {
                normal = prefer.normalized;
            }
            else
            {
                normal = Vector3.up;
            }

            point = nearest + normal * radius;
        }

        return point;
    }

    /// <summary>
    /// Checks with a strict less-than, so a point left exactly on a surface by PushOutOfBody does
    /// not count as penetrating.
    /// </summary>
    bool PenetratesBody(Vector3 point, float pointRadius)
    {
        if (bodyColliders == null)
        {
            return false;
        }

        for (int i = 0; i < bodyColliders.Length; i++)
        {
            BodyCollider col = bodyColliders[i];
            if (!col.Bone)
            {
                continue;
            }

            float radius = col.Radius * UniformScale(col.Bone) + pointRadius;
            if ((point - ClosestOnCollider(col, point)).sqrMagnitude < radius * radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A collider without an end bone is a sphere: the segment has zero length, t stays 0, and the
    /// nearest point is the bone itself. Capsules clamp the projection to the segment.
    /// </summary>
    static Vector3 ClosestOnCollider(BodyCollider col, Vector3 point)
    {
        Vector3 a = col.Bone.position;
        Vector3 b = col.End ? col.End.position : a;
        Vector3 segment = b - a;
        float lengthSquared = segment.sqrMagnitude;
        float t = 0f;
        if (lengthSquared > 0.0000001f)
        {
            t = Vector3.Dot(point - a, segment) / lengthSquared;
            if (t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }
        }

        return a + segment * t;
    }

    /// <summary>
    /// Turning debug off hides the lines and re-arms the size log, so the next time it is turned on
    /// the sizes are logged again.
    /// </summary>
    void UpdateColliderDebug()
    {
        if (!ColliderDebugEnabled())
        {
            SetDebugVisible(false);
            colliderDebugArmed = false;
            return;
        }

        if (!colliderDebugArmed)
        {
            colliderDebugArmed = true;
            LogColliderSizes();
        }

        DrawColliderDebug();
    }

    void LogColliderSizes()
    {
        StringBuilder report = new StringBuilder();
        float scale = UniformScale(transform);
        report.Append("LucanaSpringBone body colliders scale=").Append(scale.ToString("0.###"));
        report.Append(" tailRadius=").Append((TailHitRadius * scale).ToString("0.###"));
        report.Append(" restBias=").Append(TailRestBias.ToString("0.###"));
        if (bodyColliders == null || bodyColliders.Length == 0)
        {
            report.Append(" none");
            Debug.Log(report.ToString());
            return;
        }

        for (int i = 0; i < bodyColliders.Length; i++)
        {
            BodyCollider col = bodyColliders[i];
            if (!col.Bone)
            {
                continue;
            }

            float radius = col.Radius * UniformScale(col.Bone);
            float height = col.End ? Vector3.Distance(col.Bone.position, col.End.position) : 0f;
            report.Append("\n  ").Append(col.Name);
            report.Append(col.End ? " capsule" : " sphere");
            report.Append(" radius=").Append(radius.ToString("0.###"));
            report.Append(" height=").Append(height.ToString("0.###"));
        }

        Debug.Log(report.ToString());
    }

    void DrawColliderDebug()
    {
        // A capsule needs 6 lines (two rings and four side segments) and a sphere needs 3 rings.
        int needed = 0;
        if (bodyColliders != null)
        {
            for (int i = 0; i < bodyColliders.Length; i++)
            {
                needed += bodyColliders[i].End ? 6 : 3;
            }
        }

        if (needed == 0 || debugDrawFailed)
        {
            return;
        }

        // The line set is rebuilt whenever the needed count changes or the root object is gone.
        if (debugLines == null || debugLines.Length != needed || !debugRoot)
        {
            CreateDebugLines(needed);
        }

        if (debugLines == null)
        {
            return;
        }

        SetDebugVisible(true);
        int line = 0;
        for (int i = 0; i < bodyColliders.Length; i++)
        {
            line = DrawCollider(bodyColliders[i], line);
        }
    }

    /// <summary>
    /// Tries three shaders in turn. If none is found, drawing is disabled until the next Configure.
    /// </summary>
    void CreateDebugLines(int count)
    {
        ClearDebugDraw();
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (!shader)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (!shader)
        {
            shader = Shader.Find("Particles/Standard Unlit");
        }

        if (!shader)
        {
            debugDrawFailed = true;
            Debug.LogWarning("Lucana spring collider debug has no line shader");
            return;
        }

        debugMaterial = new Material(shader);
        // Depth test Always and no depth writes let the lines show through the mesh, for shaders
        // that read these properties.
        debugMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        debugMaterial.SetInt("_ZWrite", 0);
        debugRoot = new GameObject("SpringColliderDebug");
        debugRoot.transform.SetParent(transform, false);
        debugLines = new LineRenderer[count];
        float scale = UniformScale(transform);
        // The width follows the root scale, but is never thinner than 0.25 times the base width.
        float width = 0.008f * Mathf.Max(0.25f, scale);
        Color color = new Color(0.25f, 1f, 0.85f, 1f);
        for (int i = 0; i < count; i++)
        {
            GameObject part = new GameObject("ColliderLine");
            part.transform.SetParent(debugRoot.transform, false);
            LineRenderer lineRenderer = part.AddComponent<LineRenderer>();
            lineRenderer.sharedMaterial = debugMaterial;
            lineRenderer.useWorldSpace = true;
            lineRenderer.loop = false;
            lineRenderer.alignment = LineAlignment.View;
            lineRenderer.widthMultiplier = width;
            lineRenderer.numCapVertices = 0;
            lineRenderer.numCornerVertices = 0;
            lineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lineRenderer.receiveShadows = false;
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
            lineRenderer.positionCount = 2;
            debugLines[i] = lineRenderer;
        }
    }

    /// <summary>
    /// Consumes exactly 3 lines for a sphere and 6 for a capsule, returning the next free line
    /// index. A capsule whose ends meet is drawn around a single point.
    /// </summary>
    int DrawCollider(BodyCollider col, int line)
    {
        if (!col.Bone || debugLines == null)
        {
            return line;
        }

        float radius = col.Radius * UniformScale(col.Bone);
        Vector3 start = col.Bone.position;
        if (!col.End)
        {
            line = DrawRing(line, start, Vector3.right * radius, Vector3.up * radius);
            line = DrawRing(line, start, Vector3.right * radius, Vector3.forward * radius);
            line = DrawRing(line, start, Vector3.up * radius, Vector3.forward * radius);
            return line;
        }

        Vector3 end = col.End.position;
        Vector3 segment = end - start;
        Vector3 axisA;
        Vector3 axisB;
        if (segment.sqrMagnitude < 0.0000001f)
        {
            axisA = Vector3.right * radius;
            axisB = Vector3.up * radius;
            end = start;
        }
        else
        {
            Vector3 direction = segment.normalized;
            // Picks a cross-product reference that is not nearly parallel to the capsule axis, so
            // the two ring axes stay well defined.
            Vector3 reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            axisA = Vector3.Cross(direction, reference).normalized * radius;
            axisB = Vector3.Cross(direction, axisA).normalized * radius;
        }

        line = DrawRing(line, start, axisA, axisB);
        line = DrawRing(line, end, axisA, axisB);
        line = DrawSegment(line, start + axisA, end + axisA);
        line = DrawSegment(line, start - axisA, end - axisA);
        line = DrawSegment(line, start + axisB, end + axisB);
        line = DrawSegment(line, start - axisB, end - axisB);
        return line;
    }

    /// <summary>
    /// Fills one line as a closed circle, center + A cos + B sin, ending on its starting point. An
    /// index with no line still advances the count.
    /// </summary>
    int DrawRing(int line, Vector3 center, Vector3 axisA, Vector3 axisB)
    {
        if (line >= debugLines.Length || !debugLines[line])
        {
            return line + 1;
        }

        LineRenderer lineRenderer = debugLines[line];
        lineRenderer.positionCount = DebugRingSegments + 1;
        for (int i = 0; i <= DebugRingSegments; i++)
        {
            float angle = (i / (float)DebugRingSegments) * Mathf.PI * 2f;
            lineRenderer.SetPosition(i, center + axisA * Mathf.Cos(angle) + axisB * Mathf.Sin(angle));
        }

        return line + 1;
    }

    int DrawSegment(int line, Vector3 a, Vector3 b)
    {
        if (line >= debugLines.Length || !debugLines[line])
        {
            return line + 1;
        }

        LineRenderer lineRenderer = debugLines[line];
        lineRenderer.positionCount = 2;
        lineRenderer.SetPosition(0, a);
        lineRenderer.SetPosition(1, b);
        return line + 1;
    }

    void SetDebugVisible(bool visible)
    {
        if (debugRoot && debugRoot.activeSelf != visible)
        {
            debugRoot.SetActive(visible);
        }
    }

    /// <summary>
    /// Destroys both the line objects and the material created for them, and clears the references
    /// so the next draw rebuilds them.
    /// </summary>
    void ClearDebugDraw()
    {
        if (debugRoot)
        {
            Destroy(debugRoot);
        }

        debugRoot = null;
        debugLines = null;
        if (debugMaterial)
        {
            Destroy(debugMaterial);
        }

        debugMaterial = null;
    }

    /// <summary>
    /// A null End means a sphere at Bone; otherwise a capsule from Bone to End. Radius is unscaled.
    /// </summary>
    struct BodyCollider
    {
        public string Name;
        public Transform Bone;
        public Transform End;
        public float Radius;
    }

    /// <summary>
    /// Per-joint simulation state. CurrentTail and PrevTail are world tail points whose difference
    /// is the Verlet velocity, and LocalRotation is the rest rotation the swing is measured from.
    /// </summary>
    struct Joint
    {
        public Transform Bone;
        public Vector3 BoneAxis;
        public float Length;
        public float ReferenceScale;
        public Quaternion LocalRotation;
        public Vector3 CurrentTail;
        public Vector3 PrevTail;
        public float Stiffness;
        public float Drag;
        public float GravityPower;
        public float HitRadius;
        public bool Collide;
        public bool Deflect;
        public bool TrackPose;
        public float RestBias;
        public bool HoodCloth;
        public bool Wing;
        public bool ClearGround;
        public Quaternion AppliedLocal;
        public bool HasApplied;
    }

    /// <summary>
    /// Deflect collider centred on a humanoid bone, with an unscaled radius.
    /// </summary>
    struct Sphere
    {
        public Transform Bone;
        public float Radius;
    }
}
