/*
 * Spawns a short-lived effect object under the owner and places its particles by hand each frame
 * around the anchor: 18 feathers, 72 wisps in trails of four plus one central pulse, and, for the
 * outward burst only, a 96-point ring. Spawn clones two materials from the shared glow material
 * and builds two paused particle systems. It then places everything at once. LateUpdate advances
 * the age, re-places every frame and cancels the effect when the anchor is gone or the lifetime
 * runs out: 0.6 s inward, 0.4 s outward.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    // Counted particles simulated in world space around the chest anchor, never unbounded.
    public sealed class LucanaEclipseTransition : MonoBehaviour
    {
        /// <summary>
        /// Public so the aura reveal can wait out the inward vortex before showing.
        /// </summary>
        public const float EnterSeconds = 0.5f;
        private const int FeatherCount = 18, WispCount = 72;
        private readonly ParticleSystem.Particle[] feathers = new ParticleSystem.Particle[FeatherCount];
        /// <summary>
        /// The extra slot at index WispCount holds the central pulse.
        /// </summary>
        private readonly ParticleSystem.Particle[] wisps = new ParticleSystem.Particle[WispCount + 1];
        private ParticleSystem featherSystem, wispSystem;
        private Material featherMaterial, wispMaterial;
        private LineRenderer ring;
        private Transform chest;
        private bool entering;
        private float age;

        public static LucanaEclipseTransition Spawn(Transform owner, Transform anchor, bool enter)
        {
            // Returns null when there is no anchor, in batch mode, or before the glow material
            // exists, so callers must accept a null result.
            if (!anchor || Application.isBatchMode || !LucanaVoidCollapse.GlowMaterial) return null;
            var go = new GameObject(enter ? "LucanaEclipseInwardVortex" : "LucanaEclipseOutwardBurst");
            go.transform.SetParent(owner, false);
            var transition = go.AddComponent<LucanaEclipseTransition>();
            transition.chest = anchor; transition.entering = enter;
            // Placing right after Build means the first rendered frame already shows particles
            // instead of an empty system.
            transition.Build(); transition.Place();
            return transition;
        }

        private Material MakeMaterial(Texture texture, string label)
        {
            // Each instance clones the shared material so its name and blend settings stay local;
            // OnDestroy frees the clone.
            var material = new Material(LucanaVoidCollapse.GlowMaterial) { name = label };
            if (texture) material.mainTexture = texture;
            // Switches to ordinary alpha blending only where the shader exposes these properties.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 1f);
            return material;
        }

        private ParticleSystem MakeSystem(string label, Material material, int count)
        {
            var systemObject = new GameObject(label);
            systemObject.transform.SetParent(transform, false);
            var system = systemObject.AddComponent<ParticleSystem>();
            // Emission and shape are off, so the system shows only what SetParticles writes.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main; main.playOnAwake = false; main.loop = false;
            // World space because every written position is computed from chest.position in world
            // coordinates.
            main.maxParticles = count; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; renderer.maxParticleSize = 0.08f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            // Play then Pause leaves the system paused, so it does not move or age the particles
            // written each frame.
            system.Play(); system.Pause();
            return system;
        }

        private void Build()
        {
            featherMaterial = MakeMaterial(LucanaEclipseFeatherAura.FeatherTexture, "matLucanaTransitionFeather");
            wispMaterial = MakeMaterial(null, "matLucanaTransitionWisp");
            featherSystem = MakeSystem("Feathers", featherMaterial, FeatherCount);
            wispSystem = MakeSystem("WispsAndPulse", wispMaterial, WispCount + 1);
            if (!entering)
            {
                var ringObject = new GameObject("Shockwave"); ringObject.transform.SetParent(transform, false);
                ring = ringObject.AddComponent<LineRenderer>();
                ring.sharedMaterial = wispMaterial; ring.useWorldSpace = true; ring.loop = true; ring.positionCount = 96;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
            }
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // The inward case runs 0.1 s past EnterSeconds so the second pulse at EnterSeconds can
            // fade.
            if (!chest || age >= (entering ? EnterSeconds + 0.1f : 0.4f)) { Cancel(); return; }
            Place();
        }

        private Vector3 Position(int i, float t, float trail)
        {
            // The golden angle spreads the indices evenly, and trail delays a particle by lowering
            // its progress. Inward, the radius shrinks from 2.5 to 0 while the angle turns 9 rad.
            // Outward, it grows to 3 along a quarter sine while turning 2 rad. For example, inward
            // i=1 at t=0 gives azimuth 2.4, radius 2.5 and height sin(4.08)·1 ≈ -0.8.
            float azimuth = i * 2.399963f, u = Mathf.Clamp01(t - trail);
            float radius = entering ? 2.5f * Mathf.Pow(1f - u, 1.35f) : 3f * Mathf.Sin(u * Mathf.PI * 0.5f);
            float angle = azimuth + (entering ? u * 9f : u * 2f), y = Mathf.Sin(azimuth * 1.7f) * radius * 0.4f;
            return chest.position + new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
        }

        private static ParticleSystem.Particle Particle(Vector3 position, float size, Color color, float rotation)
        {
            // With the system paused, the lifetime of 1 is never consumed, so each particle stays
            // alive until it is overwritten.
            return new ParticleSystem.Particle { position = position, startSize = size, startColor = color,
                rotation = rotation, startLifetime = 1f, remainingLifetime = 1f };
        }

        private void Place()
        {
            // Inward brightness rises and falls as a sine arch that peaks at 0.25 s; outward
            // brightness fades linearly.
            float u = Mathf.Clamp01(age / (entering ? EnterSeconds : 0.4f));
            float envelope = entering ? Mathf.Sin(u * Mathf.PI) : 1f - u;
            // Feather sizes cycle 0.22, 0.255, 0.29 by i%3, and each feather spins 480 degrees
            // over the run.
            for (int i = 0; i < FeatherCount; i++)
                feathers[i] = Particle(Position(i, u, 0f), 0.22f + (i % 3) * 0.035f,
                    new Color(0.8f, 0.65f, 1f, envelope * 0.65f), i * 47f + u * 480f);
            for (int i = 0; i < WispCount; i++)
            {
                // Each group of four wisps shares orbit i/4, so the 72 wisps form 18 trails that
                // follow the feathers. Step k lags by k·0.018·(1−u), so the trails collapse at the
                // end. Each step is larger and fainter: alpha runs 0.48, 0.39, 0.30, 0.21.
                int trailStep = i % 4;
                wisps[i] = Particle(Position(i / 4, u, trailStep * 0.018f * (1f - u)), 0.16f + trailStep * 0.025f,
                    new Color(0.28f, 0.035f, 0.48f, envelope * (0.48f - trailStep * 0.09f)), 0f);
            }
            // Inward, the pulse flashes at the start (over 0.1 s) and again within 0.07 s of
            // EnterSeconds. For example, age 0.47 gives 1−0.03/0.07 ≈ 0.57. Outward, it flashes
            // only at the start.
            float pulseEnvelope = entering ? Mathf.Max(Mathf.Clamp01(1f - age / 0.1f), Mathf.Clamp01(1f - Mathf.Abs(age - EnterSeconds) / 0.07f)) : Mathf.Clamp01(1f - age / 0.1f);
            wisps[WispCount] = Particle(chest.position, 0.48f, new Color(0.65f, 0.22f, 1f, pulseEnvelope * 0.65f), 0f);
            featherSystem.SetParticles(feathers, FeatherCount);
            wispSystem.SetParticles(wisps, WispCount + 1);
            if (ring)
            {
                // Uses the same quarter-sine radius as the outward wisps so the ring travels with
                // them. Its width thins from 0.105 to 0.015.
                float radius = 3f * Mathf.Sin(u * Mathf.PI * 0.5f);
                ring.widthMultiplier = 0.09f * (1f - u) + 0.015f;
                ring.endColor = ring.startColor = new Color(0.32f, 0.045f, 0.55f, (1f - u) * 0.65f);
                for (int i = 0; i < ring.positionCount; i++)
                {
                    float angle = i * Mathf.PI * 2f / ring.positionCount;
                    ring.SetPosition(i, chest.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
                }
            }
        }

        /// <summary>
        /// Deactivating first runs OnDisable, which clears the particles and hides the ring in the
        /// same frame.
        /// </summary>
        public void Cancel() { gameObject.SetActive(false); Object.Destroy(gameObject); }
        private void OnDisable() { if (featherSystem) featherSystem.Clear(); if (wispSystem) wispSystem.Clear(); if (ring) ring.enabled = false; Object.Destroy(gameObject); }
        /// <summary>
        /// Only the cloned materials are destroyed here; the shared glow material is left
        /// untouched.
        /// </summary>
        private void OnDestroy() { if (featherMaterial) Object.Destroy(featherMaterial); if (wispMaterial) Object.Destroy(wispMaterial); }
    }
}
