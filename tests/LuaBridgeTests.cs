/*
 * Boots the game with GameEngine and TouchMgr, adds a Lua prelude whose add(s) appends to a global
 * log table, then drives frames, input and calls into the engine and reads the log back as one
 * ';'-joined string. StartGame and LuaLog are shared by every test, and each test starts from
 * TestGame.Reset because the engine's Lua state and TouchMgr._scale are static. The tests cover
 * the shipped bootstrap, update and input callbacks, the restart delay, generated wrappers, error
 * and UTF-8 handling, the black list and the Lua file cipher.
 */
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XLua;
using Xunit;

public class LuaBridgeTests
{
    // Boots the game as the example does (the gate unreachable), then adds the test's Lua.
    private static LuaEnv StartGame(string lua)
    {
        TestGame.Reset();
        // The using block ends after the first frame, so only the boot frame runs behind the local
        // server, which is why the bootstrap's version check logs netError.
        using (new LocalHttpServer().AsProxy())
        {
            var boot = new GameObject("GameEngine");
            boot.AddComponent<GameEngine>();
            boot.AddComponent<TouchMgr>();
            TestGame.Frames(1);
        }
        // The prelude and the test's Lua run as one chunk, so the test code can call add and see
        // log; the space keeps the two parts separate statements.
        GameEngine.GetLuaEnv().DoString("log = {} function add(s) log[#log + 1] = s end " + lua);
        // Registration must come after the DoString: GameEngine picks up the Lua globals that
        // exist at this call, as the GetText test shows by re-registering after defining GetText.
        GameEngine.RegistAllEvent();
        return GameEngine.GetLuaEnv();
    }

    private static string LuaLog(LuaEnv env)
    {
        // With nothing logged, table.concat returns an empty string rather than nil.
        return (string)env.DoString("return table.concat(log, ';')")[0];
    }

    [Fact]
    public void BootRunsTheShippedBootstrapThatReportsNetErrorWhenTheGateFails()
    {
        StartGame(string.Empty);
        Assert.True(TestGame.Logged("LUA: check version:\tnetError"));
    }

    [Fact]
    public void EachFramePassesTheElapsedTimeToLuaUpdate()
    {
        var env = StartGame("function update(dt) add(string.format('%.2f', dt)) end");
        // Two frames of 0.25 s each, formatted to two decimals, give "0.25;0.25".
        TestGame.Frames(2, 0.25f);
        Assert.Equal("0.25;0.25", LuaLog(env));
    }

    [Fact]
    public void EscapeCallsOnBackKeyOnAndroidOnly()
    {
        var env = StartGame("function OnBackKey() add('back') end");
        // The first press and release happen on the default platform and must log nothing, so the
        // single "back" can only come from the press after switching to Android.
        Input.SetKey(KeyCode.Escape, true);
        TestGame.Frames(1);
        Input.SetKey(KeyCode.Escape, false);
        TestGame.Frames(1);
        Application.platform = RuntimePlatform.Android;
        Input.SetKey(KeyCode.Escape, true);
        TestGame.Frames(1);
        Input.SetKey(KeyCode.Escape, false);
        Assert.Equal("back", LuaLog(env));
    }

    [Fact]
    public void TouchMgrTurnsTheMouseIntoTouchEventsWithTheObjectHit()
    {
        // touch(kind) builds a handler that logs the kind, the x,y position and the name of the
        // object hit, or nil when nothing is hit.
        var env = StartGame(@"
            local function touch(kind) return function(x, y, z, hit) add(kind .. ' ' .. x .. ',' .. y .. ' ' .. (hit and hit.name or 'nil')) end end
            OnTouchPress, OnTouchMove, OnTouchHold, OnTouchRelease = touch('press'), touch('move'), touch('hold'), touch('release')");
        new GameObject("EventSystem", typeof(EventSystem));
        var button = new GameObject("button", typeof(RectTransform), typeof(Image));
        // The button and the mouse are both placed at (100,100), so the press lands on the
        // button's Image.
        button.GetComponent<RectTransform>().anchoredPosition = new Vector2(100, 100);
        Input.mousePosition = new Vector3(100, 100, 0);
        Input.SetKey(KeyCode.Mouse0, true);
        // Holding for two frames gives a press on the first frame and a hold on the second, both
        // at 100,100 on the button.
        TestGame.Frames(2);
        // Moving to (300,100) leaves the button, so move and release report a nil hit.
        Input.mousePosition = new Vector3(300, 100, 0);
        TestGame.Frames(1);
        Input.SetKey(KeyCode.Mouse0, false);
        TestGame.Frames(1);
        Assert.Equal("press 100,100 button;hold 100,100 button;move 300,100 nil;release 300,100 nil", LuaLog(env));
    }

    [Fact]
    public void GetTextAndNetworkMessagesGoThroughLua()
    {
        var env = StartGame("function OnNetworkMsg(msg, code, re) add(msg .. code .. tostring(re)) end");
        // Before Lua defines GetText, the lookup returns an empty string instead of failing.
        Assert.Equal(string.Empty, GameEngine.GetText("title"));
        // GetText is defined after StartGame already registered, so RegistAllEvent is called again
        // from Lua through CS.GameEngine to bind it.
        env.DoString("function GetText(k) return 'text of ' .. k end CS.GameEngine.RegistAllEvent()");
        Assert.Equal("text of title", GameEngine.GetText("title"));
        GameEngine.OnNetworkMsg("lost", 3, true);
        Assert.Equal("lost3true", LuaLog(env));
    }

    [Fact]
    public void RestartRebuildsTheLuaStateFiveFramesLater()
    {
        StartGame(string.Empty);
        // Setting the scale to 2 lets the test check that the restart puts it back to 1.
        TouchMgr._scale = 2;
        GameEngine.RestartGame();
        // Five frames after RestartGame the Lua state is gone but not yet rebuilt; the sixth frame
        // creates it again.
        TestGame.Frames(5);
        Assert.Null(GameEngine.GetLuaEnv());
        TestGame.Frames(1);
        Assert.NotNull(GameEngine.GetLuaEnv());
        Assert.Equal(1f, TouchMgr._scale);
        // Two version checks mean the shipped bootstrap ran once at boot and again after the
        // restart.
        Assert.True(TestGame.Log.FindAll(l => l.StartsWith("LUA: check version:")).Count == 2);
    }

    [Fact]
    public void WrappedTypesAreBoundThroughTheirGeneratedWrappers()
    {
        // ActiveListener called with an argument fails inside pcall, and the match keeps only the
        // expected message, or the whole error if it differs. Deactivating the object fires the
        // off callback, so the log ends with "off" and has no "on".
        var env = StartGame(@"
            local ok, err = pcall(function() return CS.ActiveListener(1) end)
            add(tostring(ok) .. ' ' .. (err:match('invalid arguments to ActiveListener constructor!') or err))
            local go = CS.UnityEngine.GameObject('ads')
            local ads = go:AddComponent(typeof(CS.AdsUnity))
            ads.placementId = 'video2'
            ads.adsBlock = go
            add(ads.placementId .. ' ' .. ads.adsBlock.name)
            CS.AdsGoogle.OutputMessage = 'x'
            local listener = go:AddComponent(typeof(CS.ActiveListener))
            listener:SetListener(function() add('on') end, function() add('off') end)
            go:SetActive(false)");
        Assert.Equal("false invalid arguments to ActiveListener constructor!;video2 ads;off", LuaLog(env));
    }

    [Fact]
    public void CSharpExceptionsAreLuaErrorsAndLuaStringsAreUtf8Bytes()
    {
        // The Persian string is 15 bytes in UTF-8 (seven two-byte letters plus a space), and a
        // GameObject name round-trip keeps all 15; upper and lower leave those letters as they are
        // while 'Aa' becomes 'aa'.
        var env = StartGame(@"
            local ok, err = pcall(CS.Helper.md5file, '/no/such/file')
            add(tostring(ok) .. ' ' .. tostring(err:find('md5file() fail', 1, true) ~= nil))
            add(tostring(pcall(require, 'NoSuchModule')))
            local s = 'آشپز آنا'
            add(#s .. ' ' .. #CS.UnityEngine.GameObject(s).name .. ' ' .. s:upper():lower() .. ' ' .. ('Aa'):lower())");
        Assert.Equal("false true;false;15 15 آشپز آنا aa", LuaLog(env));
        Assert.Equal("آشپز", GameEngine.GetLuaEnv().DoString("return CS.UnityEngine.GameObject('آشپز').name")[0]);
        // Outside pcall the same C# failure surfaces as a LuaException carrying the md5file
        // message.
        Assert.Contains("md5file() fail", Assert.Throws<LuaException>(() => env.DoString("CS.Helper.md5file('/no/such/file')")).Message);
        // A Lua error with a non-ASCII message keeps that text at the end of the exception
        // message.
        Assert.EndsWith("نه", Assert.Throws<LuaException>(() => env.DoString("error('نه')")).Message);
    }

    [Fact]
    public void BlackListedMembersAreHiddenFromLua()
    {
        var env = StartGame(string.Empty);
        // The prefixed CConnectionMgr_connectToServer name is hidden (nil) while connectToServer
        // is still exposed, so both results are true.
        var visible = env.DoString("return CS.Network.CConnectionMgr_connectToServer == nil, CS.Network.connectToServer ~= nil");
        Assert.Equal(new object[] { true, true }, visible);
    }

    [Fact]
    public void CrypyLuaEncryptsInPlaceWhatLuaDecryptReads()
    {
        var dir = Path.Combine(TestGame.DataDir, "Assets", "lua");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Main.bytes"), "print('hello')");
        // CrypyLua rewrites Main.bytes in the same directory; the test then checks that the stored
        // text changed and that LuaDecrypt turns it back into the source.
        LuaCrypt.CrypyLua(dir);
        var stored = File.ReadAllText(Path.Combine(dir, "Main.bytes"));
        Assert.NotEqual("print('hello')", stored);
        Assert.Equal("print('hello')", LuaCrypt.LuaDecrypt(stored));
    }
}
