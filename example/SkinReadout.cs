/*
 * Prints her model's skin state: the selected skin, active skin roots and shown renderers, which
 * top-level child FindVisualBone's head sits under, and for each active skin rig its hips and left
 * lower arm next to the main rig's. It also prints animator layers and the aim animator. It then
 * applies the same skin index to a display model kept across calls and prints that model's objects
 * for comparison.
 */
using System.Linq;
using LucanaMod.Survivors.Lucana.Components;
using RoR2;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    // Reads back her model's skin and death hold: which skin objects are active, where FindVisualBone
    // answers from, whether the skin rig follows the main rig, and the animator's layers. The model
    // is remembered, so it can still be read once the body is gone. The display model, instanced
    // once, gets the same skin applied, as the character select would.
    public static class SkinReadout
    {
        /// <summary>
        /// Refreshed only while the body is alive, so later calls keep reading the last model seen.
        /// </summary>
        static Transform model;
        /// <summary>
        /// Instantiated at most once per process and reused by every later call.
        /// </summary>
        static GameObject display;

        public static void Print(CharacterBody body)
        {
            if (body)
                model = body.modelLocator.modelTransform;
            Console.WriteLine("body " + (body ? "alive" : "gone") + ", model " + (model ? model.name + " parent " + (model.parent ? model.parent.name : "none") : "gone"));
            if (!model)
                return;
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            // An index below zero prints "none" instead of indexing the skins array.
            Console.WriteLine("skin " + skins.currentSkinIndex + " (" + (skins.currentSkinIndex >= 0 ? RoR2.Language.GetString(skins.skins[skins.currentSkinIndex].nameToken) : "none") + ")");
            PrintObjects("model", model);
            Transform head = LucanaHoodSkin.FindVisualBone(model, "Head");
            Console.WriteLine("FindVisualBone Head under " + (head ? Under(model, head) : "none"));
            foreach (string root in new[] { LucanaHoodSkin.RootName, LucanaHoodSkin.NobleRootName })
            {
                Transform skinRoot = model.Find(root);
                Animator source = model.GetComponent<Animator>(), target = skinRoot ? skinRoot.GetComponent<Animator>() : null;
                // Printed only for a root that is active in the hierarchy and where both the main
                // model and the root have an Animator.
                if (skinRoot && skinRoot.gameObject.activeInHierarchy && source && target)
                    Console.WriteLine(root + " hips " + target.GetBoneTransform(HumanBodyBones.Hips).position.ToString("0.00") + " main hips " + source.GetBoneTransform(HumanBodyBones.Hips).position.ToString("0.00")
                        + ", left lower arm " + target.GetBoneTransform(HumanBodyBones.LeftLowerArm).position.ToString("0.00") + " main " + source.GetBoneTransform(HumanBodyBones.LeftLowerArm).position.ToString("0.00"));
            }
            Animator animator = model.GetComponent<Animator>();
            if (animator)
                Console.WriteLine("animator layers " + string.Join(", ", Enumerable.Range(0, animator.layerCount).Select(i => animator.GetLayerName(i) + "=" + animator.GetLayerWeight(i) + ":" + animator.GetStateName(i))));
            AimAnimator aim = model.GetComponent<AimAnimator>();
            // preserveModel is read from the body, so it shows "-" once the body is gone.
            Console.WriteLine("aim animator " + (aim ? aim.enabled ? "on" : "off" : "none") + ", preserveModel " + (body ? body.modelLocator.preserveModel.ToString() : "-"));

            if (!display)
            {
                // The display prefab comes from the survivor entry of the registered LucanaBody;
                // First throws if there is none.
                GameObject prefab = SurvivorCatalog.allSurvivorDefs.First(s => s.bodyPrefab == BodyCatalog.FindBodyPrefab("LucanaBody")).displayPrefab;
                display = Object.Instantiate(prefab);
            }
            ModelSkinController displaySkins = display.GetComponentInChildren<ModelSkinController>();
            // Uses the model's current index, so the display matches the body's skin.
            displaySkins.ApplySkin(skins.currentSkinIndex);
            PrintObjects("display", displaySkins.transform);
        }

        // The skin roots' active state and how many of the model's renderers are shown.
        static void PrintObjects(string label, Transform root)
        {
            // Inactive renderers are included, so the total also counts hidden ones.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            string roots = string.Join(", ", new[] { LucanaHoodSkin.RootName, LucanaHoodSkin.NobleRootName }
                .Select(n => root.Find(n)).Where(t => t).Select(t => t.name + (t.gameObject.activeSelf ? " on" : " off")));
            CharacterModel characterModel = root.GetComponent<CharacterModel>();
            // Names at most six active renderers and adds "..." when more are shown.
            Console.WriteLine(label + ": " + roots + "; renderers shown " + renderers.Count(r => r.gameObject.activeInHierarchy) + "/" + renderers.Length
                + " [" + string.Join(" ", renderers.Where(r => r.gameObject.activeInHierarchy).Select(r => r.name).Take(6)) + (renderers.Count(r => r.gameObject.activeInHierarchy) > 6 ? " ..." : "") + "]"
                + (characterModel ? "; base renderer infos " + characterModel.baseRendererInfos.Length : ""));
        }

        /// <summary>
        /// Climbs from the bone to the ancestor that is a direct child of the model; for
        /// Root/Hips/Head it returns "Root". A bone outside the model returns its topmost ancestor.
        /// </summary>
        static string Under(Transform model, Transform bone)
        {
            Transform t = bone;
            while (t.parent && t.parent != model)
                t = t.parent;
            return t.name;
        }
    }
}
