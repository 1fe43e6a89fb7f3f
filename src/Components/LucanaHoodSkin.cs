/*
 * Builds alternate visual skeletons (hood and noble) as children of the survivor model and keeps
 * them posed like it. Register loads each variant prefab from the bundle, and Install puts it
 * under the model as an inactive copy, converts its materials, adds emission to some of them, and
 * attaches this component with the spring-bone and left-foot helpers. Each variant gets a SkinDef
 * whose activations turn on only its own root and turn off the default renderers. Each frame, the
 * component on an active root copies the parent animator's humanoid pose into its own animator,
 * then aligns the hips. VisualRoot and FindVisualBone send bone lookups to whichever root is
 * active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LucanaMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LucanaMod.Survivors.Lucana.Components;
/// <summary>
/// The high execution order puts this LateUpdate after components with lower orders on the frame.
/// LucanaLeftFoot, installed on the same root at 12000, runs after it and so sees the copied pose.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class LucanaHoodSkin : MonoBehaviour
{
    public const string RootName = "LucanaHoodSkin";
    public const string NobleRootName = "LucanaNobleSkin";
    /// <summary>
    /// The order matters: VisualRoot checks the hood root before the noble one.
    /// </summary>
    private static readonly string[] RootNames = { RootName, NobleRootName };

    public static bool IsSkinRoot(string name) => Array.IndexOf(RootNames, name) >= 0;
    /// <summary>
    /// This is true only when Install named this GameObject with NobleRootName.
    /// </summary>
    public bool Noble => name == NobleRootName;
    /// <summary>
    /// Both handlers are created in OnEnable and nulled by Dispose. A null handler means setup
    /// failed or the component is disabled, and LateUpdate then does nothing.
    /// </summary>
    private HumanPoseHandler sourcePose, targetPose;
    /// <summary>
    /// The same pose struct is reused every frame as the buffer passed between the two handlers.
    /// </summary>
    private HumanPose pose;
    private Animator sourceAnimator, targetAnimator;
    private Transform sourceHips, targetHips;

    private void OnEnable()
    {
        try
        {
            // Install parents the root under the model, so the parent's Animator drives this
            // skeleton. If either Animator is missing, the bone lookups below throw and the catch
            // runs.
            var source = transform.parent.GetComponent<Animator>();
            var target = GetComponent<Animator>();
            sourceAnimator = source;
            targetAnimator = target;
            sourceHips = source.GetBoneTransform(HumanBodyBones.Hips);
            targetHips = target.GetBoneTransform(HumanBodyBones.Hips);
            sourcePose = new HumanPoseHandler(source.avatar, source.transform);
            targetPose = new HumanPoseHandler(target.avatar, transform);
        }
        catch (Exception error)
        {
            Log.Error("Hood skin pose setup failed: " + error);
            // Disposing leaves both handlers null, so no pose is copied until the component is
            // re-enabled and setup succeeds.
            Dispose();
        }
    }

    private void LateUpdate()
    {
        if (sourcePose == null || targetPose == null)
            return;
        // Keep the connected chest instead of applying the kinematic pose's
        // full translation; the visual skin and survivor hold one bust.
        LucanaProceduralPose.ApplyFor(sourceAnimator.transform);
        // The next lines re-express the body position and rotation relative to the source
        // animator's transform. Position is scaled up by humanScale before InverseTransformPoint
        // and divided back afterwards, so the target receives a root-relative pose.
        sourcePose.GetHumanPose(ref pose);
        pose.bodyPosition = sourceAnimator.transform.InverseTransformPoint(
            pose.bodyPosition * sourceAnimator.humanScale) / sourceAnimator.humanScale;
        pose.bodyRotation = Quaternion.Inverse(sourceAnimator.transform.rotation) * pose.bodyRotation;
        targetPose.SetHumanPose(ref pose);
        // Hips can be null on a non-humanoid rig. Rotation is corrected only when both body frames
        // resolve. sourceFrame * inverse(targetFrame) is the world rotation taking the target
        // frame onto the source frame, and it is applied in front of the current hips rotation.
        if (sourceHips && targetHips)
        {
            // Transfer the source-to-target body-frame delta itself, then carry the root.
            if (TryBodyFrame(sourceAnimator, out var sourceFrame) && TryBodyFrame(targetAnimator, out var targetFrame))
                targetHips.rotation = sourceFrame * Quaternion.Inverse(targetFrame) * targetHips.rotation;
            // Position is copied even when a body frame fails, so the root still follows the
            // source hips.
            targetHips.position = sourceHips.position;
        }
    }

    /// <summary>
    /// Builds an orientation with hips-to-spine as up and a forward perpendicular to both the leg
    /// span and that up. It returns false and leaves identity when a bone is missing. It also
    /// returns false when either vector's squared length is under 1e-6, for example when the spine
    /// bone coincides with the hips.
    /// </summary>
    private static bool TryBodyFrame(Animator animator, out Quaternion frame)
    {
        frame = Quaternion.identity;
        var leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        var rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        var spine = animator.GetBoneTransform(HumanBodyBones.Spine);
        if (!leftUpper || !rightUpper || !hips || !spine)
            return false;
        var up = spine.position - hips.position;
        var forward = Vector3.Cross(rightUpper.position - leftUpper.position, up);
        if (up.sqrMagnitude < 0.000001f || forward.sqrMagnitude < 0.000001f)
            return false;
        frame = Quaternion.LookRotation(forward, up);
        return true;
    }

    private void OnDisable() => Dispose();
    private void OnDestroy() => Dispose();
    /// <summary>
    /// Safe to call repeatedly, because of the null checks and nulling. It runs on disable, on
    /// destroy and after a failed setup.
    /// </summary>
    private void Dispose()
    {
        sourcePose?.Dispose();
        targetPose?.Dispose();
        sourcePose = null;
        targetPose = null;
    }

    // Some vanilla skill effects, e.g. Commando Tactical Dive, assume the old
    // single-root model layout. Map their child-name lookup onto the visible hood
    // skeleton while retaining the noble skeleton for noble skins.
    public static Transform VisualRoot(Transform model)
    {
        // A missing model gives null, so FindVisualBone also returns null.
        if (!model)
            return null;
        foreach (var name in RootNames)
        {
            var root = model.Find(name);
            if (root && root.gameObject.activeInHierarchy)
                return root;
        }
        // When no skin root is active, as with the default skin, lookups use the model itself.
        return model;
    }

    public static Transform FindVisualBone(Transform model, string name)
    {
        var root = VisualRoot(model);
        // Inactive children are included. The first transform with a matching name in hierarchy
        // order wins, or null if there is none.
        return root ? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
    }

    public static void Register(AssetBundle bundle, CharacterModel model, GameObject display, SkinDef defaultSkin, List<SkinDef> skins)
    {
        // WaitForCompletion blocks until the existing skin asset loads, and only its icon is kept.
        var icon = Addressables.LoadAssetAsync<SkinDef>("RoR2/Base/Bandit2/skinBandit2Alt.asset").WaitForCompletion().icon;
        var nobleIcon = Skins.CreateSkinIcon(new Color(.93f, .74f, .25f), new Color(.47f, .27f, .7f), new Color(.1f, .09f, .12f), new(.22f, .4f, .86f));
        // Each tuple holds the prefab name, the root name, the token suffix and the icon.
        var variants = new[] { ("mdlLucanaHood", RootName, "HOOD_SKIN_NAME", icon), ("mdlLucanaNoble", NobleRootName, "NOBLE_SKIN_NAME", nobleIcon) };
        var added = new List<GameObject>(); var addedSkins = new List<SkinDef>(); var prefabs = new List<GameObject>();
        foreach (var variant in variants)
        {
            var prefab = bundle.LoadAsset<GameObject>(variant.Item1);
            // A missing prefab is skipped before anything is added, so added, prefabs and
            // addedSkins stay index-aligned.
            if (!prefab) { Log.Warning(variant.Item1 + " is missing. Rebuild lucanabundle to enable the skin."); continue; }
            var root = Install(prefab, model.gameObject, variant.Item2);
            added.Add(root); prefabs.Add(prefab); addedSkins.Add(Skins.CreateSkinDef("PELVIBEX_LUCANA_" + variant.Item3, variant.Item4, RendererInfos(root), model.gameObject));
        }
        // With no variants installed, the default skin is left untouched.
        if (addedSkins.Count == 0) return;
        // The default skin shows its own renderers and hides every installed root.
        defaultSkin.gameObjectActivations = Activations(defaultSkin, null, added);
        // Each added skin hides the default renderers and shows only its own root.
        for (int i = 0; i < addedSkins.Count; i++) addedSkins[i].gameObjectActivations = Activations(defaultSkin, added[i], added);
        skins.AddRange(addedSkins);
        if (display)
        {
            // The display copy gets the same roots under the same names, so the name-based
            // activations and renderer lookup below match it.
            for (int i = 0; i < prefabs.Count; i++) Install(prefabs[i], display, added[i].name);
            // The default renderer infos are rebound to the display's renderers by matching name.
            // First throws if a display renderer with that name is absent.
            display.GetComponent<CharacterModel>().baseRendererInfos = defaultSkin.rendererInfos
                .Select(info =>
                {
                    info.renderer = display.GetComponentsInChildren<Renderer>(true).First(r => r.name == info.renderer.name);
                    return info;
                })
                .ToArray();
            (display.GetComponent<ModelSkinController>() ?? display.AddComponent<ModelSkinController>()).skins = skins.ToArray();
        }
        Log.Info("Lucana skins registered: " + string.Join(", ", added.Select(root => root.name + " (" + root.GetComponentsInChildren<Renderer>(true).Length + " renderers)")));
    }

    private static SkinDef.GameObjectActivation[] Activations(SkinDef defaultSkin, GameObject active, List<GameObject> installed)
    {
        var activations = new List<SkinDef.GameObjectActivation>();
        // Example with three default renderers and two roots, hood active: five entries, with the
        // three renderers off, hood on and noble off.
        foreach (var info in defaultSkin.rendererInfos) activations.Add(new() { gameObject = info.renderer.gameObject, shouldActivate = active == null });
        foreach (var root in installed) activations.Add(new() { gameObject = root, shouldActivate = root == active });
        return activations.ToArray();
    }

    private static GameObject Install(GameObject prefab, GameObject model, string rootName)
    {
        // The copy is instantiated in local space under the model and stays inactive until a
        // skin's activation turns it on.
        var root = Instantiate(prefab, model.transform, false);
        root.name = rootName;
        root.SetActive(false);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (!material)
                    continue;
                // The " (Instance)" suffix is stripped so instanced materials match the name
                // checks.
                var materialName = material.name.Replace(" (Instance)", "");
                // Hood glow matches by material name under either root. Noble glow applies only
                // under the noble root.
                bool hoodGlow = string.Equals(materialName, "Eyes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(materialName, "Star&++", StringComparison.OrdinalIgnoreCase);
                bool nobleGlow = rootName == NobleRootName &&
                    (string.Equals(materialName, "LV_NobleDress", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(materialName, "LU_Underlayer", StringComparison.OrdinalIgnoreCase));
                // The emission map is read from the original material before
                // ConvertDefaultShaderToHopoo replaces materials[i].
                var emissionMap = nobleGlow && material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
                materials[i] = Materials.ConvertDefaultShaderToHopoo(material);
                if (nobleGlow)
                {
                    // Emission settings go onto the converted material, not the original.
                    material = materials[i];
                    if (emissionMap)
                        material.SetTexture("_EmTex", emissionMap);
                    material.SetColor("_EmColor", Color.white);
                    material.SetFloat("_EmPower", 1f);
                    if (material.HasProperty("_EmissionMap"))
                    {
                        material.SetColor("_EmissionColor", Color.white);
                        material.EnableKeyword("_EMISSION");
                    }
                    Log.Info("Noble emission enabled: " + renderer.name + " / " + material.name + " shader=" + material.shader.name + " map=" + (emissionMap ? emissionMap.name : "none"));
                }
                if (hoodGlow)
                {
                    material = materials[i];
                    // The main texture doubles as the emission texture, with white when there is
                    // none.
                    material.SetTexture("_EmTex", material.mainTexture ? material.mainTexture : Texture2D.whiteTexture);
                    material.SetColor("_EmColor", Color.white);
                    material.SetFloat("_EmPower", 1);
                    if (material.HasProperty("_EmissionMap"))
                    {
                        material.SetTexture("_EmissionMap", material.mainTexture ? material.mainTexture : Texture2D.whiteTexture);
                        material.SetColor("_EmissionColor", Color.white);
                        material.EnableKeyword("_EMISSION");
                    }
                    Log.Info("Hood emission enabled: " + renderer.name + " / " + material.name + " shader=" + material.shader.name + " texture=" + material.mainTexture?.name);
                }
            }
            // The modified array is assigned back because sharedMaterials returns a copy.
            renderer.sharedMaterials = materials;
        }
        // The components are added while the root is inactive, so their OnEnable runs only when a
        // skin activates the root.
        root.AddComponent<LucanaHoodSkin>();
        LucanaSpringBone.Install(root);
        LucanaLeftFoot.Install(root);
        return root;
    }

    private static CharacterModel.RendererInfo[] RendererInfos(GameObject root) => root.GetComponentsInChildren<Renderer>(true)
        .Select(renderer =>
        {
            var info = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = renderer.shadowCastingMode, ignoreOverlays = false };
            // defaultMaterials is set only if the field exists. RendererInfo is a struct, so it is
            // boxed for SetValue and unboxed afterwards; setting the value on an unboxed copy
            // would be lost.
            var defaultMaterialsField = typeof(CharacterModel.RendererInfo).GetField("defaultMaterials");
            if (defaultMaterialsField != null) { object boxed = info; defaultMaterialsField.SetValue(boxed, renderer.sharedMaterials); info = (CharacterModel.RendererInfo)boxed; }
            return info;
        }).ToArray();
}
