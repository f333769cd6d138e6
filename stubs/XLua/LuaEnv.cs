// Stand-in for xLua's Lua state (LuaEnv, LuaTable, LuaFunction): the Lua work is handed on to MoonSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

namespace XLua
{
    public class LuaException : Exception
    {
        public LuaException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class LuaEnv
    {
        public delegate byte[] CustomLoader(ref string filepath);

        internal readonly Script m_script;
        internal readonly LuaState m_state;
        private readonly List<CustomLoader> m_loaders = new List<CustomLoader>();

        public LuaEnv()
        {
            Bridge.Setup();
            m_script = new Script(CoreModules.Preset_Complete);
            m_script.Options.DebugPrint = s => UnityEngine.Debug.Log("LUA: " + Bridge.FromBytes(s));
            m_script.Options.ScriptLoader = new Loader(this);
            m_state = new LuaState(this);
            m_script.Globals["CS"] = UserData.Create(new NamespaceRef(string.Empty));
            Global = new LuaTable(m_script.Globals);
            m_script.DoString("function typeof(t) return t.UnderlyingSystemType end");
            // Lua strings are bytes: case maps ASCII letters alone, as C's toupper and tolower do.
            m_script.DoString("local gsub, char = string.gsub, string.char " +
                "function string.upper(s) return (gsub(s, '[a-z]', function(c) return char(c:byte() - 32) end)) end " +
                "function string.lower(s) return (gsub(s, '[A-Z]', function(c) return char(c:byte() + 32) end)) end");
        }

        public LuaTable Global { get; }

        public void AddLoader(CustomLoader loader) { m_loaders.Add(loader); }

        public object[] DoString(string chunk, string chunkName = "chunk", LuaTable env = null)
        {
            return Bridge.Protect(() =>
            {
                var result = m_script.DoString(Bridge.ToBytes(chunk), env == null ? null : env.m_table, chunkName);
                return Bridge.Results(result);
            });
        }

        /// <summary>MoonSharp keeps Lua values on the .NET heap, so collecting Lua garbage is a .NET collection.</summary>
        public void Tick() { GC.Collect(); }

        // require asks the loaders added with AddLoader, in order, as xLua does.
        private class Loader : ScriptLoaderBase
        {
            private readonly LuaEnv m_env;
            private readonly Dictionary<string, byte[]> m_found = new Dictionary<string, byte[]>();

            public Loader(LuaEnv env) { m_env = env; }

            public override string ResolveModuleName(string modname, Table globalContext)
            {
                foreach (var loader in m_env.m_loaders)
                {
                    var name = modname;
                    var bytes = Bridge.Guard(() => loader(ref name));
                    if (bytes != null)
                    {
                        m_found["@" + name] = bytes;
                        return "@" + name;
                    }
                }
                // When none of the added loaders has the module, this stub stops here, whereas
                // xLua goes on to its other searchers, such as loading from Unity Resources.
                return null;
            }

            public override object LoadFile(string file, Table globalContext)
            {
                if (m_found.TryGetValue(file, out var bytes)) return Encoding.Latin1.GetString(bytes);
                throw new ScriptRuntimeException("module '" + file + "' not found");
            }

            public override bool ScriptFileExists(string name) { return m_found.ContainsKey(name); }
        }
    }

    public class LuaTable
    {
        internal readonly Table m_table;

        internal LuaTable(Table table) { m_table = table; }

        public T Get<T>(string key) { return Get<string, T>(key); }

        public TValue Get<TKey, TValue>(TKey key)
        {
            return (TValue)Bridge.FromLua(m_table.Get(Bridge.ToLua(m_table.OwnerScript, key)), typeof(TValue));
        }

        public void Set<TKey, TValue>(TKey key, TValue value)
        {
            m_table.Set(Bridge.ToLua(m_table.OwnerScript, key), Bridge.ToLua(m_table.OwnerScript, value));
        }

        public void ForEach<TKey, TValue>(Action<TKey, TValue> action)
        {
            foreach (var pair in m_table.Pairs.ToList())
            {
                if (!Bridge.Fits(pair.Key, typeof(TKey)) || !Bridge.Fits(pair.Value, typeof(TValue))) continue;
                action((TKey)Bridge.FromLua(pair.Key, typeof(TKey)), (TValue)Bridge.FromLua(pair.Value, typeof(TValue)));
            }
        }

        public override bool Equals(object obj) { return obj is LuaTable t && t.m_table == m_table; }
        public override int GetHashCode() { return m_table.GetHashCode(); }
        /// <summary>
        /// xLua prints the table's Lua registry reference after "table :"; this stub prints the
        /// MoonSharp table's hash code instead.
        /// </summary>
        public override string ToString() { return "table :" + m_table.GetHashCode(); }
    }

    public class LuaFunction
    {
        internal readonly DynValue m_function;

        internal LuaFunction(DynValue function) { m_function = function; }

        public void Action<T>(T a) { Call(a); }
        public void Action<T1, T2>(T1 a1, T2 a2) { Call(a1, a2); }
        public void Action<T1, T2, T3>(T1 a1, T2 a2, T3 a3) { Call(a1, a2, a3); }
        public void Action<T1, T2, T3, T4>(T1 a1, T2 a2, T3 a3, T4 a4) { Call(a1, a2, a3, a4); }
        public void Action<T1, T2, T3, T4, T5, T6>(T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6) { Call(a1, a2, a3, a4, a5, a6); }

        public TResult Func<T, TResult>(T a) { return (TResult)Invoke(new object[] { a }, typeof(TResult)); }

        public object[] Call(params object[] args) { return Bridge.Results(CallRaw(args)); }

        internal object Invoke(object[] args, Type resultType)
        {
            var result = CallRaw(args);
            if (resultType == typeof(void)) return null;
            return Bridge.FromLua(result.Type == DataType.Tuple ? (result.Tuple.Length > 0 ? result.Tuple[0] : DynValue.Nil) : result, resultType);
        }

        private DynValue CallRaw(object[] args)
        {
            var script = m_function.Type == DataType.Function ? m_function.Function.OwnerScript : Bridge.s_lastScript;
            return Bridge.Protect(() => script.Call(m_function, args.Select(a => Bridge.ToLua(script, a)).ToArray()));
        }

        public override bool Equals(object obj) { return obj is LuaFunction f && f.m_function.Equals(m_function); }
        public override int GetHashCode() { return m_function.GetHashCode(); }
    }

    /// <summary>Converts values between C# and MoonSharp, both ways, as xLua's translator does. Lua strings are bytes, as in
    /// xLua: text enters Lua as its UTF-8 bytes, a char each, and leaves decoded.</summary>
    internal static class Bridge
    {
        private static bool s_setup;
        internal static Script s_lastScript;
        private static readonly Dictionary<Type, Func<LuaFunction, Delegate>> s_delegateMakers = new Dictionary<Type, Func<LuaFunction, Delegate>>();

        public static void Setup()
        {
            if (s_setup) return;
            s_setup = true;
            // MoonSharp takes the UnityEngine stand-in for the engine and would look for the engine's asset loader.
            var detector = typeof(Script).Assembly.GetType("MoonSharp.Interpreter.Platforms.PlatformAutoDetector");
            detector.GetMethod("AutoDetectPlatformFlags", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            detector.GetProperty("IsRunningOnUnity").SetValue(null, false);
            UserData.RegistrationPolicy = new Policy();
            var conv = Script.GlobalOptions.CustomConverters;
            conv.SetScriptToClrCustomConversion(DataType.Table, typeof(LuaTable), v => new LuaTable(v.Table));
            conv.SetScriptToClrCustomConversion(DataType.Function, typeof(LuaFunction), v => new LuaFunction(v));
            conv.SetScriptToClrCustomConversion(DataType.ClrFunction, typeof(LuaFunction), v => new LuaFunction(v));
            conv.SetScriptToClrCustomConversion(DataType.Nil, typeof(LuaTable), v => null);
            conv.SetScriptToClrCustomConversion(DataType.Nil, typeof(LuaFunction), v => null);
            conv.SetClrToScriptCustomConversion(typeof(LuaTable), (s, o) => DynValue.NewTable(((LuaTable)o).m_table));
            conv.SetClrToScriptCustomConversion(typeof(LuaFunction), (s, o) => ((LuaFunction)o).m_function);
            conv.SetScriptToClrCustomConversion(DataType.String, typeof(string), v => FromBytes(v.String));
            conv.SetScriptToClrCustomConversion(DataType.String, typeof(object), v => FromBytes(v.String));
            conv.SetClrToScriptCustomConversion(typeof(string), (s, o) => DynValue.NewString(ToBytes((string)o)));
        }

        public static string ToBytes(string s) { return s == null || Ascii.IsValid(s) ? s : Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(s)); }

        public static string FromBytes(string s) { return s == null || Ascii.IsValid(s) || s.Any(c => c > 255) ? s : Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(s)); }

        /// <summary>A C# exception under Lua is a Lua error, as in xLua: pcall catches it, and uncaught it leaves as a LuaException.</summary>
        public static T Guard<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e) when (!(e is InterpreterException))
            {
                throw new ScriptRuntimeException(ToBytes("c# exception:" + (e is System.Reflection.TargetInvocationException t ? t.InnerException : e)));
            }
        }

        /// <summary>A C# value got for Lua under Guard; a method among them raises its exceptions as Lua errors too.</summary>
        public static DynValue Guarded(Func<DynValue> get)
        {
            var v = Guard(get);
            if (v == null || v.Type != DataType.ClrFunction) return v;
            var call = v.Callback.ClrCallback;
            return DynValue.NewCallback((ctx, args) => Guard(() => call(ctx, args)), v.Callback.Name);
        }

        public static T Protect<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (InterpreterException e)
            {
                throw new LuaException(FromBytes(e.DecoratedMessage ?? e.Message), e);
            }
        }

        public static object[] Results(DynValue result)
        {
            if (result.Type == DataType.Tuple) return result.Tuple.Select(v => FromLua(v, typeof(object))).ToArray();
            if (result.IsVoid()) return new object[0];
            return new[] { FromLua(result, typeof(object)) };
        }

        public static DynValue ToLua(Script script, object value)
        {
            s_lastScript = script;
            switch (value)
            {
                case null: return DynValue.Nil;
                case DynValue v: return v;
                case string s: return DynValue.NewString(ToBytes(s));
                case bool b: return DynValue.NewBoolean(b);
                case LuaTable t: return DynValue.NewTable(t.m_table);
                case LuaFunction f: return f.m_function;
                case Enum e: return DynValue.NewNumber(Convert.ToDouble(e));
                case Delegate d: return Guarded(() => DynValue.FromObject(script, d));
            }
            if (value.GetType().IsPrimitive || value is decimal) return DynValue.NewNumber(Convert.ToDouble(value));
            return UserData.Create(value);
        }

        /// <summary>Whether a Lua value converts to the type without loss of kind.</summary>
        public static bool Fits(DynValue v, Type type)
        {
            if (type == typeof(object)) return true;
            switch (v.Type)
            {
                case DataType.Number: return IsNumber(type);
                case DataType.String: return type == typeof(string);
                case DataType.Boolean: return type == typeof(bool);
                case DataType.Table: return type == typeof(LuaTable);
                case DataType.Function:
                case DataType.ClrFunction: return type == typeof(LuaFunction) || typeof(Delegate).IsAssignableFrom(type);
                case DataType.UserData: return v.UserData.Object != null && type.IsInstanceOfType(v.UserData.Object);
                default: return !type.IsValueType;
            }
        }

        private static bool IsNumber(Type type) { return type.IsPrimitive && type != typeof(bool) && type != typeof(char) || type.IsEnum || type == typeof(decimal); }

        public static object FromLua(DynValue v, Type type)
        {
            if (v == null || v.IsNil() || v.IsVoid())
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(DynValue)) return v;
            switch (v.Type)
            {
                case DataType.Table:
                    if (type == typeof(LuaTable) || type == typeof(object)) return new LuaTable(v.Table);
                    break;
                case DataType.Function:
                case DataType.ClrFunction:
                    if (type == typeof(LuaFunction) || type == typeof(object)) return new LuaFunction(v);
                    if (typeof(Delegate).IsAssignableFrom(type)) return MakeDelegate(type, new LuaFunction(v));
                    break;
                case DataType.UserData:
                    var obj = v.UserData.Object is ClassRef cr ? cr.type : v.UserData.Object;
                    if (obj == null || type.IsInstanceOfType(obj)) return obj;
                    break;
                case DataType.Number:
                    if (type == typeof(object)) return v.Number;
                    if (type.IsEnum) return Enum.ToObject(type, (long)v.Number);
                    if (IsNumber(type)) return Convert.ChangeType(type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? v.Number : Math.Truncate(v.Number), type);
                    if (type == typeof(string)) return v.CastToString();
                    break;
                case DataType.String:
                    if (type == typeof(string) || type == typeof(object)) return FromBytes(v.String);
                    if (IsNumber(type) && double.TryParse(v.String, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return Convert.ChangeType(d, type);
                    break;
                case DataType.Boolean:
                    if (type == typeof(bool) || type == typeof(object)) return v.Boolean;
                    break;
            }
            if (type == typeof(bool)) return v.CastToBool();
            if (type == typeof(string)) return v.ToPrintString();
            return v.ToObject(type);
        }

        // A Lua function read as a delegate type calls the function with the delegate's arguments.
        private static Delegate MakeDelegate(Type type, LuaFunction function)
        {
            if (!s_delegateMakers.TryGetValue(type, out var maker))
            {
                var invoke = type.GetMethod("Invoke");
                var fn = Expression.Parameter(typeof(LuaFunction), "fn");
                var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                var args = Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))));
                Expression call = Expression.Call(fn, typeof(LuaFunction).GetMethod("Invoke", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), args, Expression.Constant(invoke.ReturnType, typeof(Type)));
                if (invoke.ReturnType != typeof(void)) call = Expression.Convert(call, invoke.ReturnType);
                var inner = Expression.Lambda(type, call, ps);
                maker = Expression.Lambda<Func<LuaFunction, Delegate>>(inner, fn).Compile();
                s_delegateMakers[type] = maker;
            }
            return maker(function);
        }
    }
}
