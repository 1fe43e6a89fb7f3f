/*
 * Plays a one-shot collapse effect on a timeline driven by the time since enable. OnEnable resets
 * state and finds the ground below. Update shrinks the implosion sphere, then starts the burst
 * (after the implosion, or at once when orbs is off), which expands the shell, flashes the core,
 * spreads a ground ring in one of two styles and fades a light. LateUpdate turns the core toward
 * the main camera, and all colours go through per-renderer property overrides.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaVoidCollapsePlayer : MonoBehaviour
    {
        public Transform implosion;
        public Transform burst;
        public Transform shell;
        public Transform core;
        public Transform ring;
        public Light flash;
        public LucanaCollapsePalette palette = LucanaCollapsePalette.Chaos;
        public bool orbs = true;
        public float radius = 8f;

        private float age;
        private bool burstOn;
        private Vector3 ground;
        private MaterialPropertyBlock block;
        private Renderer implosionRenderer;
        private Renderer shellRenderer;
        private Renderer coreRenderer;
        private Renderer ringRenderer;

        private const float ImplodeTime = 0.15f;
        private const float ShellTime = 0.28f;
        private const float FlashTime = 0.22f;
        private const float RingTime = 0.45f;
        private const float SoftRingTime = 0.38f;
        private const float SoftRingAlpha = 0.55f;

        private void OnEnable()
        {
            // Every timeline value is reset here, so disabling and re-enabling the object replays
            // the effect from the start.
            age = 0f;
            burstOn = false;
            ground = transform.position;
            try
            {
                // Casts down from 0.4 above the origin for up to 40 units against world geometry.
                // A miss or exception leaves ground at the object's own position, and a hit is
                // lifted 0.08 so the ring sits just above the surface.
                if (Physics.Raycast(transform.position + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 40f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    ground = hit.point + Vector3.up * 0.08f;
                }
            }
            catch (System.Exception e) { Log.Warning("Void collapse ground ray failed. " + e.GetType().Name + ": " + e.Message); }
            implosionRenderer = implosion ? implosion.GetComponent<Renderer>() : null;
            shellRenderer = shell ? shell.GetComponent<Renderer>() : null;
            coreRenderer = core ? core.GetComponent<Renderer>() : null;
            ringRenderer = ring ? ring.GetComponent<Renderer>() : null;
            if (implosion) implosion.localScale = Vector3.one * (radius * 0.7f);
            if (shell) shell.localScale = Vector3.zero;
            if (core) core.localScale = Vector3.zero;
            if (ring)
            {
                ring.position = ground;
                ring.rotation = Quaternion.identity;
                ring.localScale = Vector3.zero;
            }
            if (burst) burst.gameObject.SetActive(false);
            if (flash)
            {
                flash.enabled = false;
                flash.range = radius * 2.4f;
                flash.shadows = LightShadows.None;
            }
            Tint(implosionRenderer, WithAlpha(palette.implosion, 0.35f));
        }

        private void Update()
        {
            age += Time.deltaTime;
            float e = Mathf.Clamp01(age / ImplodeTime);
            // With orbs on, the burst waits for the implosion to finish. Otherwise it begins on
            // the first Update.
            float burstDelay = orbs ? ImplodeTime : 0f;
            if (implosion)
            {
                // Quadratic shrink with a 0.02 floor. For radius 8 at 0.075 s, e = 0.5 and shrink
                // = 0.25, giving a scale of about 1.44.
                float shrink = 1f - e;
                shrink *= shrink;
                implosion.localScale = Vector3.one * Mathf.Max(0.02f, radius * 0.72f * shrink);
                float inAlpha = Mathf.Lerp(0.28f, 0.88f, e);
                Tint(implosionRenderer, WithAlpha(palette.implosion, inAlpha));
            }
            if (!burstOn && age >= burstDelay) BeginBurst();
            if (!burstOn) return;
            float sinceBurst = age - burstDelay;
            if (shell)
            {
                float se = Mathf.Clamp01(sinceBurst / ShellTime);
                // Quadratic ease-out to the full radius over 0.28 s. At 0.14 s with radius 8 the
                // scale is Lerp(0.4, 8, 0.75) = 6.1, while alpha fades from 0.5 to 0 over 0.55 s.
                float eased = 1f - (1f - se) * (1f - se);
                shell.localScale = Vector3.one * Mathf.Lerp(0.4f, radius, eased);
                float burstAlpha = (1f - Mathf.Clamp01(sinceBurst / 0.55f)) * 0.5f;
                Tint(shellRenderer, WithAlpha(palette.shell, burstAlpha));
            }
            if (core)
            {
                float u = Mathf.Clamp01(sinceBurst / FlashTime);
                // Alpha follows half a sine wave, peaking at 0.11 s and returning to 0 at 0.22 s.
                float alpha = Mathf.Sin(u * Mathf.PI);
                core.localScale = Vector3.one * Mathf.Lerp(0.6f, radius * 0.55f, u);
                Tint(coreRenderer, WithAlpha(palette.core, alpha));
            }
            if (ring && !orbs)
            {
                // Cubic ease-out to twice the radius, a 0.04 s fade-in and a smoothstep fade over
                // the second half. At q = 0.75 the edge factor is 0.5, so alpha is 0.275. Zero
                // scale hides the ring once q reaches 1.
                float q = Mathf.Clamp01(sinceBurst / SoftRingTime);
                float inv = 1f - q;
                float scale = radius * 2f * (1f - inv * inv * inv);
                float fade = Mathf.Clamp01(sinceBurst / 0.04f);
                float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, q));
                // Position and rotation are reapplied every frame, so the flat ring stays on the
                // ground point and level with the world however the parent moves.
                ring.position = ground;
                ring.rotation = Quaternion.identity;
                ring.localScale = q >= 1f ? Vector3.zero : new Vector3(scale, 1f, scale);
                Color c = Color.Lerp(palette.ring, palette.core, 0.35f);
                Tint(ringRenderer, WithAlpha(c, SoftRingAlpha * fade * edge));
            }
            else if (ring)
            {
                // Quadratic ease-out from 0.6 to twice the radius over 0.45 s, with alpha falling
                // linearly from 0.9.
                float p = Mathf.Clamp01(sinceBurst / RingTime);
                float eased = 1f - (1f - p) * (1f - p);
                float scale = Mathf.Lerp(0.6f, radius * 2f, eased);
                ring.position = ground;
                ring.rotation = Quaternion.identity;
                ring.localScale = new Vector3(scale, 1f, scale);
                Tint(ringRenderer, WithAlpha(palette.ring, (1f - p) * 0.9f));
            }
            if (flash)
            {
                // Intensity falls linearly from 7 to 0 over 0.34 s, and then the light is switched
                // off.
                flash.enabled = sinceBurst < 0.34f;
                if (flash.enabled) flash.intensity = Mathf.Lerp(7f, 0f, sinceBurst / 0.34f);
            }
        }

        private void LateUpdate()
        {
            if (!core || !core.gameObject.activeInHierarchy) return;
            Camera camera = Camera.main;
            // Copying the camera's rotation makes the core face the view like a billboard.
            if (camera) core.rotation = camera.transform.rotation;
        }

        private void BeginBurst()
        {
            burstOn = true;
            if (implosion) implosion.localScale = Vector3.zero;
            if (!burst) return;
            burst.gameObject.SetActive(true);
            // Includes inactive children. Calling Clear before Play restarts each system from
            // empty on every replay.
            ParticleSystem[] systems = burst.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Clear(true);
                systems[i].Play(true);
            }
        }

        private static Color WithAlpha(Color color, float alpha) { return new Color(color.r, color.g, color.b, alpha); }

        private void Tint(Renderer renderer, Color color)
        {
            if (!renderer) return;
            // One block is reused for all four renderers. Reading each renderer's current block
            // first keeps its other overrides.
            if (block == null) block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // Sets the colour under both property names and sets _ExternalAlpha to 0 once alpha is
            // at or below 0.02.
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", color);
            block.SetFloat("_ExternalAlpha", color.a > 0.02f ? 1f : 0f);
            renderer.SetPropertyBlock(block);
        }
    }
}
