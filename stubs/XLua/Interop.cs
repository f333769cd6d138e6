// Stand-in for xLua's C# binding on MoonSharp: the CS global, [BlackList] hiding, and the generated wrappers' calls (LuaDLL.Lua, ObjectTranslator, Utils).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using MoonSharp.Interpreter.Interop.RegistrationPolicies;

namespace XLua
{
    internal sealed class ClassRef
    {
        public readonly Type type;
        public ClassRef(Type type) { this.type = type; }
    }

    internal sealed class NamespaceRef
    {
        public readonly string path;
        public NamespaceRef(string path) { this.path = path; }
    }

    // Every C# type Lua sees is described by ClrDescriptor; the CS tree by the two descriptors below it.
    internal sealed class Policy : IRegistrationPolicy
    {
        public IUserDataDescriptor HandleRegistration(IUserDataDescriptor newDescriptor, IUserDataDescriptor oldDescriptor)
        {
            if (oldDescriptor != null || newDescriptor == null) return oldDescriptor ?? newDescriptor;
            if (newDescriptor.Type == typeof(ClassRef)) return new ClassDescriptor();
            if (newDescriptor.Type == typeof(NamespaceRef)) return new NamespaceDescriptor();
            return newDescriptor is StandardUserDataDescriptor std ? new ClrDescriptor(std) : newDescriptor;
        }

        public bool AllowTypeAutoRegistration(Type type) { return true; }
    }

    internal static class Members
    {
        public static bool Hidden(Type type, string name)
        {
            return type.GetMember(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                       .Any(m => m.IsDefined(typeof(BlackListAttribute), true));
        }

        public static IUserDataDescriptor Standard(Type type)
        {
            var d = UserData.GetDescriptorForType(type, true);
            return d is ClrDescriptor c ? c.m_inner : d;
        }
    }

    internal sealed class ClrDescriptor : IUserDataDescriptor
    {
        internal readonly StandardUserDataDescriptor m_inner;

        public ClrDescriptor(StandardUserDataDescriptor inner) { m_inner = inner; }

        public string Name { get { return m_inner.Name; } }
        public Type Type { get { return m_inner.Type; } }

        public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
        {
            if (index.Type != DataType.String) return m_inner.Index(script, obj, index, isDirectIndexing);
            var key = index.String;
            var binding = ObjectTranslatorPool.Instance.For(script).BindingOf(Type);
            if (binding != null)
            {
                if (binding.methods.TryGetValue(key, out var method))
                    return DynValue.NewCallback((ctx, args) => binding.state.Call(method, args.GetArray()));
                if (binding.getters.TryGetValue(key, out var getter))
                    return binding.state.Call(getter, new[] { UserData.Create(obj) });
            }
            if (Members.Hidden(Type, key)) return DynValue.Nil;
            return Bridge.Guarded(() => m_inner.Index(script, obj, index, isDirectIndexing)) ?? DynValue.Nil;
        }

        public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing)
        {
            if (index.Type == DataType.String)
            {
                var binding = ObjectTranslatorPool.Instance.For(script).BindingOf(Type);
                if (binding != null && binding.setters.TryGetValue(index.String, out var setter))
                {
                    binding.state.Call(setter, new[] { UserData.Create(obj), value });
                    return true;
                }
                if (Members.Hidden(Type, index.String)) return false;
            }
            return Bridge.Guard(() => m_inner.SetIndex(script, obj, index, value, isDirectIndexing));
        }

        public string AsString(object obj) { return m_inner.AsString(obj); }

        public DynValue MetaIndex(Script script, object obj, string metaname)
        {
            if (metaname == "__eq") return DynValue.NewCallback((ctx, args) => DynValue.NewBoolean(Equals(args[0].ToObject(), args[1].ToObject())));
            return m_inner.MetaIndex(script, obj, metaname);
        }

        public bool IsTypeCompatible(Type type, object obj) { return m_inner.IsTypeCompatible(type, obj); }
    }

    // CS.Some.Type: static members, nested types, and a call that constructs.
    internal sealed class ClassDescriptor : IUserDataDescriptor
    {
        public string Name { get { return "ClassRef"; } }
        public Type Type { get { return typeof(ClassRef); } }

        public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
        {
            var type = ((ClassRef)obj).type;
            var key = index.String;
            var binding = ObjectTranslatorPool.Instance.For(script).BindingOf(type);
            if (binding != null)
            {
                if (binding.fields.TryGetValue(key, out var field)) return Bridge.ToLua(script, field);
                if (binding.staticGetters.TryGetValue(key, out var getter)) return binding.state.Call(getter, new DynValue[0]);
                if (binding.staticMethods.TryGetValue(key, out var method))
                    return DynValue.NewCallback((ctx, args) => binding.state.Call(method, args.GetArray()));
            }
            if (key == "UnderlyingSystemType") return UserData.Create(type);
            var nested = type.GetNestedType(key);
            if (nested != null) return UserData.Create(new ClassRef(nested));
            if (key == null || Members.Hidden(type, key)) return DynValue.Nil;
            return Bridge.Guarded(() => Members.Standard(type).Index(script, null, index, isDirectIndexing)) ?? DynValue.Nil;
        }

        public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing)
        {
            var type = ((ClassRef)obj).type;
            var binding = ObjectTranslatorPool.Instance.For(script).BindingOf(type);
            if (binding != null && binding.staticSetters.TryGetValue(index.String, out var setter))
            {
                binding.state.Call(setter, new[] { value });
                return true;
            }
            if (Members.Hidden(type, index.String)) return false;
            return Bridge.Guard(() => Members.Standard(type).SetIndex(script, null, index, value, isDirectIndexing));
        }

        public string AsString(object obj) { return ((ClassRef)obj).type.FullName; }

        public DynValue MetaIndex(Script script, object obj, string metaname)
        {
            if (metaname != "__call") return null;
            var type = ((ClassRef)obj).type;
            var binding = ObjectTranslatorPool.Instance.For(script).BindingOf(type);
            if (binding != null && binding.creator != null)
                return DynValue.NewCallback((ctx, args) => binding.state.Call(binding.creator, args.GetArray()));
            var ctor = Members.Standard(type).Index(script, null, DynValue.NewString("__new"), true);
            return DynValue.NewCallback((ctx, args) => Bridge.Guard(() => script.Call(ctor, args.GetArray(1))));
        }

        public bool IsTypeCompatible(Type type, object obj) { return type.IsInstanceOfType(obj); }
    }

    internal sealed class NamespaceDescriptor : IUserDataDescriptor
    {
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

        public string Name { get { return "NamespaceRef"; } }
        public Type Type { get { return typeof(NamespaceRef); } }

        public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
        {
            var path = ((NamespaceRef)obj).path;
            var full = path.Length == 0 ? index.String : path + "." + index.String;
            var type = FindType(full);
            return UserData.Create(type != null ? new ClassRef(type) : new NamespaceRef(full));
        }

        private static Type FindType(string fullName)
        {
            if (!s_types.TryGetValue(fullName, out var type))
            {
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                s_types[fullName] = type;
            }
            return type;
        }

        public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing) { return false; }
        public string AsString(object obj) { return ((NamespaceRef)obj).path; }
        public DynValue MetaIndex(Script script, object obj, string metaname) { return null; }
        public bool IsTypeCompatible(Type type, object obj) { return type.IsInstanceOfType(obj); }
    }

    /// <summary>What a type's generated wrapper registered: its instance and class members.</summary>
    internal sealed class Binding
    {
        public LuaState state;
        public LuaDLL.lua_CSFunction creator;
        public Dictionary<string, LuaDLL.lua_CSFunction> methods, getters, setters, staticMethods, staticGetters, staticSetters;
        public Dictionary<string, object> fields;
    }

    /// <summary>The IntPtr L of the wrappers: a handle on this object, whose stack holds the current call's values.</summary>
    internal sealed class LuaState
    {
        public readonly LuaEnv env;
        public readonly IntPtr handle;
        public List<object> stack = new List<object>();

        public LuaState(LuaEnv env)
        {
            this.env = env;
            handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            ObjectTranslatorPool.Instance.Add(this, new ObjectTranslator(this));
        }

        public static LuaState Of(IntPtr L) { return (LuaState)GCHandle.FromIntPtr(L).Target; }

        public object At(int index) { return stack[index > 0 ? index - 1 : stack.Count + index]; }

        public DynValue Value(int index)
        {
            if (index > 0 ? index > stack.Count : -index > stack.Count) return DynValue.Nil;
            return At(index) as DynValue ?? DynValue.Nil;
        }

        // Runs a wrapper function with the arguments as its stack; its results are the values it pushed.
        public DynValue Call(LuaDLL.lua_CSFunction function, IList<DynValue> args)
        {
            var saved = stack;
            stack = new List<object>(args);
            try
            {
                int n = function(handle);
                var results = stack.Skip(stack.Count - n).Cast<DynValue>().ToArray();
                return n == 1 ? results[0] : DynValue.NewTuple(results);
            }
            finally { stack = saved; }
        }
    }

    public class ObjectTranslatorPool
    {
        public static ObjectTranslatorPool Instance { get; } = new ObjectTranslatorPool();

        private readonly Dictionary<IntPtr, ObjectTranslator> m_byState = new Dictionary<IntPtr, ObjectTranslator>();
        private readonly Dictionary<Script, ObjectTranslator> m_byScript = new Dictionary<Script, ObjectTranslator>();

        internal void Add(LuaState state, ObjectTranslator translator)
        {
            m_byState[state.handle] = translator;
            m_byScript[state.env.m_script] = translator;
        }

        public ObjectTranslator Find(IntPtr L) { return m_byState[L]; }

        internal ObjectTranslator For(Script script) { return m_byScript[script]; }
    }

    public class ObjectTranslator
    {
        private readonly LuaState m_state;
        private readonly Dictionary<Type, Binding> m_bindings = new Dictionary<Type, Binding>();
        internal Binding m_registering;

        internal ObjectTranslator(LuaState state) { m_state = state; }

        /// <summary>The type's wrapper binding, registered through XLua.CSObjectWrap.&lt;Type&gt;Wrap.__Register on first use; null when it has none.</summary>
        internal Binding BindingOf(Type type)
        {
            if (m_bindings.TryGetValue(type, out var binding)) return binding;
            m_bindings[type] = null;
            var wrapName = "XLua.CSObjectWrap." + type.FullName.Replace("+", "").Replace(".", "") + "Wrap";
            var wrap = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(wrapName)).FirstOrDefault(t => t != null);
            var register = wrap == null ? null : wrap.GetMethod("__Register", BindingFlags.Public | BindingFlags.Static);
            if (register == null) return null;
            m_registering = new Binding { state = m_state };
            register.Invoke(null, new object[] { m_state.handle });
            binding = m_registering;
            m_registering = null;
            m_bindings[type] = binding;
            return binding;
        }

        public void Push(IntPtr L, object o) { LuaState.Of(L).stack.Add(Bridge.ToLua(m_state.env.m_script, o)); }

        public object GetObject(IntPtr L, int index, Type type) { return Bridge.FromLua(LuaState.Of(L).Value(index), type); }

        public object FastGetCSObj(IntPtr L, int index)
        {
            var v = LuaState.Of(L).Value(index);
            return v.Type == DataType.UserData ? v.UserData.Object : null;
        }
    }

    public static class Utils
    {
        private static List<object> Stack(IntPtr L) { return LuaState.Of(L).stack; }

        private static Dictionary<string, LuaDLL.lua_CSFunction> Table(IntPtr L, int index)
        {
            return (Dictionary<string, LuaDLL.lua_CSFunction>)LuaState.Of(L).At(index);
        }

        public static void BeginObjectRegister(Type type, IntPtr L, ObjectTranslator translator, int meta_count, int method_count, int getter_count, int setter_count, int type_id = -1)
        {
            for (int i = 0; i < 4; i++) Stack(L).Add(new Dictionary<string, LuaDLL.lua_CSFunction>());
        }

        public static void RegisterFunc(IntPtr L, int idx, string name, LuaDLL.lua_CSFunction func)
        {
            Table(L, idx)[name] = func;
        }

        /// <summary>
        /// The meta table under the three popped tables is discarded. The indexers, the array
        /// indexers and base_type are ignored. As a result, operator metamethods, this[] indexers
        /// and base-type fallback registered by a wrapper are not wired up in this stub. xLua's
        /// EndObjectRegister builds the object's metatable from all of them.
        /// </summary>
        public static void EndObjectRegister(Type type, IntPtr L, ObjectTranslator translator, LuaDLL.lua_CSFunction csIndexer, LuaDLL.lua_CSFunction csNewIndexer, Type base_type, LuaDLL.lua_CSFunction arrayIndexer, LuaDLL.lua_CSFunction arrayNewIndexer)
        {
            var b = translator.m_registering;
            b.methods = Table(L, -3);
            b.getters = Table(L, -2);
            b.setters = Table(L, -1);
            Stack(L).RemoveRange(Stack(L).Count - 4, 4);
        }

        public static void BeginClassRegister(Type type, IntPtr L, LuaDLL.lua_CSFunction creator, int class_field_count, int static_getter_count, int static_setter_count)
        {
            TranslatorOf(L).m_registering.creator = creator;
            Stack(L).Add(new Dictionary<string, object>());
            for (int i = 0; i < 3; i++) Stack(L).Add(new Dictionary<string, LuaDLL.lua_CSFunction>());
        }

        public static void RegisterObject(IntPtr L, ObjectTranslator translator, int idx, string field, object obj)
        {
            ((Dictionary<string, object>)LuaState.Of(L).At(idx))[field] = obj;
        }

        public static void EndClassRegister(Type type, IntPtr L, ObjectTranslator translator)
        {
            var b = translator.m_registering;
            b.fields = (Dictionary<string, object>)LuaState.Of(L).At(-4);
            b.staticMethods = Table(L, -3);
            b.staticGetters = Table(L, -2);
            b.staticSetters = Table(L, -1);
            Stack(L).RemoveRange(Stack(L).Count - 4, 4);
        }

        private static ObjectTranslator TranslatorOf(IntPtr L) { return ObjectTranslatorPool.Instance.Find(L); }
    }
}

namespace XLua.LuaDLL
{
    public delegate int lua_CSFunction(IntPtr L);

    public static class Lua
    {
        public static int lua_gettop(IntPtr L) { return XLua.LuaState.Of(L).stack.Count; }

        public static void lua_pushboolean(IntPtr L, bool b) { XLua.LuaState.Of(L).stack.Add(DynValue.NewBoolean(b)); }

        public static void lua_pushstring(IntPtr L, string str) { XLua.LuaState.Of(L).stack.Add(str == null ? DynValue.Nil : DynValue.NewString(XLua.Bridge.ToBytes(str))); }

        public static string lua_tostring(IntPtr L, int index)
        {
            var v = XLua.LuaState.Of(L).Value(index);
            return v.Type == DataType.String || v.Type == DataType.Number ? XLua.Bridge.FromBytes(v.CastToString()) : null;
        }

        /// <summary>Raises a Lua error with the message; Lua's pcall catches it.</summary>
        public static int luaL_error(IntPtr L, string message) { throw new ScriptRuntimeException(XLua.Bridge.ToBytes(message)); }
    }
}
