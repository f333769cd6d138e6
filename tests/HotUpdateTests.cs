/*
 * Tests the game's hot update and asset loading from start to end. Each test writes bundle zips
 * and version manifests into StreamingAssets or the autoUpdate download folder, and maps URLs on a
 * local HTTP server. It then boots GameEngine for a few frames and compares the "check version"
 * states printed by the Lua callback, joined by "|", with the expected sequence. The constructor
 * resets the test game and AssetBundleManager's caches before each test, and Dispose puts back
 * every package file changed through Package and clears the caches again. The last tests run Lua
 * require through an encrypted bundle and call HttpMsg from a new LuaEnv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HotUpdate;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;
using ResType = HotUpdate.AssetBundleManager.ABRes_Type;

/// <summary>Hot update, asset bundles and HTTP against a local server; the package's files are made in StreamingAssets and removed after.</summary>
public class HotUpdateTests : IDisposable
{
    /// <summary>
    /// Server folder for resource version 64, which Gate announces by default; the tests that leave
    /// Application.platform alone map their manifest and bundles here.
    /// </summary>
    private const string Download = "https://download.game.example/Android/64/";
    /// <summary>
    /// Download folder that Downloaded fills and the md5 and cleanup tests inspect.
    /// </summary>
    private static readonly string AutoUpdate = Application.persistentDataPath + "/autoUpdate";
    private readonly LocalHttpServer m_server;
    /// <summary>
    /// Full path to the bytes the file had before the test first changed it, or null where there
    /// was no file; Dispose writes each back or deletes it.
    /// </summary>
    private readonly Dictionary<string, byte[]> m_packageFiles = new Dictionary<string, byte[]>();

    public HotUpdateTests()
    {
        TestGame.Reset();
        AssetBundleManager.ClearAll();
        AssetBundleManager.UsePackageResource();
        m_server = new LocalHttpServer().AsProxy();
    }

    public void Dispose()
    {
        m_server.Dispose();
        foreach (var (file, shipped) in m_packageFiles)
            if (shipped == null) File.Delete(file);
            else File.WriteAllBytes(file, shipped);
        AssetBundleManager.ClearAll();
    }

    /// <summary>
    /// Byte-array content is written as is; any other content must be a string and is stored as
    /// UTF-8. The archive is created with leaveOpen true, so the stream stays usable once disposing
    /// the archive has written the zip's end, and ToArray must come after that.
    /// </summary>
    private static byte[] Zip(params (string name, object content)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
                using (var s = zip.CreateEntry(name).Open())
                    s.Write(content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
        return ms.ToArray();
    }

    /// <summary>
    /// Lists each file with its lowercase hex MD5, e.g. Manifest(64) gives &lt;files
    /// resourceVersion="64"&gt;&lt;/files&gt;, and a matching MD5 is what lets a bundle be skipped
    /// or kept.
    /// </summary>
    private static string Manifest(int version, params (string name, byte[] data)[] files)
    {
        return "<files resourceVersion=\"" + version + "\">" + string.Concat(files.Select(f =>
            "<file><bundleName>" + f.name + "</bundleName><md5>" + Convert.ToHexStringLower(MD5.HashData(f.data)) + "</md5></file>")) + "</files>";
    }

    /// <summary>
    /// With the default minEngine of 11 the check goes on, while 12 yields engineUpdate; a nonzero
    /// maintain yields serverMaintain with that timestamp.
    /// </summary>
    private void Gate(int minEngine = 11, int maintain = 0, string address = "", int version = 64)
    {
        m_server.Map("https://download.game.example/version_new.json", "{\"maintenanceTimeStamp\":" + maintain + ",\"gameServerAddressV6\":\"" + address +
            "\",\"GooglePlay\":{\"resourceVersion\":" + version + ",\"minEngineVersion\":" + minEngine + "}}");
    }

    /// <summary>Puts a file in the package, or takes it out (null); the shipped files come back after the test.</summary>
    private void Package(string name, object content)
    {
        var path = Path.Combine(Application.streamingAssetsPath, name);
        // TryAdd keeps only the first snapshot, so calling Package twice on one file still
        // restores the shipped bytes, not the test's earlier content.
        m_packageFiles.TryAdd(path, File.Exists(path) ? File.ReadAllBytes(path) : null);
        if (content == null) File.Delete(path);
        else File.WriteAllBytes(path, content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
    }

    private static void Downloaded(string name, object content)
    {
        Directory.CreateDirectory(AutoUpdate);
        // Stands for files left by an earlier update; these are not recorded in m_packageFiles.
        File.WriteAllBytes(Path.Combine(AutoUpdate, name), content as byte[] ?? Encoding.UTF8.GetBytes((string)content));
    }

    /// <summary>Boots the game (AutoUpdateInit calls BeginCheckVersion) and returns the states its Lua callback printed.</summary>
    private static string Boot()
    {
        // Adding the component starts the boot, and ten frames give the version check time to
        // reach its final state.
        new GameObject("GameEngine").AddComponent<GameEngine>();
        TestGame.Frames(10);
        const string prefix = "LUA: check version:\t";
        // Only prefixed lines are states; Lua's print puts tabs between the state and its
        // arguments, e.g. "downLoadFile\t1\t2".
        lock (TestGame.Log) return string.Join("|", TestGame.Log.Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)));
    }

    /// <summary>
    /// The path names bundle and asset, e.g. "cfg/data" reads data.txt from cfg.ab.
    /// </summary>
    private static string Text(string path) { return ((TextAsset)AssetBundleManager.LoadABObj(path, ResType.Res_Text)).text; }

    [Theory]
    [InlineData(RuntimePlatform.WindowsEditor, "Android")]
    [InlineData(RuntimePlatform.OSXPlayer, "StandaloneOSX")]
    public void UpdateDownloadsTheChangedBundleAndThenUsesIt(RuntimePlatform platform, string folder)
    {
        // The platform picks the server folder, e.g. OSXPlayer fetches from StandaloneOSX/64.
        Application.platform = platform;
        string download = "https://download.game.example/" + folder + "/64/";
        byte[] oldCfg = Zip(("data.txt", "old")), newCfg = Zip(("data.txt", "new")), same = Zip(("item.txt", "package"));
        Package("version.xml", Manifest(63, ("cfg.ab", oldCfg), ("same.ab", same)));
        Package("cfg.ab", oldCfg);
        Package("same.ab", same);
        Gate(address: "10.0.0.7:9001");
        // Only cfg.ab's MD5 differs between the manifests, so only it is served and the state
        // reads downLoadFile 1 of 1, while same.ab keeps coming from the package.
        m_server.Map(download + "version.xml", Manifest(64, ("cfg.ab", newCfg), ("same.ab", same)));
        m_server.Map(download + "cfg.ab", newCfg);
        Assert.Equal("old", Text("cfg/data"));

        Assert.Equal("redirectServerAddress\t10.0.0.7\t9001|downLoadFile\t1\t1|done", Boot());
        Assert.Equal("new", Text("cfg/data"));
        Assert.Equal("package", Text("same/item"));
    }

    [Theory]
    [InlineData(12, 0, true, true, "engineUpdate\thttps://play.google.com/store/apps/details?id=com.example.game")]
    [InlineData(11, 1700000000, true, true, "serverMaintain\t1700000000")]
    [InlineData(11, 0, false, true, "localFileError")]
    [InlineData(11, 0, true, false, "netError")]
    [InlineData(11, 0, true, true, "downLoadFile\t1\t2|netError")]
    public void EachStopStateReachesTheLuaCallback(int minEngine, int maintain, bool packageManifest, bool serverManifest, string states)
    {
        Package("version.xml", packageManifest ? Manifest(63, ("cfg.ab", Zip(("data.txt", "old")))) : null);
        // With both manifests present but no bundle mapped, the first of two downloads fails,
        // giving downLoadFile 1 of 2 and then netError; without a package manifest the check stops
        // at localFileError, without a server one at netError.
        if (serverManifest) m_server.Map(Download + "version.xml", Manifest(64, ("cfg.ab", Zip(("data.txt", "new"))), ("more.ab", Zip(("m.txt", "new")))));
        Gate(minEngine, maintain);
        Assert.Equal(states, Boot());
    }

    [Fact]
    public void TheShippedPackageTakesEveryBundleOfANewerServerAndALuaErrorEndsOnlyItsCheck()
    {
        byte[] a = Zip(("data.txt", "a")), b = Zip(("item.txt", "b"));
        // No package files are written, so the check compares against the package as shipped, and
        // both server bundles are fetched, 1 of 2 and then 2 of 2.
        Gate();
        m_server.Map(Download + "version.xml", Manifest(64, ("a.ab", a), ("b.ab", b)));
        m_server.Map(Download + "a.ab", a);
        m_server.Map(Download + "b.ab", b);
        Assert.Equal("downLoadFile\t1\t2|downLoadFile\t2\t2|done", Boot());
        Assert.Equal("b", Text("b/item"));

        // Starts a second check from Lua whose callback raises an error on "done"; the test only
        // requires that error's text in the log after the frames.
        GameEngine.GetLuaEnv().DoString(@"CS.UnityEngine.GameObject.Find('GameEngine'):GetComponent(typeof(CS.GameEngine))
            :BeginCheckVersion(function(state) if state == 'done' then error('failed after done') end end)");
        TestGame.Frames(10);
        Assert.True(TestGame.Logged("failed after done"));
    }

    [Fact]
    public void Md5CheckKeepsMatchingDownloadsAndDeletesStaleAndUnlistedOnes()
    {
        byte[] keep = Zip(("k.txt", "keep")), cfg = Zip(("data.txt", "new"));
        Package("version.xml", Manifest(63, ("cfg.ab", Zip(("data.txt", "old"))), ("keep.ab", Zip(("k.txt", "old")))));
        // Three bundles sit in the download folder, matching the checkFileMD5 count of 3: keep.ab
        // matches its MD5 and stays, cfg.ab's "stale" content fails and is fetched again, gone.ab
        // is not listed and is deleted.
        Downloaded("version.xml", Manifest(64));
        Downloaded("keep.ab", keep);
        Downloaded("cfg.ab", "stale");
        Downloaded("gone.ab", "unlisted");
        Gate();
        m_server.Map(Download + "version.xml", Manifest(64, ("cfg.ab", cfg), ("keep.ab", keep)));
        m_server.Map(Download + "cfg.ab", cfg);

        Assert.Equal("checkFileMD5\t0\t3|checkFileMD5\t1\t3|checkFileMD5\t2\t3|downLoadFile\t1\t1|done", Boot());
        Assert.False(File.Exists(AutoUpdate + "/gone.ab"));
        Assert.Equal(cfg, File.ReadAllBytes(AutoUpdate + "/cfg.ab"));
        Assert.Equal("keep", Text("keep/k"));
    }

    [Fact]
    public void PackageAsNewAsTheServerDeletesTheDownloads()
    {
        // The package already has version 64, the server's default, so the downloads, even one
        // claiming 65, are removed along with their folder and only "done" is reported.
        Package("version.xml", Manifest(64));
        Downloaded("version.xml", Manifest(65));
        Downloaded("cfg.ab", Zip(("data.txt", "new")));
        Gate();
        Assert.Equal("done", Boot());
        Assert.False(Directory.Exists(AutoUpdate));
    }

    [Fact]
    public void LuaRequireLoadsAnEncryptedModuleFromItsBundle()
    {
        var dir = Path.Combine(TestGame.DataDir, "Assets", "lua");
        Directory.CreateDirectory(dir);
        // Plain Lua source, encrypted in place by CrypyLua before it goes into the bundle.
        File.WriteAllText(dir + "/Greeter.bytes", "return { greet = function(n) return 'hello ' .. n end }");
        LuaCrypt.CrypyLua(dir);
        // In this test the entry "Greeter-game/" is what leads require('Greeter') to lua.game.ab.
        Package("lua.ab", Zip(("luaKV.txt", "Other-;Greeter-game/")));
        Package("lua.game.ab", Zip(("Greeter.bytes", File.ReadAllBytes(dir + "/Greeter.bytes"))));

        // The Lua map comes from lua.ab, so it is loaded before the boot runs require.
        AssetBundleManager.LoadMustAB();
        Boot();
        Assert.Equal("hello you", GameEngine.GetLuaEnv().DoString("return require('Greeter').greet('you')")[0]);

        // LoadMustAB drops the Lua map: a new lua.ab's entries are then found.
        Package("lua.ab", Zip(("luaKV.txt", "Greeter-game/;Extra-game/")));
        // Extra.bytes reuses Greeter's encrypted bytes, so require('Extra') returns the same greet
        // table.
        Package("lua.game.ab", Zip(("Extra.bytes", File.ReadAllBytes(dir + "/Greeter.bytes"))));
        AssetBundleManager.ClearAll();
        AssetBundleManager.LoadMustAB();
        Assert.Equal("hello me", GameEngine.GetLuaEnv().DoString("return require('Extra').greet('me')")[0]);
    }

    [Fact]
    public void AssetsAreLoadedFromTheirBundlesByType()
    {
        byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 4, 0, 0, 0, 2 };
        Package("res.ab", Zip(("hero.prefab", "UnityEngine.SpriteRenderer"), ("data.txt", "v1"), ("skin.mat", ""), ("toon.shader", ""),
            ("click.wav", "RIFF"), ("main.ttf", "")));
        Package("ui.shop.ab", Zip(("Shop.prefab", "UnityEngine.RectTransform\nTitle: UnityEngine.UI.Text")));
        Package("spriteatlas.icons.ab", Zip(("Icons.png", png), ("Icons.spriteatlas", "coin\ngem")));
        Package("spriteatlas.restaurant_main.ab", Zip(("Restaurant_Main.spriteatlas", "table\nchair")));
        Package("spriteatlas.restaurant_ext.ab", Zip(("Restaurant_Ext.spriteatlas", "chair\nlamp")));
        Package("abimage.testaddsplash.ab", Zip(("splash.png", png)));
        Boot();

        Assert.NotNull(((GameObject)AssetBundleManager.LoadABObj("res/hero")).GetComponent<SpriteRenderer>());
        Assert.NotNull(((GameObject)AssetBundleManager.LoadABObj("ui/Shop", ResType.Res_UIMenu)).transform.Find("Title").GetComponent<UnityEngine.UI.Text>());
        Assert.Equal("v1", Text("res/data"));
        Assert.IsType<Material>(AssetBundleManager.LoadABObj("res/skin", ResType.Res_Mat));
        Assert.IsType<Shader>(AssetBundleManager.LoadABObj("res/toon", ResType.Res_Shader));
        Assert.IsType<Font>(AssetBundleManager.LoadABObj("res/main", ResType.Res_Font));
        Assert.Equal("click", AssetBundleManager.LoadAudioClip("res/click").name);
        var icons = (SpriteAtlas)AssetBundleManager.LoadABObj("spriteatlas/Icons", ResType.Res_Atlas);
        // Loading the atlas makes SpriteAtlasManager.Request give back that same instance.
        Assert.Same(icons, SpriteAtlasManager.Request("Icons"));
        Assert.NotNull(icons.GetSprite("gem"));
        var main = (SpriteAtlas)AssetBundleManager.LoadABObj("spriteatlas/Restaurant_Main", ResType.Res_Atlas);
        // "chair" is in both restaurant atlases and comes from Main; "lamp" is only in Ext and is
        // still found; "sofa" is in neither and gives null.
        Assert.Same(main.GetSprite("chair"), AssetBundleManager.GetRestaurantSprite("chair"));
        Assert.Equal("lamp", AssetBundleManager.GetRestaurantSprite("lamp").name);
        Assert.Null(AssetBundleManager.GetRestaurantSprite("sofa"));
        Assert.Equal(4, AssetBundleManager.GetSprite("splash").rect.width);

        Assert.Null(AssetBundleManager.LoadABObj("missing/x", ResType.Res_Text));
        Assert.True(TestGame.Logged("Failed to load AssetBundle!"));
        // The rewritten res.ab is ignored while the loaded bundle stays cached, and is only read
        // after ClearAll.
        Package("res.ab", Zip(("data.txt", "v2")));
        Assert.Equal("v1", Text("res/data"));
        AssetBundleManager.ClearAll();
        Assert.Equal("v2", Text("res/data"));
    }

    private static void Lua(string chunk)
    {
        // Each call makes a new LuaEnv and an Http object, and the two frames let the requests
        // finish before the asserts.
        new GameObject("Http").AddComponent<HttpMsg>();
        new XLua.LuaEnv().DoString("local http = CS.UnityEngine.GameObject.Find('Http'):GetComponent(typeof(CS.HttpMsg))\n" + chunk);
        TestGame.Frames(2);
    }

    [Fact]
    public void SendMsgPostsTheBodyAsUtf8Json()
    {
        m_server.Map("http://report.game.example/log", "ok");
        // The é checks that the body leaves as UTF-8 bytes and not as Lua's byte string read
        // another way.
        Lua("http:SendMsg('http://report.game.example/log', '{\"msg\":\"héllo\"}')");
        var post = m_server.Requests.Single();
        Assert.Equal(("POST", "application/json"), (post.method, post.headers["Content-Type"]));
        Assert.Equal("{\"msg\":\"héllo\"}", Encoding.UTF8.GetString(post.body));
        // The log joins the status code and the response body "ok" with no separator.
        Assert.True(TestGame.Logged("Status Code: 200ok"));
    }

    [Fact]
    public void LoadFileSavesTheDownloadOrReportsTheError()
    {
        m_server.Map("http://cdn.game.example/pics/a.png", new byte[] { 1, 2, 3 });
        // report prints the URL on success or the error string on failure; b.png is not mapped, so
        // it logs 404 and no file is saved.
        Lua(@"local function report(ok, r) print('loaded', ok, type(r) == 'string' and r or r.url) end
            http:LoadFile('http://cdn.game.example/pics/a.png', 'pics', report)
            http:LoadFile('http://cdn.game.example/pics/b.png', 'pics', report)");
        Assert.True(TestGame.Logged("LUA: loaded\ttrue\thttp://cdn.game.example/pics/a.png"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Application.persistentDataPath + "/pics/a.png"));
        Assert.True(TestGame.Logged("LUA: loaded\tfalse\t404"));
        Assert.False(File.Exists(Application.persistentDataPath + "/pics/b.png"));
    }
}
