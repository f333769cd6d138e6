/*
 * Hosts one static xLua environment for the game. InitAll creates it, installs a loader that reads
 * encrypted Lua from asset bundles, runs AutoUpdateInit and then caches Lua global functions as
 * delegates. Update, input, network and text entry points reach Lua only through those delegates,
 * and each is skipped while null. RestartGame tears everything down and arms a frame countdown
 * that Update uses to rebuild the environment.
 */
using UnityEngine;
using XLua;
using HotUpdate;
using UnityEngine.U2D;
using System.Text;

[LuaCallCSharp]
public class GameEngine : MonoBehaviour
{
	[CSharpCallLua]
	public delegate void LuaUpdate(float dt);
	[CSharpCallLua]
	public delegate void LuaNetworkMsg(string msg,int code, bool isReconnect);
	[CSharpCallLua]
	public delegate void LuaTouchEvent(float x, float y, float z, GameObject hited);
	[CSharpCallLua]
	public delegate string LuaGetText(string key);
	[CSharpCallLua]
	public delegate void LuaBackKey();
	/// <summary>
	/// Cached Lua functions. They are null before RegistAllEvent, after ClearAll, or when Lua
	/// defines no such global, which is why the Handle methods check them.
	/// </summary>
	private static LuaUpdate m_luaUpdate = null;
	private static LuaNetworkMsg m_luaNetworkMsg = null;
    public static LuaEnv m_luaEnv = null;
	private static LuaTouchEvent m_onTouchPress = null;
	private static LuaTouchEvent m_onTouchMove = null;
	private static LuaTouchEvent m_onTouchRelease = null;
	private static LuaTouchEvent m_onTouchHold = null;
	private static LuaGetText m_luaGetText = null;
	public static LuaBackKey m_onBackKey = null;
	private static float m_lastGCTime = 0;
    private static float m_lastUpdateTime = 0;
	private static float GCInterval = 30f;
    private static bool m_isBuild = false;
	private static int m_restartFrame = -1;



    private void Awake()
    {
    }

    public bool isCrypt = true;



    /// <summary>
    /// Lua module loader that fetches the named file's text from asset bundles, decrypts it and
    /// hands xLua the UTF-8 bytes.
    /// </summary>
    static byte[] CustomLoader(ref string file)
    {
        return System.Text.Encoding.UTF8.GetBytes(LuaCrypt.LuaDecrypt(AssetBundleManager.LoadLuaFile(file))); 
    }

    // Use this for initialization
    void Start () 
	{
        // Registered before InitAll, so sprite atlases requested while Lua starts are resolved by
        // AssetBundleManager.
        SpriteAtlasManager.atlasRequested += AssetBundleManager.RequestAtlas;
        InitAll();
    }

    public void BeginCheckVersion(LuaFunction callBack)
    {
        StartCoroutine(AssetBundleHotUpdateManager.Instance.CheckUpdate(callBack));
    }

    public static void InitAll(bool iscrypt = true)
    {
        m_luaEnv = new LuaEnv();
        iscrypt = true;

        if (iscrypt)
        {
            // Added before the require below, so AutoUpdateInit and the modules it requires load
            // through CustomLoader.
            m_luaEnv.AddLoader(CustomLoader);
        }
        AssetBundleManager.UsePackageResource();
        m_luaEnv.DoString("require 'AutoUpdateInit'");

        // Must follow the require, because the globals it reads are defined by the scripts just
        // run. The reference time is reset so the first dt excludes startup.
        RegistAllEvent();
        m_lastUpdateTime = Time.realtimeSinceStartup;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }

    public static void RegistAllEvent()
    {
        if (m_luaEnv != null)
        {
            m_luaUpdate = m_luaEnv.Global.Get<LuaUpdate>("update");
            m_onTouchPress = m_luaEnv.Global.Get<LuaTouchEvent>("OnTouchPress");
            m_onTouchMove = m_luaEnv.Global.Get<LuaTouchEvent>("OnTouchMove");
            m_onTouchRelease = m_luaEnv.Global.Get<LuaTouchEvent>("OnTouchRelease");
            m_onTouchHold = m_luaEnv.Global.Get<LuaTouchEvent>("OnTouchHold");
			m_luaGetText = m_luaEnv.Global.Get<LuaGetText>("GetText");
			m_onBackKey = m_luaEnv.Global.Get<LuaBackKey> ("OnBackKey");
        }
    }
    // Update is called once per frame
    void Update()
    {
        // After RestartGame the countdown reads 5,4,3,2,1,0 over six frames, each skipping Lua. At
        // 0, InitAll and TouchMgr.InitAll run and the decrement leaves it at -1.
        if (m_restartFrame >= 0)
        {
            if (m_restartFrame == 0)
            {
                InitAll();
                TouchMgr.InitAll();
            }
            m_restartFrame--;
            return;
        }
        if (m_luaEnv == null)
            return;
        
        // Real time is used, so dt ignores Time.timeScale. For example, frames at 10.00 s and
        // 10.02 s give dt 0.02.
        float dt = Time.realtimeSinceStartup - m_lastUpdateTime;
        m_lastUpdateTime = Time.realtimeSinceStartup;
        if(m_luaUpdate != null)
            m_luaUpdate(dt);

        // Ticks the Lua environment at most once per 30 s interval rather than every frame.
        if(Time.realtimeSinceStartup - m_lastGCTime > GCInterval)
        {
            m_luaEnv.Tick();
            m_lastGCTime = Time.realtimeSinceStartup;
        }
		if (Application.platform == RuntimePlatform.Android && Input.GetKeyDown(KeyCode.Escape)) {
			m_onBackKey ();
		}
    }

    void OnDestroy()
    {
        ClearAll();
    }

    public static void ClearAll()
    {
		// Closes the connection before dropping the Lua references. A null m_luaEnv then makes
		// Update and OnNetworkMsg return early.
		Network.CConnectionMgr_closeConnection();
		
        m_luaNetworkMsg = null;
        m_luaUpdate = null;
        m_onTouchPress = null;
        m_onTouchMove = null;
        m_onTouchRelease = null;
		m_luaGetText = null;
        m_onTouchHold = null;
		m_onBackKey = null;
		m_luaEnv = null;

        AssetBundle.UnloadAllAssetBundles(true);
    }

    public static void RestartGame()
    {
		AssetBundleManager.ClearAll();
        ClearAll();
		Resources.UnloadUnusedAssets();
        // Update performs InitAll on its sixth call from now, after these unloads.
        m_restartFrame = 5;
    }

    public static void OnNetworkMsg(string msg, int code,bool isReconnect)
    {
        if (m_luaEnv == null)
            return;
        // Looked up on the first message and cached. ClearAll resets it, so a restarted
        // environment is queried again.
        if(m_luaNetworkMsg == null)
            m_luaNetworkMsg = m_luaEnv.Global.Get<LuaNetworkMsg>("OnNetworkMsg");
        m_luaNetworkMsg(msg, code, isReconnect);
    }

    public static LuaEnv GetLuaEnv()
    {
        return m_luaEnv;
    }

    public static string GetText(string key)
    {
        if(m_luaGetText == null)
        {
            return string.Empty;
        }
        return m_luaGetText(key);
    }


    public static void HandleTouchMove(float x, float y, float z, GameObject hited = null)
    {
        // Each touch handler forwards to Lua and does nothing when the matching global is absent.
        if (m_onTouchMove == null)
            return;

        m_onTouchMove(x, y, z, hited);
    }
    // 触摸事件传给lua
    public static void HandleTouchPress(float x, float y, float z, GameObject hited = null)
    {
        if (m_onTouchPress == null)
            return;

        m_onTouchPress(x, y, z, hited);
    }
    public static void HandleTouchHold(float x, float y, float z, GameObject hited = null)
    {
        if (m_onTouchHold == null)
            return;

        m_onTouchHold(x, y, z, hited);
    }
    public static void HandleTouchRelease(float x, float y, float z, GameObject hited = null)
    {
        if (m_onTouchRelease == null)
            return;

        m_onTouchRelease(x, y, z, hited);
    }
}
