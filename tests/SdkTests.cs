/*
 * Each test resets the static fakes the SDK classes read (store payment and decline reason, ad
 * load error and show result, Facebook login error and session), points FB_GRAPH_DIR at a per-run
 * directory, and starts a fresh LuaEnv in GameEngine.m_luaEnv with rec and comp helpers. SDK
 * components are added to named GameObjects, fetched in Lua with comp, and their callbacks append
 * to got; Got joins those entries with spaces. Menu binds a MenuBase to a Lua table that records
 * ad results, Graph writes Graph API responses as files, and Secs advances time in 0.1 s frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BazaarPlugin;
using Facebook.Unity;
using GoogleMobileAds.Api;
using HotUpdate;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using XLua;
using Xunit;

/// <summary>Purchases, ads, Facebook and analytics, driven from Lua as the game drives them; Lua's rec(...) gathers what comes back.</summary>
public class SdkTests : IDisposable
{
    /// <summary>
    /// The tests write Graph API paths as files under this directory, and a file's content is what
    /// the Facebook calls get back; a missing file makes the call fail.
    /// </summary>
    private readonly string m_graph;

    public SdkTests()
    {
        TestGame.Reset();
        // These switches are static and outlive a test, so every one is set back to its passing
        // default here and again in Dispose.
        FakeStore.paid = BazaarIAB.paid = false;
        FakeStore.declineReason = PurchaseFailureReason.PaymentDeclined;
        RewardBasedVideoAd.loadError = FB.loginError = null;
        Advertisement.showResult = ShowResult.Finished;
        FB.LogOut();
        m_graph = Path.Combine(Application.persistentDataPath, "graph");
        Environment.SetEnvironmentVariable("FB_GRAPH_DIR", m_graph);
        GameEngine.m_luaEnv = new LuaEnv();
        Lua(@"got = {}
            function rec(...) local t = {} for i, v in ipairs({...}) do t[i] = tostring(v) end got[#got + 1] = table.concat(t, ':') end
            function comp(name, type) return CS.UnityEngine.GameObject.Find(name):GetComponent(typeof(type)) end");
    }

    public void Dispose()
    {
        TestGame.Reset();
        FakeStore.paid = BazaarIAB.paid = false;
    }

    private static string Lua(string code)
    {
        var r = GameEngine.m_luaEnv.DoString(code);
        // A chunk with no results yields null; otherwise the first result is turned into a string.
        return r.Length > 0 ? r[0]?.ToString() : null;
    }

    private static string Got() { return Lua("return table.concat(got, ' ')"); }

    /// <summary>
    /// Round turns 9.8 into 98 frames of 0.1 s; truncating 9.8 × 10 could give 97.
    /// </summary>
    private static void Secs(float s) { TestGame.Frames((int)Math.Round(s * 10), 0.1f); }

    private static GameObject Menu(string table, string resultFunc)
    {
        // The result function records only the event value e and ignores self.
        Lua(table + " = { " + resultFunc + " = function(self, e) rec(e) end }");
        var go = new GameObject(table, typeof(RectTransform));
        // The object is inactive while luaTableName is set; MenuBase is added to an inactive
        // object, so its setup runs on SetActive(true) with the table name already in place.
        go.SetActive(false);
        go.AddComponent<MenuBase>().luaTableName = table;
        go.SetActive(true);
        return go;
    }

    private void Graph(string path, string content)
    {
        Directory.CreateDirectory(Path.Combine(m_graph, Path.GetDirectoryName(path)));
        File.WriteAllText(Path.Combine(m_graph, path), content);
    }

    /// <summary>
    /// The sprite's texture is encoded back to JPG bytes and read as UTF-8 text, so the test can
    /// compare it with the text written to the graph file; a null sprite gives null.
    /// </summary>
    private static string Bytes(Sprite s) { return s == null ? null : Encoding.UTF8.GetString(s.texture.EncodeToJPG()); }

    private static void InitIap()
    {
        new GameObject("sdk").AddComponent<SDKMgr>();
        // Purchase events are recorded as id:event:count:receipt; the one product, gems, is listed
        // before the frame that completes initialisation.
        Lua(@"iap = { OnInitSuccess = function(self, products) rec('init') end, OnStorePurchaseEvent = function(self, id, ev, n, receipt) rec(id, ev, n, receipt) end }
            sdk = comp('sdk', CS.SDKMgr) sdk:InitData(iap, { { productKey = 'gems', type = 'gem', baseNum = 10, firstExtraNum = 0, slot = 1, price = 0.99 } })");
        TestGame.Frames(1);
    }

    [Fact]
    public void UnpaidPurchaseFailsWithTwoAndACancelledOneWithFour()
    {
        InitIap();
        // Unpaid, the purchase fails with event 2; cancelled, it fails with event 4, and both have
        // an empty receipt, hence the trailing colon.
        Lua("info = {} sdk:GetProductInfo('gems', info) sdk:Buy('gems')");
        Assert.Equal("init", Got());
        TestGame.Frames(1);
        FakeStore.declineReason = PurchaseFailureReason.UserCancelled;
        Lua("sdk:Buy('gems')");
        TestGame.Frames(1);
        Assert.Equal("init gems:2:1: gems:4:1:", Got());
        Assert.Equal("True", Lua("return info.isValid"));
    }

    [Fact]
    public void PaidPurchaseBlocksBuyingAgainUntilConfirmed()
    {
        InitIap();
        FakeStore.paid = true;
        Lua("sdk:Buy('gems')");
        TestGame.Frames(1);
        // The second Buy comes before ConfirmPendingPurchase, so it fails with 2; after
        // confirming, a new Buy succeeds with 1 again.
        Lua("sdk:Buy('gems')");
        TestGame.Frames(1);
        Lua("sdk:ConfirmPendingPurchase('gems') sdk:Buy('gems')");
        TestGame.Frames(1);
        var got = Got().Split(' ');
        // Take(3) drops the receipt field so that only id, event and count are compared.
        Assert.Equal(new[] { "init", "gems:1:1", "gems:2:1", "gems:1:1" }, got.Select(e => string.Join(":", e.Split(':').Take(3))));
        // The receipt of the first success is Base64 JSON naming the product id.
        Assert.Contains("\"productId\":\"gems\"", Encoding.UTF8.GetString(Convert.FromBase64String(got[1].Split(':')[3])));
    }

    [Fact]
    public void BazaarListsTheProductsAndBuysOnlyListedOnesWhenPaid()
    {
        new GameObject("bz").AddComponent<IAPBazaar>();
        Lua(@"iap = { OnInitSuccess = function(self) rec('init') end, OnStorePurchaseEvent = function(self, id, ev) rec(id, ev) end }
            bz = comp('bz', CS.IAPBazaar) bz:InitData(iap, { { productKey = 'gems' }, { productKey = 'gems' } })");
        TestGame.Frames(2);
        Lua("info = {} bz:GetProductInfo('gems', info) bz:Buy('gems')");
        TestGame.Frames(1);
        BazaarIAB.paid = true;
        // Even when paid, an id that was never listed fails with 2; only the listed gems succeeds,
        // and confirming it logs the consume event.
        Lua("bz:Buy('com.example.no_such')");
        TestGame.Frames(1);
        Lua("bz:Buy('gems')");
        TestGame.Frames(1);
        Lua("bz:ConfirmPendingPurchase('gems')");
        TestGame.Frames(1);
        Assert.Equal("init gems:2 com.example.no_such:2 gems:1", Got());
        Assert.Equal("True", Lua("return info.isValid"));
        Assert.True(TestGame.Logged("consumePurchaseSucceededEvent"));
    }

    [Fact]
    public void XiaomiLoginReportsTheDeviceAndTheCatalogConfiguresTheStore()
    {
        var dataPath = Application.dataPath;
        // dataPath is pointed at the writable persistent path so the catalog written under
        // Resources there is the one read, and it is restored in finally before any assertion can
        // throw.
        Application.dataPath = Application.persistentDataPath;
        Directory.CreateDirectory(Path.Combine(Application.dataPath, "Resources"));
        File.WriteAllText(Path.Combine(Application.dataPath, "Resources", "IAPProductCatalog.json"),
            "{\"products\": [{\"id\": \"gems\", \"type\": \"Consumable\", \"storeIDs\": [{\"store\": \"XiaomiMiPay\", \"id\": \"mi.gems\"}]}, {\"id\": \"vip\", \"type\": \"Subscription\"}]}");
        try
        {
            new GameObject("xm").AddComponent<XiaomiLogin>();
            Lua("xm = comp('xm', CS.XiaomiLogin) xm:InitLogin({ OnLoginSuccess = function(id) rec(id) end }) xm:ConfigureIAP()");
            TestGame.Frames(1);
        }
        finally { Application.dataPath = dataPath; }
        // The login reports the device's unique identifier as the user id.
        Assert.Equal(SystemInfo.deviceUniqueIdentifier, Got());
        // The logged store setup shows that the Xiaomi store id is used for gems and that vip has
        // no store ids.
        Assert.True(TestGame.Logged("UnityIAP: initialized with gems (Consumable, XiaomiMiPay=mi.gems), vip (Subscription)"));
    }

    private static void GoogleAds()
    {
        Menu("gm", "GoogleAdModResult");
        new GameObject("ga").AddComponent<AdsGoogle>();
        TestGame.Frames(1);
        Lua("ga = comp('ga', CS.AdsGoogle) ga:SetMainMenu(CS.UnityEngine.GameObject.Find('gm')) ga:RequestRewardBasedVideo()");
        TestGame.Frames(1);
    }

    [Fact]
    public void GoogleRewardedVideoLoadsAndPlaysIntoTheMenu()
    {
        GoogleAds();
        Lua("ga:ShowVideoAds()");
        TestGame.Frames(4);
        // One rewarded video from load to close reports these five codes to the menu in this
        // order.
        Assert.Equal("0 1 2 4 3", Got());
    }

    [Fact]
    public void GoogleFailedLoadIsRetriedTenSecondsLater()
    {
        RewardBasedVideoAd.loadError = "No fill";
        GoogleAds();
        RewardBasedVideoAd.loadError = null;
        // After 9.8 s nothing has been recorded; by 10.2 s the retried load succeeds and reports
        // 0.
        Secs(9.8f);
        Assert.Equal("", Got());
        Secs(0.4f);
        Assert.Equal("0", Got());
    }

    private static GameObject UnityAds()
    {
        Menu("um", "UnityAdsResult");
        var block = new GameObject("block");
        // The block starts hidden so the test can see it shown during an ad.
        block.SetActive(false);
        new GameObject("ua").AddComponent<AdsUnity>().adsBlock = block;
        TestGame.Frames(1);
        Lua("ua = comp('ua', CS.AdsUnity) ua:SetMainMenu(CS.UnityEngine.GameObject.Find('um'))");
        return block;
    }

    [Fact]
    public void UnityAdsShowWhenReadyAndReportEachResultToTheMenu()
    {
        var block = UnityAds();
        // The first ShowVideoAds comes before ads are ready and reports -2; the second shows the
        // block while the ad plays, which is hidden a frame later and reports 1 for Finished.
        Lua("ua:ShowVideoAds()");
        TestGame.Frames(1);
        Lua("ua:ShowVideoAds()");
        Assert.True(block.activeSelf);
        TestGame.Frames(1);
        Assert.False(block.activeSelf);
        // The next show reports Skipped as 2.
        Advertisement.showResult = ShowResult.Skipped;
        TestGame.Frames(1);
        Lua("ua:ShowVideoAds()");
        TestGame.Frames(1);
        Assert.Equal("-2 1 2", Got());
    }

    [Fact]
    public void UnityAdsStateIsPolledEveryTwoSecondsUntilReady()
    {
        UnityAds();
        Lua("ua:RequestAdsState()");
        // Nothing arrives at 1.9 s; the poll at 2 s reports 3, seen at 2.1 s.
        Secs(1.9f);
        Assert.Equal("", Got());
        Secs(0.2f);
        Assert.Equal("3", Got());
    }

    private static FaceBookMgr Facebook()
    {
        var fb = new GameObject("fb").AddComponent<FaceBookMgr>();
        TestGame.Frames(1);
        Lua("fb = comp('fb', CS.FaceBookMgr)");
        return fb;
    }

    [Fact]
    public void FacebookLoginFriendsAndAppRequestReachLua()
    {
        Graph("me/friends", "{\"data\": [{\"id\": \"42\", \"name\": \"Ann\"}]}");
        Facebook();
        Lua(@"h = { OnLoginSuccess = function(id, token) rec(id == fb:GetUserId() and token == fb:GetCurrentToken()) end, OnLoginFailed = function(e) rec(e) end }
            fb:LoginIn(h) friends = {} fb:GetFriendsPlayingThisGame(function(c) rec(c, friends['42']) end, friends) fb:GameRequest('Join me', 'Invite', function(c) rec(c) end)");
        TestGame.Frames(1);
        // Second round: the login error gives OnLoginFailed "cancelled", and with the friends file
        // gone the lookup reports 1.
        FB.loginError = "cancelled";
        File.Delete(Path.Combine(m_graph, "me/friends"));
        Lua("fb:LoginOut() fb:LoginIn(h) fb:GetFriendsPlayingThisGame(function(c) rec(c) end, {})");
        TestGame.Frames(1);
        Assert.Equal("true 0:Ann 0 cancelled 1", Got());
    }

    [Fact]
    public void FacebookPictureComesFromTheApiThenFromTheCache()
    {
        Graph("42/picture", "face");
        Facebook();
        var pic = new GameObject("pic");
        pic.AddComponent<SocialProfileLoader>();
        Lua("pic = comp('pic', CS.SocialProfileLoader) pic:SetLoader(fb, 0.5) pic:SetSocialProfile(nil, '42')");
        // After half a second the picture has come from the graph file.
        Secs(0.5f);
        Assert.Equal("face", Bytes(pic.GetComponent<Image>().overrideSprite));
        // With the graph file deleted, a new manager still gets the picture one frame later, so it
        // can only have come from the local cache; before that frame GetFriendPicture returns
        // null.
        File.Delete(Path.Combine(m_graph, "42/picture"));
        var fb = new GameObject("fb2").AddComponent<FaceBookMgr>();
        Assert.Null(fb.GetFriendPicture("42"));
        TestGame.Frames(1);
        Assert.Equal("face", Bytes(fb.GetFriendPicture("42")));
    }

    [Fact]
    public void FacebookPictureCachedMoreThanFiveHoursAgoIsFetchedAgain()
    {
        Graph("42/picture", "new face");
        var cache = Path.Combine(HotUpdateConfig.Instance.externalStorePath, "fbprofile", "42");
        Directory.CreateDirectory(Path.GetDirectoryName(cache));
        File.WriteAllText(cache, "old face");
        // A cache file 5.1 hours old is too old, so the picture is fetched again and the cache
        // file is overwritten with the new content.
        File.SetLastWriteTime(cache, DateTime.Now.AddHours(-5.1));
        var fb = Facebook();
        fb.GetFriendPicture("42");
        TestGame.Frames(1);
        Assert.Equal("new face", Bytes(fb.GetFriendPicture("42")));
        Assert.Equal("new face", File.ReadAllText(cache));
    }

    [Fact]
    public void FacebookPictureThatFailedToLoadIsAskedForAgain()
    {
        Facebook();
        var pic = new GameObject("pic");
        pic.AddComponent<SocialProfileLoader>();
        Lua("pic = comp('pic', CS.SocialProfileLoader) pic:SetLoader(fb, 0.5) pic:SetSocialProfile(nil, '42')");
        // The first request fails because no graph file exists yet; the loader asks again, and
        // once the file appears the picture loads.
        Secs(1);
        Graph("42/picture", "face");
        Secs(1);
        Assert.Equal("face", Bytes(pic.GetComponent<Image>().overrideSprite));
    }

    [Fact]
    public void StatisticsAreForwardedToAppsFlyerAndLogged()
    {
        var go = new GameObject("st");
        go.AddComponent<StatisticsMgr>();
        go.AddComponent<FirebaseMgr>().Init();
        go.AddComponent<TalkingDataMgr>().Init();
        // st holds all three managers; IsInited is true for StatisticsMgr and FirebaseMgr after
        // Init.
        Lua(@"st = comp('st', CS.StatisticsMgr) st:LevelAchieved(3) st:Purchase('gems', 'Gems', 0.99, 1, 'o1') st:GuideStep(2)
            comp('st', CS.FirebaseMgr):LevelAchieved(3) comp('st', CS.TalkingDataMgr):LevelAchieved(3) rec(st:IsInited(), comp('st', CS.FirebaseMgr):IsInited())");
        Assert.Equal("true:true", Got());
        Assert.True(TestGame.Logged("AppsFlyer: event af_level_achieved {af_level=3}"));
        Assert.True(TestGame.Logged("AppsFlyer: event af_purchase {af_content_id=gems, af_content_type=Gems, af_revenue=0.99, af_quantity=1, af_order_id=o1}"));
        Assert.True(TestGame.Logged("AppsFlyer: event GuideStep {GuideStep=2}"));
        // Only the AppsFlyer events are logged, each with its parameters; Firebase and TalkingData
        // write nothing to the log.
        Assert.False(TestGame.Logged("Firebase Analytics") || TestGame.Logged("TalkingData:"));
    }
}
