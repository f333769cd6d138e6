// Stand-in for the Unity engine's assets: text, textures, sprites, audio, fonts, materials, JSON, and AssetBundle as a zip whose entries are the assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_bytes;

        public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text)) { }
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }

        public string text { get { return WebFetch.Text(m_bytes); } }
        public byte[] bytes { get { return m_bytes; } }
    }

    public class Material : Object { }

    public class Shader : Object { }

    public class Font : Object { }

    public class AudioClip : Object
    {
        internal byte[] m_data;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    /// <summary>A texture that keeps its encoded image; nothing is decoded or drawn.</summary>
    public class Texture2D : Texture
    {
        private byte[] m_encoded = new byte[0];

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data)
        {
            m_encoded = data;
            return data.Length > 0;
        }

        public byte[] EncodeToJPG() { return m_encoded; }
        public byte[] EncodeToPNG() { return m_encoded; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture == null ? string.Empty : texture.name };
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_options); }
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), s_options); }
    }

    /// <summary>
    /// A bundle file is a zip; an asset is an entry found by its name without extension. A .spriteatlas
    /// entry lists its sprite names, one a line; a .prefab entry lists the component types of the object,
    /// one a line; an image entry is a Texture2D or a Sprite; any entry reads as a TextAsset.
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly Dictionary<string, byte[]> m_entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            using (var zip = ZipFile.OpenRead(path))
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                    using (var stream = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bundle.m_entries[entry.FullName] = ms.ToArray();
                    }
            s_loaded.Add(bundle);
            return bundle;
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var bundle in s_loaded.ToList()) bundle.Unload(unloadAllObjects);
        }

        public string[] GetAllAssetNames() { return m_entries.Keys.ToArray(); }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }

        public Object LoadAsset(string name, Type type)
        {
            var key = m_entries.Keys.FirstOrDefault(k => string.Equals(Path.GetFileNameWithoutExtension(k), name, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (key == null) return null;
            if (m_assets.TryGetValue(key + "|" + type.Name, out var cached)) return cached;
            var data = m_entries[key];
            var assetName = Path.GetFileNameWithoutExtension(key);
            Object asset = null;
            if (type == typeof(TextAsset)) asset = new TextAsset(data);
            else if (type == typeof(GameObject)) asset = Prefab(assetName, WebFetch.Text(data));
            else if (type == typeof(U2D.SpriteAtlas)) asset = new U2D.SpriteAtlas(assetName, WebFetch.Text(data).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
            else if (type == typeof(Sprite) || type == typeof(Texture2D))
            {
                var tex = new Texture2D(0, 0) { name = assetName };
                tex.LoadImage(data);
                asset = type == typeof(Texture2D) ? (Object)tex : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(AudioClip)) asset = new AudioClip { m_data = data };
            else if (typeof(Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null) asset = (Object)Activator.CreateInstance(type);
            if (asset == null) return null;
            asset.name = assetName;
            m_assets[key + "|" + type.Name] = asset;
            return asset;
        }

        // A prefab asset is an object outside the scene; Instantiate makes a live copy.
        private static GameObject Prefab(string name, string componentTypes)
        {
            var go = new GameObject(name);
            Engine.s_roots.Remove(go);
            go.m_prefab = true;
            foreach (var typeName in componentTypes.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                if (type == null) Debug.LogError("The prefab " + name + " names an unknown component " + typeName);
                else go.AddComponent(type);
            }
            return go;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in m_assets.Values) Destroy(asset);
            m_assets.Clear();
            s_loaded.Remove(this);
            m_destroyed = true;
        }
    }
}
