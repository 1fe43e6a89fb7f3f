/*
 * Draws a procedural golden ring on the ground: an edge band, a soft fill, a low translucent wall,
 * line-drawn sigils and dashes, three tiers of rising arc streaks, a camera-facing flash column
 * and three particle emitters. Create attaches the component and calls Build, which lays out the
 * child hierarchy from textures, materials and meshes that are generated once and shared by every
 * instance. Each frame, Update drives a spawn animation (grow, fade in, flash) or a vanish
 * animation, and routes all colour and scale changes through Paint, TintWall, Spin and PaintFlash.
 * Pulse makes the ring flare briefly, and BeginVanish starts the fade-out and schedules the
 * object's destruction.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LucanaMod.Survivors.Lucana.Components
{
    /// <summary>
    /// Children are laid out at unit radius under a single scaler transform, so one scale change in
    /// Paint resizes the flat parts to the world radius. Heights are not scaled, so the wall and
    /// the storm tiers keep their height in metres.
    /// </summary>
    public class LucanaRingVisual : MonoBehaviour
    {
        /// <summary>
        /// Always returns a component, even when Build throws. In that case built stays false, so
        /// Update and Pulse do nothing, and BeginVanish destroys the object at once.
        /// </summary>
        public static LucanaRingVisual Create(Transform parent, Material material)
        {
            GameObject go = new GameObject("LucanaRingVisual");
            // SetParent with false keeps the local pose at zero, so the ring sits at the parent's
            // origin.
            if (parent) go.transform.SetParent(parent, false);
            LucanaRingVisual ring = go.AddComponent<LucanaRingVisual>();
            try { ring.Build(material); }
            catch (System.Exception e) { Log.Warning("Ring of Light visual was not built. " + e.GetType().Name + ": " + e.Message); }
            return ring;
        }

        /// <summary>
        /// Spawn growth and flash last 0.3 s. The vanish fade lasts 0.4 s, and BeginVanish destroys
        /// the object 0.75 s after that.
        /// </summary>
        private const float SpawnSeconds = 0.3f;
        private const float VanishSeconds = 0.4f;
        private const float EdgeWidth = 0.08f;
        private const float WallHeight = 0.68f;
        /// <summary>
        /// During vanish the ring swells to 108% of its shown size.
        /// </summary>
        private const float VanishGrow = 1.08f;
        private const float GroundLift = 0.05f;
        /// <summary>
        /// Peak alpha of the storm streaks; Paint scales it by the visibility fade.
        /// </summary>
        private const float StormAlpha = 0.40f;

        private static readonly Color Gold = new Color(1f, 0.78f, 0.28f, 1f);
        private static readonly Color Bright = new Color(1f, 0.90f, 0.48f, 1f);
        private static readonly Color White = new Color(1f, 0.97f, 0.86f, 1f);

        /// <summary>
        /// World radius in metres. Build reads it for the core line inset, Paint reads it every
        /// frame for the scale, and StartMotes and BeginVanish read it again for the emitter
        /// circles.
        /// </summary>
        public float radius = 6f;

        /// <summary>
        /// These static assets are shared by all rings and rebuilt by EnsureAssets only when
        /// missing. A null material leaves the renderers that use it disabled.
        /// </summary>
        private static Material glowMaterial;
        private static Material edgeMaterial;
        private static Material fillMaterial;
        private static Material wallMaterial;
        private static Texture2D softDisc;
        private static Texture2D edgeTex;
        private static Texture2D fillTex;
        private static Texture2D wallTex;
        private static Mesh edgeMesh;
        private static Mesh fillMesh;
        private static Mesh wallMesh;
        private static Mesh flashMesh;
        /// <summary>
        /// logged lets only the first built ring write its info line; warnedShader lets the
        /// missing-shader warning appear only once.
        /// </summary>
        private static bool logged;
        private static bool warnedShader;

        private Transform scaler;
        private Transform wallSpin;
        private Transform sigilSpin;
        private Transform dashSpin;
        private readonly Transform[] stormSpins = new Transform[3];
        private Transform flash;
        private Renderer fillRenderer;
        private Renderer edgeRenderer;
        private Renderer wallRenderer;
        private Renderer flashRenderer;
        private ParticleSystem spawnSparks;
        private ParticleSystem motes;
        private ParticleSystem vanishSparks;
        /// <summary>
        /// A single reusable property block, created lazily in Tint, so per-frame colour changes do
        /// not create material instances.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// The caller's line material. When it is null, the glow material is used for lines
        /// instead.
        /// </summary>
        private Material lineMaterial;
        private readonly List<LineRenderer> coreLines = new List<LineRenderer>();
        private readonly List<LineRenderer> dashLines = new List<LineRenderer>();
        private readonly List<LineRenderer> runeLines = new List<LineRenderer>();
        private readonly List<LineRenderer> stormLines = new List<LineRenderer>();
        private float age;
        /// <summary>
        /// Scale fraction from 0 to 1 of the full radius. It starts at 0.02 so the first Paint
        /// draws a tiny ring rather than a zero scale.
        /// </summary>
        private float shown = 0.02f;
        /// <summary>
        /// Flare strength. Pulse sets it to 1 and Update lowers it to 0 over 0.12 s.
        /// </summary>
        private float pulse;
        private float vanishAge;
        /// <summary>
        /// Core-line radius in unit space, computed in Build so the line sits 4 cm inside the outer
        /// edge.
        /// </summary>
        private float lineRadiusUnit = 1f;
        private bool built;
        private bool vanishing;
        private bool motesStarted;

        /// <summary>
        /// Ignored before build and during vanish. Motes are added only once the looping emitter
        /// has started, after the spawn time.
        /// </summary>
        public void Pulse()
        {
            if (!built || vanishing) return;
            pulse = 1f;
            if (motesStarted && motes) motes.Emit(2);
        }

        public void BeginVanish()
        {
            // !this catches a component that Unity has already destroyed, and the vanishing flag
            // makes repeat calls harmless.
            if (!this || vanishing) return;
            // An unbuilt ring has nothing to animate, so it is removed at once.
            if (!built) { Destroy(gameObject); return; }
            vanishing = true;
            vanishAge = 0f;
            // Emission is turned off and StopEmitting is used, so motes already alive fade out
            // naturally instead of vanishing.
            if (motes)
            {
                ParticleSystem.EmissionModule em = motes.emission;
                em.enabled = false;
                motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (vanishSparks)
            {
                ParticleSystem.ShapeModule sh = vanishSparks.shape;
                // The spark ring matches the current radius, which may differ from the one used at
                // build time.
                sh.radius = radius;
                // Clearing first means a burst that has already played cannot mix with the new
                // one.
                vanishSparks.Clear(true);
                vanishSparks.Play(true);
            }
            if (flashRenderer) flashRenderer.enabled = false;
            // The extra 0.75 s after the fade lets the vanish sparks, which live up to 0.70 s,
            // finish before the object goes.
            Destroy(gameObject, VanishSeconds + 0.75f);
        }

        /// <summary>
        /// Builds the hierarchy Lift → Scaler → {Fill, Edge, Wall, Sigils, Dashes, Core, Storms},
        /// with Flash and the emitters under Lift so they are not scaled with the radius. It then
        /// paints the first frame and sets built.
        /// </summary>
        private void Build(Material material)
        {
            lineMaterial = material;
            EnsureAssets();
            Transform lift = NewChild(transform, "Lift");
            // Lifts everything 5 cm so the flat meshes do not z-fight with the ground.
            lift.localPosition = new Vector3(0f, GroundLift, 0f);
            scaler = NewChild(lift, "Scaler");
            fillRenderer = AddMesh(scaler, "Fill", fillMesh, fillMaterial);
            // The edge and wall fall back to the glow material if their own material could not be
            // made.
            edgeRenderer = AddMesh(scaler, "Edge", edgeMesh, edgeMaterial ? edgeMaterial : glowMaterial);
            wallSpin = NewChild(scaler, "Wall");
            wallRenderer = AddMesh(wallSpin, "Sheet", wallMesh, wallMaterial ? wallMaterial : glowMaterial);
            sigilSpin = NewChild(scaler, "Sigils");
            dashSpin = NewChild(scaler, "Dashes");
            Material lm = lineMaterial ? lineMaterial : glowMaterial;
            // Converts a fixed 4 cm world inset into unit space. For radius 6 this gives 1 −
            // 0.04/6 ≈ 0.9933. The Max guard keeps a tiny or zero radius from dividing by zero.
            lineRadiusUnit = 1f - 0.04f / Mathf.Max(0.01f, radius);
            // A closed loop of 80 points, one every 4.5°, at 4 cm height.
            AddArc(scaler, "Core", coreLines, lm, lineRadiusUnit, 0f, 360f, 80, EdgeWidth, 0.04f, true);
            // Ten 15° dashes, one every 36°, leaving 21° gaps, on the dash spinner.
            for (int i = 0; i < 10; i++)
                AddArc(dashSpin, "Dash" + i, dashLines, lm, 0.972f, i * 36f, 15f, 8, 0.038f, 0.035f, false);
            // Three 108° inner arcs, one every 120° with 12° gaps, at 0.40 of the radius.
            for (int i = 0; i < 3; i++)
                AddArc(sigilSpin, "InnerArc" + i, runeLines, lm, 0.40f, i * 120f, 108f, 14, 0.026f, 0.030f, false);
            // Three 62° outer arcs at 0.60, offset by 28° so their gaps do not line up with the
            // inner ones.
            for (int i = 0; i < 3; i++)
                AddArc(sigilSpin, "OuterArc" + i, runeLines, lm, 0.60f, 28f + i * 120f, 62f, 10, 0.024f, 0.030f, false);
            // Six spokes from 0.26 to 0.52 every 60°, then six short ticks from 0.74 to 0.88
            // offset by 18°.
            for (int i = 0; i < 6; i++)
                AddRadial(sigilSpin, runeLines, lm, i * 60f, 0.26f, 0.52f, 0.022f);
            for (int i = 0; i < 6; i++)
                AddRadial(sigilSpin, runeLines, lm, 18f + i * 60f, 0.74f, 0.88f, 0.020f);
            Transform storms = NewChild(scaler, "Storms");
            for (int tier = 0; tier < stormSpins.Length; tier++)
            {
                // Each tier starts yawed 40° from the one below. Its base height comes from
                // StormHeights, and its y is re-driven by Spin every frame.
                Transform spin = NewChild(storms, "StormTier" + tier);
                spin.localPosition = new Vector3(0f, StormHeights[tier], 0f);
                spin.localRotation = Quaternion.Euler(0f, tier * 40f, 0f);
                stormSpins[tier] = spin;
                // The sign of the tier's spin speed decides which way its streaks are drawn.
                float dir = Mathf.Sign(StormSpeeds[tier]);
                // Four streaks per tier, 90° apart and shifted 17° per tier. Higher tiers get
                // shorter sweeps (58°, 52°, 46°) and taller rises (0.16, 0.20, 0.24).
                for (int i = 0; i < 4; i++)
                    AddStorm(spin, lm, StormRadii[tier], i * 90f + tier * 17f, 58f - tier * 6f, 0.16f + tier * 0.04f, dir);
            }
            flash = NewChild(lift, "Flash");
            flashRenderer = AddMesh(flash, "Column", flashMesh, glowMaterial);
            // The flash starts hidden; PaintFlash turns it on during spawn.
            if (flashRenderer) flashRenderer.enabled = false;
            // A single 16-particle burst shot up through a narrow cone, played at once as the
            // spawn effect.
            spawnSparks = MakeSparks(lift, "SpawnSparks", false, 18, 0.40f, 0.70f, 0.05f, 0.13f, 2.6f, 4.8f, 16);
            ConfigureCone(spawnSparks, 0.22f, 16f);
            TryGravity(spawnSparks, 0.55f);
            Play(spawnSparks);
            // Looping motes with no burst. Their rate of 6 per second takes effect only when
            // StartMotes plays them after the spawn time.
            motes = MakeSparks(lift, "Motes", true, 20, 0.70f, 1.15f, 0.035f, 0.09f, 0.35f, 0.9f, 0);
            ConfigureCircle(motes, radius, 0f);
            if (motes)
            {
                ParticleSystem.EmissionModule em = motes.emission;
                em.rateOverTime = 6f;
                em.SetBursts(new ParticleSystem.Burst[0]);
                motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            // A 20-particle burst on the ring's rim that flies outward and upward with a slight
            // negative gravity. It is stopped here and played by BeginVanish.
            vanishSparks = MakeSparks(lift, "VanishSparks", false, 22, 0.45f, 0.70f, 0.045f, 0.12f, 0.20f, 0.55f, 20);
            ConfigureCircle(vanishSparks, radius, 0f);
            TryRadial(vanishSparks, 1.8f, 3.6f);
            TryUp(vanishSparks, 1.3f, 2.8f);
            TryGravity(vanishSparks, -0.15f);
            if (vanishSparks) vanishSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            shown = 0.02f;
            // Paints with zero fades so nothing shows before the first Update.
            Paint(shown, 0f, 0f, 0f);
            built = true;
            if (!logged)
            {
                logged = true;
                string shader = glowMaterial && glowMaterial.shader ? glowMaterial.shader.name : "none";
                Log.Info("Ring of Light visual radius=" + radius.ToString("0.00") + "m shader=" + shader + " lights=0");
            }
        }

        /// <summary>
        /// Runs only after a successful Build. Vanish and live animation are exclusive, and the
        /// vanish branch returns early.
        /// </summary>
        private void Update()
        {
            if (!built) return;
            float dt = Time.deltaTime;
            if (vanishing)
            {
                vanishAge += dt;
                // Vanish progress p runs from 0 to 1 over 0.4 s. Lines fade 1.35 times faster, so
                // at p ≈ 0.74, about 0.3 s, lineFade reaches 0 while the meshes are still visible.
                float p = Mathf.Clamp01(vanishAge / VanishSeconds);
                float meshFade = 1f - Smooth(p);
                float lineFade = 1f - Smooth(Mathf.Clamp01(p * 1.35f));
                // Swell eases from the size shown when vanish began to 1.08 times that size.
                float swell = Mathf.Lerp(shown, shown * VanishGrow, EaseOutCubic(p));
                Paint(swell, meshFade, lineFade, 0f);
                Spin(dt);
                if (flashRenderer) flashRenderer.enabled = false;
                return;
            }
            age += dt;
            // Ease-out growth. At age 0.15 s, t = 0.5 and shown = 1 − 0.5³ = 0.875.
            shown = EaseOutCubic(Mathf.Clamp01(age / SpawnSeconds));
            // Colours fade in over the first 0.1 s, faster than the 0.3 s growth.
            float fadeIn = Mathf.Clamp01(age / 0.10f);
            // Linear decay from 1 to 0 in 0.12 s. Squaring it as gleam makes the flare drop off
            // sharply.
            pulse = Mathf.Max(0f, pulse - dt / 0.12f);
            float gleam = pulse * pulse;
            // Wall alpha oscillates between 0.6 and 1.0 times its base at about 0.86 Hz.
            float breathe = 0.8f + 0.2f * Mathf.Sin(Time.time * 5.4f);
            Paint(shown, fadeIn, fadeIn, gleam);
            // Overrides the wall tint that Paint just set, adding the breathing; this call must
            // come after Paint.
            TintWall(fadeIn * breathe * (1f + 0.55f * gleam));
            Spin(dt);
            PaintFlash();
            if (!motesStarted && age >= SpawnSeconds) StartMotes();
        }

        /// <summary>
        /// Yaws the flash quad about the vertical only, so it faces the main camera and stays
        /// upright.
        /// </summary>
        private void LateUpdate()
        {
            if (!built || !flash || !flashRenderer || !flashRenderer.enabled) return;
            Camera cam = Camera.main;
            if (!cam) return;
            Vector3 toCam = cam.transform.position - flash.position;
            toCam.y = 0f;
            // Skips the turn when the camera is almost straight above, where the flattened
            // direction would be near zero.
            if (toCam.sqrMagnitude < 0.0001f) return;
            flash.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
        }

        private void StartMotes()
        {
            motesStarted = true;
            if (!motes) return;
            ParticleSystem.ShapeModule sh = motes.shape;
            sh.radius = radius;
            motes.Play(true);
        }

        /// <summary>
        /// Applies scale and all colours. lifeScale sets the world size, fade drives the edge,
        /// core, dashes, wall and storms, fillFade drives the fill and runes, and gleam whitens and
        /// brightens the ring.
        /// </summary>
        private void Paint(float lifeScale, float fade, float fillFade, float gleam)
        {
            if (scaler)
            {
                // The Max keeps the scale from reaching zero. Only x and z scale; y stays 1 so
                // heights remain in metres.
                float world = radius * Mathf.Max(0.001f, lifeScale);
                scaler.localScale = new Vector3(world, 1f, world);
            }
            float visibility = Mathf.Clamp01(fade);
            Color edge = Color.Lerp(Bright, White, 0.15f + 0.85f * gleam);
            edge.a = visibility;
            Tint(edgeRenderer, edge);
            // Each renderer is hidden below a small alpha and whenever its material is missing.
            if (edgeRenderer) edgeRenderer.enabled = visibility > 0.02f && edgeRenderer.sharedMaterial;
            Color fill = new Color(1f, 0.84f, 0.45f, 0.20f * Mathf.Clamp01(fillFade) * (1f + 0.25f * gleam));
            Tint(fillRenderer, fill);
            if (fillRenderer) fillRenderer.enabled = fill.a > 0.02f && fillRenderer.sharedMaterial;
            TintWall(Mathf.Clamp01(fade) * (1f + 0.4f * gleam));
            Color core = Color.Lerp(Gold, White, 0.12f + 0.88f * gleam);
            core.a = visibility;
            // The core line thickens from 30% to 100% of EdgeWidth while growing, and thins to 55%
            // during vanish.
            float width = EdgeWidth * (vanishing ? Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(vanishAge / VanishSeconds)) : Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(lifeScale)));
            ApplyLines(coreLines, core, width);
            Color dash = Color.Lerp(Bright, White, 0.35f + 0.4f * gleam);
            dash.a = 0.92f * visibility;
            ApplyLines(dashLines, dash, 0.04f);
            Color rune = new Color(1f, 0.86f, 0.5f, 0.34f * Mathf.Clamp01(fillFade));
            ApplyLines(runeLines, rune, 0.026f);
            Color storm = Color.Lerp(Gold, White, 0.2f + 0.6f * gleam);
            storm.a = StormAlpha * visibility;
            // Storm streaks go from transparent at their first point to full alpha at their last,
            // so each streak fades in along its length.
            Color stormLow = storm;
            stormLow.a = 0f;
            for (int i = 0; i < stormLines.Count; i++)
            {
                LineRenderer line = stormLines[i];
                if (!line) continue;
                line.startColor = stormLow;
                line.endColor = storm;
                line.widthMultiplier = 0.07f * (1f + 0.35f * gleam);
                line.enabled = storm.a > 0.02f;
            }
        }

        private void TintWall(float alpha)
        {
            // Alpha may exceed 1, up to 1.4, to allow gleam overdrive before the 0.14 factor,
            // giving a peak wall alpha of about 0.196.
            float a = Mathf.Clamp(alpha, 0f, 1.4f);
            Color wall = new Color(1f, 0.88f, 0.58f, 0.14f * a);
            Tint(wallRenderer, wall);
            if (wallRenderer) wallRenderer.enabled = wall.a > 0.015f && wallRenderer.sharedMaterial;
        }

        private void PaintFlash()
        {
            if (!flash || !flashRenderer) return;
            // The flash rises and falls as a half sine over the spawn time: 0 at start, peak at
            // 0.15 s, 0 at 0.3 s.
            float spawn = Mathf.Clamp01(age / SpawnSeconds);
            float fade = Mathf.Sin(spawn * Mathf.PI);
            if (fade <= 0.02f) { flashRenderer.enabled = false; return; }
            flashRenderer.enabled = flashRenderer.sharedMaterial;
            float eased = EaseOutCubic(spawn);
            // The quad widens from 0.3 to 1.8 m and rises from 0.45 to 2.8 m as it fades.
            flash.localScale = new Vector3(Mathf.Lerp(0.3f, 1.8f, eased), Mathf.Lerp(0.45f, 2.8f, eased), 1f);
            Tint(flashRenderer, new Color(1f, 0.95f, 0.78f, 0.38f * fade));
        }

        /// <summary>
        /// Rotation rates in degrees per second. Dashes and wall turn one way and the sigils the
        /// other. Each storm tier turns at its own signed speed and bobs ±0.12 m with its own
        /// frequency and phase.
        /// </summary>
        private void Spin(float dt)
        {
            if (dashSpin) dashSpin.Rotate(0f, 28f * dt, 0f, Space.Self);
            if (sigilSpin) sigilSpin.Rotate(0f, -16f * dt, 0f, Space.Self);
            if (wallSpin) wallSpin.Rotate(0f, 12f * dt, 0f, Space.Self);
            for (int i = 0; i < stormSpins.Length; i++)
            {
                Transform spin = stormSpins[i];
                if (!spin) continue;
                spin.Rotate(0f, StormSpeeds[i] * dt, 0f, Space.Self);
                Vector3 at = spin.localPosition;
                at.y = StormHeights[i] + 0.12f * Mathf.Sin(Time.time * (1.6f + 0.5f * i) + i * 2.1f);
                spin.localPosition = at;
            }
        }

        /// <summary>
        /// Reads the renderer's current block first so values set elsewhere survive, then writes
        /// the colour under both common property names. _ExternalAlpha acts as an on/off gate at
        /// the same 0.02 threshold the callers use.
        /// </summary>
        private void Tint(Renderer renderer, Color color)
        {
            if (!renderer) return;
            if (block == null) block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", color);
            block.SetFloat("_ExternalAlpha", color.a > 0.02f ? 1f : 0f);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Gives all lines in a group one colour and width, and disables them when they are nearly
        /// transparent.
        /// </summary>
        private void ApplyLines(List<LineRenderer> lines, Color color, float width)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                LineRenderer line = lines[i];
                if (!line) continue;
                line.startColor = color;
                line.endColor = color;
                line.widthMultiplier = width;
                line.enabled = color.a > 0.02f;
            }
        }

        /// <summary>
        /// Builds each missing shared asset. Textures come before materials because the materials
        /// reference them.
        /// </summary>
        private static void EnsureAssets()
        {
            if (!softDisc) softDisc = MakeDisc(48);
            if (!edgeTex) edgeTex = MakeEdgeTex();
            if (!fillTex) fillTex = MakeFillTex();
            if (!wallTex) wallTex = MakeWallTex();
            if (!glowMaterial) glowMaterial = MakeMaterial("matLucanaRingGlow", softDisc, true, 1.45f);
            if (!edgeMaterial) edgeMaterial = MakeMaterial("matLucanaRingEdge", edgeTex, true, 1.25f);
            if (!fillMaterial) fillMaterial = MakeMaterial("matLucanaRingFill", fillTex, false, 1f);
            if (!wallMaterial) wallMaterial = MakeMaterial("matLucanaRingWall", wallTex, true, 1.15f);
            // The edge band spans 0.935 to 1.0 of the unit radius; the fill disc stops at 0.97,
            // just inside the outer edge.
            if (!edgeMesh) edgeMesh = MakeAnnulus(0.935f, 1.000f, 64);
            if (!fillMesh) fillMesh = MakeDiscMesh(0.97f, 40);
            if (!wallMesh) wallMesh = MakeWall(1.00f, WallHeight, 48);
            if (!flashMesh) flashMesh = MakeColumn();
        }

        /// <summary>
        /// Tries shaders in order until one loads, and returns null if none does. Each property is
        /// set only if the chosen shader has it, so any fallback works. Additive materials blend
        /// with One and draw in queue 3100, after the alpha-blended fill at 3000.
        /// </summary>
        private static Material MakeMaterial(string name, Texture texture, bool additive, float boost)
        {
            Shader shader = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
            if (!shader) shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            if (!shader) shader = Shader.Find("Sprites/Default");
            if (!shader) shader = Shader.Find("Particles/Standard Unlit");
            if (!shader)
            {
                if (!warnedShader) { warnedShader = true; Log.Warning("Ring of Light has no transparent shader. The ring meshes will be missing."); }
                return null;
            }
            Material mat = new Material(shader);
            mat.name = name;
            mat.hideFlags = HideFlags.DontSave;
            if (texture && mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
            if (mat.HasProperty("_RemapTex")) mat.SetTexture("_RemapTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_DisableRemap")) mat.SetFloat("_DisableRemap", 1f);
            // Keywords are set without checks because enabling a keyword the shader lacks has no
            // effect.
            mat.EnableKeyword("DISABLEREMAP");
            mat.DisableKeyword("FORCE_CUTOUT");
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // Cull 0 draws both faces, so the wall is visible from inside and outside.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            if (mat.HasProperty("_InvFade")) mat.SetFloat("_InvFade", 0f);
            if (mat.HasProperty("_Boost")) mat.SetFloat("_Boost", boost);
            if (mat.HasProperty("_AlphaBoost")) mat.SetFloat("_AlphaBoost", 1f);
            if (mat.HasProperty("_AlphaBias")) mat.SetFloat("_AlphaBias", 0f);
            if (mat.HasProperty("_ExternalAlpha")) mat.SetFloat("_ExternalAlpha", 1f);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            mat.renderQueue = additive ? 3100 : 3000;
            return mat;
        }

        /// <summary>
        /// A radial soft dot with alpha (1 − d)², 1 at the centre and 0 at the rim. For size 48 the
        /// centre is 23.5.
        /// </summary>
        private static Texture2D MakeDisc(int size)
        {
            Texture2D tex = NewTex(size, size, "texLucanaRingDisc");
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// A 4×32 strip whose alpha rises with v as v^1.7, for example 0.5 gives about 0.31, and is
        /// held at 1 above 0.9. All columns are identical, so only v matters.
        /// </summary>
        private static Texture2D MakeEdgeTex()
        {
            Texture2D tex = NewTex(4, 32, "texLucanaRingEdge");
            for (int v = 0; v < 32; v++)
            {
                float vy = v / 31f;
                float a = Mathf.Pow(vy, 1.7f);
                if (vy > 0.90f) a = 1f;
                Color c = new Color(1f, 1f, 1f, a);
                for (int x = 0; x < 4; x++) tex.SetPixel(x, v, c);
            }
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// The fill alpha is a faint ramp toward the centre plus a band that peaks near d = 0.86
        /// and drops to 0 at the rim. Pixels outside the unit circle stay transparent.
        /// </summary>
        private static Texture2D MakeFillTex()
        {
            Texture2D tex = NewTex(128, 128, "texLucanaRingFill");
            float c = 127f * 0.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;
                    float a = 0f;
                    if (d < 1f)
                    {
                        float edge = (1f - d) * 0.08f;
                        float body = Mathf.SmoothStep(0.35f, 0.86f, d) * (1f - Mathf.SmoothStep(0.86f, 1f, d));
                        a = edge + body * 0.55f;
                    }
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// Vertical alpha is sin² of height, so it is zero at the base and top. Horizontally, sin²
        /// over 9π gives 9 bright bands around the wall, never dimmer than 28%.
        /// </summary>
        private static Texture2D MakeWallTex()
        {
            Texture2D tex = NewTex(128, 32, "texLucanaRingWall");
            // Repeat wrap is set here, after NewTex has defaulted it to Clamp.
            tex.wrapMode = TextureWrapMode.Repeat;
            for (int v = 0; v < 32; v++)
            {
                float up = Mathf.Sin(v / 31f * Mathf.PI);
                up *= up;
                for (int u = 0; u < 128; u++)
                {
                    float arc = Mathf.Pow(Mathf.Sin(u / 127f * Mathf.PI * 9f), 2f);
                    float a = up * Mathf.Lerp(0.28f, 1f, arc);
                    tex.SetPixel(u, v, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply(false);
            return tex;
        }

        private static Texture2D NewTex(int width, int height, string name)
        {
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave;
            return tex;
        }

        /// <summary>
        /// Outer vertices come first with v = 1 and inner ones after with v = 0, which matches the
        /// bright end of the edge texture to the outer rim. The modulo closes the band by reusing
        /// the first column.
        /// </summary>
        private static Mesh MakeAnnulus(float inner, float outer, int segments)
        {
            Vector3[] v = new Vector3[segments * 2];
            Vector2[] uv = new Vector2[segments * 2];
            int[] tri = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(a);
                float sin = Mathf.Sin(a);
                // A 1.2 cm lift puts the edge just above the fill, which lies at height 0.
                v[i] = new Vector3(cos * outer, 0.012f, sin * outer);
                v[segments + i] = new Vector3(cos * inner, 0.012f, sin * inner);
                float along = (float)i / segments;
                uv[i] = new Vector2(along, 1f);
                uv[segments + i] = new Vector2(along, 0f);
                int j = (i + 1) % segments;
                int t = i * 6;
                tri[t] = i; tri[t + 1] = j; tri[t + 2] = segments + i;
                tri[t + 3] = j; tri[t + 4] = segments + j; tri[t + 5] = segments + i;
            }
            return FinishMesh("meshLucanaRingEdge", v, uv, tri);
        }

        /// <summary>
        /// A triangle fan around a centre vertex. UVs map the disc's radius to 0.5, so its rim
        /// reaches the edge of the texture.
        /// </summary>
        private static Mesh MakeDiscMesh(float discRadius, int segments)
        {
            Vector3[] v = new Vector3[segments + 1];
            Vector2[] uv = new Vector2[segments + 1];
            int[] tri = new int[segments * 3];
            v[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(a) * discRadius;
                float sin = Mathf.Sin(a) * discRadius;
                v[i + 1] = new Vector3(cos, 0f, sin);
                uv[i + 1] = new Vector2(cos / (discRadius * 2f) + 0.5f, sin / (discRadius * 2f) + 0.5f);
                // j wraps the last triangle back to vertex 1, not to the centre at index 0.
                int t = i * 3; int j = (i + 1) % segments + 1;
                tri[t] = 0; tri[t + 1] = i + 1; tri[t + 2] = j;
            }
            return FinishMesh("meshLucanaRingFill", v, uv, tri);
        }

        private static Mesh MakeWall(float wallRadius, float height, int segments)
        {
            // One more column than segments: the last repeats the first at u = 1, so the seam
            // segment maps its texture like the others.
            int top = segments + 1;
            Vector3[] v = new Vector3[top * 2];
            Vector2[] uv = new Vector2[top * 2];
            int[] tri = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(a) * wallRadius;
                float sin = Mathf.Sin(a) * wallRadius;
                float around = (float)i / segments;
                v[i] = new Vector3(cos, 0f, sin);
                v[top + i] = new Vector3(cos, height, sin);
                uv[i] = new Vector2(around, 0f);
                uv[top + i] = new Vector2(around, 1f);
                // The extra closing column gets vertices but no triangles of its own.
                if (i == segments) break;
                int j = i + 1;
                int t = i * 6;
                tri[t] = i; tri[t + 1] = top + i; tri[t + 2] = j;
                tri[t + 3] = j; tri[t + 4] = top + i; tri[t + 5] = top + j;
            }
            return FinishMesh("meshLucanaRingWall", v, uv, tri);
        }

        /// <summary>
        /// A unit quad standing on y = 0 and centred on x. Its triangles are listed in both
        /// windings so it shows from either side. UV v starts at 0.15 to skip the faint bottom of
        /// the texture.
        /// </summary>
        private static Mesh MakeColumn()
        {
            Mesh mesh = new Mesh();
            mesh.name = "meshLucanaRingFlash";
            mesh.hideFlags = HideFlags.DontSave;
            mesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f),
            };
            mesh.uv = new Vector2[] { new Vector2(0f, 0.15f), new Vector2(1f, 0.15f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new int[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh FinishMesh(string name, Vector3[] vertices, Vector2[] uv, int[] triangles)
        {
            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave, vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Creates a stopped, non-auto-playing system with glow billboards and no lights or
        /// shadows. Particles fade in over the first 8% of their life and shrink late. A positive
        /// burst becomes a single burst at time 0; otherwise there are no bursts and no rate until
        /// a caller sets one.
        /// </summary>
        private ParticleSystem MakeSparks(Transform parent, string name, bool loop, int max, float lifeMin, float lifeMax, float sizeMin, float sizeMax, float speedMin, float speedMax, int burst)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            ParticleSystem ps = holder.AddComponent<ParticleSystem>();
            // Stopped right after creation so nothing emits before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer pr = holder.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = glowMaterial;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.alignment = ParticleSystemRenderSpace.View;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.lightProbeUsage = LightProbeUsage.Off;
            pr.maxParticleSize = 0.04f;
            if (!glowMaterial) pr.enabled = false;
            ParticleSystem.LightsModule lights = ps.lights;
            lights.enabled = false;
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = loop;
            main.duration = 1.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling makes the particle sizes follow the parent transforms.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = max;
            main.startColor = new ParticleSystem.MinMaxGradient(Gold, White);
            ParticleSystem.EmissionModule emit = ps.emission;
            emit.enabled = true;
            emit.rateOverTime = 0f;
            if (burst > 0) emit.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)burst) });
            else emit.SetBursts(new ParticleSystem.Burst[0]);
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.2f)));
            return ps;
        }

        /// <summary>
        /// Rotating −90° about x lays the shape in the ground plane. A thickness of 0 emits only
        /// from the rim.
        /// </summary>
        private static void ConfigureCircle(ParticleSystem system, float shapeRadius, float thickness)
        {
            if (!system) return;
            ParticleSystem.ShapeModule sh = system.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = shapeRadius;
            sh.radiusThickness = thickness;
            sh.arc = 360f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
        }

        /// <summary>
        /// The same rotation points the cone up. A thickness of 1 spreads emission over the whole
        /// base.
        /// </summary>
        private static void ConfigureCone(ParticleSystem system, float shapeRadius, float angle)
        {
            if (!system) return;
            ParticleSystem.ShapeModule sh = system.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.radius = shapeRadius;
            sh.angle = angle;
            sh.radiusThickness = 1f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
        }

        /// <summary>
        /// Each Try helper wraps a single module change so one failure only logs and leaves the
        /// rest of the setup in place.
        /// </summary>
        private static void TryGravity(ParticleSystem system, float gravity)
        {
            if (!system) return;
            try
            {
                ParticleSystem.MainModule main = system.main;
                main.gravityModifier = gravity;
            }
            catch (System.Exception e) { Log.Warning("Ring spark gravity skipped. " + e.GetType().Name + ": " + e.Message); }
        }

        private static void TryRadial(ParticleSystem system, float min, float max)
        {
            if (!system) return;
            try
            {
                ParticleSystem.VelocityOverLifetimeModule vel = system.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.radial = new ParticleSystem.MinMaxCurve(min, max);
            }
            catch (System.Exception e) { Log.Warning("Ring spark scatter skipped. " + e.GetType().Name + ": " + e.Message); }
        }

        private static void TryUp(ParticleSystem system, float min, float max)
        {
            if (!system) return;
            try
            {
                ParticleSystem.VelocityOverLifetimeModule vel = system.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.y = new ParticleSystem.MinMaxCurve(min, max);
            }
            catch (System.Exception e) { Log.Warning("Ring spark rise skipped. " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Clears before playing so each call starts from an empty system.
        /// </summary>
        private static void Play(ParticleSystem system)
        {
            if (!system) return;
            system.Clear(true);
            system.Play(true);
        }

        /// <summary>
        /// Places points evenly from startDeg over sweepDeg. A loop divides by the point count so
        /// the last point does not repeat the first. An open arc divides by count − 1 so it ends
        /// exactly at startDeg + sweepDeg; for 8 points over 15° the step is about 2.14°.
        /// </summary>
        private void AddArc(Transform parent, string name, List<LineRenderer> bucket, Material material, float arcRadius, float startDeg, float sweepDeg, int points, float width, float y, bool loop)
        {
            LineRenderer line = NewLine(parent, name, material, width);
            line.loop = loop;
            line.positionCount = points;
            int span = loop ? points : Mathf.Max(1, points - 1);
            for (int i = 0; i < points; i++)
            {
                float deg = startDeg + sweepDeg * (i / (float)span);
                float rad = deg * Mathf.Deg2Rad;
                line.SetPosition(i, new Vector3(Mathf.Cos(rad) * arcRadius, y, Mathf.Sin(rad) * arcRadius));
            }
            bucket.Add(line);
        }

        /// <summary>
        /// A straight two-point tick along angleDeg from inner to outer, 3 cm above the ring plane.
        /// </summary>
        private void AddRadial(Transform parent, List<LineRenderer> bucket, Material material, float angleDeg, float inner, float outer, float width)
        {
            float rad = angleDeg * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad));
            LineRenderer line = NewLine(parent, "Tick", material, width);
            line.positionCount = 2;
            line.SetPosition(0, dir * inner + Vector3.up * 0.03f);
            line.SetPosition(1, dir * outer + Vector3.up * 0.03f);
            bucket.Add(line);
        }

        /// <summary>
        /// An 18-point streak that moves in angle from startDeg by −dir·sweep. Its radius widens
        /// from 95% to 100% of arcRadius. Its height goes from −rise/2 at the start, through
        /// 0.75·rise at the middle, to 0 at the end. The width curve tapers the start.
        /// </summary>
        private void AddStorm(Transform parent, Material material, float arcRadius, float startDeg, float sweepDeg, float rise, float dir)
        {
            LineRenderer line = NewLine(parent, "Storm", material, 0.07f);
            line.positionCount = 18;
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0.6f));
            for (int i = 0; i < 18; i++)
            {
                float p = i / 17f;
                float deg = startDeg - dir * sweepDeg * p;
                float rad = deg * Mathf.Deg2Rad;
                float r = arcRadius * (1f - 0.05f * (1f - p));
                float height = rise * Mathf.Sin(p * Mathf.PI) - rise * 0.5f * (1f - p);
                line.SetPosition(i, new Vector3(Mathf.Cos(rad) * r, height, Mathf.Sin(rad) * r));
            }
            stormLines.Add(line);
        }

        /// <summary>
        /// Builds a local-space, view-aligned line with no shadows. It is left disabled when there
        /// is no material.
        /// </summary>
        private static LineRenderer NewLine(Transform parent, string name, Material material, float width)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.loop = false;
            line.alignment = LineAlignment.View;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = Gold;
            line.endColor = Gold;
            if (!material) line.enabled = false;
            return line;
        }

        /// <summary>
        /// Adds a mesh child without shadows or probes. The renderer stays disabled if the mesh or
        /// material is missing.
        /// </summary>
        private static Renderer AddMesh(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            if (!material || !mesh) renderer.enabled = false;
            return renderer;
        }

        private static Transform NewChild(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        /// <summary>
        /// Clamps to 0–1 and returns 1 − (1 − t)³, which is fast at first and settles at 1.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>
        /// Clamps to 0–1 and returns the smoothstep curve 3t² − 2t³; for example, t = 0.5 gives
        /// 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Per-tier base heights in metres and radii in units of the ring radius.
        /// </summary>
        private static readonly float[] StormHeights = { 0.85f, 1.30f, 1.75f };
        private static readonly float[] StormRadii = { 0.97f, 0.92f, 0.87f };
        /// <summary>
        /// Per-tier spin rates in degrees per second. The middle tier turns the opposite way.
        /// </summary>
        private static readonly float[] StormSpeeds = { 75f, -100f, 125f };
    }
}
