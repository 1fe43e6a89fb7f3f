/*
 * Builds collapse-effect prefabs from meshes, materials and particle systems made at runtime, then
 * later grafts a recolored copy of a game explosion prefab into each one. Create assembles a root
 * whose inactive "Burst" child holds the outward layers, fills a LucanaVoidCollapsePlayer with
 * references to the parts, and records the root in collapseRoots. The first Create call subscribes
 * AttachVanillaBlast to RoR2Application.onLoad. That handler loads the first available prefab
 * listed in AddressKeys through reflection over Addressables, then strips, rescales and recolors a
 * copy under each recorded Burst. Meshes and materials are cached in static fields and built
 * lazily by EnsureMaterials; failures on the load and clone path are logged and leave the
 * runtime-built particles as the whole effect.
 */
using System; using System.Collections.Generic; using System.Reflection;
using RoR2; using UnityEngine; using UnityEngine.AddressableAssets;

namespace LucanaMod.Survivors.Lucana.Components
{
    public static class LucanaVoidCollapse
    {
        /// <summary>
        /// Default overload: chaos palette, radius 8, camera shake and orbs. Radius 8 is the
        /// reference size, so the derived scale in the main overload is exactly 1 here.
        /// </summary>
        public static GameObject Create() => Create("LucanaVoidCollapse", LucanaCollapsePalette.Chaos, 8f, true, true);

        public static GameObject Create(string prefabName, LucanaCollapsePalette palette, float radius, bool shake, bool orbs = true)
        {
            // Must run before any MeshObject or Particles call, because those read the cached
            // static meshes and materials directly. If no shader is found, the materials stay null
            // and the renderers get no material.
            EnsureMaterials();
            // The prefab root is inactive while it is built; registering it as an effect activates
            // it under the inactive prefab holder.
            var root = R2API.PrefabAPI.CreateEmptyPrefab(prefabName); root.SetActive(false);
            // Speeds, sizes and emitter radii below are authored for radius 8 and multiplied by
            // this. For example, radius 4 gives 0.5, so the implosion speed of -38 becomes -19 and
            // its emitter radius of 5.6 becomes 2.8.
            float scale = radius / 8f;

            // Burst is created inactive, so its particle systems with playOnAwake and any
            // ShakeEmitter added to it do not start until that GameObject is activated; the player
            // receives its transform below.
            var burst = new GameObject("Burst"); burst.transform.SetParent(root.transform, false); burst.SetActive(false);
            GameObject implode = null, shell = null, core = null;
            GameObject ring;
            // With orbs, the implosion sphere, the inward motes and the shockwave sit directly
            // under the root, while the shell, core, fill, wisps and sparks wait under Burst.
            // Without orbs, one glitter layer and a soft ring replace all of these.
            if (orbs)
            {
                implode = MeshObject(root.transform, "Implosion", sphereMesh, darkMaterial);
                // Negative speed plus radiusThickness 0 spawns motes on the sphere surface and
                // drives them toward the centre. At scale 1, 38 units per second over 0.15 s
                // covers 5.7 units, about the 5.6 emitter radius, so the motes reach the middle as
                // they fade.
                Particles(root.transform, "ImplosionMotes", darkMaterial, palette, true, 0.15f, 0.55f, 48, -38f * scale, 5.6f * scale);
                shell = MeshObject(burst.transform, "Shell", sphereMesh, darkMaterial);
                core = MeshObject(burst.transform, "Core", quadMesh, glowMaterial);
                // Fill starts near the centre (emitter radius 0.35) with large billboards of 2.6 ×
                // scale that move outward at 16 × scale.
                Particles(burst.transform, "Fill", darkMaterial, palette, false, 0.5f, 2.6f * scale, 40, 16f * scale, 0.35f);
                Particles(burst.transform, "Wisps", darkMaterial, palette, false, 1.05f, 1.15f, 22, 1.1f, 2.4f * scale);
                Particles(burst.transform, "Sparks", glowMaterial, palette, false, 1.0f, 0.22f, 10, 9f * scale, 0.2f);
                ring = MeshObject(root.transform, "Shockwave", ringMesh, glowMaterial);
            }
            else
            {
                Glitter(burst.transform, palette, radius);
                // SoftRingMesh and SoftRingMaterial cache their results, so every non-orb prefab
                // shares one mesh and one material.
                ring = MeshObject(root.transform, "SoftRing", SoftRingMesh(), SoftRingMaterial());
            }

            var flashObject = new GameObject("Flash"); flashObject.transform.SetParent(burst.transform, false);
            // Intensity starts at 0, so the flash light casts nothing until something raises its
            // intensity.
            Light flash = flashObject.AddComponent<Light>(); flash.type = LightType.Point; flash.color = palette.light; flash.shadows = LightShadows.None; flash.intensity = 0f;

            var player = root.AddComponent<LucanaVoidCollapsePlayer>();
            player.palette = palette;
            player.orbs = orbs;
            // The Unity null check is used here; implosion, shell and core stay null when orbs is
            // false.
            player.implosion = implode ? implode.transform : null;
            player.burst = burst.transform;
            player.shell = shell ? shell.transform : null;
            player.core = core ? core.transform : null;
            player.ring = ring.transform;
            player.flash = flash;
            player.radius = radius;
            // The shake goes on Burst rather than the root, so with shakeOnStart it fires when
            // Burst first becomes active, not when the prefab is instantiated.
            if (shake) TryAddShake(burst);
            // Recorded so AttachVanillaBlast can add the game blast to this prefab once the game
            // finishes loading.
            collapseRoots.Add(root);
            HookVanillaLoad();
            return root;
        }

        /// <summary>
        /// loadHooked keeps the handler subscribed once however many prefabs are created; a second
        /// subscription would clone the blast into every Burst twice.
        /// </summary>
        static void HookVanillaLoad()
        {
            if (loadHooked) return;
            loadHooked = true;
            RoR2Application.onLoad += AttachVanillaBlast;
        }

        /// <summary>
        /// Loads a single blast prefab and clones it into every recorded root. A root without a
        /// player is treated as chaos palette, radius 8, orbs on. The catch keeps an exception from
        /// propagating out of the onLoad event.
        /// </summary>
        static void AttachVanillaBlast()
        {
            try
            {
                // With no recorded roots, nothing is loaded at all.
                if (collapseRoots.Count == 0) return;
                GameObject loaded = TryLoadVoidBlast();
                if (!loaded) { Log.Warning("No Void Fiend, Void Reaver, Void Jailer, or Voidling explosion loaded. Collapses use the runtime particles."); return; }
                for (int i = 0; i < collapseRoots.Count; i++)
                {
                    GameObject root = collapseRoots[i]; if (!root) continue;
                    // Burst is found by the name Create gives it. If it is missing, the clone goes
                    // under the root itself and is not held back with the burst layers.
                    var burstTransform = root.transform.Find("Burst"); if (!burstTransform) burstTransform = root.transform;
                    var player = root.GetComponent<LucanaVoidCollapsePlayer>();
                    AttachClone(burstTransform, loaded, player ? player.palette : LucanaCollapsePalette.Chaos, player ? player.radius : 8f, !player || player.orbs);
                }
            }
            catch (Exception exception) { Log.Warning("Void blast attach failed. Runtime collapse is used. " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Order matters: non-visual components are destroyed before anything else, and
        /// PrepareForScale runs before measuring and setting localScale so the scale reaches the
        /// particles. Any exception only drops this one clone.
        /// </summary>
        static void AttachClone(Transform burst, GameObject loaded, LucanaCollapsePalette palette, float target, bool orbs)
        {
            try
            {
                var clone = UnityEngine.Object.Instantiate(loaded, burst, false);
                clone.name = "VoidBlast";
                StripNonVisual(clone);
                if (!orbs) StripOrbs(clone);
                PrepareForScale(clone);
                float extent = MeasuredExtent(clone);
                float scale = 1f;
                // An extent below 0.75 counts as a failed measurement. For example, target 8 with
                // extent 4 gives scale 2; extent 100 gives 0.08, clamped up to 0.15; extent 1 with
                // target 8 stays at 8, under the 6 cap only if the target is below 6.
                if (extent >= 0.75f) scale = Mathf.Clamp(target / extent, 0.15f, 6f);
                else Log.Warning("Void blast size could not be measured. It is left at scale 1.");
                clone.transform.localScale = Vector3.one * scale;
                Recolor(clone, palette);
                Log.Info("void blast cloned " + loaded.name + " into " + burst.root.name + " extent=" + extent.ToString("0.##") + " scale=" + scale.ToString("0.##"));
            }
            catch (Exception exception) { Log.Warning("Void blast clone failed. Runtime particles are used. " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Hierarchy scaling makes particle size, speed and emitter shape follow the clone's
        /// localScale. World-space systems are switched to Local so their particles move and scale
        /// with the clone instead of staying in world units.
        /// </summary>
        static void PrepareForScale(GameObject clone)
        {
            foreach (var system in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (main.simulationSpace == ParticleSystemSimulationSpace.World) main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }
        }

        /// <summary>
        /// Estimates the blast's reach as the largest candidate across all parts. Each particle
        /// system contributes emitter radius plus start speed times lifetime capped at 0.4 s plus
        /// half the start size, times its lossy x scale. Each non-particle renderer contributes its
        /// bounds half-diagonal. Example: radius 1, speed 10, lifetime 2, size 2 gives 1 + 4 + 1 =
        /// 6.
        /// </summary>
        static float MeasuredExtent(GameObject clone)
        {
            float extent = 0f;
            foreach (var system in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main; var shape = system.shape;
                float particle = CurveMax(main.startSize);
                float life = CurveMax(main.startLifetime);
                float travel = Mathf.Max(0f, CurveMax(main.startSpeed)) * Mathf.Clamp(life, 0f, 0.4f);
                float emitter = shape.enabled ? shape.radius : 0f;
                float pathScale = system.transform.lossyScale.x;
                // A lossy x scale below 0.01, including zero or negative, is replaced by 1 so one
                // collapsed or mirrored transform cannot zero out or flip its candidate.
                if (pathScale < 0.01f) pathScale = 1f;
                float candidate = (emitter + travel + particle * 0.5f) * pathScale;
                if (candidate > extent) extent = candidate;
            }
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || renderer is ParticleSystemRenderer) continue;
                float candidate = renderer.bounds.extents.magnitude;
                if (candidate > extent) extent = candidate;
            }
            return extent;
        }

        /// <summary>
        /// For curve modes, the multiplier is taken as the peak, which matches the curve maximum
        /// when the curve keys stay within 0 to 1. TwoConstants returns its upper bound; every
        /// other mode returns the constant.
        /// </summary>
        static float CurveMax(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Curve:
                case ParticleSystemCurveMode.TwoCurves: return Mathf.Max(curve.curveMultiplier, curve.constant);
                case ParticleSystemCurveMode.TwoConstants: return curve.constantMax;
                default: return curve.constant;
            }
        }

        static void Recolor(GameObject clone, LucanaCollapsePalette palette)
        {
            // Void prefabs carry their own garish colors on shared materials.
            // Colour is assigned per effect class, keeping the authored motion and shading.
            Color dark = palette.blastDarkA, darkSecond = palette.blastDarkB;
            Color bright = palette.blastBrightA, brightSecond = palette.blastBrightB;
            // Start color becomes a random blend between two palette colors, with bright or dark
            // chosen per system by IsBright on its GameObject name.
            foreach (var system in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool isBright = IsBright(system.name);
                var main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(isBright ? bright : dark, isBright ? brightSecond : darkSecond);
            }
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                bool isBright = IsBright(renderer.name);
                Color tint = isBright ? brightSecond : darkSecond;
                // Reading renderer.materials gives this renderer its own material instances, so
                // the changes below do not touch the shared materials of the loaded prefab. The
                // array is written back afterwards for the changes to apply.
                var materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    // HGCloudRemap tints through its ramp texture, multiplying shader colors by white.
                    // The authored void ramp reads as purple, so that shader gets a neutral material colour.
                    bool hasRamp = materials[i].HasProperty("_RemapTex");
                    if (hasRamp) materials[i].SetTexture("_RemapTex", palette.Ramp());
                    Color effective = hasRamp ? Color.white : tint;
                    // Alpha is fixed at 0.85 whatever the palette color's alpha, while _Color gets
                    // the plain tint even on ramp materials.
                    if (materials[i].HasProperty("_TintColor")) materials[i].SetColor("_TintColor", new Color(effective.r, effective.g, effective.b, 0.85f));
                    if (materials[i].HasProperty("_Color")) materials[i].SetColor("_Color", tint);
                }
                renderer.materials = materials;
            }
            // Every light takes the blast color with shadows off, and its intensity is capped at
            // 4; lower intensities are kept.
            foreach (var light in clone.GetComponentsInChildren<Light>(true)) { light.color = palette.blastLight; light.shadows = LightShadows.None; if (light.intensity > 4f) light.intensity = 4f; }
        }

        /// <summary>
        /// Case-insensitive substring match on five words; null or empty names count as dark. For
        /// example, "BlastFlashCore" is bright and "Smoke" is dark.
        /// </summary>
        static bool IsBright(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Lightning", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Groups are tried in order, and within a group each alternative key in order; the first
        /// key that yields a GameObject wins. A group whose keys all fail logs one warning naming
        /// its first key and the last key's error. Returns null when no group loads.
        /// </summary>
        static GameObject TryLoadVoidBlast()
        {
            for (int i = 0; i < AddressKeys.Length; i++)
            {
                string[] keys = AddressKeys[i];
                string error = null;
                for (int k = 0; k < keys.Length; k++)
                {
                    if (LoadAddressable(keys[k], out var asset, out string keyError)) return asset;
                    error = keyError;
                }
                Log.Warning("Void blast asset missing: " + keys[0] + (string.IsNullOrEmpty(error) ? "" : " (" + error + ")"));
            }
            return null;
        }

        /// <summary>
        /// Resolves Addressables by reflection, picks the generic LoadAssetAsync overload taking
        /// one object parameter, closes it over GameObject and blocks on WaitForCompletion. On any
        /// failure it returns false with asset null and a short reason in error.
        /// </summary>
        static bool LoadAddressable(string key, out GameObject asset, out string error)
        {
            asset = null; error = null;
            try
            {
                Type factory = null;
                // The first loaded assembly that defines the type is used.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    factory = assembly.GetType("UnityEngine.AddressableAssets.Addressables");
                    if (factory != null) break;
                }
                if (factory == null) { error = "Addressables is not loaded"; return false; }
                MethodInfo generic = null;
                foreach (var method in factory.GetMethods())
                {
                    if (method.Name != "LoadAssetAsync" || !method.IsGenericMethodDefinition) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object)) { generic = method; break; }
                }
                if (generic == null) { error = "LoadAssetAsync(object) was not found"; return false; }
                object handle = generic.MakeGenericMethod(typeof(GameObject)).Invoke(null, new object[] { key });
                if (handle == null) { error = "no handle"; return false; }
                MethodInfo wait = handle.GetType().GetMethod("WaitForCompletion");
                if (wait == null) { error = "handle cannot wait"; return false; }
                asset = wait.Invoke(handle, null) as GameObject;
                if (!asset) { error = "empty result"; return false; }
                Log.Info("void blast loaded " + key);
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions thrown inside a reflected call arrive wrapped, so the inner exception
                // is reported when present.
                var inner = exception.InnerException ?? exception;
                error = inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        static void EnsureMaterials()
        {
            // Unity's null check also treats destroyed objects as missing, so any destroyed asset
            // is rebuilt. Only the missing ones are rebuilt.
            if (softDisc && darkMaterial && glowMaterial && sphereMesh && ringMesh && quadMesh) return;
            // The disc is built before the materials because MakeMaterial assigns it as _MainTex
            // only if it already exists.
            if (!softDisc) softDisc = MakeDisc();
            if (!darkMaterial) darkMaterial = MakeMaterial("matLucanaVoidDark", false);
            if (!glowMaterial) glowMaterial = MakeMaterial("matLucanaVoidGlow", true);
            if (!sphereMesh) sphereMesh = MakeSphere(12, 18);
            if (!ringMesh) ringMesh = MakeAnnulus();
            if (!quadMesh) quadMesh = MakeQuad();
        }

        /// <summary>
        /// Tries four shaders in turn and sets each property only where the chosen shader has it,
        /// so the same setup works on the fallbacks. The ramp remap is disabled with a white ramp
        /// so the soft disc times the tint shows directly. Returns null when no shader is found.
        /// </summary>
        static Material MakeMaterial(string name, bool additive)
        {
            var shader = RoR2.LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
            if (!shader) shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            if (!shader) shader = Shader.Find("Sprites/Default");
            if (!shader) shader = Shader.Find("Particles/Standard Unlit");
            if (!shader) { Log.Warning("Void collapse has no transparent shader. " + name + " will be missing."); return null; }
            var material = new Material(shader) { name = name };
            if (softDisc && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", softDisc);
            if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", Texture2D.whiteTexture);
            if (material.HasProperty("_DisableRemap")) material.SetFloat("_DisableRemap", 1f);
            material.EnableKeyword("DISABLEREMAP");
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (material.HasProperty("_InvFade")) material.SetFloat("_InvFade", 0f);
            // Additive glow gets a 1.6 boost against 1 for the dark material.
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", additive ? 1.6f : 1f);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 1f);
            if (material.HasProperty("_AlphaBias")) material.SetFloat("_AlphaBias", 0f);
            if (material.HasProperty("_ExternalAlpha")) material.SetFloat("_ExternalAlpha", 1f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            // One is for additive glow, and OneMinusSrcAlpha for ordinary alpha blending.
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Both sit in the transparent range; the glow at 3100 draws after the dark layers at
            // 3000, so additive light lands on top of them.
            material.renderQueue = additive ? 3100 : 3000;
            return material;
        }

        /// <summary>
        /// Builds a 64×64 white texture whose alpha falls off radially as (1 − d/31.5)², clamped. A
        /// pixel halfway out (d = 15.75) gets 0.5² = 0.25, the centre pixels get about 0.96, and
        /// the corners and edges get 0.
        /// </summary>
        static Texture2D MakeDisc()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "texLucanaSoftDisc" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // 31.5 is the midpoint between pixels 31 and 32, so the falloff is symmetric across
            // the four middle pixels.
            float center = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                    float alpha = Mathf.Clamp01(1f - distance);
                    alpha *= alpha;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Uses sharedMesh and sharedMaterial, so every object built here references the cached
        /// assets rather than copies. Shadows and probes are off for these effect meshes.
        /// </summary>
        static GameObject MeshObject(Transform parent, string name, Mesh mesh, Material material)
        {
            var gameObject = new GameObject(name); gameObject.transform.SetParent(parent, false);
            var filter = gameObject.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return gameObject;
        }

        static GameObject Particles(Transform parent, string name, Material material, LucanaCollapsePalette palette, bool inward, float lifetime, float size, int count, float speed, float shapeRadius)
        {
            var gameObject = new GameObject(name); gameObject.transform.SetParent(parent, false);
            var system = gameObject.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first because duration can only be changed on a
            // stopped particle system.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            // One-shot system: duration follows lifetime with a 0.2 s floor, and the emission
            // below is a single burst of count particles at time 0 with no continuous rate.
            main.playOnAwake = true; main.loop = false; main.duration = Mathf.Max(0.2f, lifetime);
            main.startLifetime = lifetime; main.startSpeed = speed; main.startSize = size;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Eight slots of headroom above the burst count.
            main.maxParticles = count + 8;
            // Only outward "Wisps" get negative gravity, so they drift upward; every other layer
            // has zero gravity.
            try { main.gravityModifier = (inward || name != "Wisps") ? 0f : -0.25f; }
            catch (Exception exception) { Log.Warning("collapse gravity skipped for " + name + ". " + exception.GetType().Name + ": " + exception.Message); }
            // Inward layers use the inward pair, "Sparks" and "Glitter" use the spark pair, and
            // everything else uses the fill pair. Layer behaviour is keyed to these exact names.
            main.startColor = inward ? new ParticleSystem.MinMaxGradient(palette.inwardA, palette.inwardB) : (name == "Sparks" || name == "Glitter" ? new ParticleSystem.MinMaxGradient(palette.sparkA, palette.sparkB) : new ParticleSystem.MinMaxGradient(palette.fillA, palette.fillB));
            var emission = system.emission; emission.enabled = true; emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            // radiusThickness 0 emits from the sphere surface only; 1 emits from the whole volume.
            var shape = system.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = shapeRadius; shape.radiusThickness = inward ? 0f : 1f;
            var color = system.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            // White keys leave the start color unchanged while alpha fades linearly from 1 to 0
            // over each particle's life.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            if (!inward)
            {
                try
                {
                    var sizing = system.sizeOverLifetime;
                    sizing.enabled = true;
                    // Outward particles start at 45% size, reach full size a quarter of the way
                    // through, and grow to 135% by the end.
                    var curve = new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.35f));
                    sizing.size = new ParticleSystem.MinMaxCurve(1f, curve);
                }
                catch (Exception exception) { Log.Warning("collapse size curve skipped for " + name + ". " + exception.GetType().Name + ": " + exception.Message); }
            }
            var renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            if (material) renderer.sharedMaterial = material;
            else Log.Warning("collapse particle " + name + " has no material.");
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // maxParticleSize is a fraction of the screen, so sparks and glitter are capped at
            // 0.15 while the larger layers may reach 1.5.
            renderer.maxParticleSize = name == "Sparks" || name == "Glitter" ? 0.15f : 1.5f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return gameObject;
        }

        /// <summary>
        /// Builds a UV sphere of radius 1, twice the 0.5 radius of the ring and quad meshes. With
        /// 12 stacks and 18 slices that is 13 × 19 = 247 vertices and 1296 triangle indices. The
        /// extra slice column duplicates the seam so U runs fully from 0 to 1.
        /// </summary>
        static Mesh MakeSphere(int stacks, int slices)
        {
            var vertices = new Vector3[(stacks + 1) * (slices + 1)]; var uvs = new Vector2[vertices.Length];
            var triangles = new int[stacks * slices * 6]; int v = 0;
            for (int stack = 0; stack <= stacks; stack++)
            {
                float phi = (float)stack / stacks * Mathf.PI; float stackY = Mathf.Cos(phi); float stackRadius = Mathf.Sin(phi);
                for (int slice = 0; slice <= slices; slice++)
                {
                    float theta = (float)slice / slices * Mathf.PI * 2f;
                    vertices[v] = new Vector3(Mathf.Cos(theta) * stackRadius, stackY, Mathf.Sin(theta) * stackRadius);
                    uvs[v] = new Vector2((float)slice / slices, (float)stack / stacks); v++;
                }
            }
            int triangle = 0;
            for (int stack = 0; stack < stacks; stack++)
            {
                for (int slice = 0; slice < slices; slice++)
                {
                    int first = stack * (slices + 1) + slice; int second = first + slices + 1;
                    triangles[triangle++] = first; triangles[triangle++] = second; triangles[triangle++] = first + 1;
                    triangles[triangle++] = first + 1; triangles[triangle++] = second; triangles[triangle++] = second + 1;
                }
            }
            var mesh = new Mesh { name = "meshLucanaVoidSphere", vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        static Mesh SoftRingMesh()
        {
            // Cached across calls; the first call builds it.
            if (softRingMesh) return softRingMesh;
            const int segments = 72;
            var vertices = new Vector3[segments * 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // A flat ring in the XZ plane from radius 0.43 to 0.5. Outer vertices get V = 1
                // and inner ones V = 0, which is the direction the SoftRingMaterial gradient is
                // read in.
                vertices[i] = new Vector3(cos * 0.5f, 0f, sin * 0.5f);
                vertices[segments + i] = new Vector3(cos * 0.43f, 0f, sin * 0.43f);
                uvs[i] = new Vector2(i / (float)segments, 1f);
                uvs[segments + i] = new Vector2(i / (float)segments, 0f);
                // The modulo closes the ring by joining the last segment back to vertex 0, so
                // there are 144 vertices and 432 indices with no duplicated seam.
                int next = (i + 1) % segments;
                int t = i * 6;
                triangles[t] = i; triangles[t + 1] = next; triangles[t + 2] = segments + i;
                triangles[t + 3] = next; triangles[t + 4] = segments + next; triangles[t + 5] = segments + i;
            }
            softRingMesh = new Mesh { name = "meshLucanaSoftRing", vertices = vertices, uv = uvs, triangles = triangles };
            softRingMesh.RecalculateNormals(); softRingMesh.RecalculateBounds();
            return softRingMesh;
        }

        static Material SoftRingMaterial()
        {
            // If MakeMaterial returns null, the field stays null and a later call tries again.
            if (softRingMaterial) return softRingMaterial;
            softRingMaterial = MakeMaterial("matLucanaSoftRing", true);
            if (!softRingMaterial) return null;
            var texture = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "texLucanaSoftRing" };
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 32; y++)
            {
                float t = y / 31f;
                // Brightness by V: it rises as a 2.2 power up to 1 at t = 0.78, then eases down to
                // 0 at the outer edge. For example, t = 0.39 gives 0.5^2.2 ≈ 0.22. All four
                // columns are identical, so only V matters.
                float brightness = t < 0.78f ? Mathf.Pow(t / 0.78f, 2.2f) : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.78f) / 0.22f);
                for (int x = 0; x < 4; x++) texture.SetPixel(x, y, new Color(1f, 1f, 1f, brightness));
            }
            texture.Apply();
            if (softRingMaterial.HasProperty("_MainTex")) softRingMaterial.SetTexture("_MainTex", texture);
            // This boost replaces the 1.6 that MakeMaterial gave the additive material.
            if (softRingMaterial.HasProperty("_Boost")) softRingMaterial.SetFloat("_Boost", 1.3f);
            return softRingMaterial;
        }

        /// <summary>
        /// Shockwave ring: 48 segments from radius 0.34 to 0.5 in the XZ plane, with no UVs. It is
        /// cached through EnsureMaterials.
        /// </summary>
        static Mesh MakeAnnulus()
        {
            const int segments = 48; var vertices = new Vector3[segments * 2]; var triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                float theta = i / (float)segments * Mathf.PI * 2f; float cos = Mathf.Cos(theta), sin = Mathf.Sin(theta);
                vertices[i] = new Vector3(cos * .5f, 0f, sin * .5f); vertices[segments + i] = new Vector3(cos * .34f, 0f, sin * .34f);
                int next = (i + 1) % segments; int t = i * 6;
                triangles[t] = i; triangles[t + 1] = next; triangles[t + 2] = segments + i;
                triangles[t + 3] = next; triangles[t + 4] = segments + next; triangles[t + 5] = segments + i;
            }
            var mesh = new Mesh { name = "meshLucanaVoidRing", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        static Mesh MakeQuad()
        {
            // A unit quad in the XY plane centred on the origin, with UVs covering the whole
            // texture.
            var mesh = new Mesh { name = "meshLucanaVoidQuad" };
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Adds a ShakeEmitter lasting 0.32 s with an 18-unit radius. The wave value is built by
        /// reflection from the field's declared type and filled by field name, so its type is never
        /// referenced directly. Any exception leaves the effect without shake.
        /// </summary>
        static void TryAddShake(GameObject burst)
        {
            try
            {
                var emitter = burst.AddComponent<RoR2.ShakeEmitter>();
                emitter.shakeOnStart = true; emitter.duration = 0.32f; emitter.radius = 18f; emitter.amplitudeTimeDecay = true;
                var field = typeof(RoR2.ShakeEmitter).GetField("wave");
                if (field == null) { Log.Warning("ShakeEmitter.wave is missing. The collapse has no camera shake."); return; }
                // CreateInstance returns a boxed value, so SetNumber's writes change that box in
                // place, and the same box is then stored on the emitter.
                var wave = Activator.CreateInstance(field.FieldType);
                SetNumber(wave, "amplitude", 0.16f); SetNumber(wave, "frequency", 16f); SetNumber(wave, "cycleOffset", 0f);
                field.SetValue(emitter, wave);
            }
            catch (Exception exception) { Log.Warning("Void collapse camera shake was not added. " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Looks up a public field by name; a missing name does nothing. A value the field's type
        /// cannot take throws, and the caller's catch handles it.
        /// </summary>
        static void SetNumber(object box, string name, float value)
        {
            var field = box.GetType().GetField(name);
            if (field != null) field.SetValue(box, value);
        }

        /// <summary>
        /// Disables renderers judged to be distortion, and stops their emission, then destroys
        /// components by type name. A renderer counts when its name contains Distort, Refract or
        /// Sphere, when a material or its shader name contains Distort, when it is a particle
        /// renderer in Mesh mode, or when it is any renderer that is not a particle renderer.
        /// </summary>
        static void StripOrbs(GameObject clone)
        {
            int removedRenderers = 0;
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer) continue;
                bool distortion = Has(renderer.name, "Distort") || Has(renderer.name, "Refract") || Has(renderer.name, "Sphere");
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length && !distortion; i++)
                    if (materials[i] && materials[i].shader) distortion = Has(materials[i].shader.name, "Distort") || Has(materials[i].name, "Distort");
                if (renderer is ParticleSystemRenderer particle) distortion = distortion || particle.renderMode == ParticleSystemRenderMode.Mesh;
                else distortion = true;
                if (!distortion) continue;
                renderer.enabled = false;
                var system = renderer.GetComponent<ParticleSystem>();
                if (system) { var emission = system.emission; emission.enabled = false; }
                removedRenderers++;
            }
            string removedScripts = "";
            // Two passes over the types whose names contain PostProcess, Distort or Shake: pass 0
            // destroys only those whose names also contain "Volume", and pass 1 the rest. The
            // component list is fetched again each pass, and destroyed entries fail the null
            // check.
            for (int pass = 0; pass < 2; pass++)
                foreach (var component in clone.GetComponentsInChildren<Component>(true))
                {
                    if (!component || component is Transform) continue;
                    string name = component.GetType().Name;
                    if ((Has(name, "PostProcess") || Has(name, "Distort") || Has(name, "Shake")) && ((pass == 0) == Has(name, "Volume")))
                    {
                        removedScripts += name + " ";
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
            Log.Info("eclipse scatter stripped " + removedRenderers + " distortion or mesh renderers and [" + removedScripts.Trim() + "] from the void blast.");
        }

        static bool Has(string text, string part) { return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Starts from Particles with the name "Glitter", which gives spark colors and the 0.15
        /// size cap, then overrides lifetime, speed and size with random ranges. At radius 8 the
        /// speed is 2.8 to 6.8 units per second, and the velocity limit of 0.6 with 0.12 damping
        /// slows particles over their life.
        /// </summary>
        static void Glitter(Transform parent, LucanaCollapsePalette palette, float radius)
        {
            var glitter = Particles(parent, "Glitter", glowMaterial, palette, false, 1.1f, 0.07f, 42, radius * 0.75f, 0.5f);
            var system = glitter.GetComponent<ParticleSystem>();
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.35f, radius * 0.85f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            // Slight upward drift.
            main.gravityModifier = -0.08f;

            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 0.6f;
            limit.dampen = 0.12f;

            var sizing = system.sizeOverLifetime;
            sizing.enabled = true;
            // The size dips and rises twice before shrinking to zero at the end of life.
            sizing.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f),
                new Keyframe(0.20f, 0.40f), new Keyframe(0.35f, 1.1f), new Keyframe(0.55f, 0.5f),
                new Keyframe(0.75f, 1f), new Keyframe(1f, 0f)));
        }

        /// <summary>
        /// Destroys components with these exact type names, plus any whose type name starts with
        /// "Ak". DestroyImmediate removes them before the measuring and scaling that follow.
        /// Because ShakeEmitter is removed from every clone, camera shake comes only from
        /// TryAddShake.
        /// </summary>
        static void StripNonVisual(GameObject host)
        {
            foreach (var component in host.GetComponentsInChildren<Component>(true))
            {
                if (!component) continue;
                string name = component.GetType().Name;
                if (name == "NetworkIdentity" || name == "EffectComponent" || name == "DestroyOnTimer" || name == "ShakeEmitter" || name.StartsWith("Ak")) UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Builds the shared assets on first access; the value is null if no shader was found.
        /// </summary>
        public static Material GlowMaterial { get { EnsureMaterials(); return glowMaterial; } }
        /// <summary>
        /// Set on the first Create call so onLoad is subscribed only once.
        /// </summary>
        static bool loadHooked;
        static Material darkMaterial;
        static Material glowMaterial;
        static Texture2D softDisc;
        static Mesh sphereMesh;
        static Mesh ringMesh;
        static Mesh quadMesh;
        static Mesh softRingMesh;
        static Material softRingMaterial;

        /// <summary>
        /// Each inner array lists alternative keys for one prefab and is tried in order. The first
        /// key of a group is the one named in its warning.
        /// </summary>
        static readonly string[][] AddressKeys =
        {
            new[] { "Assets/RoR2/DLC1/Characters/VoidMegaCrab/DeathBomb/VoidMegaCrabDeathBombExplosion.prefab",
                    "RoR2/DLC1/VoidMegaCrab/VoidMegaCrabDeathBombExplosion.prefab" },
            new[] { "Assets/RoR2/DLC1/Characters/VoidJailer/DeathBomb/VoidJailerDeathBombExplosion.prefab",
                    "RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab" },
            new[] { "Assets/RoR2/Base/Characters/Nullifier/DeathBomb/NullifierDeathBombExplosion.prefab",
                    "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab" },
            new[] { "Assets/RoR2/Base/Characters/Nullifier/Skills/NullifierExplosion.prefab",
                    "RoR2/Base/Nullifier/NullifierExplosion.prefab" },
            new[] { "Assets/RoR2/DLC1/Characters/VoidSurvivor/Skills/Secondary/Base/VoidSurvivorMegaBlasterExplosion.prefab",
                    "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab" },
        };
        /// <summary>
        /// Every root Create builds, in creation order. It is never cleared, and destroyed entries
        /// are skipped when the blast is attached.
        /// </summary>
        static readonly List<GameObject> collapseRoots = new List<GameObject>();
    }
}
