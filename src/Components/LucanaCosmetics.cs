/*
 * Runtime visuals for a survivor's effects. It covers a timed self-destroy, a one-shot fixer for
 * chakram projectile ghosts, a feather cast spawner, a procedurally built spinning chakram disc,
 * and a halo drawn while a buff is active. LucanaEnsureGhost swaps in the chakram ghost prefab on
 * Awake and, once the projectile has an owner, makes sure a ghost exists, replacing a stock one if
 * needed. It then hands that ghost to LucanaChakramDisc.Attach and removes itself. The disc's mesh
 * and material are static, resolved once and shared by every disc instance.
 */
using R2API;
using RoR2;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Log = LucanaMod.Log;

namespace LucanaMod.Survivors.Lucana.Components {
    /// <summary>
    /// Destroys its own GameObject once the accumulated frame time reaches life; a life of zero or
    /// less destroys it on the first Update.
    /// </summary>
    public class LucanaSoundLifetime : MonoBehaviour
    {
        public float life;
        private float age;
        /// <summary>
        /// Uses scaled Time.deltaTime, so a lower time scale stretches the real lifetime.
        /// </summary>
        private void Update() { age += Time.deltaTime; if (age >= life) { Destroy(gameObject); } }
    }

    /// <summary>
    /// Order 5000 places this component's callbacks after those of scripts at the default order 0
    /// on the same frame.
    /// </summary>
    [DefaultExecutionOrder(5000)]
    public class LucanaEnsureGhost : MonoBehaviour
    {
        /// <summary>
        /// Counts LateUpdate passes made after an owner exists; used to give a missing ghost up to
        /// 8 frames to appear.
        /// </summary>
        private int frames;
        private void Awake()
        {
            // Only objects whose name contains "Chakram" are touched here; Unity's "(Clone)"
            // suffix keeps the substring on instances.
            if (!name.Contains("Chakram")) return;
            RoR2.Projectile.ProjectileController pc = GetComponent<RoR2.Projectile.ProjectileController>();
            if (!pc) return;
            // Setting the ghost prefab in Awake lets the chakram ghost be used when the ghost is
            // spawned, and the body's own visuals are hidden right away.
            if (LucanaAssets.chakramGhostPrefab) pc.ghostPrefab = LucanaAssets.chakramGhostPrefab;
            LucanaAssets.ClearOptionalGhostReference(pc, LucanaAssets.chakramGhostPrefab);
            LucanaAssets.StripSphereMeshes(gameObject);
            LucanaChakramDisc.SilenceForeignVisuals(gameObject);
        }

        private void LateUpdate()
        {
            RoR2.Projectile.ProjectileController pc = GetComponent<RoR2.Projectile.ProjectileController>();
            // Until an owner is set, frames does not advance and this check repeats every frame.
            if (!pc || !pc.owner) return;
            frames++;
            // Reapplies the chakram ghost prefab in case it was changed after Awake.
            if (name.Contains("Chakram") && LucanaAssets.chakramGhostPrefab && pc.ghostPrefab != LucanaAssets.chakramGhostPrefab)
            {
                pc.ghostPrefab = LucanaAssets.chakramGhostPrefab;
                LucanaAssets.ClearOptionalGhostReference(pc, LucanaAssets.chakramGhostPrefab);
            }
            // On the server, for a non-prediction projectile with no ghost yet, spawns one and
            // points its authorityTransform at this projectile so it follows it.
            if (pc.owner && UnityEngine.Networking.NetworkServer.active && !pc.isPrediction && !pc.ghost && pc.ghostPrefab)
            {
                GameObject ghostObject = Instantiate(pc.ghostPrefab, transform.position, transform.rotation);
                var ghost = ghostObject.GetComponent<RoR2.Projectile.ProjectileGhostController>();
                if (ghost)
                {
                    ghost.authorityTransform = transform;
                    pc.ghost = ghost;
                    ghost.enabled = true;
                }
            }
            if (name.Contains("Chakram"))
            {
                // Waits for a ghost; for example at frames 3 with no ghost it returns and retries,
                // while at frames 8 it goes on even with none, logs ghost=null, silences the body
                // and removes itself.
                if (!pc.ghost && frames < 8) return;
                RoR2.Projectile.ProjectileGhostController ghostController = pc.ghost;
                LogSpawn(pc, ghostController);
                // A ghost whose name lacks "LucanaChakram" counts as stock and is replaced by a
                // chakram ghost at the same position and rotation, wired to this projectile.
                if (ghostController && !ghostController.name.Contains("LucanaChakram") && LucanaAssets.chakramGhostPrefab)
                {
                    GameObject replacement = Instantiate(LucanaAssets.chakramGhostPrefab, ghostController.transform.position,
                        ghostController.transform.rotation);
                    RoR2.Projectile.ProjectileGhostController replacementGhost = replacement.GetComponent<RoR2.Projectile.ProjectileGhostController>();
                    if (replacementGhost)
                    {
                        replacementGhost.authorityTransform = transform;
                        pc.ghost = replacementGhost;
                        replacementGhost.enabled = true;
                    }
                    Log.Debug("Chakram replaced stock ghost " + ghostController.name + " with " + replacement.name);
                    Destroy(ghostController.gameObject);
                    ghostController = pc.ghost;
                }
                if (ghostController)
                {
                    // Passing a null bundle means the runtime disc mesh and material are built
                    // unless an earlier Attach already resolved the shared assets.
                    LucanaChakramDisc.Attach(ghostController.gameObject, null);
                    LucanaChakramDisc.SilenceForeignVisuals(ghostController.gameObject);
                }
                LucanaChakramDisc.SilenceForeignVisuals(gameObject);
            }
            // Removes only this component, so the whole fix runs once per projectile.
            Destroy(this);
        }

        /// <summary>
        /// Writes one debug line: ghost and prefab names, then every ghost renderer including
        /// inactive ones with type, name, enabled state and material, then the projectile body's
        /// renderers, skipping null entries.
        /// </summary>
        private static void LogSpawn(RoR2.Projectile.ProjectileController controller,
            RoR2.Projectile.ProjectileGhostController ghost)
        {
            var sb = new StringBuilder();
            sb.Append("Chakram spawn ghost=");
            sb.Append(ghost ? ghost.name : "null");
            sb.Append(" ghostPrefab=");
            sb.Append(controller.ghostPrefab ? controller.ghostPrefab.name : "null");
            // An empty array when there is no ghost makes the count print as 0.
            Renderer[] ghostRenderers = ghost ? ghost.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            sb.Append(" renderers=");
            sb.Append(ghostRenderers.Length);
            foreach (Renderer r in ghostRenderers)
            {
                sb.Append(" | ");
                sb.Append(r ? r.GetType().Name : "null");
                sb.Append(" ");
                sb.Append(r ? r.name : "null");
                sb.Append(" enabled=");
                sb.Append(r && r.enabled);
                sb.Append(" mat=");
                sb.Append(r && r.sharedMaterial ? r.sharedMaterial.name : "null");
            }
            Renderer[] controllerRenderers = controller.GetComponentsInChildren<Renderer>(true);
            sb.Append(" bodyRenderers=");
            sb.Append(controllerRenderers.Length);
            for (int i = 0; i < controllerRenderers.Length; i++)
            {
                Renderer r = controllerRenderers[i];
                if (!r) continue;
                sb.Append(" | ");
                sb.Append(r.GetType().Name);
                sb.Append(" ");
                sb.Append(r.name);
                sb.Append(" enabled=");
                sb.Append(r.enabled);
            }
            Log.Debug(sb.ToString());
        }
    }

    /// <summary>
    /// Declares no members, so it adds no behavior of its own.
    /// </summary>
    public class LucanaBrandOnHit : MonoBehaviour
    {
    }

    public sealed class LucanaCastVfx : MonoBehaviour
    {
        public enum Kind { Feather }
        public Kind kind;

        /// <summary>
        /// Feather is the only kind; the feather is spawned at this position facing forward and the
        /// carrier is destroyed in the same Start.
        /// </summary>
        private void Start()
        {
            if (kind == Kind.Feather)
            {
                LucanaLastFeather.Spawn(transform.position, transform.forward);
                Destroy(gameObject);
            }
        }

        public void Cancel()
        {
            // Stops any Invoke calls scheduled on this component before the object is destroyed.
            CancelInvoke();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Builds and drives a spinning ring mesh with a point light and a trail on a chakram ghost,
    /// staying hidden until the ghost is live.
    /// </summary>
    public class LucanaChakramDisc : MonoBehaviour
    {
        /// <summary>
        /// Diameter matches twice OuterRadius (2 × 0.675 = 1.35); the ring band is 0.205 wide and
        /// 0.03 thick.
        /// </summary>
        public const float Diameter = 1.35f;
        private const float OuterRadius = 0.675f;
        private const float InnerRadius = 0.47f;
        private const float HalfThickness = 0.015f;
        private const int Samples = 64;
        /// <summary>
        /// 4320 degrees per second, twelve full turns each second.
        /// </summary>
        public const float SpinDegreesPerSecond = 360f * 12f;

        private static Mesh sharedMesh;
        private static Material sharedMaterial;
        /// <summary>
        /// Latches after the first ResolveAssets call, so a bundle passed by any later Attach is
        /// ignored.
        /// </summary>
        private static bool assetsResolved;

        private Transform disc;
        private Renderer discRenderer;
        private Light glow;
        private bool shown;

        public static Mesh SharedMesh => sharedMesh;
        public static Material SharedMaterial => sharedMaterial;

        /// <summary>
        /// Safe to call repeatedly: it reuses an existing component, and Build returns early once a
        /// disc is bound. Scale is reset to one so the disc keeps its authored size.
        /// </summary>
        public static void Attach(GameObject ghost, AssetBundle bundle)
        {
            if (!ghost) return;
            ResolveAssets(bundle);
            ghost.transform.localScale = Vector3.one;
            LucanaChakramDisc component = ghost.GetComponent<LucanaChakramDisc>();
            if (!component) component = ghost.AddComponent<LucanaChakramDisc>();
            component.Build();
        }

        /// <summary>
        /// Bundle assets win when present; otherwise the runtime mesh and material are built.
        /// DiscMaterial can still return null when no shader is found, which leaves the disc
        /// unrendered.
        /// </summary>
        private static void ResolveAssets(AssetBundle bundle)
        {
            if (assetsResolved) return;
            assetsResolved = true;
            Mesh bundleMesh = bundle ? bundle.LoadAsset<Mesh>("meshLucanaChakram") : null;
            Material bundleMaterial = bundle ? bundle.LoadAsset<Material>("matLucanaChakram") : null;
            if (!bundleMesh) Log.Warning("meshLucanaChakram is null. Using the runtime disc mesh.");
            if (!bundleMaterial) Log.Warning("matLucanaChakram is null. Using the runtime disc material.");
            sharedMesh = bundleMesh ? bundleMesh : DiscMesh();
            sharedMaterial = bundleMaterial ? bundleMaterial : DiscMaterial();
            if (!sharedMesh) Log.Warning("chakram disc mesh is null.");
            if (!sharedMaterial) Log.Warning("chakram disc material is null.");
        }

        private void Build()
        {
            // Private fields are not serialized, so a cloned ghost starts with disc null and
            // re-binds to an already built "Disc" child instead of building a second one.
            if (disc) return;
            Transform existing = transform.Find("Disc");
            if (existing)
            {
                disc = existing;
                discRenderer = existing.GetComponent<Renderer>();
                glow = existing.GetComponentInChildren<Light>();
                return;
            }
            var discObject = new GameObject("Disc");
            discObject.transform.SetParent(transform, false);
            // Turning 90 degrees about X lays the mesh's XY face flat in the ghost's horizontal
            // plane, so spinning about local forward turns it within that plane.
            discObject.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            disc = discObject.transform;
            discObject.AddComponent<MeshFilter>().sharedMesh = sharedMesh ? sharedMesh : DiscMesh();
            discRenderer = discObject.AddComponent<MeshRenderer>();
            // Each renderer shares the static material; an instance falls back to building one if
            // resolution left it null.
            discRenderer.sharedMaterial = sharedMaterial ? sharedMaterial : DiscMaterial();
            discRenderer.shadowCastingMode = ShadowCastingMode.Off;
            discRenderer.receiveShadows = false;
            discRenderer.lightProbeUsage = LightProbeUsage.Off;
            discRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            var glowObject = new GameObject("Glow");
            glowObject.transform.SetParent(disc, false);
            glow = glowObject.AddComponent<Light>();
            glow.color = LucanaBuffs.brandColor;
            glow.intensity = 1.6f;
            glow.range = 4f;
            glow.shadows = LightShadows.None;
            // The trail lives on the ghost root, not the spinning disc, so it traces the flight
            // path; SilenceForeignVisuals keeps exactly this root TrailRenderer.
            var trail = gameObject.GetComponent<TrailRenderer>();
            if (!trail) trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.16f;
            trail.minVertexDistance = 0.08f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCornerVertices = 0;
            trail.numCapVertices = 0;
            trail.widthMultiplier = 1f;
            // Tapers from 0.12 wide at the head to 0.01 at the tail.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.12f), new Keyframe(1f, 0.01f));
            Color brand = LucanaBuffs.brandColor;
            // Fades from the brand color to a darker, blue-weighted shade, with alpha going from
            // 0.35 to 0.
            trail.colorGradient = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(brand.r, brand.g, brand.b), 0f),
                    new GradientColorKey(new Color(brand.r * 0.2f, brand.g * 0.2f, brand.b * 0.35f), 1f),
                },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0.35f, 0f),
                    new GradientAlphaKey(0f, 1f),
                },
            };
            Shader shader = DiscShader(out _);
            if (shader)
            {
                // The trail material is created per Build, not shared like the disc material.
                var trailMaterial = new Material(shader) { name = "matLucanaChakramTrail" };
                Color tint = new Color(brand.r, brand.g, brand.b, 0.35f);
                if (trailMaterial.HasProperty("_Color")) trailMaterial.SetColor("_Color", tint);
                if (trailMaterial.HasProperty("_TintColor")) trailMaterial.SetColor("_TintColor", tint);
                trail.material = trailMaterial;
            }
            // Everything starts hidden; ShowIfLive turns it on later.
            trail.emitting = false;
            trail.enabled = false;
            SetShown(false);
        }

        /// <summary>
        /// Before Build has bound a disc this does nothing, because ShowIfLive needs the disc.
        /// </summary>
        private void OnEnable() { ShowIfLive(); }

        private void LateUpdate()
        {
            if (!disc) return;
            ShowIfLive();
            // Spins only while shown; at 60 frames per second that is 4320 / 60 = 72 degrees per
            // frame.
            if (shown) disc.Rotate(Vector3.forward, SpinDegreesPerSecond * Time.deltaTime, Space.Self);
        }

        private void ShowIfLive()
        {
            if (shown || !disc) return;
            // Stays hidden while parented under an object named "ModdedPrefabs", so only copies
            // placed elsewhere show.
            if (transform.parent && transform.parent.name == "ModdedPrefabs") return;
            // The shown flag latches: after Retire turns visuals off, ShowIfLive never turns them
            // back on, though LateUpdate keeps rotating the disc.
            shown = true;
            SetShown(true);
        }

        public void Retire()
        {
            if (discRenderer) discRenderer.enabled = false;
            if (glow) glow.enabled = false;
            TrailRenderer trail = GetComponent<TrailRenderer>();
            if (trail) trail.emitting = false;
        }

        private void SetShown(bool value)
        {
            if (discRenderer) discRenderer.enabled = value;
            if (glow) glow.enabled = value;
            TrailRenderer trail = GetComponent<TrailRenderer>();
            if (trail)
            {
                trail.enabled = value;
                trail.emitting = value;
                // Clearing on show drops trail points left from earlier positions so no streak
                // appears from where the ghost spawned.
                if (value) trail.Clear();
            }
        }

        /// <summary>
        /// Keeps only a renderer with a MeshFilter on an object named "Disc" and a TrailRenderer on
        /// the passed root; every other renderer, including inactive ones, is disabled and forced
        /// off.
        /// </summary>
        public static void SilenceForeignVisuals(GameObject ghost)
        {
            if (!ghost) return;
            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                var mesh = r.GetComponent<MeshFilter>();
                bool isOurDisc = mesh && r.transform.name == "Disc";
                bool isOurTrail = r is TrailRenderer && r.gameObject == ghost;
                if (!(isOurDisc || isOurTrail))
                {
                    r.enabled = false;
                    r.forceRenderingOff = true;
                }
            }
            // Deactivates the whole object that carries each particle system, along with
            // everything under it.
            foreach (var ps in ghost.GetComponentsInChildren<ParticleSystem>(true))
                if (ps) ps.gameObject.SetActive(false);
            // Keeps lights parented to "Disc", such as the Glow, and any light on an object with
            // no parent.
            foreach (var light in ghost.GetComponentsInChildren<Light>(true))
                if (light && light.transform.parent != null && light.transform.parent.name != "Disc")
                    light.enabled = false;
        }

        /// <summary>
        /// Builds four rings of 64 points each: outer front, inner front, outer back and inner back
        /// at z = ±0.015. Ring k's point i sits at index k × 64 + i, giving 256 vertices.
        /// </summary>
        private static Mesh DiscMesh()
        {
            if (sharedMesh) return sharedMesh;
            int n = Samples;
            var vertices = new Vector3[n * 4];
            for (int i = 0; i < n; i++)
            {
                // For example, i = 16 gives π/2, putting outer front point 16 at (0, 0.675,
                // 0.015).
                float angle = i / (float)n * Mathf.PI * 2f;
                float cosA = Mathf.Cos(angle), sinA = Mathf.Sin(angle);
                vertices[i] = new Vector3(cosA * OuterRadius, sinA * OuterRadius, HalfThickness);
                vertices[n + i] = new Vector3(cosA * InnerRadius, sinA * InnerRadius, HalfThickness);
                vertices[n * 2 + i] = new Vector3(cosA * OuterRadius, sinA * OuterRadius, -HalfThickness);
                vertices[n * 3 + i] = new Vector3(cosA * InnerRadius, sinA * InnerRadius, -HalfThickness);
            }
            var triangles = new System.Collections.Generic.List<int>(n * 24);
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last segment back to point 0, closing the ring: for i = 63,
                // next is 0.
                int next = (i + 1) % n;
                int outerFront = i, innerFront = n + i, outerBack = n * 2 + i, innerBack = n * 3 + i;
                int outerFrontNext = next, innerFrontNext = n + next, outerBackNext = n * 2 + next, innerBackNext = n * 3 + next;

                // Each segment adds eight triangles: two on the front face, two on the back with
                // reversed winding, two on the outer rim and two on the inner rim. That gives 24
                // indices per segment, the list's initial capacity.
                AddTri(triangles, outerFront, innerFront, innerFrontNext);
                AddTri(triangles, outerFront, innerFrontNext, outerFrontNext);

                AddTri(triangles, innerBack, outerBack, outerBackNext);
                AddTri(triangles, innerBack, outerBackNext, innerBackNext);

                AddTri(triangles, outerFront, outerFrontNext, outerBackNext);
                AddTri(triangles, outerFront, outerBackNext, outerBack);
                AddTri(triangles, innerFront, innerBack, innerBackNext);
                AddTri(triangles, innerFront, innerBackNext, innerFrontNext);
            }
            sharedMesh = new Mesh { name = "meshLucanaChakram" };
            sharedMesh.vertices = vertices;
            sharedMesh.triangles = triangles.ToArray();
            // Faces share vertices, so the computed normals are averaged across the rim edges and
            // the ring shades smoothly.
            sharedMesh.RecalculateNormals();
            sharedMesh.RecalculateBounds();
            return sharedMesh;
        }

        private static void AddTri(System.Collections.Generic.List<int> triangles, int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// Every property write is guarded by HasProperty, so any of DiscShader's fallback shaders
        /// can be used. Emission channels are scaled past 1, for example brand blue × 2.6.
        /// </summary>
        private static Material DiscMaterial()
        {
            if (sharedMaterial) return sharedMaterial;
            Shader shader = DiscShader(out string source);
            if (!shader)
            {
                Log.Warning("no shader for the chakram disc. It will be invisible.");
                return null;
            }
            Color brand = LucanaBuffs.brandColor;
            sharedMaterial = new Material(shader) { name = "matLucanaChakram" };
            Color glowColor = new Color(brand.r * 0.35f, brand.g * 0.4f, brand.b * 0.7f, 1f);
            Color emission = new Color(brand.r * 1.5f, brand.g * 1.8f, brand.b * 2.6f, 1f);
            if (sharedMaterial.HasProperty("_Color")) sharedMaterial.SetColor("_Color", glowColor);
            if (sharedMaterial.HasProperty("_TintColor")) sharedMaterial.SetColor("_TintColor", emission);
            if (sharedMaterial.HasProperty("_MainTex")) sharedMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (sharedMaterial.HasProperty("_EmColor")) sharedMaterial.SetColor("_EmColor", emission);
            if (sharedMaterial.HasProperty("_EmPower")) sharedMaterial.SetFloat("_EmPower", 4f);
            if (sharedMaterial.HasProperty("_EmTex")) sharedMaterial.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (sharedMaterial.HasProperty("_SpecularStrength")) sharedMaterial.SetFloat("_SpecularStrength", 0.7f);
            if (sharedMaterial.HasProperty("_SpecularExponent")) sharedMaterial.SetFloat("_SpecularExponent", 14f);
            // The keyword and the _Cull value both ask for no face culling, so the thin disc shows
            // from either side.
            sharedMaterial.EnableKeyword("NOCULL");
            if (sharedMaterial.HasProperty("_Cull")) sharedMaterial.SetInt("_Cull", (int)CullMode.Off);
            Log.Debug("chakram disc shader=" + shader.name + " source=" + source);
            return sharedMaterial;
        }

        /// <summary>
        /// Tries two shader paths, then a shader borrowed from a projectile, in that order; source
        /// records which one succeeded for the debug log and stays "none" on failure.
        /// </summary>
        private static Shader DiscShader(out string source)
        {
            source = "none";
            Shader found = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (found) { source = "Shaders/Deferred/HGStandard"; return found; }
            found = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
            if (found) { source = "Shaders/FX/HGCloudRemap"; return found; }
            found = ShaderFromProjectile();
            if (found) { source = "projectile material"; return found; }
            return null;
        }

        private static Shader ShaderFromProjectile()
        {
            // For each path, the first renderer of the projectile's ghost prefab is preferred over
            // the prefab's own renderer; the first material with a shader ends the search.
            foreach (string path in new[] { "Prefabs/Projectiles/Arrow", "Prefabs/Projectiles/MageFireboltBasic", "Prefabs/Effects/Tracers/TracerGoldGat" })
            {
                GameObject prefab = LegacyResourcesAPI.Load<GameObject>(path);
                if (!prefab) continue;
                Renderer renderer = prefab.GetComponentInChildren<Renderer>(true);
                var pc = prefab.GetComponent<RoR2.Projectile.ProjectileController>();
                if (pc && pc.ghostPrefab)
                {
                    Renderer ghostRenderer = pc.ghostPrefab.GetComponentInChildren<Renderer>(true);
                    if (ghostRenderer) renderer = ghostRenderer;
                }
                if (renderer && renderer.sharedMaterial && renderer.sharedMaterial.shader) return renderer.sharedMaterial.shader;
            }
            return null;
        }
    }

    /// <summary>
    /// Draws a flat ring of 64 points, radius 0.85, floating 1.6 above the body's core position,
    /// while the body has the dawn buff.
    /// </summary>
    public sealed class LucanaDawnHalo : MonoBehaviour
    {
        private CharacterBody body;
        private LineRenderer halo;
        private Material material;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void LateUpdate()
        {
            // A missing body counts as no buff, which hides any existing halo.
            bool active = body && body.HasBuff(LucanaScepter.dawnBuff);
            if (!active)
            {
                if (halo) halo.gameObject.SetActive(false);
                return;
            }
            if (!halo)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // With no shader found, nothing is created and the lookup is retried next frame.
                if (!shader) return;
                var holder = new GameObject("DawnChorusHalo");
                holder.transform.SetParent(transform, false);
                halo = holder.AddComponent<LineRenderer>();
                material = new Material(shader);
                halo.sharedMaterial = material;
                // World-space points are recomputed every frame, which keeps the ring on the body
                // as it moves.
                halo.useWorldSpace = true;
                halo.loop = true;
                halo.positionCount = 64;
                halo.widthMultiplier = 0.07f;
                halo.startColor = halo.endColor = new Color(1f, 0.8f, 0.25f, 0.9f);
                halo.shadowCastingMode = ShadowCastingMode.Off;
                halo.receiveShadows = false;
            }
            halo.gameObject.SetActive(true);
            Vector3 center = body.corePosition + Vector3.up * 1.6f;
            for (int i = 0; i < 64; i++)
            {
                // For example, i = 16 gives π/2, placing that point 0.85 along world Z from the
                // center.
                float angle = i * Mathf.PI * 2f / 64f;
                halo.SetPosition(i, center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.85f);
            }
        }

        /// <summary>
        /// The material belongs to no other object, so it is destroyed here explicitly, along with
        /// the holder.
        /// </summary>
        private void OnDestroy()
        {
            if (halo) Destroy(halo.gameObject);
            if (material) Destroy(material);
        }
    }
}
