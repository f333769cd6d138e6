// Stand-in for UnityEngine.U2D and UnityEngine.SceneManagement: sprite atlases with late binding, and scene loading.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly Dictionary<string, Sprite> m_sprites = new Dictionary<string, Sprite>();

        internal SpriteAtlas(string name, IEnumerable<string> spriteNames)
        {
            this.name = name;
            foreach (var s in spriteNames) m_sprites[s] = Sprite.Create(null, new Rect(), new Vector2(0.5f, 0.5f));
            foreach (var pair in m_sprites) pair.Value.name = pair.Key;
        }

        public Sprite GetSprite(string name)
        {
            return m_sprites.TryGetValue(name, out var sprite) ? sprite : null;
        }
    }

    public static class SpriteAtlasManager
    {
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;

        /// <summary>The host's side: asks for the atlas of a tag as a sprite that uses it would; null when none is given.</summary>
        public static SpriteAtlas Request(string tag)
        {
            SpriteAtlas given = null;
            atlasRequested?.Invoke(tag, atlas => given = atlas);
            return given;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene s_active = new Scene { name = "boot" };

        public static Scene GetActiveScene() { return s_active; }

        /// <summary>Scenes are not part of this project: loading one replaces the current scene's objects with its (empty) content.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var root in Engine.SceneRoots().ToList()) Object.Destroy(root);
            s_active = new Scene { name = sceneName };
        }
    }
}
