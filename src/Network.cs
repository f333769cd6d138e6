/*
 * Declares the C# side of the native networkdll library and exposes it to Lua. Message functions
 * work on a native message pointer: writes and reads of typed fields, which beginStruct and
 * endStruct can group, plus create, send, load and release calls. No field name or offset is
 * passed, so the order of the calls alone decides which value is which. Connection control lives
 * in static CConnectionMgr functions. Native events come back through NetworkCallbackFunc, which
 * connectToServer registers.
 */
using System;
using System.Runtime.InteropServices;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class Network
{
    /// <summary>
    /// Every import binds to this library name with cdecl, so the native exports must use the C
    /// calling convention.
    /// </summary>
    private const string DllName = "networkdll";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr NetMsg_getInstance();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_createNewMessage(IntPtr netMsgInstance);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_sendMsg(IntPtr netMsgInstance);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_loadMsg(IntPtr netMsgInstance);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_releaseMsg(IntPtr netMsgInstance);


    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int NetMsg_readInt(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint NetMsg_readUInt(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint NetMsg_readUShort(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int NetMsg_readShort(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr NetMsg_readString(IntPtr msgPtr, out int sz);

    public static string readString(IntPtr msgPtr)
    {
        int sz = 0;
        IntPtr buffer = NetMsg_readString(msgPtr, out sz);
        // PtrToStringAnsi copies exactly sz bytes into a new managed string, so the native buffer
        // needs no terminator.
        return Marshal.PtrToStringAnsi(buffer, sz);
    }

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern double NetMsg_readFloat(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern double NetMsg_readDouble(IntPtr netMsgInstance);
    /// <summary>
    /// Without a MarshalAs attribute, bool is marshalled as a 4-byte integer, so the native side
    /// must use an int-sized value here and in the other bool signatures.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool NetMsg_readBoolean(IntPtr netMsgInstance);


    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeInt(IntPtr netMsgInstance, int arg);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeUInt(IntPtr netMsgInstance, uint arg);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeUShort(IntPtr netMsgInstance, ushort arg);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeShort(IntPtr netMsgInstance, short arg);
    /// <summary>
    /// The string is marshalled as ANSI by default, and sz is passed separately as the length the
    /// native side should take.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeString(IntPtr netMsgInstance, string buffer, int sz);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeFloat(IntPtr netMsgInstance, float arg);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeDouble(IntPtr netMsgInstance, double arg);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_writeBoolean(IntPtr netMsgInstance, bool arg);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_beginStruct(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void NetMsg_endStruct(IntPtr netMsgInstance);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int NetMsg_getCurrentMsgSize(IntPtr netMsgInstance);
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int NetMsg_getMsgSize(IntPtr netMsgInstance);



    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool CConnectionMgr_hasPendingMsg();


    /// <summary>
    /// Hidden from the Lua bindings, so scripts connect through connectToServer, which registers
    /// the event callback first.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [BlackList]
    public static extern bool CConnectionMgr_connectToServer([MarshalAs(UnmanagedType.LPStr)] string pAddr, int port, bool needEncrypt, int type,int timeoutMs);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CConnectionMgr_reconnectToServer(int type,int timeoutMs);


    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CConnectionMgr_updateNetMsg(double dt);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CConnectionMgr_closeConnection();

    
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void CConnectionMgr_initCrypto(string seed);

    public delegate void NetworkCallback(string param, int code, bool isReconnect);


    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetNetworkCallback(NetworkCallback call);
    
    /// <summary>
    /// Keeps the delegate reachable for the life of the process; native code holds only a function
    /// pointer, so without this reference the garbage collector could reclaim the delegate and
    /// later callbacks would hit freed code.
    /// </summary>
    private static NetworkCallback callback = null;

    /// <summary>
    /// MonoPInvokeCallback lets ahead-of-time builds such as IL2CPP emit a native entry for this
    /// static method, and BlackList keeps it out of the Lua bindings.
    /// </summary>
    [BlackList]
    [MonoPInvokeCallback(typeof(NetworkCallback))]
    public static void NetworkCallbackFunc(string msg, int code, bool isReconnect)
    {
        GameEngine.OnNetworkMsg(msg, code,isReconnect);
    }
    
    public static bool connectToServer(string pAddr, int port, bool needEncrypt, int type, int timeoutms)
    {
        if (callback == null)
        {
            callback = NetworkCallbackFunc;
        }

        // Runs on every connect, but the same cached delegate is passed each time, so repeated
        // connects create no new delegates.
        SetNetworkCallback(callback);
        return CConnectionMgr_connectToServer(pAddr, port, needEncrypt, type,timeoutms);
    }
}
