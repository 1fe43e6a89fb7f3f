using System;
using System.IO;
using UnityEngine;
using RoR2;

namespace LucanaMod.Survivors.Lucana.Components;

/// <summary>
/// Despair Paradox effect assets: materials, textures and meshes built in code and cached
/// on first use, in cool pinks, deep violet and a bruised blue, with gold for the specks.
/// </summary>
internal static class LucanaParadoxMaterials
{
    // The aim line.
    static Material aimLine;


    // Smoke puffs.
    static Material smoke;

    /// <summary>
    /// Soot and ash. Used for the detonation's debris and the blood dust, where there is
    /// nothing spectacular, only the end of the thing.
    /// </summary>
    static Material debris;

    // The darkness swallowed at the point of the cast, once, when the gate goes up.
    static Material edge;
    static Texture2D edgeTex;

    // The laser and the dot, built from the same shader, so they read as one thing and match.
    static Material aimDot;

    static Material gateRing;
    static Material gateInner;
    static Material gateCore;

    static Material trail;
    static Material flash;
    static Material coreRim;
    static Material tendril;
    static Material feather;
    static Texture2D gateCoreTex;
    static Texture2D rimTex;
    static Texture2D featherTex;
    static bool featherTried;

    // The black hole. A drifting cloud of ink, the photon ring hugging it, one wide disc
    // turning on its axis, a dark halo between the two.
    static Material core;
    static Material chaosA;
    static Material chaosB;
    static Material chaosPhoton;

    /// <summary>
    /// Tints for the two Chaos Nebula layers; the second is fainter and cooler.
    /// </summary>
    internal static readonly Color ChaosNebulaTintA = new Color(1f, 1f, 1f, 0.62f);
    internal static readonly Color ChaosNebulaTintB = new Color(0.9f, 0.85f, 1f, 0.42f);

    static Texture2D nebulaTex;
    static Material shell;
    static Material photon;
    static Material disc;
    static Material vignette;
    static Material speck;
    static Material wisp;
    static Material distortion;
    static bool distortionTried;
    static Texture2D softDisc;
    static Texture2D photonTex;
    static Texture2D vignetteTex;
    static Texture2D discTex;
    static Texture2D distortNormal;
    static Mesh ring;
    static Mesh quad;
    static bool warned;

    public static Material Core()
    {
        // The cached field is tested with Unity's null check, which is also true for a destroyed
        // object, so this and every getter below rebuilds then, and tries again on each call while
        // Cloud returns null.
        if (!core)
            core = Cloud("matLucanaHoleCore", new Color(0.008f, 0f, 0.016f, 0.98f),
                false, 1f, null, 3002);
        return core;
    }

    /// <summary>
    /// The cotton-candy nebula over the hole. Two layers, drawn additive over the ink,
    /// tiled at different scales.
    /// </summary>
    public static Material ChaosNebulaA()
    {
        if (!chaosA)
        {
            // Queue 3000 is one above layer B's 2999, so B is drawn first and A over it.
            chaosA = Cloud("matLucanaChaosNebulaA", ChaosNebulaTintA, true, 1.15f,
                NebulaTex(), 3000);
            // Cloud returns null when no shader is found, hence the check. The nebula texture is
            // periodic in both axes, so any scale repeats without a seam.
            if (chaosA) chaosA.mainTextureScale = new Vector2(2f, 1f);
        }
        return chaosA;
    }
    public static Material ChaosNebulaB()
    {
        if (!chaosB)
        {
            chaosB = Cloud("matLucanaChaosNebulaB", ChaosNebulaTintB, true, 1.05f,
                NebulaTex(), 2999);
            // A finer scale than layer A (3 by 1.5 against 2 by 1), so the two layers do not line
            // up.
            if (chaosB) chaosB.mainTextureScale = new Vector2(3f, 1.5f);
        }
        return chaosB;
    }

    public static Material ChaosPhoton()
    {
        if (!chaosPhoton)
            chaosPhoton = Cloud("matLucanaChaosPhoton",
                new Color(1f, 0.42f, 0.86f, 0.3f), true, 1.1f, PhotonTex(), 3110);
        return chaosPhoton;
    }

    public static Material Shell()
    {
        if (!shell)
            shell = Cloud("matLucanaHoleShell", new Color(0.02f, 0f, 0.04f, 0.38f),
                false, 1f, null, 3001);
        return shell;
    }

    public static Material Photon()
    {
        if (!photon)
            photon = Cloud("matLucanaPhotonRim", new Color(0.78f, 0.64f, 1f, 0.26f),
                true, 1.05f, PhotonTex(), 3110);
        return photon;
    }

    public static Material Disc()
    {
        if (!disc)
            disc = Cloud("matLucanaAccretionDisc",
                new Color(0.5f, 0.16f, 0.78f, 0.62f), true, 1.05f, DiscTex(), 3100);
        return disc;
    }

    public static Material Vignette()
    {
        // Queue 2950 is the lowest used here, so the vignette is drawn before every other layer of
        // the hole.
        if (!vignette)
            vignette = Cloud("matLucanaHoleVignette", new Color(0.015f, 0f, 0.03f, 0.46f),
                false, 1f, VignetteTex(), 2950);
        return vignette;
    }

    public static Material Speck()
    {
        if (!speck)
            speck = Cloud("matLucanaHoleSpeck", Color.white, true, 1.05f, SoftDisc(), 3120);
        return speck;
    }

    public static Material Wisp()
    {
        if (!wisp)
            wisp = Cloud("matLucanaHoleWisp", Color.white, true, 1f, SoftDisc(), 3116);
        return wisp;
    }

    /// <summary>
    /// Lensing, where the game has it. The game's distortion shader, tuned with a ring
    /// normal map, bends the light around the hole. Where the shader is missing this
    /// returns null and the dark halo is used instead.
    /// </summary>
    public static Material Distortion()
    {
        // Tried once only: a missing shader is logged a single time, and every later call returns
        // the same null.
        if (distortionTried) return distortion;
        distortionTried = true;
        Shader source = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGDistortion");
        if (!source) source = Shader.Find("Hopoo Games/FX/Distortion");
        if (!source)
        {
            Log.Info("Despair Paradox black hole has no distortion shader. The dark halo is used instead.");
            return null;
        }
        distortion = new Material(source);
        distortion.name = "matLucanaHoleDistortion";
        distortion.hideFlags = HideFlags.DontSave;
        var normal = DistortionNormal(); var mask = VignetteTex();
        // Each property is set only when the shader declares it, and a texture only when it was
        // built.
        if (distortion.HasProperty("_BumpMap") && normal)
            distortion.SetTexture("_BumpMap", normal);
        if (distortion.HasProperty("_MaskTex") && mask)
            distortion.SetTexture("_MaskTex", mask);
        if (distortion.HasProperty("_Magnitude")) distortion.SetFloat("_Magnitude", 0.04f);
        // CullMode.Off is 0, so culling is off; ZWrite 0 keeps the billboard out of the depth
        // buffer.
        if (distortion.HasProperty("_Cull")) distortion.SetFloat("_Cull", 0f);
        if (distortion.HasProperty("_ZWrite")) distortion.SetFloat("_ZWrite", 0f);
        return distortion;
    }

    /// <summary>Smoke puffs, alpha blended.</summary>
    public static Material Smoke()
    {
        if (!smoke)
            smoke = Cloud("matLucanaOrbSmoke", Color.white, false, 1f, SoftDisc(), 3005);
        return smoke;
    }

    public static Material Debris()
    {
        if (!debris)
            debris = Cloud("matLucanaHoleDebris", Color.white, false, 1f, SoftDisc(), 3006);
        return debris;
    }
    public static Material EdgeDarken()
    {
        if (!edge)
        {
            // Queue 4000 is the highest used here, so the darkening draws after the rest of the
            // effect.
            edge = Cloud("matLucanaParadoxEdge",
                // Near black rather than pure black.
                new Color(0.01f, 0f, 0.02f, 1f),
                false, 1f, EdgeTex(), 4000);
            // Depth test set to always, so the plane draws over whatever is behind it.
            if (edge && edge.HasProperty("_ZTest")) edge.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
        }
        return edge;
    }

    /// <summary>
    /// The darkening mask, written out: clear over the middle, then a smooth curve up to
    /// full dark toward the corners.
    /// </summary>
    static Texture2D EdgeTex()
    {
        if (edgeTex) return edgeTex;
        // At the middle of an edge d is 1: InverseLerp gives 0.625 and SmoothStep about 0.68.
        // Corners, at about 1.41, are fully dark.
        edgeTex = Paint("texLucanaParadoxEdge", 64, (d, angle) =>
        {
            // Clear inside half the radius, fully dark from 1.3 out.
            var a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1.3f, d));
            return new Color(1f, 1f, 1f, a); // pure mask; the colour and alpha live on the material
        });
        return edgeTex;
    }

    /// <summary>The aim line; white, additive.</summary>
    public static Material AimLine()
    {
        if (!aimLine)
            aimLine = Cloud("matLucanaParadoxAimLine", Color.white, true, 1.2f, null, 3130);
        return aimLine;
    }

    /// <summary>The dot at the end of the laser, matching the line's colour and glow.</summary>
    public static Material AimDot()
    {
        if (!aimDot)
            aimDot = Cloud("matLucanaParadoxAimDot",
                new Color(1f, 1f, 1f, 0.9f), true, 1.2f, SoftDisc(), 3131);
        return aimDot;
    }
    public static Material GateRing()
    {
        if (!gateRing)
            gateRing = Cloud("matLucanaGateRing", new Color(0.52f, 0.14f, 0.86f, 0.85f), true, 1.3f, DiscTex(), 3100);
        return gateRing;
    }
    public static Material GateInner()
    {
        if (!gateInner)
            gateInner = Cloud("matLucanaGateInner", new Color(0.36f, 0.08f, 0.62f, 0.7f), true, 1.15f, DiscTex(), 3101);
        return gateInner;
    }
    /// <summary>A filled disc fading out at its edge. Alpha blended, and the fill is black,
    /// so it reads as a void rather than a light going out.</summary>
    public static Material GateCore()
    {
        if (!gateCore)
            gateCore = Cloud("matLucanaGateCore",
                new Color(0.01f, 0f, 0.02f, 0.95f), false, 1f, GateCoreTex(), 3090);
        return gateCore;
    }
    public static Material Trail()
    {
        if (!trail)
            trail = Cloud("matLucanaParadoxTrail", Color.white, true, 1.2f, null, 3105);
        return trail;
    }
    public static Material Flash()
    {
        if (!flash)
            flash = Cloud("matLucanaGateFlash", new Color(0.88f, 0.74f, 1f, 0.9f), true, 1.4f, SoftDisc(), 3125);
        return flash;
    }
    public static Material CoreRim()
    {
        if (!coreRim)
            coreRim = Cloud("matLucanaHoleCoreRim", new Color(0.92f, 0.84f, 1f, 0.5f),
                true, 1.25f, RimTex(), 3112);
        return coreRim;
    }
    public static Material Tendril()
    {
        if (!tendril)
            tendril = Cloud("matLucanaHoleTendril", Color.white, true, 1.3f, null, 3115);
        return tendril;
    }
    public static Material Feather()
    {
        if (!feather)
        {
            // FeatherTex returns null when the embedded image is missing or does not load, and the
            // soft disc stands in.
            Texture2D featherTexture = FeatherTex();
            feather = Cloud("matLucanaHoleFeather", Color.white, true, 1f,
                featherTexture ? featherTexture : SoftDisc(), 3117);
        }
        return feather;
    }
    public static Mesh RingMesh()
    {
        if (ring) return ring;
        // 48 segments in the XZ plane, two vertices each (inner radius 0.62, outer 1.0), two
        // triangles per segment.
        const int N = 48;
        var verts = new Vector3[N * 2];
        var uv = new Vector2[N * 2];
        var tris = new int[N * 6];
        for (int i = 0; i < N; i++)
        {
            float a = i / (float)N * Mathf.PI * 2f;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            verts[i * 2] = new Vector3(c * 0.62f, 0f, s * 0.62f);
            verts[i * 2 + 1] = new Vector3(c * 1.00f, 0f, s * 1.00f);
            // UVs put radius 1 at the texture's edge middle, so the inner edge samples d = 0.62,
            // inside the disc texture's rise from 0.58 to 0.68.
            uv[i * 2] = new Vector2(c * 0.62f * 0.5f + 0.5f, s * 0.62f * 0.5f + 0.5f);
            uv[i * 2 + 1] = new Vector2(c * 0.5f + 0.5f, s * 0.5f + 0.5f);
            // The last segment wraps to vertex pair 0, closing the ring with no duplicate seam
            // vertex.
            int n = (i + 1) % N;
            int o = i * 6, k = i * 2, on = k + 1, kn = n * 2, knn = kn + 1;
            tris[o] = k; tris[o + 1] = kn; tris[o + 2] = on;
            tris[o + 3] = on; tris[o + 4] = kn; tris[o + 5] = knn;
        }
        ring = new Mesh { name = "meshLucanaAccretionRing", hideFlags = HideFlags.DontSave };
        ring.vertices = verts; ring.uv = uv; ring.triangles = tris;
        ring.RecalculateNormals(); ring.RecalculateBounds();
        return ring;
    }
    /// <summary>A unit quad.</summary>
    public static Mesh QuadMesh()
    {
        if (quad) return quad;
        quad = new Mesh { name = "meshLucanaHoleQuad", hideFlags = HideFlags.DontSave };
        // Centred on the origin in the XY plane, one unit across.
        quad.vertices = new[] {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0)
        };
        quad.uv = new[] {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1)
        };
        quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        quad.RecalculateNormals(); quad.RecalculateBounds();
        return quad;
    }
    static Material Cloud(string name, Color color, bool additive, float boost,
        Texture texture, int queue)
    {
        // Make sets a name and queue of its own. Both are overwritten here, so the queue passed in
        // is the one that counts.
        Material m = Make(color, additive, boost, texture);
        if (!m) return null;
        m.name = name;
        m.renderQueue = queue;
        return m;
    }
    static Texture2D SoftDisc()
    {
        if (softDisc) return softDisc;
        softDisc = Paint("texLucanaHoleDisc", 48, (d, angle) =>
        {
            // Alpha is the square of 1 - d: 1 at the centre, 0.25 at d = 0.5, and zero from the
            // edge middle out, so the corners are clear.
            float a = Mathf.Clamp01(1f - d);
            return new Color(1f, 1f, 1f, a * a);
        });
        return softDisc;
    }

    /// <summary>
    /// The Chaos Nebula, traced through warped plane wave fields for a cloud rather than a
    /// texture. Deep indigo through violet to a hot magenta, with gold specks, tiled
    /// seamlessly (every term of a wave field is periodic in u and v). No asset: built in
    /// code, the same way SoftDisc is.
    /// </summary>
    static Texture2D NebulaTex()
    {
        if (nebulaTex) return nebulaTex;
        var indigo = new Color(0.08f, 0.12f, 0.55f);
        var violet = new Color(0.30f, 0.04f, 0.50f);
        var magenta = new Color(1.00f, 0.16f, 0.62f);
        var sun = new Color(1.00f, 0.86f, 0.22f);
        nebulaTex = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        {
            name = "texLucanaChaosNebula",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Repeat
        };
        nebulaTex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // u and v step by 1/128 and stop short of 1. With whole-number frequencies in
                // every wave, the last column meets the first and the tile repeats seamlessly.
                float u = x / 128f, v = y / 128f;
                // Two warped wave fields, one feeding the other's phase.
                float warpA = 0.55f * Mathf.Sin(2 * Mathf.PI * (2f * u + v) + 1.3f)
                    + 0.40f * Mathf.Sin(2 * Mathf.PI * (-u + 3f * v) + 0.4f)
                    + 0.25f * Mathf.Sin(2 * Mathf.PI * (4f * u - 2f * v) + 2.1f);
                float w1 = Mathf.Sin(2 * Mathf.PI * (3f * u + v) + 3.2f * warpA);
                float w2 = Mathf.Sin(2 * Mathf.PI * (5f * u - 3f * v) + 2f * warpA + 0.7f);
                float w3 = Mathf.Sin(2 * Mathf.PI * (-2f * u + 3f * v) + 2.4f * warpA + 1.1f);
                // The weights add to 0.56 either side of 0.46, so the raw field spans -0.10 to
                // 1.02 before the clamp.
                float field = Mathf.Clamp01(0.46f + 0.26f * w1 + 0.12f * w2 + 0.18f * w3);
                // Between 0.5 and 0.62 the second SmoothStep gets a negative input and clamps it
                // to 0, so that band stays plain violet.
                Color baseCol = field < 0.5f
                    ? Color.Lerp(indigo, violet, Mathf.SmoothStep(0f, 1f, field / 0.5f))
                    : Color.Lerp(violet, magenta, Mathf.SmoothStep(0f, 1f, (field - 0.62f) / 0.38f));
                // Magenta where two of the waves line up.
                float align = field > 0.55f ? Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(w1 * w3)), 8f) : 0f;
                // This is 1 only where w1 or w3 crosses zero, and narrow: |w1 * w3| of 0.1 gives
                // 0.9^8, about 0.43.
                baseCol = Color.Lerp(baseCol, magenta, align * 0.35f);
                // The specks: a hard hash cell grid, carved from the same pixel.
                float gx = u * 12f, gy = v * 12f;
                // 12 by 12 cells over the tile, so ix and iy run 0 to 11.
                int ix = Mathf.FloorToInt(gx), iy = Mathf.FloorToInt(gy);
                float star = 0f;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        // Neighbour indices wrap modulo 12 for the hash, so specks at one edge
                        // match the other. The extra + 12 handles C#'s negative remainder for -1.
                        int cx = ((ix + ox) % 12 + 12) % 12, cy = ((iy + oy) % 12 + 12) % 12;
                        // Only about 12% of cells, those hashing to 0.12 or less, get a speck.
                        if (Hash(cx, cy) > 0.12f) continue;
                        // The speck sits in the middle 0.6 of its cell. It is placed with the
                        // unwrapped index, so it is in the same space as gx and gy.
                        float px = ix + ox + 0.2f + 0.6f * Hash(cy + 31, cx + 7);
                        float py = iy + oy + 0.2f + 0.6f * Hash(cx + 53, cy + 11);
                        float dx = gx - px, dy = gy - py;
                        // A Gaussian dot that falls to about 0.37 at 0.11 cells from its centre.
                        star = Mathf.Max(star, Mathf.Exp(-(dx * dx + dy * dy) / 0.012f));
                    }
                baseCol = Color.Lerp(baseCol, sun, star);
                // Base alpha runs from 0.35 to 0.8 with the field. Alignment and specks push it
                // higher, clamped at 1.
                baseCol.a = Mathf.Clamp01(0.35f + 0.45f * field + 0.2f * align + star);
                nebulaTex.SetPixel(x, y, baseCol);
            }
        // Dropping the CPU copy means SetPixel cannot run on this texture again, so it is painted
        // once, here.
        nebulaTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return nebulaTex;
    }
    static float Hash(int x, int y)
    {
        // Products wrap on overflow in C#'s default unchecked context, and the mix relies on that.
        int h = x * 374761393 + y * 668265263;
        // The uint cast makes this shift fill with zeros rather than the sign bit.
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        // Keeps 16 bits, so the result lies between 0 and 1 inclusive.
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }
    static Texture2D PhotonTex()
    {
        if (photonTex) return photonTex;
        photonTex = Paint("texLucanaPhotonRim", 64, (d, angle) =>
        {
            // A thin band peaking at d = 0.78 and zero beyond 0.07 either side, then squared.
            float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.78f) / 0.07f);
            a *= a;
            return new Color(1f, 1f, 1f, a);
        });
        return photonTex;
    }
    static Texture2D GateCoreTex()
    {
        if (gateCoreTex) return gateCoreTex;
        // Solid out to d = 0.5, gone by 0.66.
        gateCoreTex = Paint("texLucanaGateCore", 64, (d, angle) =>
            new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0.50f, 0.66f, d)));
        return gateCoreTex;
    }
    static Texture2D RimTex()
    {
        if (rimTex) return rimTex;
        rimTex = Paint("texLucanaHoleCoreRim", 64, (d, angle) =>
        {
            // Peaks at d = 0.85, just outside the photon rim at 0.78, and is zero beyond 0.06
            // either side.
            float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.85f) / 0.06f);
            return new Color(1f, 1f, 1f, a * a);
        });
        return rimTex;
    }
    /// <summary>The smoke feather texture from the embedded resource, or null when it is
    /// missing or cannot be read.</summary>
    static Texture2D FeatherTex()
    {
        // Only tried once. A missing or unreadable image is not looked for again, and null is
        // returned from then on.
        if (featherTried) return featherTex;
        featherTried = true;
        using (var s = typeof(LucanaParadoxMaterials).Assembly
            .GetManifestResourceStream("LucanaMod.texLucanaFeather.png"))
        {
            if (s == null) return null;
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2 by 2 texture to fit the image; true also drops the CPU
                // copy. A failed texture is destroyed so none is left behind.
                if (!tex.LoadImage(ms.ToArray(), true)) { UnityEngine.Object.Destroy(tex); return null; }
                tex.name = "texLucanaParadoxFeather";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                featherTex = tex;
            }
        }
        return featherTex;
    }
    static Texture2D VignetteTex()
    {
        if (vignetteTex) return vignetteTex;
        vignetteTex = Paint("texLucanaHoleVignette", 64, (d, angle) =>
        {
            // Heaviest toward the edge, clear under the ring and the black itself.
            float fromRing = Mathf.SmoothStep(0.62f, 0.74f, d);
            // The product peaks between d = 0.74 and 0.80. It is zero inside 0.62 and from the
            // edge middle out.
            float towardEdge = 1f - Mathf.SmoothStep(0.80f, 1.0f, d);
            return new Color(1f, 1f, 1f, fromRing * towardEdge);
        });
        return vignetteTex;
    }
    static Texture2D DiscTex()
    {
        if (discTex) return discTex;
        discTex = Paint("texLucanaAccretion", 64, (d, angle) =>
        {
            // A belt: a ring from the photon edge outward, and a faint inner torus riding
            // just under it. The ring is brightest on two opposite sides, and that is what
            // the rotation sells.
            float ring = Mathf.SmoothStep(0.58f, 0.68f, d)
                        * (1f - Mathf.SmoothStep(0.94f, 1.02f, d));
            // sin(2 * angle) is positive in two opposite quadrants. Squared and offset, bias runs
            // from 0.42 on the weak sides to 1.0 at 45 and 225 degrees.
            float bias = 0.42f + 0.58f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(angle * 2f)), 2f);
            float inner = Mathf.Clamp01(1f - Mathf.Abs(d - 0.70f) / 0.05f);
            float alpha = Mathf.Clamp01(ring * (0.55f + 0.45f * bias) + inner * 0.25f);
            // Bias goes into the colour as well as the alpha, so the weak sides are dimmer as well
            // as fainter.
            return new Color(bias, bias, bias, alpha);
        });
        return discTex;
    }
    /// <summary>
    /// The lensing normal: pointing outward, strongest on the photon ring, so a billboard
    /// centred on the hole bends the light from behind it around the hole.
    /// </summary>
    static Texture2D DistortionNormal()
    {
        if (distortNormal) return distortNormal;
        int s = 64;
        distortNormal = new Texture2D(s, s, TextureFormat.RGBA32, false)
        {
            name = "texLucanaHoleDistort",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp
        };
        distortNormal.filterMode = FilterMode.Bilinear;
        // Same centring as Paint, so d is 1 at the middle of each edge.
        float mid = (s - 1) * 0.5f;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                float dx = (x - mid) / mid, dy = (y - mid) / mid;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // A Gaussian on the photon ring radius of 0.78, with weight about 0.37 at 0.16
                // away.
                float weight = Mathf.Exp(-Mathf.Pow((d - 0.78f) / 0.16f, 2f));
                float nx = dx * weight, ny = dy * weight;
                // The fixed z of 0.45 limits the tilt: at the peak, d = 0.78, the normal leans
                // about 60 degrees from flat. At the centre it stays flat.
                var n = new Vector3(nx, ny, 0.45f).normalized;
                // Each component is encoded from -1..1 into 0..1, so a flat normal is (0.5, 0.5,
                // 1).
                distortNormal.SetPixel(x, y, new Color(
                    n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f));
            }
        distortNormal.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return distortNormal;
    }
    static Texture2D Paint(string name, int size, Func<float, float, Color> pixel)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = name,
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp
        };
        tex.filterMode = FilterMode.Bilinear;
        // d is 0 at the centre, 1 at the middle of each edge and about 1.41 at the corners.
        // Callers shape the alpha from it.
        float mid = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = (x - mid) / mid, dy = (y - mid) / mid;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(dy, dx);
                tex.SetPixel(x, y, pixel(d, angle));
            }
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return tex;
    }
    static Material Make(Color color, bool additive, float boost, Texture texture)
    {
        // Tried in order: the game's cloud remap shader by path, then by name, then two built-in
        // fallbacks.
        Shader shader = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
        if (!shader) shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
        if (!shader) shader = Shader.Find("Sprites/Default");
        if (!shader) shader = Shader.Find("Particles/Standard Unlit");
        if (!shader)
        {
            // Logged only once. Every call still returns null, and each getter tries again on its
            // next call.
            if (!warned)
            {
                warned = true;
                Log.Warning("Despair Paradox has no transparent shader. The aim line, cast gate, and black hole will be missing.");
            }
            return null;
        }
        Material m = new Material(shader);
        // Cloud, the only caller, replaces this name.
        m.name = additive ? "matLucanaAccretion" : "matLucanaParadoxOrb";
        m.hideFlags = HideFlags.DontSave;
        // A null texture falls back to plain white, so the tint alone sets the look.
        Texture t = texture ? texture : Texture2D.whiteTexture;
        if (m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", Texture2D.whiteTexture);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
        if (m.HasProperty("_DisableRemap")) m.SetFloat("_DisableRemap", 1f);
        m.EnableKeyword("DISABLEREMAP");
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        // Cull OFF. The display quad only ever gets viewed from one side, but the bodies are
        // 3D lobes, and a culled backfacing one reads as a hard flat rectangle exactly when
        // the camera is poking through it.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        // Boost ranges from 1 to 1.4 across the callers in this class.
        if (m.HasProperty("_Boost")) m.SetFloat("_Boost", boost);
        if (m.HasProperty("_AlphaBoost")) m.SetFloat("_AlphaBoost", 1f);
        if (m.HasProperty("_AlphaBias")) m.SetFloat("_AlphaBias", 0f);
        if (m.HasProperty("_ExternalAlpha")) m.SetFloat("_ExternalAlpha", 1f);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        // Additive adds, with no saturate, so a bright core does not flatten into grey the
        // way a lerp covers its own value; the rest blends by alpha.
        const float One = 1f, SrcAlpha = 5f, OneMinusSrcAlpha = 10f;
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", additive ? SrcAlpha : SrcAlpha);
        if (m.HasProperty("_DstBlend"))
            m.SetFloat("_DstBlend", additive ? One : OneMinusSrcAlpha);
        // Cloud overwrites this with the queue passed to it.
        m.renderQueue = additive ? 3100 : 3000;
        return m;
    }
}
