// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): plain holders of settings, meshes and pixels, no drawing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }
    public enum PrimitiveType { Sphere }

    public sealed class Shader : Object
    {
        // Stock shaders by name, with the properties each declares (what HasProperty answers).
        private static readonly Dictionary<string, string> stock = new Dictionary<string, string>
        {
            ["Standard"] = "_Color _MainTex _BumpMap _EmissionMap _EmissionColor",
            ["Sprites/Default"] = "_Color _MainTex",
            ["Particles/Standard Unlit"] = "_Color _MainTex _Cull _SrcBlend _DstBlend _ZWrite",
            ["Hidden/Internal-Colored"] = "_Color _Cull _SrcBlend _DstBlend _ZWrite _ZTest",
            ["Hopoo Games/Deferred/Standard"] = "_Color _MainTex _BumpMap _EmTex _EmColor _EmPower _SpecularStrength _SpecularExponent _Cull",
            ["Hopoo Games/FX/Cloud Remap"] = "_TintColor _MainTex _RemapTex _MaskTex _Cull _SrcBlend _DstBlend _ZWrite _ZTest _InvFade _Boost _AlphaBoost _AlphaBias _DisableRemap _ExternalAlpha _CutoffScroll _RimColor _RimPower _FresnelOn _FresnelPower",
            ["Hopoo Games/FX/Distortion"] = "_BumpMap _MaskTex _Magnitude _Cull",
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal HashSet<string> properties = new HashSet<string>();

        /// <summary>
        /// Only the names in the table above are found; any other name gives null, whereas Unity
        /// finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !stock.TryGetValue(name, out string declared))
            {
                return null;
            }
            if (!found.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader { name = name, properties = new HashSet<string>(declared.Split(' ')) };
                found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        protected internal override Object CloneObject() => new Material(this);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex.scale", Vector2.one); set => values["_MainTex.scale"] = value; }

        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        /// <summary>
        /// An unset colour reads as white and an unset float as 0 here, whereas Unity returns the
        /// shader's declared default.
        /// </summary>
        public Color GetColor(string name) => Get(name, Color.white);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out object value) && value is T typed ? typed : fallback;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class RenderTexture : Texture
    {
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;
        public TextureFormat format;

        /// <summary>
        /// mipChain is ignored: this stub keeps no mipmaps, while Unity builds them when the
        /// argument is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.format = format;
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        protected internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG header; the pixels stay blank (no decoding).
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is accepted here; JPG data returns false, although Unity also loads
            // JPG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
            {
                return false;
            }
            texture.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pixelsPerUnit is ignored, while Unity uses it to size the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
        }
    }

    public sealed class Mesh : Object
    {
        internal List<string> blendShapes = new List<string>();
        /// <summary>
        /// These are plain fields, so editing an array in place changes the mesh. In Unity, reading
        /// vertices returns a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int index) => blendShapes[index];
        public int GetBlendShapeIndex(string name) => blendShapes.IndexOf(name);

        public void RecalculateBounds() => bounds = Enclose(vertices);

        // The axis-aligned box around the points.
        internal static Bounds Enclose(IList<Vector3> points)
        {
            if (points.Count == 0)
            {
                return default;
            }
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        // Normals only matter for drawing.
        public void RecalculateNormals()
        {
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;
        private MaterialPropertyBlock block;
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        // A clone makes its own instances again on first read of material(s).
        protected internal override void OnCloned() => instanced = false;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }
                shared[0] = value;
                instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = (Material[])value.Clone();
                instanced = false;
            }
        }

        // Like Unity, the first read makes per-renderer copies of the shared materials.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    for (int i = 0; i < shared.Length; i++)
                    {
                        if (shared[i])
                        {
                            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                        }
                    }
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get => materials.Length > 0 ? shared[0] : null;
            set => sharedMaterial = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values = block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(block.values);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null ? null : new MaterialPropertyBlock { values = new Dictionary<string, object>(properties.values) };
        }

        // World box of the mesh's bounds (MeshFilter or skinned mesh); a point at the position without one.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    corners[i] = transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                }
                return Mesh.Enclose(corners);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = new float[0];
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length)
            {
                Array.Resize(ref weights, index + 1);
            }
            weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve();
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public bool useWorldSpace = true;
        public bool loop;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int numCapVertices;
        public int numCornerVertices;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];

        public void SetPositions(Vector3[] points)
        {
            Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve();
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public Gradient colorGradient = new Gradient();
        public bool emitting = true;
        public LineAlignment alignment;
        public int numCapVertices;
        public int numCornerVertices;

        public void Clear()
        {
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float aspect = 16f / 9f;
        public RenderTexture targetTexture;

        // The first enabled camera tagged MainCamera.
        public static Camera main => Array.Find(allCameras, c => c.gameObject.tag == "MainCamera");

        public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled);
    }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh has no vertices or triangles, unlike Unity's built-in sphere, so its bounds
            // stay zero-sized.
            var mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<SphereCollider>().radius = 0.5f;
            return go;
        }
    }
}
