/*
 * Hangs a particle system under the model's chest bone and places its particles by hand every
 * frame, so Unity neither emits nor moves them itself. Install adds the component once per model
 * and calls Build. Build sets up the system with emission and shape off, and picks random flicker
 * values for each mote. LateUpdate then steps a shared fade value toward the eclipse form's state
 * and, while the fade stays above zero, starts the system and calls Place. Place tops the particle
 * count back up with Emit, writes each mote's position, color, size and lifetime, and hands them
 * back through SetParticles.
 */
using RoR2;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    // Seven particle motes orbiting the chest on a slow, wavering ellipse,
    // each with its own flicker. They fade in while the eclipse form is
    // active and fade out, then clear, when it ends or the body dies.
    public class LucanaMotes : MonoBehaviour
    {
        const int MoteCount = 7;
        const float OrbitPeriod = 5f;
        const float OrbitRadius = 0.82f;
        const float FadeTime = 0.55f;

        static readonly Color EclipseColor = new Color(0.3f, 0.16f, 0.4f, 0.5f);

        Transform anchor;
        ParticleSystem system;
        ParticleSystem.Particle[] particles;
        float[] phaseOff;
        float[] omega;
        float[] floor;
        Material moteMaterial;
        CharacterBody body;
        float fade;

        public static void Install(GameObject model)
        {
            // Skips a missing model and one that already has the component, so repeated calls
            // never stack a second set of motes.
            if (!model || model.GetComponent<LucanaMotes>()) return;
            model.AddComponent<LucanaMotes>().Build();
        }

        void Build()
        {
            ChildLocator locator = GetComponent<ChildLocator>();
            // Tries the visual bone first, then the ChildLocator entry, then falls back to the
            // model root, so anchor is never left empty.
            anchor = LucanaHoodSkin.FindVisualBone(transform, "Chest");
            if (!anchor && locator) anchor = locator.FindChild("Chest");
            if (!anchor) anchor = transform;
            GameObject motes = new GameObject("LucanaMotes");
            motes.transform.SetParent(anchor, false);
            motes.transform.localPosition = new UnityEngine.Vector3(0f, -0.08f, 0f);
            motes.transform.localRotation = UnityEngine.Quaternion.identity;
            motes.transform.localScale = UnityEngine.Vector3.one;

            this.system = motes.AddComponent<ParticleSystem>();
            // Stops and clears before setting main properties, since a duration can only be set on
            // a stopped system; nothing then shows until LateUpdate plays it.
            this.system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = this.system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1f;
            // Place resets each particle's lifetime to 4 every frame, so this value only matters
            // for the instant after Emit.
            main.startLifetime = 8f;
            main.startSpeed = 0f;
            main.startSize = 0.13f;
            main.startColor = EclipseColor;
            // Local space keeps the positions written by Place relative to the chest bone, so the
            // orbit travels with the body.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The cap matches the particles array, so Emit in Place can never produce more
            // particles than the array holds.
            main.maxParticles = MoteCount;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = this.system.emission;
            // With emission and shape off, every particle comes from the Emit call in Place.
            emission.enabled = false;
            emission.rateOverTime = 0f;
            var shape = this.system.shape;
            shape.enabled = false;
            var renderer = motes.GetComponent<ParticleSystemRenderer>();
            if (LucanaVoidCollapse.GlowMaterial)
            {
                // Works on a copy, so the _Boost change stays off the shared glow material;
                // OnDestroy frees the copy.
                this.moteMaterial = new Material(LucanaVoidCollapse.GlowMaterial);
                this.moteMaterial.name = "matLucanaMote";
                if (this.moteMaterial.HasProperty("_Boost")) this.moteMaterial.SetFloat("_Boost", 1.15f);
                renderer.sharedMaterial = this.moteMaterial;
            }
            else
            {
                Log.Warning("Lucana motes have no material.");
            }
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.minParticleSize = 0f;
            renderer.maxParticleSize = 0.05f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Random per-mote flicker phases, speeds and floors.
            this.particles = new ParticleSystem.Particle[MoteCount];
            this.phaseOff = new float[MoteCount];
            this.omega = new float[MoteCount];
            this.floor = new float[MoteCount];
            for (int i = 0; i < MoteCount; i++)
            {
                this.phaseOff[i] = Random.Range(0f, Mathf.PI * 2f);
                // Angular speed for a flicker period of 0.6 to 2 seconds; a 1 second period gives
                // 2π radians per second.
                this.omega[i] = Mathf.PI * 2f / Random.Range(0.6f, 2f);
                // The lowest brightness factor this mote dips to during its flicker.
                this.floor[i] = Random.Range(0.3f, 0.4f);
            }
            fade = 0f;
        }

        void OnDestroy()
        {
            if (this.moteMaterial) Destroy(this.moteMaterial);
        }

        void LateUpdate()
        {
            if (!system) return;
            // Looks the body up lazily and retries each frame until one is found.
            if (!body) body = GetComponentInParent<CharacterBody>();
            bool dead = body && body.healthComponent && !body.healthComponent.alive;
            LucanaEclipseForm form = body ? body.GetComponent<LucanaEclipseForm>() : null;
            // A missing body or form counts as inactive, so the motes fade out.
            bool eclipse = !dead && form && form.IsActive;
            // The fade moves 1/0.55 per second, so going from 0 to 1 takes 0.55 s; at 60 fps each
            // frame adds about 0.03.
            fade = Mathf.MoveTowards(fade, eclipse ? 1f : 0f, Time.deltaTime / FadeTime);
            // Near zero the fade snaps to 0 and the system is emptied rather than stopped; the
            // next nonzero fade plays it again.
            if (fade <= 0.001f)
            {
                fade = 0f;
                if (system.particleCount > 0) system.Clear(true);
                return;
            }
            if (!system.isPlaying) system.Play(true);
            Place(Time.time);
        }

        void Place(float time)
        {
            if (!system || particles == null) return;
            int count = system.GetParticles(particles);
            // After a Clear the count is 0, so 7 motes are emitted and read back.
            if (count < MoteCount)
            {
                system.Emit(MoteCount - count);
                count = system.GetParticles(particles);
            }
            float speed = Mathf.PI * 2f / OrbitPeriod;
            for (int i = 0; i < count; i++)
            {
                // Spaces the motes evenly; mote 1 starts 2π/7 ≈ 0.90 rad ahead of mote 0.
                float offset = i / (float)MoteCount * Mathf.PI * 2f;
                // 2π/5 rad per second gives one full lap every 5 seconds.
                float angle = time * speed + offset;
                // The radius breathes between 0.70 and 0.94.
                float radius = OrbitRadius + Mathf.Sin(time * 0.35f + offset) * 0.12f;
                float lift = Mathf.Sin(time * 1.1f + offset * 1.3f) * 0.055f;
                float flicker = 1f;
                if (omega != null && i < omega.Length)
                {
                    // wave runs 0..1, and flicker runs from floor to 1; floor 0.35 with wave 0.5
                    // gives 0.675.
                    float wave = 0.5f + 0.5f * Mathf.Sin(time * omega[i] + phaseOff[i]);
                    flicker = Mathf.Lerp(floor[i], 1f, wave);
                }
                Color color = EclipseColor;
                // Alpha is 0.5 × fade × flicker; at full fade with flicker 0.675 this gives
                // 0.3375.
                color.a *= fade * flicker;
                particles[i].position = new UnityEngine.Vector3(
                    Mathf.Cos(angle) * radius, lift, Mathf.Sin(angle) * radius);
                particles[i].startColor = color;
                // Sizes cycle 0.1, 0.128, 0.156 by index.
                particles[i].startSize = 0.1f + i % 3 * 0.028f;
                // Resetting the lifetime every frame keeps the motes from ever expiring.
                particles[i].remainingLifetime = 4f;
                particles[i].startLifetime = 4f;
            }
            system.SetParticles(particles, count);
        }
    }
}
