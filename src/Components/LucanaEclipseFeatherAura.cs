/*
 * Draws a ring of feather billboards orbiting a chest bone, plus a second particle system of
 * tinted glow orbs that trail each feather. Neither system emits or simulates particles itself.
 * Each LateUpdate, Place computes every feather's position, rotation, size and alpha and writes
 * the full buffers into both systems with SetParticles. Spawn parents the object to the chest and
 * builds it, and the feather texture is loaded once from an embedded resource and cached
 * statically. Release snapshots each feather and lets it drift outward and fall while fading over
 * ReleaseSeconds, after which the object destroys itself; disabling also clears and destroys it,
 * and OnDestroy frees both material copies.
 */
using System.IO;
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public sealed class LucanaEclipseFeatherAura : MonoBehaviour
    {
        /// <summary>
        /// Number of feathers; it sizes every per-feather array and caps both systems'
        /// maxParticles.
        /// </summary>
        private const int Count = 9;
        /// <summary>
        /// Length of the fall-and-fade after Release, in seconds; LateUpdate destroys the object
        /// once releaseAge reaches it.
        /// </summary>
        private const float ReleaseSeconds = 0.7f;
        /// <summary>
        /// Shared by every instance and kept after instances are destroyed; it stays null until a
        /// load succeeds.
        /// </summary>
        private static Texture2D texture;
        /// <summary>
        /// Particle buffers that Place rewrites in full every frame before passing them to
        /// SetParticles.
        /// </summary>
        private readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[Count];
        private readonly ParticleSystem.Particle[] glowParticles = new ParticleSystem.Particle[Count];
        /// <summary>
        /// Per-feather cycle: ages counts up to lives, then ResetFeather restarts the feather with
        /// a new life and size.
        /// </summary>
        private readonly float[] ages = new float[Count];
        private readonly float[] lives = new float[Count];
        private readonly float[] phases = new float[Count];
        private readonly float[] sizes = new float[Count];
        /// <summary>
        /// Snapshot taken by Release so the falling motion starts exactly where each feather was.
        /// </summary>
        private readonly Vector3[] releasePositions = new Vector3[Count];
        private readonly Vector3[] releaseVelocities = new Vector3[Count];
        private readonly float[] releaseAlpha = new float[Count];
        private readonly float[] releaseRotation = new float[Count];
        /// <summary>
        /// Per-orb flicker: a sine with its own phase and angular speed that dims the orb down to
        /// its floor.
        /// </summary>
        private readonly float[] flickerPhase = new float[Count];
        private readonly float[] flickerOmega = new float[Count];
        private readonly float[] flickerFloor = new float[Count];
        private ParticleSystem system, glowSystem;
        private Material material, orbMaterial;
        /// <summary>
        /// age runs from Build onward; releaseAge only starts counting once Release is called.
        /// </summary>
        private float age, releaseAge;
        private bool released;

        public static LucanaEclipseFeatherAura Spawn(Transform chest)
        {
            // Returns null on any missing prerequisite (no chest, headless batch mode, no glow
            // material, texture not loadable), so callers must handle a null aura.
            if (!chest || Application.isBatchMode || !LucanaVoidCollapse.GlowMaterial || !LoadTexture())
                return null;
            GameObject obj = new GameObject("LucanaEclipseFeatherAura");
            // worldPositionStays false puts the aura at the chest's origin with identity local
            // rotation.
            obj.transform.SetParent(chest, false);
            LucanaEclipseFeatherAura aura = obj.AddComponent<LucanaEclipseFeatherAura>();
            aura.Build();
            return aura;
        }

        /// <summary>
        /// Loads on first access; null means the embedded image could not be loaded.
        /// </summary>
        internal static Texture2D FeatherTexture => LoadTexture() ? texture : null;

        private static bool LoadTexture()
        {
            // A failed load leaves texture null, so the next call tries again.
            if (texture)
                return true;
            using (Stream stream = typeof(LucanaEclipseFeatherAura).Assembly.GetManifestResourceStream("LucanaMod.texLucanaFeather.png"))
            {
                if (stream == null)
                    return false;
                using (MemoryStream data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // image, and passing true frees the CPU-side copy.
                    Texture2D candidate = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!candidate.LoadImage(data.ToArray(), true))
                    {
                        // The failed candidate is destroyed and never cached.
                        Destroy(candidate);
                        return false;
                    }
                    candidate.name = "texLucanaEclipseFeather";
                    // Clamp keeps the billboard edges from sampling the opposite side of the
                    // image.
                    candidate.wrapMode = TextureWrapMode.Clamp;
                    candidate.filterMode = FilterMode.Bilinear;
                    texture = candidate;
                }
            }
            return true;
        }

        private void Build()
        {
            system = gameObject.AddComponent<ParticleSystem>();
            // The system is cleared before it is configured, so no particle exists until Place
            // supplies them.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startSpeed = 0f;
            main.maxParticles = Count;
            // World space means Place must write world positions, which is why it adds
            // transform.position itself.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = system.emission;
            // With emission and shape off, the only particles are the Count entries written by
            // SetParticles.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;
            // Play followed by Pause keeps the system drawing while its own simulation never moves
            // or ages the particles; all motion comes from Place.
            system.Play();
            system.Pause();
            // A per-instance copy, so the blend and boost changes stay off the shared glow
            // material; OnDestroy frees it.
            material = new Material(LucanaVoidCollapse.GlowMaterial) { name = "matLucanaEclipseFeatherAura" };
            material.mainTexture = texture;
            // SrcAlpha and OneMinusSrcAlpha give ordinary alpha blending of the feather texture.
            if (material.HasProperty("_SrcBlend"))
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend"))
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_Boost"))
                material.SetFloat("_Boost", 1f);
            // 3000 is the start of Unity's transparent render queue.
            material.renderQueue = 3000;
            ParticleSystemRenderer renderer = GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.minParticleSize = 0f;
            // maxParticleSize is a fraction of screen height, so feathers cannot grow past 8% of
            // the screen up close.
            renderer.maxParticleSize = 0.08f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // The glow system must exist before the Place(0f) call at the end, which writes to
            // both systems.
            BuildColorAura();
            for (int i = 0; i < Count; i++)
            {
                ResetFeather(i);
                // Phases are spread evenly around the ring: with 9 feathers they sit 2π/9 ≈ 0.70
                // rad (40°) apart.
                phases[i] = i * Mathf.PI * 2f / Count;
                // Staggers the starting ages so resets don't all happen at once; feather 3 with a
                // 2 s life starts at 2 × 3 / 9 ≈ 0.67 s.
                ages[i] = lives[i] * i / Count;
                flickerPhase[i] = Random.Range(0f, Mathf.PI * 2f);
                // Angular speed for a flicker period between 0.6 s and 2 s.
                flickerOmega[i] = Mathf.PI * 2f / Random.Range(0.6f, 2f);
                // Each orb dims to between 30% and 40% at the bottom of its flicker.
                flickerFloor[i] = Random.Range(0.3f, 0.4f);
            }
            // Fills the buffers at once, so a Release before the first LateUpdate still snapshots
            // real positions rather than zeros.
            Place(0f);
        }

        private void BuildColorAura()
        {
            // Child object for the orb system; it mirrors the feather system's setup, but no
            // texture is assigned to its material.
            GameObject obj = new GameObject("VioletAura");
            obj.transform.SetParent(transform, false);
            glowSystem = obj.AddComponent<ParticleSystem>();
            glowSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = glowSystem.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startSpeed = 0f;
            main.maxParticles = Count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = glowSystem.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = glowSystem.shape;
            shape.enabled = false;
            // Unity adds a ParticleSystemRenderer together with the ParticleSystem, so
            // GetComponent finds one.
            ParticleSystemRenderer renderer = obj.GetComponent<ParticleSystemRenderer>();
            orbMaterial = new Material(LucanaVoidCollapse.GlowMaterial) { name = "matLucanaEclipseOrb" };
            if (orbMaterial.HasProperty("_Boost"))
                orbMaterial.SetFloat("_Boost", 1.15f);
            renderer.sharedMaterial = orbMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.minParticleSize = 0f;
            renderer.maxParticleSize = 0.08f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            glowSystem.Play();
            glowSystem.Pause();
        }

        /// <summary>
        /// Restarts one feather with a 1.5–2.5 s life and a 0.24–0.36 size; Build overwrites the
        /// zeroed age straight afterwards to stagger the feathers.
        /// </summary>
        private void ResetFeather(int i)
        {
            ages[i] = 0f;
            lives[i] = Random.Range(1.5f, 2.5f);
            sizes[i] = Random.Range(0.24f, 0.36f);
        }

        public void Release()
        {
            // Only the first call takes effect; later calls and calls after the system is gone do
            // nothing.
            if (released || !system)
                return;
            released = true;
            for (int i = 0; i < Count; i++)
            {
                releasePositions[i] = particles[i].position;
                // Horizontal direction from the chest out to the feather; a feather straight above
                // or below the center gets a zero vector, so it only falls.
                Vector3 away = Vector3.ProjectOnPlane(particles[i].position - transform.position, Vector3.up).normalized;
                releaseVelocities[i] = away * Random.Range(0.45f, 0.8f) + Vector3.down * Random.Range(0.25f, 0.5f);
                // startColor is a Color32, so its alpha of 0–255 is converted back to the 0–1
                // range that Place uses.
                releaseAlpha[i] = particles[i].startColor.a / 255f;
                releaseRotation[i] = particles[i].rotation;
            }
        }

        /// <summary>
        /// Runs in LateUpdate so it reads the chest position after the frame's animation has moved
        /// it.
        /// </summary>
        private void LateUpdate()
        {
            if (!system)
                return;
            float dt = Time.deltaTime;
            age += dt;
            if (released)
            {
                releaseAge += dt;
                if (releaseAge >= ReleaseSeconds)
                {
                    // Cleared before destruction so no last-frame feathers linger.
                    system.Clear();
                    Destroy(gameObject);
                    return;
                }
            }
            Place(dt);
        }

        private void Place(float dt)
        {
            for (int i = 0; i < Count; i++)
            {
                float alpha;
                if (released)
                {
                    float t = releaseAge;
                    // Subtracting the t = 0 value makes flutter and lift start at zero, so
                    // feathers don't jump at the moment of release.
                    float flutter = Mathf.Sin(t * 19f + phases[i]) - Mathf.Sin(phases[i]);
                    float lift = Mathf.PerlinNoise(phases[i], t * 4f) - Mathf.PerlinNoise(phases[i], 0f);
                    // Moves along the release velocity plus an extra downward 0.45·t² term; at t =
                    // 0.7 s the extra drop is about 0.22 m.
                    particles[i].position = releasePositions[i] + releaseVelocities[i] * t + Vector3.down * (0.45f * t * t) +
                        new Vector3(flutter * 0.035f, lift * 0.07f, lift * 0.12f);
                    particles[i].rotation = releaseRotation[i] + flutter * 24f + t * 45f;
                    // SmoothStep fades from the snapshot alpha to zero at ReleaseSeconds; halfway,
                    // at 0.35 s, half the alpha remains.
                    alpha = releaseAlpha[i] * (1f - Mathf.SmoothStep(0f, 1f, t / ReleaseSeconds));
                }
                else
                {
                    ages[i] += dt;
                    // On reset u drops back to 0, so the feather's slow rise also restarts.
                    if (ages[i] >= lives[i])
                        ResetFeather(i);
                    float u = ages[i] / lives[i];
                    // The ring turns at 2.1 rad/s, about 3 s per lap, with each feather offset by
                    // its phase.
                    float angle = phases[i] + age * 2.1f;
                    // The radius wobbles between 0.65 m and 0.91 m.
                    float radius = 0.78f + 0.13f * Mathf.Sin(phases[i] * 2f + age);
                    // Height bobs around 0.3 m below the chest by ±0.23 m and climbs up to 0.12 m
                    // over a feather's life.
                    particles[i].position = transform.position + new Vector3(
                        Mathf.Cos(angle) * radius,
                        -0.3f + Mathf.Sin(angle * 1.5f + phases[i]) * 0.23f + u * 0.12f,
                        Mathf.Sin(angle) * radius);
                    particles[i].rotation = angle * Mathf.Rad2Deg + Mathf.Sin(age * 3f + phases[i]) * 20f;
                    // Product of three ramps: the whole aura fades in over its first 0.3 s, each
                    // feather fades in 0.3 s after a reset, and it fades out over its last 0.4 s;
                    // at aura age 0.15 s the first factor is 0.5.
                    float fadeIn = Mathf.Clamp01(age / 0.3f) * Mathf.Clamp01(ages[i] / 0.3f) * Mathf.Clamp01((lives[i] - ages[i]) / 0.4f);
                    alpha = fadeIn * 0.42f;
                }
                particles[i].startSize = sizes[i];
                particles[i].startColor = new Color(1f, 1f, 1f, alpha);
                particles[i].startLifetime = lives[i];
                // Stays positive in both branches, because LateUpdate destroys the object before
                // releaseAge reaches ReleaseSeconds and ResetFeather runs before ages reaches
                // lives.
                particles[i].remainingLifetime = released ? ReleaseSeconds - releaseAge : lives[i] - ages[i];
                particles[i].velocity = Vector3.zero;
                // Each orb copies its feather, then shifts by a fixed offset of up to 0.12 m that
                // depends on the feather's phase.
                glowParticles[i] = particles[i];
                glowParticles[i].position += new Vector3(Mathf.Sin(phases[i]) * 0.12f, 0.1f * Mathf.Cos(phases[i]), Mathf.Cos(phases[i]) * 0.12f);
                // Orb sizes cycle through 0.18, 0.24 and 0.30 by index.
                glowParticles[i].startSize = 0.18f + (i % 3) * 0.06f;
                float flicker = Mathf.Lerp(flickerFloor[i], 1f, 0.5f + 0.5f * Mathf.Sin(age * flickerOmega[i] + flickerPhase[i]));
                // i % 3 gives blend factors of 0, 0.5 and 1 between the two tints.
                Color tint = Color.Lerp(new Color(0.36f, 0.18f, 0.72f), new Color(0.62f, 0.32f, 0.52f), (i % 3) / 2f);
                // Orb alpha follows the feather's alpha, scaled by 0.72 and by the flicker, so
                // orbs also fade on release.
                tint.a = alpha * 0.72f * flicker;
                glowParticles[i].startColor = tint;
            }
            system.SetParticles(particles, Count);
            glowSystem.SetParticles(glowParticles, Count);
        }

        /// <summary>
        /// Disabling is final: the aura clears both systems and destroys its object rather than
        /// waiting to be re-enabled.
        /// </summary>
        private void OnDisable()
        {
            if (system)
                system.Clear();
            if (glowSystem)
                glowSystem.Clear();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Only the per-instance material copies are destroyed; the static texture stays
            // cached.
            if (material)
                Destroy(material);
            if (orbMaterial)
                Destroy(orbMaterial);
        }
    }
}
