/*
 * Runs the game's Network layer from Lua against a real TCP listener on loopback that plays the
 * server. Each test gets a fresh LuaEnv stored in GameEngine.m_luaEnv; OnNetworkMsg appends each
 * event code, with an 'r' suffix on reconnects, to the events table. Lua calls connectToServer,
 * Echo returns the game's framed message unchanged, and pump runs updates until a message is
 * pending. In these tests code 1 follows a connect, 3 follows the peer dropping and 2 follows a
 * refused connect. Dispose closes the static connection so the next test starts unconnected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using XLua;
using Xunit;

public class NetworkTests : IDisposable
{
    // The game's server: a TCP peer on 127.0.0.1 that answers what the test says.
    private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// The server-side socket for the current connection; it is set only after connectToServer
    /// succeeds.
    /// </summary>
    private TcpClient m_peer;
    private readonly LuaEnv m_env;

    public NetworkTests()
    {
        TestGame.Reset();
        m_listener.Start();
        // Assigning GameEngine.m_luaEnv makes this state the one that receives the network
        // callbacks, which is why events fills up here.
        m_env = GameEngine.m_luaEnv = new LuaEnv();
        m_env.DoString(@"
            N = CS.Network
            msg = N.NetMsg_getInstance()
            events = {}
            function OnNetworkMsg(param, code, isReconnect) events[#events + 1] = code .. (isReconnect and 'r' or '') end
            function pump() for i = 1, 20 do N.CConnectionMgr_updateNetMsg(0.02) if N.CConnectionMgr_hasPendingMsg() then return true end end return false end
            function sendAll()
                N.NetMsg_createNewMessage(msg)
                N.NetMsg_writeInt(msg, -7) N.NetMsg_writeUInt(msg, 4000000000) N.NetMsg_writeUShort(msg, 65535) N.NetMsg_writeShort(msg, -2)
                N.NetMsg_writeString(msg, 'hello', 5) N.NetMsg_writeFloat(msg, 1.5) N.NetMsg_writeDouble(msg, 2.25) N.NetMsg_writeBoolean(msg, true)
                local name = 'آشپز آنا' N.NetMsg_writeString(msg, name, #name)
                N.NetMsg_sendMsg(msg)
            end
            function readAll()
                N.NetMsg_loadMsg(msg)
                local r = table.concat({N.NetMsg_readInt(msg), N.NetMsg_readUInt(msg), N.NetMsg_readUShort(msg), N.NetMsg_readShort(msg),
                    N.readString(msg), N.NetMsg_readFloat(msg), N.NetMsg_readDouble(msg), tostring(N.NetMsg_readBoolean(msg)), N.readString(msg)}, ' ')
                N.NetMsg_releaseMsg(msg)
                return r
            end");
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read back here after Start.
    /// </summary>
    private int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

    /// <summary>
    /// Returns the chunk's first result, so every chunk passed here ends with a return; a chunk
    /// that returns nothing would make the [0] index throw.
    /// </summary>
    private object Lua(string chunk) { return m_env.DoString(chunk)[0]; }

    private bool Connect(bool encrypt = false)
    {
        // Accept only after a successful connect, since AcceptTcpClient blocks until a client
        // arrives.
        var ok = (bool)Lua("return N.connectToServer('127.0.0.1', " + Port + ", " + (encrypt ? "true" : "false") + ", 0, 1000)");
        if (ok) m_peer = m_listener.AcceptTcpClient();
        return ok;
    }

    // Reads one length-framed message from the game and sends it back unchanged.
    private byte[] Echo()
    {
        var reader = new BinaryReader(m_peer.GetStream());
        // The game prefixes each message with a 4-byte length, so Echo reads the length, then
        // exactly that many body bytes, and writes both back.
        var length = reader.ReadInt32();
        var frame = new byte[4 + length];
        BitConverter.GetBytes(length).CopyTo(frame, 0);
        reader.ReadBytes(length).CopyTo(frame, 4);
        m_peer.GetStream().Write(frame, 0, frame.Length);
        // The frame is returned so a test can inspect the bytes as they crossed the wire.
        return frame;
    }

    [Fact]
    public void ConnectingFromLuaReportsTheConnectedEventToLua()
    {
        Assert.True(Connect());
        // The connect event is delivered only when updateNetMsg runs, so the test pumps before
        // reading events.
        Lua("return pump()");
        Assert.Equal("1", Lua("return table.concat(events, ',')"));
    }

    [Fact]
    public void AMessageMakesTheRoundTripThroughThePeerAndReadsBackAsWritten()
    {
        Connect();
        Lua("sendAll() return true");
        Echo();
        // pump returns true only once the echoed message is pending, so the read that follows
        // parses the whole message.
        Assert.True((bool)Lua("return pump()"));
        // The values are read back in the order sendAll wrote them, including the unsigned
        // 4000000000 and the 15-byte Persian string.
        Assert.Equal("-7 4000000000 65535 -2 hello 1.5 2.25 true آشپز آنا", Lua("return readAll()"));
    }

    [Fact]
    public void ReconnectAfterThePeerDropsTheConnection()
    {
        Connect();
        // Closing the peer drops the link; the first pump reports 3, and after reconnectToServer a
        // new accept and pump report 1r, giving "1,3,1r".
        m_peer.Close();
        Lua("pump() N.CConnectionMgr_reconnectToServer(0, 1000) return true");
        m_peer = m_listener.AcceptTcpClient();
        Lua("pump() return true");
        Assert.Equal("1,3,1r", Lua("return table.concat(events, ',')"));
    }

    [Fact]
    public void CloseEndsTheConnectionAndClearAllClosesItToo()
    {
        Connect();
        Lua("N.CConnectionMgr_closeConnection() return true");
        // A read of 0 bytes means the game side closed the socket.
        Assert.Equal(0, m_peer.GetStream().Read(new byte[1], 0, 1));
        Connect();
        GameEngine.ClearAll();
        Assert.Equal(0, m_peer.GetStream().Read(new byte[1], 0, 1));
    }

    [Fact]
    public void AReaderThatReadsFewerFieldsOfAStructStaysInStep()
    {
        Connect();
        // The struct holds two ints, then 3 follows outside it.
        Lua(@"N.NetMsg_createNewMessage(msg)
              N.NetMsg_beginStruct(msg) N.NetMsg_writeInt(msg, 1) N.NetMsg_writeInt(msg, 2) N.NetMsg_endStruct(msg)
              N.NetMsg_writeInt(msg, 3)
              N.NetMsg_sendMsg(msg) return true");
        Echo();
        Lua("pump() return true");
        // The reader takes only the first struct field; endStruct skips the unread 2, so the next
        // read gets 3, giving "1 3".
        Assert.Equal("1 3", Lua(@"N.NetMsg_loadMsg(msg)
              N.NetMsg_beginStruct(msg) local a = N.NetMsg_readInt(msg) N.NetMsg_endStruct(msg)
              local b = N.NetMsg_readInt(msg) N.NetMsg_releaseMsg(msg) return a .. ' ' .. b"));
    }

    [Fact]
    public void ARefusedConnectionFailsWithinTheTimeout()
    {
        var port = Port;
        // Stopping the listener before connecting makes the connect refused rather than left
        // unanswered.
        m_listener.Stop();
        var started = DateTime.UtcNow;
        Assert.False((bool)Lua("return N.connectToServer('127.0.0.1', " + port + ", false, 0, 1000)"));
        // The refusal must come back in under two seconds.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2));
        Lua("pump() return true");
        Assert.Equal("2", Lua("return table.concat(events, ',')"));
    }

    [Fact]
    public void AnEncryptedMessageIsCipheredOnTheWireAndReadsBackPlain()
    {
        // Crypto is set up before the encrypted connect.
        Lua("N.CConnectionMgr_initCrypto('seed') return true");
        Connect(encrypt: true);
        Lua("sendAll() return true");
        var frame = Echo();
        // The echoed frame must not contain "hello" as plain ASCII, yet readAll still returns
        // every value as written.
        Assert.DoesNotContain("hello", System.Text.Encoding.ASCII.GetString(frame));
        Lua("pump() return true");
        Assert.Equal("-7 4000000000 65535 -2 hello 1.5 2.25 true آشپز آنا", Lua("return readAll()"));
    }

    public void Dispose()
    {
        // The connection lives in static Network state, so it is closed here or it would leak into
        // the next test.
        Network.CConnectionMgr_closeConnection();
        m_peer?.Close();
        m_listener.Stop();
    }
}
