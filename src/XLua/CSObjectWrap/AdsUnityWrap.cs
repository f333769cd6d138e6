/*
 * Binds AdsUnity for Lua: four instance methods, a getter and a setter for each of the instance
 * members adsBlock and placementId, and a class table whose constructor takes no arguments. Method
 * callbacks take the receiver from stack index 1. Getters push one value, and setters read the new
 * value from index 2. IsReady is the only method that returns a value to Lua, a boolean, and any
 * exception in a callback becomes a Lua error carrying the exception text.
 */
using System;
using XLua;
using LuaAPI = XLua.LuaDLL.Lua;
using LuaCSFunction = XLua.LuaDLL.lua_CSFunction;

namespace XLua.CSObjectWrap
{
    public class AdsUnityWrap
    {
        public static void __Register(IntPtr L)
        {
            ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
            // The counts are no metamethods, four methods, two getters and two setters, matching
            // the RegisterFunc calls at -3, -2 and -1 below.
            Utils.BeginObjectRegister(typeof(AdsUnity), L, translator, 0, 4, 2, 2, -1);
            Utils.RegisterFunc(L, -3, "RequestAdsState", _m_RequestAdsState);
            Utils.RegisterFunc(L, -3, "SetMainMenu", _m_SetMainMenu);
            Utils.RegisterFunc(L, -3, "IsReady", _m_IsReady);
            Utils.RegisterFunc(L, -3, "ShowVideoAds", _m_ShowVideoAds);
            // The same two names appear in the getter table (-2) and in the setter table (-1), so
            // adsBlock and placementId can be both read and written from Lua.
            Utils.RegisterFunc(L, -2, "adsBlock", _g_get_adsBlock);
            Utils.RegisterFunc(L, -2, "placementId", _g_get_placementId);
            Utils.RegisterFunc(L, -1, "adsBlock", _s_set_adsBlock);
            Utils.RegisterFunc(L, -1, "placementId", _s_set_placementId);
            Utils.EndObjectRegister(typeof(AdsUnity), L, translator, null, null, null, null, null);

            Utils.BeginClassRegister(typeof(AdsUnity), L, __CreateInstance, 1, 0, 0);
            Utils.RegisterObject(L, translator, -4, "UnderlyingSystemType", typeof(AdsUnity));
            Utils.EndClassRegister(typeof(AdsUnity), L, translator);
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int __CreateInstance(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // Only a bare call, with nothing but the class table on the stack, constructs an
                // instance; any extra argument leads to the error after the try block.
                if (LuaAPI.lua_gettop(L) == 1)
                {
                    AdsUnity instance = new AdsUnity();
                    translator.Push(L, instance);
                    return 1;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to AdsUnity constructor!");
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_RequestAdsState(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                self.RequestAdsState();
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_SetMainMenu(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                UnityEngine.GameObject menu = (UnityEngine.GameObject)translator.GetObject(L, 2, typeof(UnityEngine.GameObject));
                self.SetMainMenu(menu);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_IsReady(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                // The bool result is pushed as a Lua boolean, and 1 is returned so that Lua
                // receives it.
                bool ready = self.IsReady();
                LuaAPI.lua_pushboolean(L, ready);
                return 1;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_ShowVideoAds(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                self.ShowVideoAds();
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _g_get_adsBlock(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                // adsBlock holds a GameObject, as the setter below shows, so it is pushed through
                // the translator as a C# object, while placementId is pushed as a plain Lua
                // string.
                translator.Push(L, self.adsBlock);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            // This return follows the try block and is reached only when no exception was raised
            // while pushing.
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _g_get_placementId(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                LuaAPI.lua_pushstring(L, self.placementId);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _s_set_adsBlock(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                // Index 1 is the receiver and index 2 the new value, which the translator converts
                // to a GameObject before the cast.
                self.adsBlock = (UnityEngine.GameObject)translator.GetObject(L, 2, typeof(UnityEngine.GameObject));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _s_set_placementId(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsUnity self = (AdsUnity)translator.FastGetCSObj(L, 1);
                // The string value at index 2 is read with lua_tostring directly, without going
                // through the translator.
                self.placementId = LuaAPI.lua_tostring(L, 2);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            // No results are pushed by a setter, so 0 is returned after a successful assignment.
            return 0;
        }
    }
}
