/*
 * Exposes ActiveListener to Lua through XLua: __Register adds one instance method and the class
 * table, __CreateInstance builds an instance when Lua calls the class with no extra arguments, and
 * _m_SetListener passes two Lua functions on to the instance. Each callback looks up the
 * translator for the Lua state, reads its arguments by stack index and turns any C# exception into
 * a Lua error.
 */
using System;
using XLua;
using LuaAPI = XLua.LuaDLL.Lua;
using LuaCSFunction = XLua.LuaDLL.lua_CSFunction;

namespace XLua.CSObjectWrap
{
    public class ActiveListenerWrap
    {
        public static void __Register(IntPtr L)
        {
            ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
            // The counts passed here match the registrations that follow: one method, and no
            // getters or setters; index -3 is the method table.
            Utils.BeginObjectRegister(typeof(ActiveListener), L, translator, 0, 1, 0, 0, -1);
            Utils.RegisterFunc(L, -3, "SetListener", _m_SetListener);
            Utils.EndObjectRegister(typeof(ActiveListener), L, translator, null, null, null, null, null);

            Utils.BeginClassRegister(typeof(ActiveListener), L, __CreateInstance, 1, 0, 0);
            Utils.RegisterObject(L, translator, -4, "UnderlyingSystemType", typeof(ActiveListener));
            Utils.EndClassRegister(typeof(ActiveListener), L, translator);
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int __CreateInstance(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // When Lua calls the class with no arguments, only the class table sits on the
                // stack, so any extra argument skips this branch and reaches the error below.
                if (LuaAPI.lua_gettop(L) == 1)
                {
                    ActiveListener instance = new ActiveListener();
                    translator.Push(L, instance);
                    return 1;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to ActiveListener constructor!");
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int _m_SetListener(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // Index 1 holds the receiver of a colon call, and the start and end functions
                // follow at indexes 2 and 3.
                ActiveListener self = (ActiveListener)translator.FastGetCSObj(L, 1);
                LuaFunction start = (LuaFunction)translator.GetObject(L, 2, typeof(LuaFunction));
                LuaFunction end = (LuaFunction)translator.GetObject(L, 3, typeof(LuaFunction));
                self.SetListener(start, end);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }
    }
}
