/*
 * Gives a character model a lasting despair look, and can also spawn a one-off burst at the chest.
 * BeginPermanent first ends every LucanaDespairForm already on the model, then adds a fresh one.
 * The fresh component finds a chest bone, layers two day-long overlays on the CharacterModel,
 * parents wisp copies to wing and tail anchors and adds a point light. Every overlay and spawned
 * object is kept in a list, so StopAndFade, End or destruction of the component can fade the
 * overlays out over FadeSeconds and destroy the spawned objects. The stopped flag makes that
 * teardown run once.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaDespairForm : MonoBehaviour
    {
        /// <summary>
        /// Length in seconds of both the fade-in of new overlays and the fade-out set by
        /// FadeOverlays.
        /// </summary>
        private const float FadeSeconds = 0.2f;
        /// <summary>
        /// Bone names searched by SpawnAnchored; entry i of AnchorFallbacks is tried only when
        /// entry i here is not found.
        /// </summary>
        private static readonly string[] AnchorNames =
        {
            "Wing.L.011",
            "Wing.R.011",
            "Tail_Rt"
        };
        private static readonly string[] AnchorFallbacks =
        {
            "Wing.L.001",
            "Wing.R.001",
            "Tail_Rt"
        };

        /// <summary>
        /// Wisp copies and the light made by this component, destroyed together by ClearSpawned.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// Overlays added by AddPermanentOverlay, kept so FadeOverlays can shorten them later.
        /// </summary>
        private readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        /// <summary>
        /// Set by the first teardown, so the OnDestroy that follows Destroy(this) in StopAndFade
        /// does not repeat the work.
        /// </summary>
        private bool stopped;
        private Transform chest;

        public static void BeginPermanent(Transform model)
        {
            if (!model) return;

            // Old forms are ended before the new one is added, so only the new one keeps effects;
            // their Destroy(this) takes effect later, but their stopped flag already blocks a
            // second teardown.
            LucanaDespairForm[] existing = model.GetComponents<LucanaDespairForm>();
            foreach (LucanaDespairForm old in existing) old.StopAndFade();

            var form = model.gameObject.AddComponent<LucanaDespairForm>();
            form.PlayPermanent();
        }

        public static void SpawnCastBurst(Transform model)
        {
            if (!model || !LucanaAssets.despairBurstPrefab) return;

            // Only the body with effective authority spawns the burst, and the true argument of
            // SpawnEffect transmits it to the other clients.
            CharacterBody owner = model.GetComponentInParent<CharacterBody>();
            if (!owner || !Util.HasEffectiveAuthority(owner.gameObject)) return;
            ChildLocator locator = model.GetComponent<ChildLocator>();
            // The visual chest bone is preferred over the ChildLocator's "Chest", and the model
            // root is the last resort.
            Transform chest = LucanaHoodSkin.FindVisualBone(model, "Chest") ??
                              (locator ? locator.FindChild("Chest") : null);
            if (!chest) chest = model;

            // The size follows the chest's world scale, floored at 0.01 so a collapsed bone still
            // gives a size; a chest at scale 2 gives 1.2.
            float scale = 0.6f * Mathf.Max(0.01f, chest.lossyScale.x);
            EffectManager.SpawnEffect(LucanaAssets.despairBurstPrefab, new EffectData
            {
                origin = chest.position,
                rotation = Quaternion.identity,
                scale = scale,
                forceUnpooled = true
            }, true);
        }

        public static void End(Transform model)
        {
            if (!model) return;
            LucanaDespairForm[] existing = model.GetComponents<LucanaDespairForm>();
            foreach (LucanaDespairForm form in existing) form.StopAndFade();
        }

        private void PlayPermanent()
        {
            ChildLocator locator = GetComponent<ChildLocator>();
            chest = LucanaHoodSkin.FindVisualBone(transform, "Chest") ??
                   (locator ? locator.FindChild("Chest") : null);
            if (!chest) chest = transform;

            AddPermanentOverlay(LucanaAssets.despairOverlayMaterial);
            AddPermanentOverlay(LucanaAssets.despairRimMaterial);
            SpawnAnchored(LucanaAssets.despairWispPrefab, true);
            SpawnLight();
        }

        private void AddPermanentOverlay(Material material)
        {
            if (!material) return;
            CharacterModel characterModel = GetComponent<CharacterModel>();
            if (!characterModel) return;

            // FadeSeconds as a share of the 86400 second duration, so the overlay fades in over
            // 0.2 s even though its curve spans a day.
            float fade = FadeSeconds / (24f * 60f * 60f);
            // Because the overlay lasts a day, FadeOverlays ends it by cutting its duration;
            // destroyObjectOnEnd false keeps the model object when the overlay ends, and transmit
            // false keeps it local.
            TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(gameObject);
            overlay.duration = 24f * 60f * 60f;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(fade, 1f),
                new Keyframe(1f, 1f));
            overlay.destroyComponentOnEnd = true;
            overlay.destroyObjectOnEnd = false;
            overlay.transmit = false;
            overlay.originalMaterial = material;
            overlay.AddToCharacterModel(characterModel);
            overlays.Add(overlay);
        }

        /// <summary>
        /// With wing anchors, one copy of the prefab goes on each anchor that is found, up to
        /// three; only when none is found does a single copy go on the chest.
        /// </summary>
        private void SpawnAnchored(GameObject prefab, bool useWingAnchors)
        {
            if (!prefab) return;
            if (!useWingAnchors)
            {
                Attach(prefab, chest);
                return;
            }

            bool attached = false;
            for (int i = 0; i < AnchorNames.Length; i++)
            {
                // FindNamed walks the whole visual hierarchy depth first, so the first bone with
                // that name wins.
                Transform anchor = FindNamed(LucanaHoodSkin.VisualRoot(transform), AnchorNames[i]);
                if (!anchor && i < AnchorFallbacks.Length)
                    anchor = FindNamed(LucanaHoodSkin.VisualRoot(transform), AnchorFallbacks[i]);
                if (anchor)
                {
                    Attach(prefab, anchor);
                    attached = true;
                }
            }

            if (!attached) Attach(prefab, chest);
        }

        private void Attach(GameObject prefab, Transform parent)
        {
            if (!prefab || !parent) return;
            // The local pose is reset so the copy sits exactly on the bone, and it is activated
            // even if the prefab is saved inactive.
            GameObject instance = Instantiate(prefab, parent);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;
            instance.SetActive(true);
            spawned.Add(instance);
        }

        private void SpawnLight()
        {
            if (!chest) return;
            GameObject lightObject = new GameObject("LucanaDespairLight");
            // worldPositionStays is false, so the offset below is in chest space: 0.05 up and 0.06
            // forward of the bone.
            lightObject.transform.SetParent(chest, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.05f, 0.06f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.48f, 0.08f, 0.78f);
            light.intensity = 0.4f;
            light.range = 3.2f;
            light.shadows = LightShadows.None;
            spawned.Add(lightObject);
        }

        /// <summary>
        /// Teardown order: cast effects below the model are cancelled, overlays are set to fade,
        /// spawned objects are destroyed, then the component removes itself.
        /// </summary>
        public void StopAndFade()
        {
            if (stopped) return;
            stopped = true;
            ReleaseFormVfx();
            FadeOverlays();
            ClearSpawned();
            Destroy(this);
        }

        /// <summary>
        /// Covers removal of the component or its object without StopAndFade, running the same
        /// teardown once.
        /// </summary>
        private void OnDestroy()
        {
            if (stopped) return;
            stopped = true;
            ReleaseFormVfx();
            FadeOverlays();
            ClearSpawned();
        }

        private void ReleaseFormVfx()
        {
            LucanaCastVfx[] casts = GetComponentsInChildren<LucanaCastVfx>(true);
            for (int i = 0; i < casts.Length; i++)
                if (casts[i]) casts[i].Cancel();
        }

        /// <summary>
        /// An overlay 10 s in gets duration 10.2 s, and its curve holds alpha 1 until 10/10.2,
        /// about 0.98 of the way, then falls to 0 over the last 0.2 s. Overlays with 0.22 s or less
        /// left, or with a negative managerIndex, are left to finish as they are.
        /// </summary>
        private void FadeOverlays()
        {
            for (int i = 0; i < overlays.Count; i++)
            {
                TemporaryOverlayInstance overlay = overlays[i];
                if (overlay == null || overlay.managerIndex < 0) continue;
                float elapsed = Mathf.Max(0f, overlay.stopwatch);
                if (overlay.duration - elapsed <= 0.22f) continue;

                overlay.duration = elapsed + FadeSeconds;
                float holdUntil = overlay.duration <= 0f
                    ? 0f
                    : Mathf.Clamp01(elapsed / overlay.duration);
                overlay.alphaCurve = new AnimationCurve(
                    new Keyframe(0f, 1f),
                    new Keyframe(holdUntil, 1f),
                    new Keyframe(1f, 0f));
                overlay.destroyComponentOnEnd = true;
                overlay.destroyObjectOnEnd = false;
            }
            // The list is emptied, so a later call finds nothing to fade.
            overlays.Clear();
        }

        private void ClearSpawned()
        {
            for (int i = 0; i < spawned.Count; i++)
                if (spawned[i]) Destroy(spawned[i]);
            spawned.Clear();
        }

        /// <summary>
        /// Depth-first search that checks the root itself before its children and returns the first
        /// match, or null.
        /// </summary>
        private static Transform FindNamed(Transform root, string childName)
        {
            if (!root) return null;
            if (root.name == childName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindNamed(root.GetChild(i), childName);
                if (found) return found;
            }
            return null;
        }
    }
}
