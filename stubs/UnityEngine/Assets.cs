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
        /// <summary>
        /// Holds the file bytes undecoded; there is no length, channel or sample data as on Unity's
        /// AudioClip.
        /// </summary>
        internal byte[] m_data;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    /// <summary>A texture that keeps the bytes it is given; LoadImage takes the size from a PNG or JPEG header; nothing is decoded or drawn.</summary>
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
            m_encoded = data ?? new byte[0];
            if (!ImageSize(m_encoded, out var w, out var h)) return false;
            width = w;
            height = h;
            return true;
        }

        /// <summary>
        /// Returns the bytes LoadImage was given, unconverted. So a loaded PNG comes back as PNG
        /// bytes from EncodeToJPG, and a texture that was never loaded gives an empty array; Unity
        /// encodes the pixels.
        /// </summary>
        public byte[] EncodeToJPG() { return m_encoded; }
        public byte[] EncodeToPNG() { return m_encoded; }

        private static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return true;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            // JPEG: walk the segments to a start-of-frame marker (C0..CF, except DHT C4, JPG C8 and DAC CC).
            for (int i = 2; i + 9 < d.Length && d[i] == 0xFF; i += 2 + (d[i + 2] << 8 | d[i + 3]))
            {
                byte m = d[i + 1];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return true;
                }
            }
            return false;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is dropped; Unity keeps it as the depth buffer's bit count.
        /// </summary>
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
        /// <summary>
        /// Public properties are written too and private [SerializeField] fields are not, unlike
        /// Unity's JsonUtility, which serializes only fields.
        /// </summary>
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_options); }
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), s_options); }
    }

    /// <summary>
    /// A bundle file is a zip; an asset is an entry found by its name without extension, of the type its
    /// extension gives (see s_kinds). A .spriteatlas entry lists its sprite names, one a line; a .prefab
    /// entry lists the component types of the object, one a line, and "child/path: Type, Type" for a child.
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private static readonly string[] s_images = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".bmp" };
        private static readonly (Type type, string[] exts)[] s_kinds =
        {
            (typeof(U2D.SpriteAtlas), new[] { ".spriteatlas" }),
            (typeof(GameObject), new[] { ".prefab" }),
            (typeof(Texture2D), s_images),
            (typeof(Sprite), s_images),
            (typeof(AudioClip), new[] { ".wav", ".mp3", ".ogg", ".aif", ".aiff" }),
            (typeof(Font), new[] { ".ttf", ".otf", ".fontsettings" }),
            (typeof(Material), new[] { ".mat" }),
            (typeof(Shader), new[] { ".shader" }),
            (typeof(TextAsset), new[] { ".txt", ".bytes", ".lua", ".json", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt", "" }),
        };
        private readonly Dictionary<string, byte[]> m_entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        private string m_path;

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path), m_path = Path.GetFullPath(path) };
            if (s_loaded.Any(b => b.m_path == bundle.m_path))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                    foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                        using (var stream = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            bundle.m_entries[entry.FullName] = ms.ToArray();
                        }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var bundle in s_loaded.ToList()) bundle.Unload(unloadAllObjects);
        }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }

        /// <summary>The first entry of that name whose extension makes an asset of the type; null when none.</summary>
        public Object LoadAsset(string name, Type type)
        {
            foreach (var key in m_entries.Keys.Where(k => string.Equals(Path.GetFileNameWithoutExtension(k), name, StringComparison.OrdinalIgnoreCase)
                                                         || string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
            {
                var ext = Path.GetExtension(key).ToLowerInvariant();
                var kind = s_kinds.FirstOrDefault(k => k.exts.Contains(ext) && type.IsAssignableFrom(k.type)).type;
                if (kind == null) continue;
                if (!m_assets.TryGetValue(key + "|" + kind.Name, out var asset))
                {
                    asset = Create(kind, Path.GetFileNameWithoutExtension(key), m_entries[key]);
                    m_assets[key + "|" + kind.Name] = asset;
                }
                return asset;
            }
            return null;
        }

        private static Object Create(Type kind, string name, byte[] data)
        {
            Object asset;
            if (kind == typeof(TextAsset)) asset = new TextAsset(data);
            else if (kind == typeof(GameObject)) asset = Prefab(name, WebFetch.Text(data));
            else if (kind == typeof(U2D.SpriteAtlas)) asset = new U2D.SpriteAtlas(name, Lines(WebFetch.Text(data)));
            else if (kind == typeof(AudioClip)) asset = new AudioClip { m_data = data };
            else if (kind == typeof(Texture2D) || kind == typeof(Sprite))
            {
                var tex = new Texture2D(0, 0) { name = name };
                tex.LoadImage(data);
                asset = kind == typeof(Texture2D) ? tex : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            else asset = (Object)Activator.CreateInstance(kind);
            asset.name = name;
            return asset;
        }

        private static IEnumerable<string> Lines(string text) { return text.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0); }

        // A prefab asset is an object outside the scene; Instantiate makes a live copy.
        private static GameObject Prefab(string name, string description)
        {
            var go = new GameObject(name);
            Engine.s_roots.Remove(go);
            go.m_prefab = true;
            foreach (var line in Lines(description))
            {
                var target = go.transform;
                var types = line;
                int colon = line.IndexOf(':');
                if (colon >= 0)
                {
                    foreach (var part in line.Substring(0, colon).Trim().Split('/'))
                    {
                        var child = target.Find(part);
                        if (child == null)
                        {
                            child = new GameObject(part).transform;
                            child.SetParent(target, false);
                        }
                        target = child;
                    }
                    types = line.Substring(colon + 1);
                }
                // Components get their default field values; a real prefab restores the values
                // saved with it.
                foreach (var typeName in types.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
                {
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                    if (type == null) Debug.LogError("The prefab " + name + " names an unknown component " + typeName);
                    else target.gameObject.AddComponent(type);
                }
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
