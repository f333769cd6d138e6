/* Stand-in for the game's native message library networkdll: message buffer and one TCP connection. */
/*
 * Exports exactly the functions src/Network.cs declares (cdecl; a C# bool is a 4-byte int here).
 * Single-threaded: call everything from one thread.
 *
 * Framing: each message travels as a 4-byte little-endian unsigned payload length, then the
 * payload (at most 64 MiB; a longer incoming length drops the connection).
 *
 * Payload: fields back to back with no type tags, all little-endian, read in the order written:
 *   int, uint       4 bytes (two's complement / unsigned)
 *   short, ushort   2 bytes
 *   float           4 bytes IEEE-754 binary32 (readFloat widens it to double)
 *   double          8 bytes IEEE-754 binary64
 *   boolean         1 byte, 0 or 1 (any non-zero reads as true)
 *   string          4-byte unsigned byte length, then that many bytes as passed (sz is the byte
 *                   count; no terminator, no re-encoding)
 *   struct          4-byte unsigned length of the struct body, then the body. Reading, endStruct
 *                   skips to the body's end, so a reader may read fewer fields than were written.
 *                   Structs nest up to 32 deep; deeper levels get no prefix on either side.
 * beginStruct/endStruct act on the outgoing message after createNewMessage or a write, and on
 * the loaded message after loadMsg, a read or sendMsg. Reading past the end of the message or of
 * the current struct yields 0 / an empty string. readString returns a pointer into the loaded
 * message (not NUL-terminated; never NULL) valid until releaseMsg or the next loadMsg.
 *
 * Cipher, for connections opened with needEncrypt (the length prefix stays plain): the key is
 * the 32-bit FNV-1a hash of the seed bytes passed to initCrypto (basis 2166136261, prime
 * 16777619; a hash of 0 becomes 2654435769); without initCrypto the seed is "". Every payload, in
 * both directions, is XORed byte by byte with an xorshift32 keystream that restarts at the key for
 * each message: x ^= x << 13; x ^= x >> 17; x ^= x << 5; byte ^= x & 0xFF.
 *
 * Connection events reach the SetNetworkCallback callback as (param, code, isReconnect), only
 * from updateNetMsg; isReconnect is 1 for the outcome of reconnectToServer:
 *   1 connected       param "addr:port" ("[addr]:port" when addr contains ':')
 *   2 connect failed  param the reason: strerror text ("Connection refused"), "timed out",
 *                     a getaddrinfo error, "no address" (empty addr), "bad port"
 *   3 connection lost param the reason: "closed by peer", strerror text ("Connection reset by
 *                     peer"), "frame too large"; isReconnect is 0
 * Up to 16 events wait (the oldest is dropped beyond); events raised by the callback itself are
 * delivered on the next updateNetMsg. The type argument is ignored; timeoutMs <= 0 means 5000 ms
 * (host name resolution is not bounded by it). sendMsg without a connection does nothing.
 * Messages received before a disconnect stay loadable until the next connect.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define MAX_FRAME (64u << 20)
#define MAX_DEPTH 32
#define MAX_EVENTS 16
#define RECV_CHUNK 65536
#define DEFAULT_TIMEOUT_MS 5000

enum { EV_CONNECTED = 1, EV_CONNECT_FAILED = 2, EV_LOST = 3 };

typedef struct { unsigned char *p; size_t len, cap; } Buf;
typedef struct Rx { struct Rx *next; size_t len; unsigned char data[]; } Rx;
typedef struct {
    int writing;                      /* which side begin/endStruct act on */
    Buf out;                          /* outgoing message */
    size_t wopen[MAX_DEPTH];          /* offsets of the open structs' length prefixes */
    int wdepth;
    Rx *in;                           /* loaded message, NULL when empty */
    size_t pos, rend[MAX_DEPTH];      /* read position, ends of the open structs */
    int rdepth;
} NetMsg;
typedef struct { int code, reconnect; char param[128]; } Event;
typedef void (*NetworkCallback)(const char *param, int code, int isReconnect);

static NetMsg g_msg;
static struct {
    int fd, port, enc;
    char host[256];
    uint32_t key;
    Buf rx, tx;                       /* partial input, unsent output */
    Rx *head, *tail;                  /* received messages */
    NetworkCallback cb;
    Event ev[MAX_EVENTS];
    int ev_first, ev_count;
} g_conn = { .fd = -1, .key = 2166136261u };

static int reserve(Buf *b, size_t n)
{
    if (b->cap - b->len >= n) return 1;
    if (n > SIZE_MAX / 4 - b->len) return 0;
    size_t cap = b->cap ? b->cap : 256;
    while (cap - b->len < n) cap *= 2;
    unsigned char *p = realloc(b->p, cap);
    if (!p) return 0;
    b->p = p;
    b->cap = cap;
    return 1;
}

static unsigned char *append(Buf *b, size_t n)
{
    if (!reserve(b, n)) return NULL;
    b->len += n;
    return b->p + b->len - n;
}

static void set32(unsigned char *p, uint32_t v)
{
    for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> 8 * i);
}

static uint32_t get32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static void xor_stream(unsigned char *p, size_t n)
{
    uint32_t x = g_conn.key;
    for (size_t i = 0; i < n; i++) {
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        p[i] ^= (unsigned char)x;
    }
}

/* ---- message buffer ---- */

static NetMsg *msg(NetMsg *m) { return m ? m : &g_msg; }

static size_t limit(const NetMsg *m)
{
    int d = m->rdepth < MAX_DEPTH ? m->rdepth : MAX_DEPTH;
    return d ? m->rend[d - 1] : m->in ? m->in->len : 0;
}

static void put(NetMsg *m, uint64_t v, int n)
{
    unsigned char *p = append(&m->out, (size_t)n);
    m->writing = 1;
    for (int i = 0; p && i < n; i++) p[i] = (unsigned char)(v >> 8 * i);
}

static uint64_t get(NetMsg *m, int n)
{
    size_t end = limit(m);
    uint64_t v = 0;
    m->writing = 0;
    if (end - m->pos < (size_t)n) {
        m->pos = end;
        return 0;
    }
    for (int i = 0; i < n; i++) v |= (uint64_t)m->in->data[m->pos + (size_t)i] << 8 * i;
    m->pos += (size_t)n;
    return v;
}

NetMsg *NetMsg_getInstance(void) { return &g_msg; }

void NetMsg_createNewMessage(NetMsg *m)
{
    m = msg(m);
    m->out.len = 0;
    m->wdepth = 0;
    m->writing = 1;
}

void NetMsg_writeInt(NetMsg *m, int v) { put(msg(m), (uint32_t)v, 4); }
void NetMsg_writeUInt(NetMsg *m, unsigned int v) { put(msg(m), v, 4); }
void NetMsg_writeUShort(NetMsg *m, unsigned short v) { put(msg(m), v, 2); }
void NetMsg_writeShort(NetMsg *m, short v) { put(msg(m), (uint16_t)v, 2); }
void NetMsg_writeBoolean(NetMsg *m, int v) { put(msg(m), v != 0, 1); }

void NetMsg_writeFloat(NetMsg *m, float v)
{
    uint32_t u;
    memcpy(&u, &v, 4);
    put(msg(m), u, 4);
}

void NetMsg_writeDouble(NetMsg *m, double v)
{
    uint64_t u;
    memcpy(&u, &v, 8);
    put(msg(m), u, 8);
}

void NetMsg_writeString(NetMsg *m, const char *s, int sz)
{
    size_t n = !s ? 0 : sz < 0 ? strlen(s) : (size_t)sz;
    m = msg(m);
    if (n > MAX_FRAME || !reserve(&m->out, n + 4)) return;
    put(m, n, 4);
    if (n) memcpy(append(&m->out, n), s, n);
}

int NetMsg_readInt(NetMsg *m) { return (int32_t)(uint32_t)get(msg(m), 4); }
unsigned int NetMsg_readUInt(NetMsg *m) { return (uint32_t)get(msg(m), 4); }
unsigned int NetMsg_readUShort(NetMsg *m) { return (uint16_t)get(msg(m), 2); }
int NetMsg_readShort(NetMsg *m) { return (int16_t)(uint16_t)get(msg(m), 2); }
int NetMsg_readBoolean(NetMsg *m) { return get(msg(m), 1) != 0; }

double NetMsg_readFloat(NetMsg *m)
{
    uint32_t u = (uint32_t)get(msg(m), 4);
    float f;
    memcpy(&f, &u, 4);
    return f;
}

double NetMsg_readDouble(NetMsg *m)
{
    uint64_t u = get(msg(m), 8);
    double d;
    memcpy(&d, &u, 8);
    return d;
}

const char *NetMsg_readString(NetMsg *m, int *sz)
{
    m = msg(m);
    size_t n = (size_t)get(m, 4), at = m->pos, end = limit(m);
    if (n > end - at) {
        n = 0;
        at = end;
    }
    m->pos = at + n;
    if (sz) *sz = (int)n;
    return n ? (const char *)m->in->data + at : "";
}

void NetMsg_beginStruct(NetMsg *m)
{
    m = msg(m);
    if (m->writing) {
        if (m->wdepth < MAX_DEPTH) {
            m->wopen[m->wdepth] = m->out.len;
            put(m, 0, 4);
        }
        m->wdepth++;
    } else {
        if (m->rdepth < MAX_DEPTH) {
            size_t n = (size_t)get(m, 4), end = limit(m);
            m->rend[m->rdepth] = n < end - m->pos ? m->pos + n : end;
        }
        m->rdepth++;
    }
}

void NetMsg_endStruct(NetMsg *m)
{
    m = msg(m);
    if (m->writing) {
        if (m->wdepth > 0 && --m->wdepth < MAX_DEPTH) {
            size_t start = m->wopen[m->wdepth];
            if (m->out.len >= start + 4) set32(m->out.p + start, (uint32_t)(m->out.len - start - 4));
        }
    } else if (m->rdepth > 0 && --m->rdepth < MAX_DEPTH) {
        m->pos = m->rend[m->rdepth];
    }
}

int NetMsg_getCurrentMsgSize(NetMsg *m) { return (int)msg(m)->out.len; }
int NetMsg_getMsgSize(NetMsg *m) { return msg(m)->in ? (int)msg(m)->in->len : 0; }

void NetMsg_releaseMsg(NetMsg *m)
{
    m = msg(m);
    free(m->in);
    m->in = NULL;
    m->pos = 0;
    m->rdepth = 0;
}

void NetMsg_loadMsg(NetMsg *m)
{
    m = msg(m);
    NetMsg_releaseMsg(m);
    m->writing = 0;
    m->in = g_conn.head;
    if (g_conn.head && !(g_conn.head = g_conn.head->next)) g_conn.tail = NULL;
}

/* ---- connection ---- */

static void push_event(int code, int reconnect, const char *param)
{
    if (g_conn.ev_count == MAX_EVENTS) {
        g_conn.ev_first = (g_conn.ev_first + 1) % MAX_EVENTS;
        g_conn.ev_count--;
    }
    Event *e = &g_conn.ev[(g_conn.ev_first + g_conn.ev_count++) % MAX_EVENTS];
    e->code = code;
    e->reconnect = reconnect;
    snprintf(e->param, sizeof e->param, "%s", param);
}

/* Closes the socket, dropping partial input and unsent output. */
static void drop(void)
{
    if (g_conn.fd >= 0) close(g_conn.fd);
    g_conn.fd = -1;
    g_conn.rx.len = g_conn.tx.len = 0;
}

static void lost(const char *why)
{
    drop();
    push_event(EV_LOST, 0, why);
}

static void flush(void)
{
    size_t done = 0;
    while (g_conn.fd >= 0 && done < g_conn.tx.len) {
        ssize_t n = send(g_conn.fd, g_conn.tx.p + done, g_conn.tx.len - done, MSG_NOSIGNAL);
        if (n > 0)
            done += (size_t)n;
        else if (n < 0 && errno == EINTR)
            continue;
        else if (n == 0 || errno == EAGAIN || errno == EWOULDBLOCK)
            break;
        else {
            lost(strerror(errno));
            return;
        }
    }
    if (done) {
        memmove(g_conn.tx.p, g_conn.tx.p + done, g_conn.tx.len - done);
        g_conn.tx.len -= done;
    }
}

/* Reads what has arrived, queues complete messages, then reports a close or error. */
static void receive(void)
{
    const char *why = NULL;
    size_t off = 0;
    while (!why) {
        if (!reserve(&g_conn.rx, RECV_CHUNK)) {
            why = "out of memory";
            break;
        }
        ssize_t n = recv(g_conn.fd, g_conn.rx.p + g_conn.rx.len, g_conn.rx.cap - g_conn.rx.len, 0);
        if (n > 0)
            g_conn.rx.len += (size_t)n;
        else if (n == 0)
            why = "closed by peer";
        else if (errno == EAGAIN || errno == EWOULDBLOCK)
            break;
        else if (errno != EINTR)
            why = strerror(errno);
    }
    while (g_conn.rx.len - off >= 4) {
        uint32_t n = get32(g_conn.rx.p + off);
        Rx *r;
        if (n > MAX_FRAME) {
            why = "frame too large";
            break;
        }
        if (g_conn.rx.len - off - 4 < n) break;
        if (!(r = malloc(sizeof *r + n))) {
            why = "out of memory";
            break;
        }
        r->next = NULL;
        r->len = n;
        memcpy(r->data, g_conn.rx.p + off + 4, n);
        if (g_conn.enc) xor_stream(r->data, n);
        if (g_conn.tail) g_conn.tail->next = r; else g_conn.head = r;
        g_conn.tail = r;
        off += 4 + (size_t)n;
    }
    if (off) {
        memmove(g_conn.rx.p, g_conn.rx.p + off, g_conn.rx.len - off);
        g_conn.rx.len -= off;
    }
    if (why) lost(why);
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static int wait_connected(int fd, long long deadline, const char **why)
{
    for (;;) {
        struct pollfd p = { fd, POLLOUT, 0 };
        long long left = deadline - now_ms();
        int r = left > 0 ? poll(&p, 1, (int)left) : 0;
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) {
            *why = r ? strerror(errno) : "timed out";
            return 0;
        }
        int err = 0;
        socklen_t len = sizeof err;
        if (getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len) < 0) err = errno;
        if (err) *why = strerror(err);
        return !err;
    }
}

/* Connects to g_conn.host:g_conn.port and queues the outcome; 1 on success. */
static int open_conn(int reconnect, int timeout_ms)
{
    struct addrinfo hints, *res = NULL;
    const char *why = "no address";
    char port[16], name[300];
    long long deadline = now_ms() + (timeout_ms > 0 ? timeout_ms : DEFAULT_TIMEOUT_MS);
    int rc, one = 1;

    drop();
    while (g_conn.head) {
        Rx *r = g_conn.head;
        g_conn.head = r->next;
        free(r);
    }
    g_conn.tail = NULL;
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof port, "%d", g_conn.port);
    if (g_conn.port < 1 || g_conn.port > 65535)
        why = "bad port";
    else if (g_conn.host[0] && (rc = getaddrinfo(g_conn.host, port, &hints, &res)) != 0)
        why = gai_strerror(rc);
    for (struct addrinfo *ai = res; ai && g_conn.fd < 0; ai = ai->ai_next) {
        int fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol), ok;
        if (fd < 0) {
            why = strerror(errno);
            continue;
        }
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        ok = connect(fd, ai->ai_addr, ai->ai_addrlen) == 0;
        if (!ok && errno != EINPROGRESS)
            why = strerror(errno);
        else if (!ok)
            ok = wait_connected(fd, deadline, &why);
        if (ok) g_conn.fd = fd; else close(fd);
    }
    if (res) freeaddrinfo(res);
    if (g_conn.fd < 0) {
        push_event(EV_CONNECT_FAILED, reconnect, why);
        return 0;
    }
    setsockopt(g_conn.fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    snprintf(name, sizeof name, strchr(g_conn.host, ':') ? "[%s]:%d" : "%s:%d", g_conn.host, g_conn.port);
    push_event(EV_CONNECTED, reconnect, name);
    return 1;
}

int CConnectionMgr_connectToServer(const char *addr, int port, int needEncrypt, int type, int timeoutMs)
{
    (void)type;
    snprintf(g_conn.host, sizeof g_conn.host, "%s", addr ? addr : "");
    g_conn.port = port;
    g_conn.enc = needEncrypt != 0;
    return open_conn(0, timeoutMs);
}

void CConnectionMgr_reconnectToServer(int type, int timeoutMs)
{
    (void)type;
    open_conn(1, timeoutMs);
}

void CConnectionMgr_closeConnection(void) { drop(); }

int CConnectionMgr_hasPendingMsg(void) { return g_conn.head != NULL; }

void CConnectionMgr_initCrypto(const char *seed)
{
    uint32_t h = 2166136261u;
    for (const unsigned char *s = (const unsigned char *)(seed ? seed : ""); *s; s++)
        h = (h ^ *s) * 16777619u;
    g_conn.key = h ? h : 2654435769u;
}

int SetNetworkCallback(NetworkCallback cb)
{
    g_conn.cb = cb;
    return 0;
}

void NetMsg_sendMsg(NetMsg *m)
{
    unsigned char *p;
    size_t n;
    m = msg(m);
    m->writing = 0;
    n = m->out.len;
    if (g_conn.fd < 0 || n > MAX_FRAME || !(p = append(&g_conn.tx, n + 4))) return;
    set32(p, (uint32_t)n);
    if (n) memcpy(p + 4, m->out.p, n);
    if (g_conn.enc) xor_stream(p + 4, n);
    flush();
}

/* Sends pending output, reads input, then delivers the events queued so far. */
void CConnectionMgr_updateNetMsg(double dt)
{
    (void)dt;
    flush();
    if (g_conn.fd >= 0) receive();
    for (int n = g_conn.ev_count; n > 0 && g_conn.ev_count > 0; n--) {
        Event e = g_conn.ev[g_conn.ev_first];
        g_conn.ev_first = (g_conn.ev_first + 1) % MAX_EVENTS;
        g_conn.ev_count--;
        if (g_conn.cb) g_conn.cb(e.param, e.code, e.reconnect);
    }
}
