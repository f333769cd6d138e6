/*
 * Lets Lua scripts create AdsGoogle objects, call twelve of their instance methods and set the
 * static OutputMessage. __Register fills the method table and the class table. Every _m_ callback
 * then follows the same path: it finds the ObjectTranslator for the Lua state, takes the receiver
 * from stack index 1, converts any further arguments by index, calls the C# method and returns the
 * number of values pushed back to Lua. The Handle… callbacks read a sender at index 2 and an
 * event-arguments object at index 3. Any exception becomes a Lua error that carries the exception
 * text.
 */
using System;
using XLua;
using LuaAPI = XLua.LuaDLL.Lua;
using LuaCSFunction = XLua.LuaDLL.lua_CSFunction;

namespace XLua.CSObjectWrap
{
    public class AdsGoogleWrap
    {
        public static void __Register(IntPtr L)
        {
            ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
            // The arguments after the translator are the meta, method, getter and setter counts;
            // 12 matches the twelve RegisterFunc calls into the method table at -3, and instances
            // get no getters or setters.
            Utils.BeginObjectRegister(typeof(AdsGoogle), L, translator, 0, 12, 0, 0, -1);
            Utils.RegisterFunc(L, -3, "Start", _m_Start);
            Utils.RegisterFunc(L, -3, "Update", _m_Update);
            Utils.RegisterFunc(L, -3, "RequestRewardBasedVideo", _m_RequestRewardBasedVideo);
            Utils.RegisterFunc(L, -3, "ShowVideoAds", _m_ShowVideoAds);
            Utils.RegisterFunc(L, -3, "SetMainMenu", _m_SetMainMenu);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoLoaded", _m_HandleRewardBasedVideoLoaded);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoFailedToLoad", _m_HandleRewardBasedVideoFailedToLoad);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoOpened", _m_HandleRewardBasedVideoOpened);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoStarted", _m_HandleRewardBasedVideoStarted);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoClosed", _m_HandleRewardBasedVideoClosed);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoRewarded", _m_HandleRewardBasedVideoRewarded);
            Utils.RegisterFunc(L, -3, "HandleRewardBasedVideoLeftApplication", _m_HandleRewardBasedVideoLeftApplication);
            Utils.EndObjectRegister(typeof(AdsGoogle), L, translator, null, null, null, null, null);

            // Class-level counts are one field (UnderlyingSystemType), no static getters and one
            // static setter, which matches the registrations before EndClassRegister.
            Utils.BeginClassRegister(typeof(AdsGoogle), L, __CreateInstance, 1, 0, 1);
            Utils.RegisterObject(L, translator, -4, "UnderlyingSystemType", typeof(AdsGoogle));
            // Index -1 is the static setter table, so Lua can assign AdsGoogle.OutputMessage but
            // has no getter to read it back through this wrapper.
            Utils.RegisterFunc(L, -1, "OutputMessage", _s_set_OutputMessage);
            Utils.EndClassRegister(typeof(AdsGoogle), L, translator);
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int __CreateInstance(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // When Lua calls the class with no arguments, only the class table is on the
                // stack; any extra argument fails this check, and the error after the try block is
                // raised.
                if (LuaAPI.lua_gettop(L) == 1)
                {
                    AdsGoogle instance = new AdsGoogle();
                    translator.Push(L, instance);
                    // One result, the new wrapped instance, is returned to Lua.
                    return 1;
                }
            }
            catch (Exception e)
            {
                // luaL_error raises a Lua error and does not return normally; the return statement
                // only satisfies the C# signature.
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to AdsGoogle constructor!");
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_Start(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // FastGetCSObj takes the receiver from index 1, where a Lua colon call places the
                // object.
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                self.Start();
                // Returning 0 tells Lua the call produced no results; the same holds for every
                // void method below.
                return 0;
            }
            catch (Exception e)
            {
                // Concatenating the exception calls its ToString, so the Lua error message
                // includes the exception type, message and stack trace.
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_Update(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                self.Update();
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_RequestRewardBasedVideo(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                self.RequestRewardBasedVideo();
                return 0;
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
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                self.ShowVideoAds();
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
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                // GetObject converts the Lua value at index 2 to a GameObject before it is passed
                // to SetMainMenu.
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
        private static int _m_HandleRewardBasedVideoLoaded(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                // The sender is read as a plain object, so any Lua value the translator can
                // convert is accepted here.
                object sender = translator.GetObject(L, 2, typeof(object));
                // The event arguments come from index 3 and are cast to EventArgs; a converted
                // value of an unrelated type throws InvalidCastException, which the catch turns
                // into a Lua error.
                EventArgs args = (EventArgs)translator.GetObject(L, 3, typeof(EventArgs));
                self.HandleRewardBasedVideoLoaded(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoFailedToLoad(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                // Unlike most of the handlers, this one converts its third argument to
                // AdFailedToLoadEventArgs from the Google Mobile Ads API, to match the C#
                // handler's parameter type.
                GoogleMobileAds.Api.AdFailedToLoadEventArgs args = (GoogleMobileAds.Api.AdFailedToLoadEventArgs)translator.GetObject(L, 3, typeof(GoogleMobileAds.Api.AdFailedToLoadEventArgs));
                self.HandleRewardBasedVideoFailedToLoad(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoOpened(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                // The Opened, Started, Closed and LeftApplication callbacks repeat the Loaded
                // pattern: sender at index 2, EventArgs at index 3, and no results returned.
                EventArgs args = (EventArgs)translator.GetObject(L, 3, typeof(EventArgs));
                self.HandleRewardBasedVideoOpened(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoStarted(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                EventArgs args = (EventArgs)translator.GetObject(L, 3, typeof(EventArgs));
                self.HandleRewardBasedVideoStarted(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoClosed(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                EventArgs args = (EventArgs)translator.GetObject(L, 3, typeof(EventArgs));
                self.HandleRewardBasedVideoClosed(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoRewarded(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                // The rewarded handler takes a Google Mobile Ads Reward object at index 3 instead
                // of an EventArgs.
                GoogleMobileAds.Api.Reward reward = (GoogleMobileAds.Api.Reward)translator.GetObject(L, 3, typeof(GoogleMobileAds.Api.Reward));
                self.HandleRewardBasedVideoRewarded(sender, reward);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_HandleRewardBasedVideoLeftApplication(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                AdsGoogle self = (AdsGoogle)translator.FastGetCSObj(L, 1);
                object sender = translator.GetObject(L, 2, typeof(object));
                EventArgs args = (EventArgs)translator.GetObject(L, 3, typeof(EventArgs));
                self.HandleRewardBasedVideoLeftApplication(sender, args);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _s_set_OutputMessage(IntPtr L)
        {
            try
            {
                // Because this is a static setter there is no receiver, so the new value is read
                // from index 1 and converted with lua_tostring.
                AdsGoogle.OutputMessage = LuaAPI.lua_tostring(L, 1);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            // A setter pushes nothing, so zero results are returned once the assignment has
            // succeeded.
            return 0;
        }
    }
}
