// Stand-in for the game's effects (RoR2): EffectManager spawns an effect prefab with its EffectData,
// effects end on their timer, camera shakes are held settings, temporary overlays tick their duration.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject rootObject;
        public bool forceUnpooled;

        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectDef
    {
        public GameObject prefab;

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
        }
    }

    public static class EffectManager
    {
        // A copy of the prefab at origin/rotation holding a copy of the data; transmit has no other
        // peer to reach here. The pool hands its copies out active; an unpooled spawn (forced, or
        // DoNotPool) is a plain copy, as active as its prefab.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null)
                return;
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component)
                component.Place(effectData.Clone());
            VFXAttributes vfx = effect.GetComponent<VFXAttributes>();
            if (!effectData.forceUnpooled && !(vfx && vfx.DoNotPool))
                effect.SetActive(true);
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale, parentToReferencedTransform, positionAtReferencedTransform;
        public string soundName;

        public bool didResolveReferencedObject { get; private set; }

        public GameObject GetReferencedObject() => effectData != null ? effectData.rootObject : null;

        // Follows or sits at the data's rootObject as the flags say, scaled by the data's scale.
        internal void Place(EffectData data)
        {
            effectData = data;
            didResolveReferencedObject = true;
            Transform referenced = data.rootObject ? data.rootObject.transform : null;
            if (referenced && parentToReferencedTransform)
                transform.SetParent(referenced, true);
            if (referenced && positionAtReferencedTransform)
                transform.SetPositionAndRotation(referenced.position, referenced.rotation);
            if (applyScale)
                transform.localScale = Vector3.one * data.scale;
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Always }

        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration)
                Destroy(gameObject);
        }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    // Holds its shake; there is no camera to shake.
    public class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart, amplitudeTimeDecay;
        public float duration, radius;
        public Wave wave;
    }

    // An overlay material on a CharacterModel for `duration` seconds, its _ExternalAlpha from alphaCurve.
    public class TemporaryOverlayInstance
    {
        public GameObject gameObject;
        public float duration = 1f, stopwatch;
        public bool animateShaderAlpha, destroyComponentOnEnd, destroyObjectOnEnd, transmit;
        public AnimationCurve alphaCurve;
        public Material originalMaterial, materialInstance;
        public int managerIndex = -1;
        private CharacterModel characterModel;

        public TemporaryOverlayInstance(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }

        public void AddToCharacterModel(CharacterModel model)
        {
            if (!model || !originalMaterial)
                return;
            materialInstance = new Material(originalMaterial);
            characterModel = model;
            model.temporaryOverlays.Add(this);
        }

        internal void Tick(float deltaTime)
        {
            stopwatch += deltaTime;
            if (materialInstance && animateShaderAlpha && alphaCurve != null)
                materialInstance.SetFloat("_ExternalAlpha", alphaCurve.Evaluate(duration > 0f ? stopwatch / duration : 1f));
            if (stopwatch < duration && gameObject)
                return;
            if (characterModel)
                characterModel.temporaryOverlays.Remove(this);
            if (destroyObjectOnEnd && gameObject)
                Object.Destroy(gameObject);
            TemporaryOverlayManager.Remove(this);
        }
    }

    public static class TemporaryOverlayManager
    {
        private static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        private static GameObject ticker;

        static TemporaryOverlayManager() => EngineLoop.onReset += overlays.Clear;

        public static TemporaryOverlayInstance AddOverlay(GameObject owner)
        {
            if (!ticker)
                ticker = new GameObject("TemporaryOverlayManager", typeof(Ticker));
            var overlay = new TemporaryOverlayInstance(owner) { managerIndex = overlays.Count };
            overlays.Add(overlay);
            return overlay;
        }

        internal static void Remove(TemporaryOverlayInstance overlay)
        {
            overlays.Remove(overlay);
            overlay.managerIndex = -1;
            for (int i = 0; i < overlays.Count; i++)
                overlays[i].managerIndex = i;
        }

        // Ticks every overlay once per engine step.
        private class Ticker : MonoBehaviour
        {
            private void Update()
            {
                foreach (TemporaryOverlayInstance overlay in overlays.ToArray())
                    overlay.Tick(Time.deltaTime);
            }
        }
    }
}
