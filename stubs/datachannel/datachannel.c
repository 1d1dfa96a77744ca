// Stand-in for libdatachannel (the WebRTC library that src/Rtc/RtcNative.cs calls as "datachannel"),
// which no package registry here serves. It has only the functions RtcNative.cs declares, and it
// connects peer connections of one process to each other, as the library does between two
// machines: a peer's offer set on another peer makes that one answer by itself (its description
// callback), and setting that answer on the offering peer connects both. Data channels made
// before that open on both sides, later ones open at once, messages arrive in order, and closing
// a channel or a connection reaches the other side. Each connection has a thread of its own that
// runs its callbacks, as the library's own threads do; nothing is sent over any network.
//
// The build makes it on Linux (cli/belteza.csproj, target Datachannel):
//   gcc -shared -fPIC -O2 -pthread -o libdatachannel.so stubs/datachannel/datachannel.c
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*desc_cb)(int, const char *, const char *, void *);
typedef void (*state_cb)(int, int, void *);
typedef void (*channel_cb)(int, int, void *);
typedef void (*id_cb)(int, void *);
typedef void (*error_cb)(int, const char *, void *);
typedef void (*message_cb)(int, const char *, int, void *);
typedef void (*log_cb)(int, const char *);

// The library's own layout of its configuration.
typedef struct {
    const char **iceServers;
    int iceServersCount;
    const char *proxyServer;
    const char *bindAddress;
    int certificateType, iceTransportPolicy;
    bool enableIceTcp, enableIceUdpMux, disableAutoNegotiation, forceMediaTransport;
    uint16_t portRangeBegin, portRangeEnd;
    int mtu, maxMessageSize;
} rtcConfiguration;

// The library's error codes and connection states.
enum { ERR_INVALID = -1, ERR_FAILURE = -2, ERR_NOT_AVAIL = -3, ERR_TOO_SMALL = -4 };
enum { ST_CONNECTING = 1, ST_CONNECTED = 2, ST_DISCONNECTED = 3, ST_CLOSED = 5 };
enum { EV_DESC, EV_CAND, EV_STATE, EV_CHANNEL, EV_OPEN, EV_CLOSED, EV_MESSAGE, EV_LOW };

// The largest message the library's SCTP transport takes by default.
#define MAX_MESSAGE 262144

typedef struct event {
    struct event *next;
    int kind, id, state, size, from;
    char *a, *b;
} event;

typedef struct peer {
    int id, remote, port, remote_port;
    bool offered, has_remote, connected, closed, stop;
    char address[64];
    desc_cb on_desc, on_cand;
    state_cb on_state;
    channel_cb on_channel;
    event *head, *tail;
    pthread_cond_t wake;
    pthread_t thread;
} peer;

typedef struct chan {
    int id, pc, twin;
    bool open, closed;
    long buffered, low;
    char label[256];
    id_cb on_open, on_closed, on_low;
    error_cb on_error;
    message_cb on_message;
} chan;

// Peers and channels share one id space, as in the library; ids are never reused.
static pthread_mutex_t G = PTHREAD_MUTEX_INITIALIZER;
static void **objects;
static bool *is_peer;
static int next_id = 1, capacity;
static unsigned long long nonce;

static peer *find_peer(int id) { return id > 0 && id < next_id && is_peer[id] ? objects[id] : NULL; }
static chan *find_chan(int id) { return id > 0 && id < next_id && !is_peer[id] ? objects[id] : NULL; }

static int add_object(void *o, bool p)
{
    if (next_id >= capacity) {
        capacity = capacity ? capacity * 2 : 256;
        objects = realloc(objects, capacity * sizeof *objects);
        is_peer = realloc(is_peer, capacity * sizeof *is_peer);
    }
    objects[next_id] = o;
    is_peer[next_id] = p;
    return next_id++;
}

static char *copy(const char *s) { return s ? strdup(s) : NULL; }

// Queues a callback for the connection's thread; the caller holds G.
static void post(peer *p, int kind, int id, int state, char *a, char *b, int size, int from)
{
    if (!p) { free(a); free(b); return; }
    event *e = calloc(1, sizeof *e);
    *e = (event){NULL, kind, id, state, size, from, a, b};
    if (p->tail) p->tail->next = e; else p->head = e;
    p->tail = e;
    pthread_cond_signal(&p->wake);
}

// Runs one queued callback with G released, reading the callback as it is set now.
static void deliver(peer *p, event *e)
{
    chan *c = find_chan(e->id);
    switch (e->kind) {
    case EV_DESC: case EV_CAND: {
        desc_cb f = e->kind == EV_DESC ? p->on_desc : p->on_cand;
        pthread_mutex_unlock(&G);
        if (f) f(p->id, e->a, e->b, NULL);
        break;
    }
    case EV_STATE: {
        state_cb f = p->on_state;
        pthread_mutex_unlock(&G);
        if (f) f(p->id, e->state, NULL);
        break;
    }
    case EV_CHANNEL: {
        channel_cb f = c ? p->on_channel : NULL;
        pthread_mutex_unlock(&G);
        if (f) f(p->id, e->id, NULL);
        break;
    }
    case EV_OPEN: case EV_CLOSED: case EV_LOW: {
        id_cb f = !c ? NULL : e->kind == EV_OPEN ? c->on_open : e->kind == EV_CLOSED ? c->on_closed : c->on_low;
        pthread_mutex_unlock(&G);
        if (f) f(e->id, NULL);
        break;
    }
    case EV_MESSAGE: {
        // The sender's queue shrinks when the message is handed over.
        chan *s = find_chan(e->from);
        if (s) {
            long before = s->buffered;
            s->buffered -= e->size < 0 ? (long)strlen(e->a) + 1 : e->size;
            if (s->on_low && before > s->low && s->buffered <= s->low)
                post(find_peer(s->pc), EV_LOW, s->id, 0, NULL, NULL, 0, 0);
        }
        message_cb f = c ? c->on_message : NULL;
        pthread_mutex_unlock(&G);
        if (f) f(e->id, e->a, e->size, NULL);
        break;
    }
    }
    pthread_mutex_lock(&G);
}

static void free_events(event *e)
{
    while (e) { event *n = e->next; free(e->a); free(e->b); free(e); e = n; }
}

static void *run(void *arg)
{
    peer *p = arg;
    pthread_mutex_lock(&G);
    for (;;) {
        while (!p->head && !p->stop) pthread_cond_wait(&p->wake, &G);
        if (p->stop) break;
        event *e = p->head;
        p->head = e->next;
        if (!p->head) p->tail = NULL;
        deliver(p, e);
        e->next = NULL;
        free_events(e);
    }
    // Callbacks still queued when the connection is deleted are never run.
    free_events(p->head);
    pthread_mutex_unlock(&G);
    return NULL;
}

// The description a peer hands out: plain SDP with a line naming the peer, so the peer it is
// set on can find it in this process.
static char *description(peer *p, bool offer)
{
    char *s = malloc(1024);
    snprintf(s, 1024,
        "v=0\r\no=- %d 0 IN IP4 %s\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0\r\na=msid-semantic:WMS *\r\n"
        "a=setup:%s\r\na=ice-ufrag:u%d\r\na=ice-pwd:stand-in-password-%016llx\r\na=ice-options:trickle\r\n"
        "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\n"
        "a=sctp-port:5000\r\na=max-message-size:%d\r\na=x-stand-in:%016llx:%d:%d\r\n",
        p->id, p->address, offer ? "actpass" : "active", p->id, nonce, MAX_MESSAGE, nonce, p->id, p->port);
    return s;
}

// The peer named in a description, when it is one of this process (0 otherwise).
static int named_peer(const char *sdp, int *port)
{
    const char *at = strstr(sdp, "a=x-stand-in:");
    unsigned long long n;
    int id;
    if (!at || sscanf(at, "a=x-stand-in:%llx:%d:%d", &n, &id, port) != 3 || n != nonce) return 0;
    return id;
}

// Gives the description and then the one host candidate, as gathering does.
static void describe(peer *p, bool offer)
{
    char cand[160];
    snprintf(cand, sizeof cand, "a=candidate:1 1 UDP 2122317823 %s %d typ host", p->address, p->port);
    post(p, EV_DESC, p->id, 0, description(p, offer), copy(offer ? "offer" : "answer"), 0, 0);
    post(p, EV_CAND, p->id, 0, copy(cand), copy("0"), 0, 0);
    post(p, EV_STATE, p->id, ST_CONNECTING, NULL, NULL, 0, 0);
}

// Makes the other side's half of channel c, opens both and tells both sides.
static void pair(chan *c, peer *other)
{
    chan *t = calloc(1, sizeof *t);
    t->pc = other->id;
    strcpy(t->label, c->label);
    t->id = add_object(t, false);
    t->twin = c->id;
    c->twin = t->id;
    c->open = t->open = true;
    post(other, EV_CHANNEL, t->id, 0, NULL, NULL, 0, 0);
    post(other, EV_OPEN, t->id, 0, NULL, NULL, 0, 0);
    post(find_peer(c->pc), EV_OPEN, c->id, 0, NULL, NULL, 0, 0);
}

static void connect_peers(peer *a, peer *b)
{
    a->connected = b->connected = true;
    a->remote = b->id;
    post(a, EV_STATE, a->id, ST_CONNECTED, NULL, NULL, 0, 0);
    post(b, EV_STATE, b->id, ST_CONNECTED, NULL, NULL, 0, 0);
    // Channels made before the connection open now, in the order they were made.
    for (int i = 1; i < next_id; i++) {
        chan *c = find_chan(i);
        if (c && !c->closed && !c->twin && (c->pc == a->id || c->pc == b->id))
            pair(c, c->pc == a->id ? b : a);
    }
}

static void close_chan(chan *c)
{
    if (c->closed) return;
    c->closed = true;
    c->open = false;
    post(find_peer(c->pc), EV_CLOSED, c->id, 0, NULL, NULL, 0, 0);
    chan *t = find_chan(c->twin);
    if (t && !t->closed) {
        t->closed = true;
        t->open = false;
        t->twin = 0;
        post(find_peer(t->pc), EV_CLOSED, t->id, 0, NULL, NULL, 0, 0);
    }
    c->twin = 0;
}

static void close_peer(peer *p)
{
    if (p->closed) return;
    p->closed = true;
    for (int i = 1; i < next_id; i++) {
        chan *c = find_chan(i);
        if (c && c->pc == p->id) close_chan(c);
    }
    peer *r = p->connected ? find_peer(p->remote) : NULL;
    if (r && r->connected && r->remote == p->id) {
        r->connected = false;
        post(r, EV_STATE, r->id, ST_DISCONNECTED, NULL, NULL, 0, 0);
    }
    p->connected = false;
    post(p, EV_STATE, p->id, ST_CLOSED, NULL, NULL, 0, 0);
}

// ——— the library's functions, as RtcNative.cs declares them ———

int rtcSetSctpSettings(const void *settings) { (void)settings; return 0; }

void rtcInitLogger(int level, log_cb cb) { (void)level; (void)cb; }

int rtcCreatePeerConnection(const rtcConfiguration *config)
{
    peer *p = calloc(1, sizeof *p);
    pthread_cond_init(&p->wake, NULL);
    snprintf(p->address, sizeof p->address, "%s",
        config && config->bindAddress ? config->bindAddress : "127.0.0.1");
    pthread_mutex_lock(&G);
    if (!nonce) nonce = ((unsigned long long)getpid() << 32) ^ (unsigned long long)time(NULL) ^ (uintptr_t)p;
    p->id = add_object(p, true);
    p->port = config && config->portRangeBegin ? config->portRangeBegin : 40000 + p->id % 20000;
    int id = p->id;
    pthread_create(&p->thread, NULL, run, p);
    pthread_mutex_unlock(&G);
    return id;
}

int rtcClosePeerConnection(int pc)
{
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    if (p) close_peer(p);
    pthread_mutex_unlock(&G);
    return p ? 0 : ERR_INVALID;
}

int rtcDeletePeerConnection(int pc)
{
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    if (!p) { pthread_mutex_unlock(&G); return ERR_INVALID; }
    close_peer(p);
    for (int i = 1; i < next_id; i++) {
        chan *c = find_chan(i);
        if (c && c->pc == pc) { objects[i] = NULL; free(c); }
    }
    objects[pc] = NULL;
    p->stop = true;
    pthread_cond_signal(&p->wake);
    pthread_mutex_unlock(&G);
    // As in the library, no callback runs after this returns, unless it is called from one.
    if (pthread_equal(pthread_self(), p->thread)) { pthread_detach(p->thread); return 0; }
    pthread_join(p->thread, NULL);
    pthread_cond_destroy(&p->wake);
    free(p);
    return 0;
}

#define SETTER(name, type, find, field)                     \
    int name(int id, type cb)                               \
    {                                                       \
        pthread_mutex_lock(&G);                             \
        __typeof__(find(id)) o = find(id);                  \
        if (o) o->field = cb;                               \
        pthread_mutex_unlock(&G);                           \
        return o ? 0 : ERR_INVALID;                         \
    }

SETTER(rtcSetLocalDescriptionCallback, desc_cb, find_peer, on_desc)
SETTER(rtcSetLocalCandidateCallback, desc_cb, find_peer, on_cand)
SETTER(rtcSetStateChangeCallback, state_cb, find_peer, on_state)
SETTER(rtcSetDataChannelCallback, channel_cb, find_peer, on_channel)
SETTER(rtcSetOpenCallback, id_cb, find_chan, on_open)
SETTER(rtcSetClosedCallback, id_cb, find_chan, on_closed)
SETTER(rtcSetErrorCallback, error_cb, find_chan, on_error)
SETTER(rtcSetMessageCallback, message_cb, find_chan, on_message)
SETTER(rtcSetBufferedAmountLowCallback, id_cb, find_chan, on_low)

int rtcSetLocalDescription(int pc, const char *type)
{
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    int rc = !p || p->closed ? ERR_INVALID : 0;
    // An answer is given by itself when an offer is set, and an offer is made once.
    if (!rc && !p->has_remote && !p->offered && (!type || !strcmp(type, "offer"))) {
        p->offered = true;
        describe(p, true);
    }
    pthread_mutex_unlock(&G);
    return rc;
}

int rtcSetRemoteDescription(int pc, const char *sdp, const char *type)
{
    if (!sdp || strncmp(sdp, "v=0", 3)) return ERR_INVALID;
    bool answer = type ? !strcmp(type, "answer") : strstr(sdp, "a=setup:active") != NULL;
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    int port = 0, named = named_peer(sdp, &port), rc = 0;
    if (!p || p->closed) rc = ERR_INVALID;
    else if (answer) {
        // The answering peer connects to this one only if it took this one's offer.
        peer *b = find_peer(named);
        if (!p->offered) rc = ERR_FAILURE;
        else if (b && !b->closed && b->remote == pc && !p->connected) {
            p->remote_port = port;
            b->remote_port = p->port;
            connect_peers(p, b);
        }
    } else if (p->offered || p->has_remote) rc = ERR_FAILURE;
    else {
        p->has_remote = true;
        p->remote = named;
        describe(p, false);
    }
    pthread_mutex_unlock(&G);
    return rc;
}

int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid)
{
    (void)mid;
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    int rc = !p || !cand ? ERR_INVALID : !p->offered && !p->has_remote ? ERR_FAILURE : 0;
    pthread_mutex_unlock(&G);
    return rc;
}

int rtcCreateDataChannel(int pc, const char *label)
{
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    int id = ERR_INVALID;
    if (p && !p->closed) {
        chan *c = calloc(1, sizeof *c);
        c->pc = pc;
        snprintf(c->label, sizeof c->label, "%s", label ? label : "");
        id = c->id = add_object(c, false);
        // On a connection already made, a new channel opens at once on both sides.
        peer *r = p->connected ? find_peer(p->remote) : NULL;
        if (r) pair(c, r);
    }
    pthread_mutex_unlock(&G);
    return id;
}

int rtcSendMessage(int id, const char *data, int size)
{
    if (!data && size) return ERR_INVALID;
    long length = size < 0 ? (long)strlen(data) + 1 : size;
    if (length > MAX_MESSAGE) return ERR_INVALID;
    pthread_mutex_lock(&G);
    chan *c = find_chan(id), *t = c && c->open ? find_chan(c->twin) : NULL;
    if (t) {
        char *piece = malloc(length + 1);
        if (length) memcpy(piece, data, length);
        c->buffered += length;
        post(find_peer(t->pc), EV_MESSAGE, t->id, 0, piece, NULL, size < 0 ? -1 : size, id);
    }
    pthread_mutex_unlock(&G);
    return !c ? ERR_INVALID : t ? 0 : ERR_FAILURE;
}

int rtcClose(int id)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    if (c) close_chan(c);
    pthread_mutex_unlock(&G);
    return c ? 0 : ERR_INVALID;
}

int rtcDelete(int id)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    if (c) { close_chan(c); objects[id] = NULL; free(c); }
    pthread_mutex_unlock(&G);
    return c ? 0 : ERR_INVALID;
}

bool rtcIsOpen(int id)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    bool open = c && c->open;
    pthread_mutex_unlock(&G);
    return open;
}

int rtcGetBufferedAmount(int id)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    int n = c ? (int)c->buffered : ERR_INVALID;
    pthread_mutex_unlock(&G);
    return n;
}

int rtcGetDataChannelLabel(int id, char *buffer, int size)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    int n = !c ? ERR_INVALID : (int)strlen(c->label) + 1;
    if (c && buffer && size >= n) memcpy(buffer, c->label, n);
    else if (c && buffer) n = ERR_TOO_SMALL;
    pthread_mutex_unlock(&G);
    return n;
}

int rtcGetSelectedCandidatePair(int pc, char *local, int localSize, char *remote, int remoteSize)
{
    pthread_mutex_lock(&G);
    peer *p = find_peer(pc);
    int rc = ERR_NOT_AVAIL;
    if (p && p->connected) {
        rc = snprintf(local, localSize, "%s:%d", p->address, p->port) + 1;
        snprintf(remote, remoteSize, "127.0.0.1:%d", p->remote_port);
    }
    pthread_mutex_unlock(&G);
    return rc;
}

int rtcSetBufferedAmountLowThreshold(int id, int amount)
{
    pthread_mutex_lock(&G);
    chan *c = find_chan(id);
    if (c) c->low = amount;
    pthread_mutex_unlock(&G);
    return c ? 0 : ERR_INVALID;
}
