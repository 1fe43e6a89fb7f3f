/*
 * Spawns a single feather card that falls, rests and fades. Spawn builds a quad mesh and a copy of
 * a shared glow material textured with an embedded PNG, raycasts for ground, and sets the start
 * and landing poses. Update moves the feather along a swaying fall, fades it out and destroys it.
 * A static latest reference makes each new spawn, or FadeLatest, quick-fade the previous feather.
 * OnDestroy clears that reference and frees the feather's own mesh and material.
 */
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Events;

namespace LucanaMod.Survivors.Lucana.Components;

public sealed class LucanaLastFeather : MonoBehaviour
{
    /// <summary>
    /// With ground, the feather is fully opaque until 5.5 s and gone at 6.5 s. Without ground, it
    /// starts fading at 1.5 s and is gone at 2.5 s.
    /// </summary>
    private const float FallSeconds = 1.5f;
    private const float HoldSeconds = 4f;
    private const float FadeSeconds = 1f;
    private const float QuickFadeSeconds = .18f;
    /// <summary>
    /// The texture is loaded once and shared by every feather after the first successful load.
    /// </summary>
    private static Texture2D featherTexture;
    private static LucanaLastFeather latest;

    private Material material;
    private Mesh mesh;
    /// <summary>
    /// One color buffer is reused for every frame's vertex tint.
    /// </summary>
    private readonly Color[] vertexColors = new Color[4];
    private Color tint;
    private Vector3 origin, landing, swayDirection;
    private Quaternion initialRotation, landingRotation;
    private bool hasGround;
    private float age, opacity = 1f;
    /// <summary>
    /// A negative value means no quick fade has started.
    /// </summary>
    private float quickFadeAge = -1f;
    private float quickFadeOpacity;

    public static LucanaLastFeather Spawn(Vector3 chestPosition, Vector3 forward)
    {
        var voidMaterial = LucanaVoidCollapse.GlowMaterial;
        // Returns null when the glow material or texture is unavailable.
        if (!voidMaterial || !LoadTexture())
            return null;
        forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        // A vertical forward flattens to near zero, so world forward is used instead.
        if (forward.sqrMagnitude < .01f)
            forward = Vector3.forward;
        var baseTint = new Color(1f, 1f, 1f, .6f);
        var go = new GameObject("LucanaLastFeather");
        var feather = go.AddComponent<LucanaLastFeather>();
        feather.origin = chestPosition + forward * .12f;
        feather.swayDirection = Vector3.Cross(Vector3.up, forward).normalized;
        if (feather.swayDirection.sqrMagnitude < .01f)
            feather.swayDirection = Vector3.right;
        // The ray is cast 10 units down against the world layer, ignoring triggers.
        feather.hasGround = Physics.Raycast(feather.origin, Vector3.down, out var hit, 10f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        // The landing point is lifted 0.025 along the surface normal. With no hit, the feather
        // simply drops 1.8 units.
        feather.landing = feather.hasGround ? hit.point + hit.normal * .025f : feather.origin + Vector3.down * 1.8f;
        feather.initialRotation = Quaternion.LookRotation(forward) * Quaternion.Euler(12f, 20f, -25f);
        // The card's face is turned toward the ground normal and then spun 35° about it.
        feather.landingRotation = Quaternion.FromToRotation(Vector3.forward, feather.hasGround ? hit.normal : Vector3.up) * Quaternion.Euler(0f, 0f, 35f);

        feather.mesh = new Mesh { name = "LucanaLastFeatherCard" };
        feather.mesh.vertices = new[] { new Vector3(-.495f, -.495f, 0f), new Vector3(.495f, -.495f, 0f), new Vector3(.495f, .495f, 0f), new Vector3(-.495f, .495f, 0f) };
        feather.mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        feather.mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        for (int i = 0; i < feather.vertexColors.Length; i++)
            feather.vertexColors[i] = baseTint;
        feather.mesh.colors = feather.vertexColors;
        feather.mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = feather.mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        // A per-feather copy, so the alpha fades never touch the shared material.
        feather.material = new Material(voidMaterial) { name = "matLucanaLastFeather" };
        feather.material.mainTexture = featherTexture;
        // SrcAlpha and OneMinusSrcAlpha: standard alpha blending.
        if (feather.material.HasProperty("_SrcBlend")) feather.material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (feather.material.HasProperty("_DstBlend")) feather.material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (feather.material.HasProperty("_Boost")) feather.material.SetFloat("_Boost", 1f);
        // 3000 is the start of the transparent render queue.
        feather.material.renderQueue = 3000;
        renderer.sharedMaterial = feather.material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        feather.tint = baseTint;
        go.transform.SetPositionAndRotation(feather.origin, feather.initialRotation);
        if (latest && latest != feather)
            latest.FadeQuickly();
        latest = feather;
        return feather;
    }

    public static void FadeLatest()
    {
        if (latest) latest.FadeQuickly();
    }

    private static bool LoadTexture()
    {
        if (featherTexture) return true;
        // The PNG is embedded in the assembly. A missing resource gives a null stream and a
        // warning.
        using var stream = typeof(LucanaLastFeather).Assembly.GetManifestResourceStream("LucanaMod.texLucanaFeather.png");
        if (stream == null)
        {
            Log.Warning("Last feather texture is missing from LucanaMod.dll.");
            return false;
        }
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2x2 size is replaced by the image's own size when LoadImage succeeds.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(memory.ToArray(), true))
        {
            Object.Destroy(texture);
            Log.Warning("Last feather texture could not be decoded.");
            return false;
        }
        texture.name = "texLucanaFeather";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        featherTexture = texture;
        return true;
    }

    public void FadeQuickly()
    {
        // Only the first call counts. It captures the current opacity as the level to fade down
        // from.
        if (quickFadeAge >= 0f)
            return;
        quickFadeAge = 0f;
        quickFadeOpacity = opacity;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // normalized stays at 1 after the fall. Both sway terms then vanish, since sin(π)=0 and
        // 1-normalized=0, so the feather rests exactly at landing.
        var normalized = Mathf.Clamp01(age / FallSeconds);
        var drift = Mathf.SmoothStep(0f, 1f, normalized);
        // Example: at normalized 0.125, sin(π/2)=1 and sin(0.125π)≈0.383, giving a 0.069-unit
        // sideways offset.
        var sway = Mathf.Sin(normalized * Mathf.PI * 4f) * .18f * Mathf.Sin(normalized * Mathf.PI);
        transform.position = Vector3.Lerp(origin, landing, normalized) + swayDirection * sway;
        transform.rotation = Quaternion.Slerp(initialRotation, landingRotation, drift) *
            Quaternion.Euler(0f, 0f, Mathf.Sin(normalized * Mathf.PI * 4f) * 18f * (1f - normalized));
        var holdLimit = FallSeconds + (hasGround ? HoldSeconds : 0f);
        // Example with ground at age 6.0: holdLimit is 5.5, so opacity is 1-0.5/1 = 0.5.
        opacity = 1f - Mathf.Clamp01((age - holdLimit) / FadeSeconds);
        if (quickFadeAge >= 0f)
        {
            quickFadeAge += Time.deltaTime;
            // The lower of the two fades wins. Example: 0.09 s into a quick fade from opacity 1
            // gives 0.5.
            opacity = Mathf.Min(opacity, quickFadeOpacity * (1f - Mathf.Clamp01(quickFadeAge / QuickFadeSeconds)));
        }
        var color = tint;
        color.a *= opacity;
        for (int i = 0; i < vertexColors.Length; i++)
            vertexColors[i] = color;
        // The colors are reassigned to push the new alpha to the mesh.
        mesh.colors = vertexColors;
        if (opacity <= 0f)
            Object.Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (latest == this)
            latest = null;
        if (material) Object.Destroy(material);
        if (mesh) Object.Destroy(mesh);
    }
}
