/*
 * Builds a black-hole visual effect entirely in code in Start and animates it in LateUpdate. Start
 * reads the effect's spawn rotation as the flight direction, picks the side the two charges start
 * on, then Build creates a scaled "Hole" body holding spheres, camera-facing quads, an accretion
 * ring, particle streams and tendril lines. Beside the body it adds the orbiting charge pair, tear
 * lines, debris and a point light. Each frame, age divided by the merge time gives a closeness d
 * from 0 to 1 that grows, spins, tints and pulses most parts; reaching 1 starts a collapse that
 * stops emission and crushes the hole over 0.3 s. Dismiss hides everything, and a screen-darkening
 * quad under the main camera is destroyed separately.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace LucanaMod.Survivors.Lucana.Components
{
    /// <summary>
    /// Expects an EffectComponent on the same object; without one the flight direction defaults to
    /// forward and the effect never follows a parent.
    /// </summary>
    public class LucanaParadoxBlackHole : MonoBehaviour
    {
        /// <summary>
        /// Seven tear lines, each drawn through seven points; the first and last points of each get
        /// no jag.
        /// </summary>
        private const int TearCount = 7;
        private const int TearPoints = 7;
        /// <summary>
        /// Tears grow in over 0.2 s from their own open time, and all fade out within 0.12 s of the
        /// collapse starting.
        /// </summary>
        private const float TearOpenSeconds = 0.2f;
        private const float TearCloseSeconds = 0.12f;
        /// <summary>
        /// Debris stream: at most 20 particles, base emission 12 per second, and an inward radial
        /// speed of -5.5 before it is scaled by the field radius.
        /// </summary>
        private const int DebrisCap = 20;
        private const float DebrisRate = 12f;
        private const float DebrisRadial = -5.5f;
        /// <summary>
        /// Screen darkening is at full strength when the local player is within 6 units and gone
        /// beyond 24.
        /// </summary>
        private const float EdgeNear = 6f;
        private const float EdgeFar = 24f;
        /// <summary>
        /// Overlay alpha targets: 0.34 at full merge, rising to 0.6 as the collapse crushes the
        /// hole.
        /// </summary>
        private const float EdgeMergeAlpha = 0.34f;
        private const float EdgeCollapseAlpha = 0.6f;
        /// <summary>
        /// Caps, base emission rates and inward radial speeds for the three body streams; Drive
        /// rescales the rates and speeds each frame.
        /// </summary>
        private const int SpeckCap = 32;
        private const int WispCap = 16;
        private const int FeatherCap = 6;
        private const float SpeckRate = 16f;
        private const float WispRate = 7f;
        private const float FeatherRate = 2.2f;
        private const float SpeckRadial = -2.35f;
        private const float WispRadial = -1.2f;
        private const float FeatherRadial = -1.5f;
        /// <summary>
        /// Three tendrils of eight points each. One tendril cycle is 0.11 s extend, 0.05 s hold and
        /// 0.07 s snap, 0.23 s in total, and every line starts 0.17 units out from the center.
        /// </summary>
        private const int TendrilCount = 3;
        private const int TendrilPoints = 8;
        private const float TendrilBase = 0.17f;
        private const float TendrilExtend = 0.11f;
        private const float TendrilHold = 0.05f;
        private const float TendrilSnap = 0.07f;

        /// <summary>
        /// Parts created by Build. Each stays null until Build runs, and the distortion parts stay
        /// null when no distortion material is available; every user checks for null.
        /// </summary>
        private Transform ring;
        private Transform photon;
        private Transform vignette;
        private Transform distortion;
        private ParticleSystem specks;
        private ParticleSystem wisps;
        private Renderer speckRenderer;
        private Renderer wispRenderer;
        private Light glow;
        private Renderer discRenderer;
        private Renderer innerRenderer;
        private Renderer photonRenderer;
        private Renderer vignetteRenderer;
        private Renderer distortionRenderer;
        private Transform coreRim;
        private Renderer coreRimRenderer;
        private ParticleSystem feathers;
        private Renderer featherRenderer;
        private Tendril[] tendrils;
        /// <summary>
        /// Shared by Tint and the distortion magnitude update, created on first use.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// spin wraps at 360 degrees and pulsePhase at 2π; age counts seconds of LateUpdate time
        /// and drives every timed part.
        /// </summary>
        private float spin;
        private float age;
        private float pulsePhase;
        /// <summary>
        /// built stops Build from running twice. Nothing resets dismissed or collapsing, so both
        /// are one-way. collapseStart records age at the first BeginCollapse.
        /// </summary>
        private bool built;
        private bool dismissed;
        private bool collapsing;
        private float collapseStart;

        /// <summary>
        /// body is the scaled "Hole" container. The pair, tears, debris and light hang off the
        /// effect transform instead, so body's grow-and-crush scale doesn't touch them.
        /// </summary>
        private Transform body;
        private Transform pairPositive;
        private Transform pairOrb;
        private Transform positiveRim;
        private Transform orbRim;
        private Renderer positiveRimRenderer;
        private Renderer orbRimRenderer;
        private float pairAngle;
        /// <summary>
        /// Unit side direction the charges start along, set in Start from the flight direction;
        /// world right until then.
        /// </summary>
        private Vector3 pairSide = Vector3.right;
        private Tear[] tears;
        private ParticleSystem debris;
        /// <summary>
        /// Full-screen darkening quad parented under the main camera rather than this effect, so it
        /// has to be destroyed explicitly.
        /// </summary>
        private Transform overlay;
        private Renderer overlayRenderer;
        /// <summary>
        /// Fixed colours; most of their alphas are starting values that LateUpdate scales each
        /// frame.
        /// </summary>
        private static readonly Color TearColor = new Color(0.97f, 0.9f, 1f, 0.95f);
        private static readonly Color DebrisColorA = new Color(0.06f, 0.02f, 0.1f, 0.85f);
        private static readonly Color DebrisColorB = new Color(0.2f, 0.1f, 0.3f, 0.7f);
        private static readonly Color EdgeColor = new Color(0.010f, 0.000f, 0.020f, 1f);
        private static readonly Color OrbRimColor = LucanaParadoxCast.OrbRimColor;
        private static readonly Color RimColor = new Color(0.92f, 0.84f, 1f, 0.5f);
        private static readonly Color TendrilColor = new Color(0.95f, 0.35f, 0.8f, 0.85f);
        private static readonly Color FeatherColorA = new Color(0.82f, 0.7f, 1f, 0.55f);
        private static readonly Color FeatherColorB = new Color(0.56f, 0.3f, 0.86f, 0.4f);
        private static readonly Color DiscColor = new Color(0.72f, 0.14f, 0.62f, 0.62f);
        private static readonly Color PhotonColor = new Color(1f, 0.5f, 0.85f, 0.26f);
        private static readonly Color VignetteColor = new Color(0.015f, 0f, 0.03f, 0.46f);
        private static readonly Color SpeckColorA = new Color(0.42f, 0.16f, 0.72f, 0.7f);
        private static readonly Color SpeckColorB = new Color(0.95f, 0.3f, 0.75f, 0.5f);
        private static readonly Color WispColorA = new Color(0.28f, 0.08f, 0.42f, 0.42f);
        private static readonly Color WispColorB = new Color(0.48f, 0.18f, 0.62f, 0.22f);

        /// <summary>
        /// Runs before the first LateUpdate, so the hierarchy exists by the time animation starts.
        /// </summary>
        private void Start()
        {
            var effect = GetComponent<EffectComponent>();
            // The effect's spawn rotation carries the flight direction; with no EffectComponent or
            // effect data it falls back to world forward.
            Vector3 flight = effect && effect.effectData != null ? effect.effectData.rotation * Vector3.forward : Vector3.forward;
            pairSide = LucanaParadoxCast.PairSide(flight);
            // Rotation is reset after it has been read, so the built hierarchy is world-aligned;
            // LateUpdate keeps it that way.
            transform.rotation = Quaternion.identity;
            Build();
        }

        // Begin the collapse: emission stops and the hole shrinks away.
        public void BeginCollapse()
        {
            // Repeated calls and calls after Dismiss do nothing, so collapseStart marks only the
            // first call.
            if (collapsing || dismissed)
                return;
            collapsing = true;
            collapseStart = age;
        }

        /// <summary>
        /// Hides the effect in place without destroying it. Particles are stopped and cleared, the
        /// camera overlay is destroyed, and every child renderer, including inactive ones, is
        /// turned off, as is the light. A second call returns at once.
        /// </summary>
        public void Dismiss()
        {
            if (dismissed)
                return;
            dismissed = true;
            Clear(specks);
            Clear(wisps);
            Clear(feathers);
            Clear(debris);
            DestroyOverlay();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i])
                    renderers[i].enabled = false;
            }
            if (glow)
                glow.enabled = false;
        }

        private static void Clear(ParticleSystem system)
        {
            if (!system)
                return;
            // With children included and StopEmittingAndClear, particles already in flight are
            // removed too, so nothing lingers after dismissal.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Disabling the object dismisses it for good, since LateUpdate returns early once
        /// dismissed is set.
        /// </summary>
        private void OnDisable()
        {
            Dismiss();
        }

        /// <summary>
        /// The overlay sits under the camera, not under this object, so it would otherwise outlive
        /// the effect.
        /// </summary>
        private void OnDestroy()
        {
            DestroyOverlay();
        }

        private void DestroyOverlay()
        {
            // Unity's null check on overlay is also false for an overlay that was destroyed along
            // with an earlier camera, so this step is skipped for it.
            if (overlay)
                Object.Destroy(overlay.gameObject);
            overlay = null;
        }

        // Keep the effect unrotated every frame; the quads billboard the camera instead.
        private void LateUpdate()
        {
            // body is null until Build has run, so nothing animates before Start.
            if (dismissed || !body)
                return;
            var effect = GetComponent<EffectComponent>();
            if (effect)
            {
                GameObject parent = effect.GetReferencedObject();
                // A resolved reference with no live object means the followed object is gone, so
                // the effect removes itself. Before the reference resolves it keeps animating
                // unparented.
                if (effect.didResolveReferencedObject && !parent)
                {
                    Dismiss();
                    Destroy(gameObject);
                    return;
                }
                // Attaches once to the referenced object and sits at its origin; SetParent with
                // false keeps the local values, so the position is zeroed afterwards.
                if (parent && transform.parent != parent.transform)
                {
                    transform.SetParent(parent.transform, false);
                    transform.localPosition = Vector3.zero;
                }
            }
            // Reset after reparenting as well; the parent's rotation would otherwise tilt the
            // world-aligned pair orbit and tears.
            transform.rotation = Quaternion.identity;

            float dt = Time.deltaTime;
            age += dt;
            // BuildTears spreads tear openings over the same merge time.
            float duration = LucanaStaticValues.despairParadoxMergeTime;
            // Collapse starts on its own when age reaches the merge time, or earlier through
            // BeginCollapse.
            if (!collapsing && age >= duration)
                BeginCollapse();
            // d is 0 at spawn and 1 at the merge time; a merge time of zero or less jumps straight
            // to 1.
            float d = Mathf.Clamp01(duration <= 0f ? 1f : age / duration);
            // crush runs from 0 to 1 over 0.3 s after the collapse starts; for example, 0.15 s in
            // gives 0.5.
            float crush = collapsing ? Mathf.Clamp01((age - collapseStart) / 0.3f) : 0f;
            // This stays 0 until d reaches 0.6, then eases to 1 at d = 1. That runs from about 4.6
            // s to 7.7 s.
            float edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, d));
            // Field radius for the particle pull and the distortion: 0.82 at d = 0 and 1.35 × 1.28
            // ≈ 1.73 at d = 1. During collapse it is 3.5 times larger, about 6.05, so particles
            // still alive are pulled in much faster.
            float radius = Mathf.Lerp(0.82f, 1.35f, d) * Mathf.Lerp(1f, 1.28f, edge);
            if (collapsing)
                radius *= 3.5f;
            // glowScale scales alphas and the light: 0.92 at d = 0 and 1.2 at d = 1, then it fades
            // to 0 as crush reaches 1.
            float glowScale = Mathf.Lerp(0.92f, 1f, d) * Mathf.Lerp(1f, 1.2f, edge) * (1f - crush);
            // Body scale eases from 0.3 to 1 over the merge. During collapse crush squared shrinks
            // it: crush 0.5 gives 1 − 0.92 × 0.25 = 0.77 of that, and crush 1 leaves 8%.
            float scale = Mathf.Lerp(0.3f, 1f, Mathf.SmoothStep(0f, 1f, d)) * Mathf.Lerp(1f, 0.08f, crush * crush);

            // Pulse frequency rises with d squared from 1.1 Hz to 4.6 Hz; at d = 0.5 it is 1.1 +
            // 3.5 × 0.25 ≈ 1.98 Hz. Wrapping the phase keeps it small over long lifetimes.
            pulsePhase = Mathf.Repeat(pulsePhase + dt * Mathf.Lerp(1.1f, 4.6f, d * d) * Mathf.PI * 2f, Mathf.PI * 2f);
            float pulse = Mathf.Sin(pulsePhase);
            // The pulse swells the body by ±3.5% early and by ±6.5% at full merge; the glow swings
            // by ±16%.
            body.localScale = Vector3.one * scale * (1f + Mathf.Lerp(0.035f, 0.065f, d) * pulse);
            glowScale *= 1f + 0.16f * pulse;
            if (ring)
            {
                // Spin speed grows with d squared, from 64 to 260 degrees per second.
                spin = Mathf.Repeat(spin + Mathf.Lerp(64f, 260f, d * d) * dt, 360f);
                Quaternion tilt = Quaternion.AngleAxis(22f, Vector3.right);
                Quaternion face = Quaternion.AngleAxis(spin, Vector3.up);
                // 12 degrees per second of slow yaw for the tilt. The order matters: spin about
                // the ring's own axis, then the 22 degree tip, then turning the tip around world
                // up.
                Quaternion orbit = Quaternion.AngleAxis(age * 12f, Vector3.up);
                ring.localRotation = orbit * tilt * face;
            }

            // A positive push puts a quad behind the center as seen from the camera and a negative
            // one pulls it in front. So the photon rim sits behind the core spheres and the
            // distortion halo is nearest the camera.
            Face(photon, 0.03f);
            Face(coreRim, -0.05f);
            Face(vignette, -0.04f);
            Face(distortion, -0.08f);
            // Both rings use the Disc material; the property block gives the inner one its own
            // paler colour without changing the shared material.
            Tint(discRenderer, ScaleAlpha(DiscColor, glowScale));
            Tint(innerRenderer, ScaleAlpha(new Color(0.72f, 0.40f, 1f, 0.4f), glowScale));
            Tint(photonRenderer, ScaleAlpha(PhotonColor, glowScale));
            Tint(coreRimRenderer, ScaleAlpha(RimColor, glowScale));
            // The vignette ignores glowScale, so the collapse shrinks it along with the body
            // instead of fading it; its alpha rises from 0.46 to about 0.52 as edge goes to 1.
            Tint(vignetteRenderer, ScaleAlpha(VignetteColor, Mathf.Lerp(1f, 1.12f, edge)));
            Color glowColor = new Color(1f, 1f, 1f, Mathf.Clamp01(glowScale));
            // Particle renderers get a white tint whose alpha alone follows glowScale.
            Tint(speckRenderer, glowColor);
            Tint(wispRenderer, new Color(1f, 1f, 1f, Mathf.Clamp01(0.9f * glowScale)));
            Tint(featherRenderer, new Color(1f, 1f, 1f, Mathf.Clamp01(0.85f * glowScale)));
            // Only a distortion material that exposes _Magnitude is driven; the lerp reaches its
            // top value of 0.07 once radius is 1.7 or more.
            if (distortionRenderer && distortionRenderer.sharedMaterial && distortionRenderer.sharedMaterial.HasProperty("_Magnitude"))
            {
                if (block == null)
                    block = new MaterialPropertyBlock();
                distortionRenderer.GetPropertyBlock(block);
                // Mathf.Lerp clamps its t, so radius ≥ 1.7 gives 0.07. For radius 0.82, t ≈ 0.48
                // gives about 0.052.
                block.SetFloat("_Magnitude", Mathf.Min(0.14f, Mathf.Lerp(0.035f, 0.07f, radius / 1.7f)));
                distortionRenderer.SetPropertyBlock(block);
            }

            // Inward pull scales with the field radius; emission stops once the collapse begins.
            float flow = collapsing ? 0f : 1f;
            // Negative radial values pull particles inward; at radius 0.82 specks get −2.35 × 0.82
            // ≈ −1.93. Emission rates rise by up to 40% as edge reaches 1.
            Drive(specks, SpeckRadial * radius, flow * SpeckRate * Mathf.Lerp(1f, 1.4f, edge));
            Drive(wisps, WispRadial * radius, flow * WispRate * Mathf.Lerp(1f, 1.35f, edge));
            Drive(feathers, FeatherRadial * radius, flow * FeatherRate * Mathf.Lerp(1f, 1.3f, edge));
            // Debris emission goes from 0.6 × 12 = 7.2 to 1.5 × 12 = 18 per second as d goes
            // 0 → 1.
            Drive(debris, DebrisRadial * radius, flow * DebrisRate * Mathf.Lerp(0.6f, 1.5f, d));

            // Tendrils flicker around the well until the collapse hides them.
            if (collapsing)
                HideTendrils();
            else
                UpdateTendrils(dt, d, glowScale);
            // The pair, tears and overlay keep updating during the collapse, where they hide, fade
            // or deepen on their own.
            UpdatePair(dt, d);
            UpdateTears(d);
            UpdateOverlay(d, crush);

            if (glow)
                glow.intensity = 0.4f * glowScale;
        }

        /// <summary>
        /// Only turns the lines off; their timers freeze too, because UpdateTendrils is skipped
        /// while collapsing.
        /// </summary>
        private void HideTendrils()
        {
            if (tendrils == null)
                return;
            for (int i = 0; i < tendrils.Length; i++)
            {
                if (tendrils[i] != null && tendrils[i].line)
                    tendrils[i].line.enabled = false;
            }
        }

        // The two charges orbit opposite each other around the well, spinning up and drawing in as it closes.
        private void UpdatePair(float dt, float closeness)
        {
            if (!pairPositive || !pairOrb)
                return;
            bool show = !collapsing && closeness < 1f;
            // Both charges are switched together, using the positive charge's active state as the
            // reference.
            if (pairPositive.gameObject.activeSelf != show)
            {
                pairPositive.gameObject.SetActive(show);
                pairOrb.gameObject.SetActive(show);
            }
            // The charges vanish when the collapse starts or once closeness reaches 1.
            if (!show)
                return;
            const float radius = LucanaStaticValues.despairParadoxPairRadius;
            // Orbit speed runs from 0.7 to 7 turns per second and grows with closeness squared; at
            // closeness 0.5 that is 2.275 turns, about 819 degrees per second.
            pairAngle += Mathf.Lerp(0.7f, 7f, closeness * closeness) * 360f * dt;
            // Separation eases to zero. At closeness 0.5, SmoothStep gives 0.5, so each charge
            // sits half the pair radius from the center, on opposite sides.
            float distance = radius * (1f - Mathf.SmoothStep(0f, 1f, closeness));
            // Rotating pairSide about world up keeps the orbit horizontal; the effect's rotation
            // is held at identity, so local and world axes agree.
            Vector3 offset = Quaternion.AngleAxis(pairAngle, Vector3.up) * (pairSide * distance);
            // The charges shrink from full size to 30% as they meet.
            float scale = Mathf.Lerp(1f, 0.3f, closeness);
            pairPositive.localPosition = offset;
            pairOrb.localPosition = -offset;
            pairPositive.localScale = Vector3.one * scale;
            pairOrb.localScale = Vector3.one * scale;
            // The rims are placed in world space at each charge and pulled 0.02 toward the camera,
            // so they sit in front of the core sphere.
            FaceAt(positiveRim, pairPositive.position, 0.02f);
            FaceAt(orbRim, pairOrb.position, 0.02f);
            Tint(positiveRimRenderer, LucanaParadoxCast.PositiveRimColor);
            Tint(orbRimRenderer, OrbRimColor);
        }

        private void UpdateTears(float closeness)
        {
            if (tears == null)
                return;
            // fade drops from 1 to 0 over 0.12 s after the collapse begins, and multiplies every
            // tear's growth.
            float fade = collapsing ? 1f - Mathf.Clamp01((age - collapseStart) / TearCloseSeconds) : 1f;
            // Tear centers draw in to 80% of their distance as closeness reaches 1.
            float shrink = Mathf.Lerp(1f, 0.8f, closeness);
            for (int t = 0; t < tears.Length; t++)
            {
                Tear tear = tears[t];
                if (tear == null || !tear.line)
                    continue;
                // Each tear eases open over 0.2 s from its own openAt; before that grow is 0 and
                // the line stays off.
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - tear.openAt) / TearOpenSeconds)) * fade;
                bool visible = grow > 0.01f;
                tear.line.enabled = visible;
                if (!visible)
                    continue;
                for (int i = 0; i < TearPoints; i++)
                {
                    float along = (float)i / (TearPoints - 1);
                    // Points run from −half to +half along the tangent, so point 3 of 0–6 sits at
                    // the center. jag adds the sideways zigzag and is scaled by grow, so it opens
                    // together with the length.
                    tear.points[i] = tear.center * shrink + tear.along * (tear.half * grow * Mathf.Lerp(-1f, 1f, along)) + tear.jag[i] * grow;
                }
                tear.line.SetPositions(tear.points);
                // Width flickers between 70% and 100% of 0.045 × grow at 37 rad/s, about 5.9
                // cycles per second, offset for each tear by phase.
                tear.line.widthMultiplier = 0.045f * grow * (0.7f + 0.3f * Mathf.Sin(age * 37f + tear.phase));
                Color tint = TearColor;
                tint.a *= grow;
                tear.line.startColor = tint;
                tear.line.endColor = tint;
            }
        }

        private void UpdateOverlay(float closeness, float crush)
        {
            // Darkening target: 0.34 × SmoothStep(closeness) while merging, then rising from 0.34
            // to 0.6 with crush.
            float target = collapsing ? Mathf.Lerp(EdgeMergeAlpha, EdgeCollapseAlpha, crush) : EdgeMergeAlpha * Mathf.SmoothStep(0f, 1f, closeness);
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // This local body is the local player's character and hides the Hole transform field
            // inside this method.
            CharacterBody body = user != null ? user.cachedBody : null;
            float proximity = 0f;
            if (body)
            {
                float distance = Vector3.Distance(body.corePosition, transform.position);
                // proximity is 1 within 6 units, 0 beyond 24 and 0.5 at 15 units; with no local
                // body it stays 0, and the overlay is hidden.
                proximity = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(EdgeNear, EdgeFar, distance));
            }
            float strength = target * proximity;
            Camera camera = Camera.main;
            // Below 0.5% strength, or with no main camera, the overlay is only deactivated, so it
            // can be shown again later.
            if (strength <= 0.005f || !camera)
            {
                if (overlay)
                    overlay.gameObject.SetActive(false);
                return;
            }
            if (!overlay)
            {
                // Created lazily under the camera. If the material is unavailable nothing is drawn
                // and creation is tried again next frame. Layer −1 leaves the quad on its default
                // layer.
                Material fog = LucanaParadoxMaterials.EdgeDarken();
                if (!fog)
                    return;
                overlay = Quad(camera.transform, "LucanaParadoxEdge", 1f, fog, -1);
                overlayRenderer = overlay.GetComponent<Renderer>();
            }
            // Follows a change of main camera by reparenting the existing quad.
            if (overlay.parent != camera.transform)
                overlay.SetParent(camera.transform, false);
            overlay.gameObject.SetActive(true);
            // The quad sits just past the near plane and is sized to the frustum there with a 4%
            // margin: height = 2 × depth × tan(fov/2) × 1.04. With fov 60 and near plane 0.3,
            // depth 0.35 gives a height of about 0.42, and the width is height times aspect.
            float depth = camera.nearClipPlane + 0.05f;
            float height = 2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.04f;
            overlay.localPosition = new Vector3(0f, 0f, depth);
            overlay.localRotation = Quaternion.identity;
            overlay.localScale = new Vector3(height * camera.aspect, height, 1f);
            Color color = EdgeColor;
            color.a = strength;
            Tint(overlayRenderer, color);
        }

        // Point a world-space quad at the camera, standing off the given center by a small amount.
        private static void FaceAt(Transform quad, Vector3 center, float push)
        {
            if (!quad)
                return;
            Camera camera = Camera.main;
            if (!camera)
                return;
            // Copying the camera rotation makes the quad parallel to the view plane; subtracting
            // forward moves it toward the camera.
            quad.rotation = camera.transform.rotation;
            quad.position = center - camera.transform.forward * push;
        }

        // Thin charge lines that snap out from the well, hold briefly, then snap back, jittering along a bowed path.
        private void UpdateTendrils(float dt, float closeness, float glowScale)
        {
            if (tendrils == null)
                return;
            // Lines fade from the glow-scaled colour at the base to fully transparent at the tip.
            Color fade = TendrilColor;
            fade.a = 0f;
            Color bright = ScaleAlpha(TendrilColor, glowScale);
            float cycle = TendrilExtend + TendrilHold + TendrilSnap;
            for (int i = 0; i < tendrils.Length; i++)
            {
                Tendril tendril = tendrils[i];
                if (tendril == null || !tendril.line)
                    continue;
                tendril.timer += dt;
                // After a full cycle plus its random rest, the tendril picks a new arc and starts
                // over; the rest is the dark gap between flashes.
                if (tendril.timer >= cycle + tendril.rest)
                    NewArc(tendril, closeness);

                float t = tendril.timer;
                float life;
                // life eases out while extending: t = 0.055 s gives 1 − 0.5² = 0.75. It then holds
                // at 1 and drops linearly to 0 over the snap.
                if (t < TendrilExtend)
                    life = 1f - (1f - t / TendrilExtend) * (1f - t / TendrilExtend);
                else if (t < TendrilExtend + TendrilHold)
                    life = 1f;
                else if (t < cycle)
                    life = 1f - (t - TendrilExtend - TendrilHold) / TendrilSnap;
                else
                    life = 0f;
                bool visible = life > 0.02f;
                tendril.line.enabled = visible;
                if (!visible)
                    continue;

                // Jitter offsets are refreshed about every 0.045 s rather than every frame, which
                // gives a stepped crackle; each offset is up to 0.09 along each of the two side
                // axes.
                if (age >= tendril.nextJitter)
                {
                    tendril.nextJitter = age + 0.045f;
                    for (int p = 0; p < TendrilPoints; p++)
                        tendril.offsets[p] = (tendril.sideA * Random.Range(-1f, 1f) + tendril.sideB * Random.Range(-1f, 1f)) * 0.09f;
                }
                // The line runs from 0.17 out to 0.17 + length × life along its direction. The bow
                // peaks mid-line at 0.16 × length × life, and sin(along × π) keeps both ends free
                // of bow and jitter.
                float reach = TendrilBase + tendril.length * life;
                for (int p = 0; p < TendrilPoints; p++)
                {
                    float along = (float)p / (TendrilPoints - 1);
                    float bulge = Mathf.Sin(along * Mathf.PI);
                    tendril.points[p] = tendril.direction * Mathf.Lerp(TendrilBase, reach, along)
                        + tendril.sideA * (bulge * 0.16f * tendril.length * life)
                        + tendril.offsets[p] * bulge * life;
                }
                tendril.line.SetPositions(tendril.points);
                tendril.line.startColor = bright;
                tendril.line.endColor = fade;
            }
        }

        private static void NewArc(Tendril tendril, float closeness)
        {
            // Picks a random direction and an orthonormal pair of side axes around it.
            tendril.direction = Random.onUnitSphere;
            Vector3 side = Vector3.Cross(tendril.direction, Vector3.up);
            // When the direction is within about 6 degrees of straight up or down, the cross
            // product with up is too short, so world right is used instead.
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.Cross(tendril.direction, Vector3.right);
            tendril.sideA = side.normalized;
            // sideB is already unit length, because direction and sideA are perpendicular unit
            // vectors.
            tendril.sideB = Vector3.Cross(tendril.direction, tendril.sideA);
            tendril.length = Random.Range(0.6f, 1.15f);
            // Rest is 0.25 to 0.75 s at spawn and shrinks to 40% of that near full merge, so
            // flashes come faster.
            tendril.rest = Random.Range(0.25f, 0.75f) * Mathf.Lerp(1f, 0.4f, closeness);
            tendril.timer = 0f;
            // nextJitter 0 makes the next visible frame refresh the offsets at once.
            tendril.nextJitter = 0f;
        }

        /// <summary>
        /// Multiplies only the alpha and clamps it to 0–1, so a glowScale above 1 cannot push alpha
        /// past opaque.
        /// </summary>
        private static Color ScaleAlpha(Color color, float scale)
        {
            color.a = Mathf.Clamp01(color.a * scale);
            return color;
        }

        // Point a world-space quad at the camera, offset from the center along the view direction.
        private void Face(Transform quad, float push)
        {
            if (!quad)
                return;
            Camera camera = Camera.main;
            if (!camera)
                return;
            quad.rotation = camera.transform.rotation;
            quad.position = transform.position + camera.transform.forward * push;
        }

        /// <summary>
        /// Writes the colour to both _TintColor and _Color, so whichever one the shader reads is
        /// set, and the shared material stays unchanged. GetPropertyBlock first loads the
        /// renderer's own values into the shared block, so other properties set on that renderer
        /// are kept.
        /// </summary>
        private void Tint(Renderer renderer, Color color)
        {
            if (!renderer)
                return;
            if (block == null)
                block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        // Modules are handles onto the system, so setting their properties applies directly.
        private static void Drive(ParticleSystem system, float radial, float rate)
        {
            // A zero rate stops new particles, but live ones keep moving under the new radial
            // speed.
            if (!system)
                return;
            var velocity = system.velocityOverLifetime;
            velocity.radial = radial;
            var emission = system.emission;
            emission.rateOverTime = rate;
        }

        private void Build()
        {
            if (built)
                return;
            built = true;
            // NameToLayer returns −1 when the layer is missing; in that case objects keep the
            // default layer.
            int ignore = LayerMask.NameToLayer("Ignore Raycast");
            body = new GameObject("Hole").transform;
            if (ignore >= 0)
                body.gameObject.layer = ignore;
            body.SetParent(transform, false);

            // Two nested spheres, a 0.34 core inside a 0.56 shell, both relative to body's scale.
            Sphere(body, "BlackHoleHeart", 0.34f, LucanaParadoxMaterials.Core(), ignore);
            Sphere(body, "BlackHoleShell", 0.56f, LucanaParadoxMaterials.Shell(), ignore);
            photon = Quad(body, "PhotonRim", 0.95f, LucanaParadoxMaterials.Photon(), ignore);
            photonRenderer = photon.GetComponent<Renderer>();
            coreRim = Quad(body, "CoreRim", 0.4f, LucanaParadoxMaterials.CoreRim(), ignore);
            coreRimRenderer = coreRim.GetComponent<Renderer>();

            var ringObject = new GameObject("AccretionRing");
            if (ignore >= 0)
                ringObject.layer = ignore;
            ringObject.transform.SetParent(body, false);
            // Ring scale is 1.35. The inner disc is parented to it at 0.74, about 1.0 in body
            // scale, so it inherits the ring's spin and tilt.
            ringObject.transform.localScale = Vector3.one * 1.35f;
            ringObject.AddComponent<MeshFilter>().sharedMesh = LucanaParadoxMaterials.RingMesh();
            var disc = ringObject.AddComponent<MeshRenderer>();
            Finish(disc, LucanaParadoxMaterials.Disc());
            discRenderer = disc;
            ring = ringObject.transform;

            var innerObject = new GameObject("InnerDisc");
            if (ignore >= 0)
                innerObject.layer = ignore;
            innerObject.transform.SetParent(ring, false);
            innerObject.transform.localScale = Vector3.one * 0.74f;
            innerObject.AddComponent<MeshFilter>().sharedMesh = LucanaParadoxMaterials.RingMesh();
            var inner = innerObject.AddComponent<MeshRenderer>();
            Finish(inner, LucanaParadoxMaterials.Disc());
            innerRenderer = inner;

            // Flat camera-facing quads rather than spheres for the vignette and distortion halos.
            vignette = Quad(body, "VignetteHalo", 4.4f, LucanaParadoxMaterials.Vignette(), ignore);
            vignetteRenderer = vignette.GetComponent<Renderer>();
            var lens = LucanaParadoxMaterials.Distortion();
            // The distortion halo is optional. Without its material, LateUpdate skips the
            // magnitude update and Face ignores the null transform.
            if (lens)
            {
                distortion = Quad(body, "DistortionHalo", 4.2f, lens, ignore);
                distortionRenderer = distortion.GetComponent<Renderer>();
            }

            // Specks and wisps stream inward from spheres of radius 1.15 and 1.7 on body; wisps
            // also orbit at 0.42 around local up.
            specks = Stream("Infall", LucanaParadoxMaterials.Speck(), SpeckCap, SpeckRate, 0.38f, 0.68f, 0.035f, 0.07f, 1.15f, SpeckColorA, SpeckColorB, SpeckRadial, 0f);
            wisps = Stream("Wisps", LucanaParadoxMaterials.Wisp(), WispCap, WispRate, 0.9f, 1.35f, 0.12f, 0.24f, 1.7f, WispColorA, WispColorB, WispRadial, 0.42f);
            if (specks)
                speckRenderer = specks.GetComponent<Renderer>();
            if (wisps)
                wispRenderer = wisps.GetComponent<Renderer>();
            // Feathers fall in from radius 1.9 with an orbit of 0.55.
            feathers = Stream("Feathers", LucanaParadoxMaterials.Feather(), FeatherCap, FeatherRate, 1.1f, 1.5f, 0.1f, 0.16f, 1.9f, FeatherColorA, FeatherColorB, FeatherRadial, 0.55f);
            if (feathers)
            {
                var main = feathers.main;
                // Feathers start at a random angle and spin at −2.2 to 2.2 rad/s.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var spinning = feathers.rotationOverLifetime;
                spinning.enabled = true;
                spinning.z = new ParticleSystem.MinMaxCurve(-2.2f, 2.2f);
                featherRenderer = feathers.GetComponent<Renderer>();
            }

            // The same material is reused for the tear lines in BuildTears.
            Material tendrilMaterial = LucanaParadoxMaterials.Tendril();
            tendrils = new Tendril[TendrilCount];
            for (int i = 0; i < TendrilCount; i++)
            {
                var lineObject = new GameObject("Tendril" + i);
                if (ignore >= 0)
                    lineObject.layer = ignore;
                lineObject.transform.SetParent(body, false);
                var line = lineObject.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = TendrilPoints;
                line.widthMultiplier = 0.032f;
                line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.15f);
                line.alignment = LineAlignment.View;
                line.enabled = false;
                Finish(line, tendrilMaterial);

                // Stagger their first arcs.
                var tendril = new Tendril { line = line };
                NewArc(tendril, 0f);
                // Setting the timer past the active part of the cycle by a random share of its
                // rest makes each tendril start dark and fire its first arc at a different moment.
                tendril.timer = TendrilExtend + TendrilHold + TendrilSnap + Random.Range(0f, tendril.rest);
                tendrils[i] = tendril;
            }

            BuildPair(ignore);
            BuildTears(ignore, tendrilMaterial);
            // Debris is parented to the effect, not body, so body's grow-and-crush scaling doesn't
            // shrink it; it emits from radius 3.4 with an orbit of 0.9.
            debris = Stream("Debris", LucanaParadoxMaterials.Debris(), DebrisCap, DebrisRate, 0.55f, 0.85f, 0.05f, 0.11f, 3.4f, DebrisColorA, DebrisColorB, DebrisRadial, 0.9f, transform);

            // A dim deep-violet point light at the well.
            var lightObject = new GameObject("WellGlow");
            lightObject.transform.SetParent(transform, false);
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.42f, 0.16f, 0.62f);
            glow.intensity = 0.32f;
            glow.range = 4.2f;
            glow.shadows = LightShadows.None;
        }

        // The two opposed charges that become the hole, each a core with a rim and a trail.
        private void BuildPair(int ignore)
        {
            // The positive charge has a 0.26 core and the orb a 0.5 core. Both sit on the effect
            // transform at ± pairSide × pair radius until UpdatePair moves them.
            pairPositive = new GameObject("PositiveSphere").transform;
            pairPositive.SetParent(transform, false);
            Sphere(pairPositive, "Core", 0.26f, LucanaParadoxMaterials.Core(), ignore);
            LucanaChaosOrb.Attach(pairPositive, 0.26f, ignore);
            positiveRim = Quad(pairPositive, "Rim", 0.55f, LucanaParadoxMaterials.ChaosPhoton(), ignore);
            positiveRimRenderer = positiveRim.GetComponent<Renderer>();
            // The trail widths, 0.1 and 0.18, roughly follow the core sizes.
            PairTrail(pairPositive, 0.1f, LucanaParadoxCast.PositiveRimColor);

            pairOrb = new GameObject("Orb").transform;
            pairOrb.SetParent(transform, false);
            Sphere(pairOrb, "Core", 0.5f, LucanaParadoxMaterials.Core(), ignore);
            LucanaChaosOrb.Attach(pairOrb, 0.5f, ignore);
            orbRim = Quad(pairOrb, "Rim", 0.62f, LucanaParadoxMaterials.CoreRim(), ignore);
            orbRimRenderer = orbRim.GetComponent<Renderer>();
            PairTrail(pairOrb, 0.18f, OrbRimColor);

            pairPositive.localPosition = pairSide * LucanaStaticValues.despairParadoxPairRadius;
            pairOrb.localPosition = -pairSide * LucanaStaticValues.despairParadoxPairRadius;
        }

        private static void PairTrail(Transform host, float width, Color color)
        {
            var trail = host.gameObject.AddComponent<TrailRenderer>();
            // Trails last 0.16 s and taper to zero width and zero alpha along their length.
            trail.time = 0.16f;
            trail.minVertexDistance = 0.03f;
            trail.widthMultiplier = width;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.startColor = color;
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.alignment = LineAlignment.View;
            Finish(trail, LucanaParadoxMaterials.Trail());
        }

        private void BuildTears(int ignore, Material material)
        {
            float cycle = LucanaStaticValues.despairParadoxMergeTime;
            var taper = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, 0f));
            tears = new Tear[TearCount];
            for (int t = 0; t < TearCount; t++)
            {
                var lineObject = new GameObject("Tear" + t);
                if (ignore >= 0)
                    lineObject.layer = ignore;
                lineObject.transform.SetParent(transform, false);
                var line = lineObject.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.positionCount = TearPoints;
                line.widthCurve = taper;
                line.alignment = LineAlignment.View;
                line.enabled = false;
                Finish(line, material);

                // Starts from a random point 1.3 to 2.6 units out; y is folded positive, squashed
                // to 70% and raised by 0.1, so every tear sits above the center.
                var location = Random.onUnitSphere * Random.Range(1.3f, 2.6f);
                location.y = Mathf.Abs(location.y) * 0.7f + 0.1f;
                Vector3 normal = location.normalized;
                // The cross product with the normal gives a random direction perpendicular to the
                // outward normal; the fallback covers a random vector nearly parallel to it.
                Vector3 tangent = Vector3.Cross(normal, Random.onUnitSphere);
                if (tangent.sqrMagnitude < 0.01f)
                    tangent = Vector3.Cross(normal, Vector3.up);
                tangent.Normalize();
                // across is perpendicular to both the tangent and the normal, and carries the jag
                // offsets.
                Vector3 across = Vector3.Cross(tangent, normal);

                var tear = new Tear
                {
                    line = line,
                    center = location,
                    along = tangent,
                    half = Random.Range(0.35f, 0.8f),
                    // Spread the reveals across the opening charge, snap them shut as it closes.
                    openAt = cycle * (0.12f + 0.75f * t / (TearCount - 1)) + Random.Range(-0.05f, 0.05f),
                    phase = Random.Range(0f, Mathf.PI * 2f),
                };
                // The end points keep zero jag, so the tear's tips stay on the straight line where
                // the taper brings the width to zero.
                for (int p = 1; p < TearPoints - 1; p++)
                    tear.jag[p] = across * Random.Range(-0.08f, 0.08f);
                tears[t] = tear;
            }
        }

        internal static void Sphere(Transform parent, string name, float scale, Material material, int layer)
        {
            // CreatePrimitive adds a collider, which is removed so the visual has no physics
            // presence; Object.Destroy takes effect at the end of the frame.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            if (layer >= 0)
                go.layer = layer;
            Collider collider = go.GetComponent<Collider>();
            if (collider)
                Object.Destroy(collider);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * scale;
            Finish(go.GetComponent<Renderer>(), material);
        }

        internal static Transform Quad(Transform parent, string name, float scale, Material material, int layer)
        {
            var go = new GameObject(name);
            if (layer >= 0)
                go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = LucanaParadoxMaterials.QuadMesh();
            Finish(go.AddComponent<MeshRenderer>(), material);
            return go.transform;
        }

        /// <summary>
        /// Turns off shadows and probes on every built renderer; a null material leaves whatever
        /// material the renderer already has.
        /// </summary>
        internal static void Finish(Renderer renderer, Material material)
        {
            if (!renderer)
                return;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            if (!material)
                return;
            renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Builds one looping, locally simulated particle stream that emits from the surface of a
        /// sphere, sets its inward pull and optional orbit, and starts it. The parent defaults to
        /// body, so those particles scale with the hole through Hierarchy scaling.
        /// </summary>
        private ParticleSystem Stream(string name, Material material, int cap, float rate, float lifeMin, float lifeMax, float sizeMin, float sizeMax, float radius, Color colorA, Color colorB, float radial, float orbital, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : body, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before it is configured, because Unity does not accept a change
            // to main.duration while a system is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // AlwaysSimulate keeps particles advancing while off-screen, so the stream doesn't
            // freeze and resume when looked at.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = cap;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            // Start speed is 0, so all motion comes from velocity over lifetime.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);

            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // radiusThickness 0 emits only from the sphere's surface, so particles start at the
            // full radius and fall inward.
            shape.radiusThickness = 0f;

            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.radial = radial;
            // orbitalY is left unset when it is near zero.
            if (Mathf.Abs(orbital) > 0.001f)
                velocity.orbitalY = orbital;

            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Particles shrink linearly to 12% of their start size over their life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.12f));

            var fade = system.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in from 0.15 to 1 by 18% of life, eases to 0.7 by 72%, then fades out to
            // 0.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.15f, 0f), new GradientAlphaKey(1f, 0.18f), new GradientAlphaKey(0.7f, 0.72f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.minParticleSize = 0f;
            // A fraction of the screen size.
            renderer.maxParticleSize = 0.2f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            if (material)
                renderer.sharedMaterial = material;
            system.Play(true);
            return system;
        }

        /// <summary>
        /// Per-tear state: the line, its center offset from the effect, a unit tangent, a
        /// half-length, its open time in age seconds, a flicker phase, fixed jag offsets, and a
        /// point buffer reused for SetPositions each frame.
        /// </summary>
        private class Tear
        {
            public LineRenderer line;
            public Vector3 center;
            public Vector3 along;
            public float half;
            public float openAt;
            public float phase;
            public readonly Vector3[] jag = new Vector3[TearPoints];
            public readonly Vector3[] points = new Vector3[TearPoints];
        }

        /// <summary>
        /// Per-tendril state: a unit direction with two perpendicular unit side axes, a length of
        /// 0.6–1.15, the time within the current cycle, the rest gap, the next jitter time in age
        /// seconds, and reused offset and point buffers.
        /// </summary>
        private class Tendril
        {
            public LineRenderer line;
            public Vector3 direction;
            public Vector3 sideA;
            public Vector3 sideB;
            public float length;
            public float timer;
            public float rest;
            public float nextJitter;
            public readonly Vector3[] offsets = new Vector3[TendrilPoints];
            public readonly Vector3[] points = new Vector3[TendrilPoints];
        }
    }
}
