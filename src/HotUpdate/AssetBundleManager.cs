/*
 * Loads asset bundles and assets from them, choosing per bundle between the copy under streaming
 * assets and a downloaded copy in the external store folder. UseExternalStoreResource reads the
 * store's version manifest and marks which downloaded bundles can be used. LoadAB resolves a
 * bundle name to a file path and caches the opened bundle under that path in loadedABs. LoadABObj
 * turns an asset path into a bundle name and an asset name, drops a cached package copy when an
 * updated copy exists, and loads the asset by type. Lua sources are located through a
 * name-to-folder table read from the lua/luaKV text asset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.Networking;

using XLua;

namespace HotUpdate
{
    [LuaCallCSharp(GenFlag.No)]
    public static class AssetBundleManager
    {
        /// <summary>
        /// Selects the type LoadABObj passes to LoadAsset. Res_Prefab, Res_UIMenu and any other
        /// value load a GameObject. Res_Atlas and Res_UIMenu also use the whole path as the bundle
        /// name.
        /// </summary>
        public enum ABRes_Type
        {
            Res_Prefab = 1,
            Res_UIMenu = 2,
            Res_Atlas = 3,
            Res_Text = 4,
            Res_Mat = 5,
            Res_Shader = 6,
            Res_AudioClip = 7,
            Res_Font = 8,
        }
        static bool m_useExternalStore = false; //是否外部资源
        /// <summary>
        /// Stays null until UseExternalStoreResource downloads a manifest successfully. Until then,
        /// LoadAB reads every bundle from streaming assets.
        /// </summary>
        static Manifest manifest = null;
        static Dictionary<string,string>allLUAAB = new Dictionary<string, string>();

        /// <summary>
        /// Maps a lua file name to its folder prefix. It is built lazily and set back to null by
        /// ClearLuaKv, so the next lookup reads it again.
        /// </summary>
        static Dictionary<string,string> luaFileKvs;

        static bool loadedMustAB = false;
        public static void UsePackageResource()
        {
            m_useExternalStore = false;
        }

        public static IEnumerator UseExternalStoreResource()
        {
            // The flag is cleared first, so a failed download leaves bundles loading from the
            // package.
            m_useExternalStore = false;

            string url = HotUpdateConfig.Instance.externalStorePathUrl + "/autoUpdate/" + HotUpdateConfig.versionConfigFileName;

            WWW www = new WWW(url);

            yield return www;
            
            if (string.IsNullOrEmpty(www.error))
            {
                m_useExternalStore = true;
                manifest = new Manifest();
                manifest.LoadFromString(www.text);
                
                www.Dispose();
                
            }
            else
            {
                m_useExternalStore = false;
                www.Dispose();
                yield break;
            }
        
            // Only bundles that are on disk in autoUpdate and listed in the manifest (matched by
            // GetABFileId) get valid set; content is given their store URL.
            string[] fileNames = Directory.GetFiles(HotUpdateConfig.Instance.externalStorePath + "/autoUpdate", "*" + HotUpdateConfig.ABExtention);

            foreach (var fileName in fileNames)
            {
                AssetBundleInfo info;
                var id = AssetBundleHotUpdateManager.Instance.GetABFileId(fileName);
                manifest.fileMap.TryGetValue(id, out info);

                if (info != null)
                {
                    info.valid = true;
                    var path = HotUpdateConfig.Instance.externalStorePathUrl + "/autoUpdate/" + info.bundleName;

                    info.content = path;
                }
            }
        }
        public static string LoadLuaFile(string fileName)
        {
            // This script is read straight from streaming assets, without the luaKV map or any
            // bundle.
            if(fileName == "AutoUpdateInit")
            {
                //load files before game start
                var path = Application.streamingAssetsPath + "/lua/"+ fileName+".bytes";
                UnityWebRequest uwr = UnityWebRequest.Get(path);
                uwr.SendWebRequest();


                
                // Blocks the calling thread until the request finishes or reports an error.
                while (!uwr.isDone && string.IsNullOrEmpty(uwr.error))
                {
                }

                var text = uwr.downloadHandler.text;
                uwr.Dispose();
                return text;
            }

            //需要确定lua文件属于哪一个文件            
            string abname = GetRealLuaABName(fileName);
            
            TextAsset textObj = LoadABObj(abname, ABRes_Type.Res_Text) as TextAsset;

            
            return textObj.text;
        }
        
        /// <summary>
        /// Builds the lua asset path from the mapped folder. The folder value is joined directly,
        /// so it carries its own trailing slash. For example, Foo mapped to game/ gives
        /// lua/game/Foo, which LoadABObj splits into bundle lua.game plus ABExtention and asset
        /// Foo. A name missing from the map throws KeyNotFoundException.
        /// </summary>
        private static string GetRealLuaABName(string fileName)
        {
            //处理映射kv
            if(luaFileKvs == null)
            {
                luaFileKvs = new Dictionary<string, string>();
                ParseLuaKv();
            }
            var folderName = luaFileKvs[fileName];
            
            return "lua/"+folderName+fileName;
        }


        /// <summary>
        /// The text has the form name-folder;name-folder. Pieces that do not split into exactly two
        /// parts are skipped, and a repeated name throws on Add.
        /// </summary>
        private static void ParseLuaKv()
        {
            TextAsset textObj = LoadABObj( "lua/luaKV", ABRes_Type.Res_Text) as TextAsset;
            char[] splitKey = new char[1]{';'};
            char[] splitKv = new char[1]{'-'};
            string[] kvs = textObj.text.Split(splitKey);
            foreach (var item in kvs)
            {
                var kv = item.Split(splitKv);
                if(kv.Length == 2)
                {
                    luaFileKvs.Add(kv[0],kv[1]);
                }
            }
        }
        private static void ClearLuaKv()
        {
            if(luaFileKvs != null)
            {
                luaFileKvs.Clear();
                luaFileKvs = null;
            }
        }

        /// <summary>
        /// Searches the main atlas and then the extension atlas; the first match wins, and null is
        /// returned when neither bundle holds the sprite.
        /// </summary>
        public static Sprite GetRestaurantSprite(string name)
        {
            string[] abNames = new string[2]{
            "spriteatlas.restaurant_main.ab",
            "spriteatlas.restaurant_ext.ab"
            };

            string[] atlasNames  = new string[2]{"Restaurant_Main","Restaurant_Ext"};
            
            Sprite sp = null;
            for (int i = 0; i < abNames.Length; i++)
            {
                var abname = abNames[i];
                var ab = LoadAB(abname);
                if(ab != null)
                {
                    var atlas = ab.LoadAsset<SpriteAtlas>(atlasNames[i]);
                    if(atlas != null)
                    {
                        sp = atlas.GetSprite(name);
                        if(sp != null)
                        {
                            break;
                        }
                    }
                }
            }
            return sp;
        }

        public static Sprite GetSprite(string name)
        {
            Sprite sp = null;
            AssetBundle ab = LoadAB("abimage.testaddsplash.ab");
            if(ab != null)
            {
                sp = ab.LoadAsset<Sprite>(name);
            }
            return sp;
        }
        public static IEnumerator LoadPreEnterGameRes()
        {
            LoadMustAB();
            yield break;
        }

        /// <summary>
        /// Opens the bundles needed before the game starts and keeps them in the cache. It then
        /// clears the lua map, so the next lua lookup reads lua/luaKV again.
        /// </summary>
        public static void LoadMustAB()
        {
            loadedMustAB = true;
            LoadAB("fonts.ab");
            LoadAB("audioclips.ab");
            LoadAB("abimage.uicheckversion.ab");
            LoadAB("prefabs.uitip.ab");
            
            ClearLuaKv();
        }

        /// <summary>
        /// Keys are full file paths, so the package copy and the store copy of one bundle are
        /// separate entries.
        /// </summary>
        static Dictionary<string, AssetBundle> loadedABs = new Dictionary<string, AssetBundle>();
        static AssetBundle LoadAB(string name)
        {
            AssetBundle ab;
            // The manifest lookup uses the lower-cased name; only a valid entry in external-store
            // mode moves the path to the autoUpdate folder.
            if (manifest != null)
            {
                AssetBundleInfo assetBundle;
                manifest.fileMap.TryGetValue(name.ToLower(), out assetBundle);
                var path = Path.Combine(Application.streamingAssetsPath, name);
                if (m_useExternalStore && assetBundle != null && assetBundle.valid)
                {
                    path = Path.Combine(HotUpdateConfig.Instance.externalStorePath + "/autoUpdate", name);
                }

                if (loadedABs.ContainsKey(path))
                {
                    ab = loadedABs[path];
                }
                else
                {
                    ab = AssetBundle.LoadFromFile(path);
                    loadedABs.Add(path, ab);
                }
            }
            else
            {
                var path = Path.Combine(Application.streamingAssetsPath, name);
                if (loadedABs.ContainsKey(path))
                {
                    ab = loadedABs[path];
                }
                else
                {
                    ab = AssetBundle.LoadFromFile(path);
                    loadedABs.Add(path, ab);
                }
            }
            return ab;
        }

        
        
        /// <summary>
        /// The callback runs only when the bundle opens; otherwise it is never called.
        /// </summary>
        public static void RequestAtlas(string tag, Action<SpriteAtlas> callback)
        {
            var ab = LoadAB("spriteatlas." + tag.ToLower() + HotUpdateConfig.ABExtention);
            
            if (ab != null)
            {
                SpriteAtlas sa = ab.LoadAsset<SpriteAtlas>(tag);
                callback(sa);
            }
        }

        /// <summary>
        /// Example: prefabs/ui/Menu gives bundle prefabs.ui plus ABExtention and asset Menu. With
        /// Res_Atlas or Res_UIMenu it gives bundle prefabs.ui.menu plus ABExtention instead. The
        /// bundle name is lower-cased before loading.
        /// </summary>
        public static UnityEngine.Object LoadABObj(string path, ABRes_Type resType = ABRes_Type.Res_Prefab)
        {
            string newPath = path.Substring(0, path.LastIndexOf("/", StringComparison.Ordinal));//去掉文件名
            string tag = path.Substring(path.LastIndexOf("/", StringComparison.Ordinal) + 1);
            string abName = newPath.Replace("/", ".") + HotUpdateConfig.ABExtention;//目标文件
            if (resType == ABRes_Type.Res_Atlas || resType == ABRes_Type.Res_UIMenu)
            {
                abName = path.Replace("/", ".") + HotUpdateConfig.ABExtention;
            }

            if (m_useExternalStore)
            {
                AssetBundleInfo assetBundle;
                manifest.fileMap.TryGetValue(abName.ToLower(), out assetBundle);
                // When the store holds a valid updated bundle, the cached package copy and the
                // objects loaded from it are unloaded. The next LoadAB call then opens the store
                // file instead.
                if (assetBundle != null && assetBundle.valid)
                {
                    //如果内部也有同样的文件名 需要清理内部的
                    //确定是有效更新之后
                    //1. 检查package目录里是否同样名字的也是AssetBundle
                    var packageCopyPath = Path.Combine(Application.streamingAssetsPath, abName.ToLower());
                    if (loadedABs.ContainsKey(packageCopyPath))
                    {
                        //exist
                        var packageCopy = loadedABs[packageCopyPath];
                        //clear ab包
                        packageCopy.Unload(true);
                        loadedABs.Remove(packageCopyPath);
                    }
                }
            }
            // The lower-cased name here matches the key built as packageCopyPath above.
            AssetBundle ab = LoadAB(abName.ToLower());
            if (ab == null)
            {
                Debug.Log("Failed to load AssetBundle!");
                return null;
            }
            if (resType == ABRes_Type.Res_Atlas)
            {
                return ab.LoadAsset<SpriteAtlas>(tag);
            }
            else if (resType == ABRes_Type.Res_Text)
            {
                return ab.LoadAsset<TextAsset>(tag);
            }
            else if (resType == ABRes_Type.Res_Mat)
            {
                return ab.LoadAsset<Material>(tag);
            }
            else if (resType == ABRes_Type.Res_Shader)
            {
                return ab.LoadAsset<Shader>(tag);
            }
            else if (resType == ABRes_Type.Res_AudioClip)
            {
                return ab.LoadAsset<AudioClip>(tag);
            } else if (resType == ABRes_Type.Res_Font)
            {
                return ab.LoadAsset<Font>(tag);
            }

            return ab.LoadAsset<GameObject>(tag);
        }

        public static AudioClip LoadAudioClip(string path)
        {
            return LoadABObj(path, ABRes_Type.Res_AudioClip) as AudioClip;
        }

        /// <summary>
        /// Unloads the cached bundles with the objects loaded from them, and empties the cache.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var ab in loadedABs.Values)
                if (ab != null) ab.Unload(true);
            loadedABs.Clear();
        }
    }
}
