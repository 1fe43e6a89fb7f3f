// Stand-in for the game's model-side components and stages (RoR2): ModelLocator, CharacterModel (renderer
// infos, visibility, overlays), ChildLocator, AimAnimator, and Stage with its start event; also the
// camera rig, the local user and item display rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onStageStartGlobal;

        static Stage() => EngineLoop.onReset += () => onStageStartGlobal = null;

        // Stand-in: what the game does when a stage loads; a host or test calls it.
        public static Stage BeginStage(string sceneName = "stage")
        {
            if (instance)
                Destroy(instance.gameObject);
            instance = new GameObject(sceneName).AddComponent<Stage>();
            onStageStartGlobal?.Invoke(instance);
            return instance;
        }
    }

    // While autoUpdateModelTransform is on, the model sits on its model base each frame.
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool autoUpdateModelTransform = true, preserveModel;

        private void LateUpdate()
        {
            if (autoUpdateModelTransform && modelTransform && modelBaseTransform)
                modelTransform.SetPositionAndRotation(modelBaseTransform.position, modelBaseTransform.rotation);
        }
    }

    // Each frame its base renderers are shown unless invisibilityCount > 0, and wear their default
    // material followed by the temporary overlays' materials.
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public int invisibilityCount;
        public List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();

        private void LateUpdate()
        {
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer)
                    continue;
                info.renderer.enabled = invisibilityCount <= 0;
                var materials = new List<Material> { info.defaultMaterial ? info.defaultMaterial : info.renderer.sharedMaterial };
                if (!info.ignoreOverlays)
                    foreach (TemporaryOverlayInstance overlay in temporaryOverlays)
                        materials.Add(overlay.materialInstance);
                info.renderer.sharedMaterials = materials.ToArray();
            }
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);

        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }

    // Sets the model's animator aimPitchCycle and aimYawCycle (0.5 = straight ahead) from the
    // body's aim direction relative to the model's facing.
    public class AimAnimator : MonoBehaviour
    {
        private const float PitchRange = 70f, YawRange = 135f;

        private void Update()
        {
            Animator animator = GetComponent<Animator>();
            InputBankTest inputBank = GetComponentInParent<InputBankTest>();
            if (!animator || !inputBank)
                return;
            Vector3 local = transform.InverseTransformDirection(inputBank.aimDirection);
            float pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            animator.SetFloat("aimPitchCycle", Mathf.InverseLerp(-PitchRange, PitchRange, pitch));
            animator.SetFloat("aimYawCycle", Mathf.InverseLerp(-YawRange, YawRange, yaw));
        }
    }

    // A local player's camera: sceneCam stays behind and above the target body.
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        public GameObject target;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void LateUpdate()
        {
            if (target && sceneCam)
                sceneCam.transform.position = target.transform.position + new Vector3(0f, 2f, -5f);
        }
    }

    // The local player: their body is the player-controlled body.
    public class LocalUser
    {
        public CharacterBody cachedBody => CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.isPlayerControlled);
    }

    public static class LocalUserManager
    {
        static readonly LocalUser first = new LocalUser();

        public static LocalUser GetFirstLocalUser() => first;
    }
}
