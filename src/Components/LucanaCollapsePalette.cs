/*
 * Holds one colour scheme for a collapse effect and bakes its five-colour ramp into a small
 * gradient texture on demand. The two static presets are shared instances, so every user of a
 * preset also shares its cached ramp texture. Ramp fills the texture once and returns that same
 * object on later calls while it still exists.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    [System.Serializable]
    public class LucanaCollapsePalette
    {
        public Color implosion;
        public Color shell;
        public Color core;
        public Color ring;
        public Color light;
        public Color inwardA;
        public Color inwardB;
        public Color sparkA;
        public Color sparkB;
        public Color fillA;
        public Color fillB;
        public Color blastDarkA;
        public Color blastDarkB;
        public Color blastBrightA;
        public Color blastBrightB;
        public Color blastLight;
        public Color[] ramp;
        public string rampName;

        /// <summary>
        /// Shared preset. The ramp array must hold at least five colours, because Ramp reads
        /// indices up to 4.
        /// </summary>
        public static readonly LucanaCollapsePalette Chaos = new LucanaCollapsePalette
        {
            implosion = new Color(0.07f, 0.01f, 0.10f), shell = new Color(0.10f, 0.01f, 0.16f),
            core = new Color(0.95f, 0.78f, 1.00f), ring = new Color(0.90f, 0.20f, 0.75f), light = new Color(0.72f, 0.35f, 1.00f),
            inwardA = new Color(0.28f, 0.04f, 0.42f, 0.85f), inwardB = new Color(0.05f, 0.00f, 0.08f, 0.75f),
            sparkA = new Color(0.95f, 0.80f, 1.00f, 1.00f), sparkB = new Color(0.70f, 0.25f, 1.00f, 0.90f),
            fillA = new Color(0.08f, 0.01f, 0.12f, 0.80f), fillB = new Color(0.55f, 0.08f, 0.85f, 0.70f),
            blastDarkA = new Color(0.30f, 0.06f, 0.50f, 1.00f), blastDarkB = new Color(0.90f, 0.20f, 0.65f, 1.00f),
            blastBrightA = new Color(1.00f, 0.45f, 0.85f, 1.00f), blastBrightB = new Color(1.00f, 0.88f, 0.40f, 1.00f),
            blastLight = new Color(1.00f, 0.40f, 0.85f),
            ramp = new Color[]
            {
                new Color(0.02f, 0.02f, 0.12f, 0f), new Color(0.08f, 0.10f, 0.50f, 0.50f),
                new Color(0.32f, 0.04f, 0.55f, 0.80f), new Color(1.00f, 0.18f, 0.64f, 1.00f),
                new Color(1.00f, 0.86f, 0.30f, 1.00f),
            },
            rampName = "texLucanaChaosRamp",
        };

        public static readonly LucanaCollapsePalette Eclipse = new LucanaCollapsePalette
        {
            implosion = new Color(0.06f, 0.01f, 0.12f), shell = new Color(0.16f, 0.03f, 0.30f),
            core = new Color(0.86f, 0.78f, 1.00f), ring = new Color(0.62f, 0.30f, 1.00f), light = new Color(0.60f, 0.38f, 1.00f),
            inwardA = new Color(0.32f, 0.05f, 0.55f, 0.85f), inwardB = new Color(0.06f, 0.01f, 0.12f, 0.75f),
            sparkA = new Color(0.92f, 0.88f, 1.00f, 1.00f), sparkB = new Color(0.62f, 0.32f, 0.95f, 0.90f),
            fillA = new Color(0.10f, 0.02f, 0.20f, 0.80f), fillB = new Color(0.42f, 0.14f, 0.80f, 0.70f),
            blastDarkA = new Color(0.22f, 0.05f, 0.42f, 1.00f), blastDarkB = new Color(0.55f, 0.25f, 0.95f, 1.00f),
            blastBrightA = new Color(0.80f, 0.65f, 1.00f, 1.00f), blastBrightB = new Color(0.95f, 0.92f, 1.00f, 1.00f),
            blastLight = new Color(0.65f, 0.40f, 1.00f),
            ramp = new Color[]
            {
                new Color(0.02f, 0.01f, 0.08f, 0f), new Color(0.12f, 0.04f, 0.32f, 0.50f),
                new Color(0.36f, 0.10f, 0.65f, 0.80f), new Color(0.70f, 0.50f, 1.00f, 1.00f),
                new Color(0.95f, 0.92f, 1.00f, 1.00f),
            },
            rampName = "texLucanaEclipseRamp",
        };

        /// <summary>
        /// Built lazily by Ramp. Unity's object bool test means a destroyed texture counts as
        /// absent and gets rebuilt.
        /// </summary>
        private Texture2D rampTexture;

        public Texture2D Ramp()
        {
            if (rampTexture) return rampTexture;
            // Texture positions of ramp[0] through ramp[4], in order. The segment search below
            // relies on them rising.
            float[] stops = { 0f, 0.25f, 0.50f, 0.78f, 1f };
            // 128 texels hold the gradient across the width, and each of the 4 rows repeats it,
            // with no mipmaps.
            rampTexture = new Texture2D(128, 4, TextureFormat.RGBA32, false);
            rampTexture.name = rampName;
            // DontSave keeps the generated texture out of saved scenes and stops unused-asset
            // unloading from destroying it.
            rampTexture.hideFlags = HideFlags.DontSave;
            // Clamp keeps samples past either end on the first or last colour instead of wrapping
            // round.
            rampTexture.wrapMode = TextureWrapMode.Clamp;
            rampTexture.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < 128; x++)
            {
                float t = x / 127f;
                // Walk to the segment whose upper stop is at or above t, capped at index 3 so
                // ramp[i + 1] stays in range. Example: x = 100 gives t ≈ 0.787, which passes 0.25,
                // 0.5 and 0.78, so i = 3 and the texel is ramp[3] blended about 3% toward ramp[4].
                int i = 0;
                while (i < stops.Length - 2 && t > stops[i + 1]) i++;
                Color color = Color.Lerp(ramp[i], ramp[i + 1], Mathf.InverseLerp(stops[i], stops[i + 1], t));
                for (int y = 0; y < 4; y++) rampTexture.SetPixel(x, y, color);
            }
            // Uploads the pixels without mipmaps and drops the CPU-side copy, so SetPixel can't
            // edit the texture afterwards.
            rampTexture.Apply(false, true);
            return rampTexture;
        }
    }
}
