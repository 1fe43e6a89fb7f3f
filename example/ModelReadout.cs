using System.Linq;
using RoR2;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    // Reads back what the procedural animation and cosmetics did to her model: each bone's turn off
    // its rest (the body prefab's same bone), the animator's walk parameters, the wing blend shapes,
    // the motes and the glide tilt of the model against its ModelBase.
    public static class ModelReadout
    {
        public static void Print(CharacterBody body)
        {
            Transform model = body.modelLocator.modelTransform;
            Transform rest = BodyCatalog.FindBodyPrefab("LucanaBody").GetComponent<ModelLocator>().modelTransform;
            Animator animator = model.GetComponent<Animator>();
            Transform modelBase = body.modelLocator.modelBaseTransform;
            // The glide pose turns the model by roll about forward after pitch about right.
            Quaternion tilt = Quaternion.Inverse(modelBase.rotation) * model.rotation;
            Vector3 up = tilt * Vector3.up, right = tilt * Vector3.right;
            Console.WriteLine($"model {model.name}: tilt pitch {Mathf.Asin(Mathf.Clamp(up.z, -1f, 1f)) * Mathf.Rad2Deg:0.0} roll {Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg:0.0}, anim"
                + string.Concat(new[] { "isMoving", "isGrounded", "isSprinting", "isGliding" }.Select(p => " " + p + "=" + (animator.GetBool(p) ? 1 : 0)))
                + $" sprintBlend={animator.GetFloat("sprintBlend"):0.00}");
            Console.WriteLine("  off rest (deg):" + string.Concat(new[] { "Tail_Rt", "Tail_01", "Ear_L.001", "Ear_R.004", "Wing.L.003", "LeftUpperLeg", "RightUpperLeg" }
                .Select(n => $" {n} {Quaternion.Angle(Find(model, n).localRotation, Find(rest, n).localRotation):0.0}")));
            Vector3 head = Quaternion.Inverse(model.rotation) * Find(model, "Head").rotation
                * Quaternion.Inverse(Quaternion.Inverse(rest.rotation) * Find(rest, "Head").rotation) * Vector3.forward;
            Vector3 aim = model.InverseTransformDirection(body.inputBank.aimDirection);
            Console.WriteLine($"  head yaw {Yaw(head):0.0} pitch {Pitch(head):0.0} toward aim yaw {Yaw(aim):0.0} pitch {Pitch(aim):0.0}");
            SkinnedMeshRenderer wings = Find(model, "Body__Wings").GetComponent<SkinnedMeshRenderer>();
            Transform motes = Find(model, "LucanaMotes");
            Console.WriteLine($"  wing shapes L {wings.GetBlendShapeWeight(0):0.0} R {wings.GetBlendShapeWeight(1):0.0}; motes "
                + (motes ? motes.GetComponent<ParticleSystem>().particleCount + " under " + motes.parent.name : "none"));
        }

        static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        static float Yaw(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        static float Pitch(Vector3 v) => Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
    }
}
