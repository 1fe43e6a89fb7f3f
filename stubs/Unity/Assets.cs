// Stand-in for Unity's asset loading (UnityEngine.AssetBundle, UnityEngine.AddressableAssets): the placeholder bundle is a text file describing blank models, textures and clips, built into objects on load.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Format of the placeholder bundle: see the comment at the top of src/lucanabundle.
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, int[]> textures = new Dictionary<string, int[]>();
        private readonly Dictionary<string, float> clips = new Dictionary<string, float>();
        private readonly Dictionary<string, List<string>> parts = new Dictionary<string, List<string>>();
        private readonly HashSet<string> models = new HashSet<string>();
        private readonly Dictionary<string, string[]> modelComponents = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private string[] layers = { "Base Layer" };
        private string[] states = new string[0];

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            List<string> body = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].TrimEnd();
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                if (line[0] == ' ')
                {
                    body.Add(line);
                    continue;
                }
                string[] t = line.Split(' ', 2);
                string rest = t.Length > 1 ? t[1] : "";
                string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    case "texture":
                        for (int i = 2; i < words.Length; i++)
                        {
                            bundle.textures[words[i]] = new[] { int.Parse(words[0]), int.Parse(words[1]) };
                        }
                        break;
                    case "clip":
                        for (int i = 1; i < words.Length; i++)
                        {
                            bundle.clips[words[i]] = float.Parse(words[0], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    case "layers":
                        bundle.layers = rest.Split('|');
                        break;
                    case "states":
                        bundle.states = rest.Split('|');
                        break;
                    case "part":
                    case "model":
                        body = bundle.parts[words[0]] = new List<string>();
                        if (t[0] == "model")
                        {
                            bundle.models.Add(words[0]);
                            bundle.modelComponents[words[0]] = words[1..];
                        }
                        break;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        // The asset of that name as the asked type (built once, again if destroyed), or null.
        public Object LoadAsset(string name, Type type)
        {
            string kind = models.Contains(name) ? "model" : textures.ContainsKey(name) ? (type == typeof(Sprite) ? "sprite" : "texture")
                : clips.ContainsKey(name) ? "clip" : null;
            if (kind == null)
            {
                return null;
            }
            if (!loaded.TryGetValue(name + kind, out Object asset) || !asset)
            {
                var texture = kind == "sprite" ? LoadAsset<Texture2D>(name) : null;
                asset = kind == "model" ? BuildModel(name)
                    : kind == "texture" ? new Texture2D(textures[name][0], textures[name][1]) { name = name }
                    : kind == "sprite" ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f))
                    : new AudioClip { name = name, samples = (int)(clips[name] * 44100f) };
                loaded[name + kind] = asset;
            }
            return type.IsInstanceOfType(asset) ? asset : null;
        }

        // Expands +part lines, then builds the hierarchy as a prefab (no lifecycle until instantiated).
        private void Expand(string part, int depth, List<(int depth, string[] words)> into)
        {
            foreach (string line in parts[part])
            {
                int indent = line.Length - line.TrimStart().Length;
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0][0] == '+')
                {
                    Expand(words[0].Substring(1), depth + indent - 1, into);
                }
                else
                {
                    into.Add((depth + indent, words));
                }
            }
        }

        private GameObject BuildModel(string model)
        {
            var root = new GameObject(model) { isPrefab = true };
            var avatar = new Avatar { name = model + "Avatar", isValid = true };
            var located = new List<RoR2.ChildLocator.NameTransformPair>();
            var stack = new List<Transform> { root.transform };
            var lines = new List<(int depth, string[] words)>();
            Expand(model, 0, lines);
            foreach (var (depth, w) in lines)
            {
                var go = new GameObject(w[0]);
                stack.RemoveRange(depth, stack.Count - depth);
                go.transform.SetParent(stack[depth - 1], false);
                stack.Add(go.transform);
                go.transform.localPosition = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                string material = w[0];
                var shapes = new List<string>();
                for (int i = 4; i < w.Length; i++)
                {
                    if (w[i] == "h")
                    {
                        avatar.human[Enum.Parse<HumanBodyBones>(w[0])] = w[0];
                        avatar.skeleton[w[0]] = new SkeletonBone { name = w[0], position = go.transform.localPosition, rotation = Quaternion.identity, scale = Vector3.one };
                    }
                    else if (w[i] == "c")
                    {
                        located.Add(new RoR2.ChildLocator.NameTransformPair { name = w[0], transform = go.transform });
                    }
                    else if (w[i].StartsWith("m="))
                    {
                        material = w[i].Substring(2);
                    }
                    else if (w[i].StartsWith("s="))
                    {
                        shapes.AddRange(w[i].Substring(2).Split(','));
                    }
                }
                if (Array.IndexOf(w, "r") >= 0)
                {
                    var renderer = go.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = new Mesh { name = w[0], blendShapes = shapes };
                    renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
                }
            }
            var animator = root.AddComponent<Animator>();
            animator.layerNames = layers;
            animator.stateNames = new HashSet<string>(states);
            animator.avatar = avatar;
            foreach (string component in modelComponents[model])
            {
                root.AddComponent(Type.GetType("RoR2." + component, true));
            }
            if (located.Count > 0)
            {
                root.AddComponent<RoR2.ChildLocator>().transformPairs = located.ToArray();
            }
            return root;
        }

        private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public T WaitForCompletion() => Result;
    }

    // The stock addressable assets the project loads: a blank ScriptableObject or a prefab holding a ParticleSystem.
    public static class Addressables
    {
        private static readonly string[] keys =
        {
            "RoR2/Base/Bandit2/skinBandit2Alt.asset",
            "RoR2/DLC1/VoidMegaCrab/VoidMegaCrabDeathBombExplosion.prefab",
            "RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab",
            "RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab",
            "RoR2/Base/Nullifier/NullifierExplosion.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab",
        };
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string path = key as string;
            if (Array.IndexOf(keys, path) < 0)
            {
                // A key not in the list, or a key that is not a string, gives a handle whose
                // Result is default here, while Addressables reports a failed operation for an
                // unknown key.
                return default;
            }
            if (!loaded.TryGetValue(path, out Object asset) || !asset)
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (typeof(T) == typeof(GameObject))
                {
                    var prefab = new GameObject(name) { isPrefab = true };
                    prefab.AddComponent<ParticleSystem>();
                    asset = prefab;
                }
                else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                {
                    asset = ScriptableObject.CreateInstance(typeof(T));
                    asset.name = name;
                    if (asset is RoR2.SkinDef skin)
                    {
                        // A skin's blank icon.
                        skin.icon = Sprite.Create(new Texture2D(128, 128) { name = "texBandit2SkinAltIcon" }, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
                    }
                }
                loaded[path] = asset;
            }
            return new AsyncOperationHandle<T> { Result = asset is T typed ? typed : default };
        }
    }
}
