/*
 * AWSIoTMqttClient.c - a Linux stand-in for the native AWSIoTMqttClient.dll (the device SDK
 * MQTT wrapper that src/IoT/AWSIoTMqttClientWrapper.cs P/Invokes), built over libmosquitto.
 *
 * One client per process (global state). Every call is synchronous: it waits for its CONNACK /
 * PUBACK / SUBACK / UNSUBACK until MqttCommandTimeoutMilliSecond. Results are 0 or a negative
 * code whose hundreds the C# side decodes (MQ_* below). UseWebSocket connects the same way
 * (plain MQTT over TLS to EndPoint:MqttPort); region, keys and proxy are ignored.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <mosquitto.h>

#define EXPORT __attribute__((visibility("default")))
#define UNUSED(x) (void)(x)

enum {
    MQ_OK = 0,
    MQ_FAILURE = -1,            /* anything else (out of memory, thread start, ...) */
    MQ_NULL_VALUE = -2,         /* NULL / invalid argument, or no client created */
    MQ_TCP_REFUSED = -301,      /* connection refused */
    MQ_TCP_UNREACHABLE = -302,  /* host/network unreachable, TCP timeout */
    MQ_TCP_LOOKUP = -303,       /* host name lookup failed */
    MQ_TCP_ERRNO = -304,        /* other socket/system error (errno) */
    MQ_TCP_CONN_LOST = -305,    /* peer closed the connection before CONNACK (not TLS) */
    MQ_TLS_CONNECT = -401,      /* MOSQ_ERR_TLS from connect: CA/cert/key load, cert/key
                                   mismatch, handshake refused inside connect (bad server cert) */
    MQ_TLS_REJECTED = -402,     /* TLS session broke before CONNACK (peer alert; libmosquitto
                                   errno EPROTO), incl. TLS 1.3 late rejection of our cert */
    MQ_MQTT_NOT_CONNECTED = -701,
    MQ_MQTT_CONNACK_REFUSED = -702,
    MQ_MQTT_PROTOCOL = -703,
    MQ_MQTT_TIMEOUT = -704,     /* no CONNACK / PUBACK / SUBACK / UNSUBACK within the timeout */
    MQ_MQTT_SUB_REFUSED = -705, /* SUBACK returned failure (0x80) */
    MQ_MQTT_CONN_LOST = -706,   /* connection dropped while waiting for an ack */
};

typedef struct {  /* must match ST_AWSIOT_MQTT_OPTION (Sequential, CharSet.Unicode) in C# */
    int16_t MqttPort;
    uint16_t EndPoint[2048], RootCAPath[256], ClientCertPath[256], ClientPrivateKey[256], BaseClientID[256];
    int32_t MqttCommandTimeoutMilliSecond, TlsReadTimeoutMilliSecond, TlsWriteTimeoutMilliSecond,
            TlsHandlshakeTimeoutMilliSecond, KeepAliveTimeoutSecond;
    uint8_t isMqttCleanSession;
    uint16_t Region[32], AccessKey[128], SecretAccessKey[128], SessionToken[128], Proxy[256];
    uint16_t ProxyPort;
    uint8_t UseWebSocket;
} ST_AWSIOT_MQTT_OPTION;
_Static_assert(sizeof(ST_AWSIOT_MQTT_OPTION) == 7520, "layout must match the C# struct");

typedef void (*sub_cb)(const uint16_t *payload, const uint16_t *topic);
struct sub { char *filter; sub_cb cb; struct sub *next; };
#define NACKS 64
#define MAXCB 64

static struct {
    pthread_rwlock_t life;      /* write: create/connect/destroy; read: publish/(un)subscribe */
    pthread_mutex_t mu;         /* guards the fields below; never held while calling libmosquitto */
    pthread_cond_t cv;
    struct mosquitto *mosq;
    char host[2048 * 3 + 1], ca[256 * 3 + 1], cert[256 * 3 + 1], key[256 * 3 + 1], id[256 * 3 + 1];
    int port, keepalive, timeout_ms;
    int connected, connack;             /* connack: -1 until a CONNACK arrives */
    int down, down_rc, down_errno;      /* disconnect seen before CONNACK, and its cause */
    struct { int mid, status; } acks[NACKS];  /* recent acks, by message id */
    unsigned ack_next;
    struct sub *subs;
    uintptr_t handle;                   /* the current client's handle: each create takes a new one */
} g = { .life = PTHREAD_RWLOCK_INITIALIZER, .mu = PTHREAD_MUTEX_INITIALIZER };

static pthread_once_t once = PTHREAD_ONCE_INIT;
static char version[96];

static void init_once(void)
{
    int a, b, c;
    pthread_condattr_t ca;
    mosquitto_lib_init();
    mosquitto_lib_version(&a, &b, &c);
    snprintf(version, sizeof version, "AWSIoTMqttClient stand-in over libmosquitto %d.%d.%d", a, b, c);
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&g.cv, &ca);
}

/* Fixed UTF-16 array of n units (NUL-terminated if shorter) -> UTF-8; cap >= 3n+1. */
static void u16_to_u8(const uint16_t *s, size_t n, char *d, size_t cap)
{
    size_t o = 0;
    for (size_t i = 0; i < n && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        int k = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (o + k >= cap) break;
        for (int j = k - 1; j > 0; j--, c >>= 6) d[o + j] = (char)(0x80 | (c & 0x3F));
        d[o] = (char)(k == 1 ? c : (0xF00 >> k) | c);
        o += k;
    }
    d[o] = 0;
}

/* UTF-8 bytes -> new NUL-terminated UTF-16 string; invalid sequences become U+FFFD. */
static uint16_t *u8_to_u16(const unsigned char *s, size_t n)
{
    uint16_t *d = malloc((n + 1) * sizeof *d);
    size_t i = 0, o = 0;
    while (d && i < n) {
        uint32_t c = s[i++];
        unsigned k = c < 0x80 ? 0 : c >= 0xC2 && c <= 0xDF ? 1 : c >= 0xE0 && c <= 0xEF ? 2
                   : c >= 0xF0 && c <= 0xF4 ? 3 : 9, j = 0;
        c &= k == 0 ? 0x7F : 0x3F >> k;
        for (; k < 9 && j < k && i < n && (s[i] & 0xC0) == 0x80; j++) c = (c << 6) | (s[i++] & 0x3F);
        if (k == 9 || j < k || (k == 2 && c < 0x800) || (k == 3 && (c < 0x10000 || c > 0x10FFFF)) ||
            (c >= 0xD800 && c < 0xE000))
            d[o++] = 0xFFFD;
        else if (c >= 0x10000) {
            d[o++] = 0xD800 | ((c - 0x10000) >> 10);
            d[o++] = 0xDC00 | (c & 0x3FF);
        } else
            d[o++] = (uint16_t)c;
    }
    if (d) d[o] = 0;
    return d;
}

static int32_t map_rc(int rc, int err)
{
    switch (rc) {
    case MOSQ_ERR_SUCCESS: return MQ_OK;
    case MOSQ_ERR_INVAL: case MOSQ_ERR_PAYLOAD_SIZE: case MOSQ_ERR_MALFORMED_UTF8: return MQ_NULL_VALUE;
    case MOSQ_ERR_NO_CONN: return MQ_MQTT_NOT_CONNECTED;
    case MOSQ_ERR_CONN_REFUSED: return MQ_MQTT_CONNACK_REFUSED;
    case MOSQ_ERR_PROTOCOL: case MOSQ_ERR_MALFORMED_PACKET: return MQ_MQTT_PROTOCOL;
    case MOSQ_ERR_TLS: case MOSQ_ERR_TLS_HANDSHAKE: return MQ_TLS_CONNECT;
    case MOSQ_ERR_EAI: case MOSQ_ERR_LOOKUP: return MQ_TCP_LOOKUP;
    case MOSQ_ERR_CONN_LOST: return MQ_TCP_CONN_LOST;
    case MOSQ_ERR_ERRNO:
        errno = err;
        if (err == EPROTO) return MQ_TLS_REJECTED;  /* libmosquitto: SSL_read/SSL_write failed */
        if (err == ECONNREFUSED) return MQ_TCP_REFUSED;
        if (err == EHOSTUNREACH || err == ENETUNREACH || err == ETIMEDOUT) return MQ_TCP_UNREACHABLE;
        return MQ_TCP_ERRNO;
    default: return MQ_FAILURE;
    }
}

/* --- callbacks: on the caller's thread inside MqttConnect, on the loop thread after it --- */

static void push_ack(int mid, int status)
{
    pthread_mutex_lock(&g.mu);
    unsigned i = g.ack_next++ % NACKS;
    g.acks[i].mid = mid;
    g.acks[i].status = status;
    pthread_cond_broadcast(&g.cv);
    pthread_mutex_unlock(&g.mu);
}

static void on_publish(struct mosquitto *m, void *u, int mid) { UNUSED(m); UNUSED(u); push_ack(mid, MQ_OK); }
static void on_unsubscribe(struct mosquitto *m, void *u, int mid) { UNUSED(m); UNUSED(u); push_ack(mid, MQ_OK); }

static void on_subscribe(struct mosquitto *m, void *u, int mid, int n, const int *granted)
{
    int st = MQ_OK;
    UNUSED(m); UNUSED(u);
    for (int i = 0; i < n; i++)
        if (granted[i] < 0 || granted[i] > 2) st = MQ_MQTT_SUB_REFUSED;
    push_ack(mid, st);
}

static void on_connect(struct mosquitto *m, void *u, int rc)
{
    UNUSED(m); UNUSED(u);
    pthread_mutex_lock(&g.mu);
    g.connack = rc;
    g.connected = rc == 0;
    pthread_cond_broadcast(&g.cv);
    pthread_mutex_unlock(&g.mu);
}

static void on_disconnect(struct mosquitto *m, void *u, int rc)
{
    int err = errno;  /* EPROTO here means a TLS failure (libmosquitto sets it on SSL errors) */
    UNUSED(m); UNUSED(u);
    pthread_mutex_lock(&g.mu);
    if (g.connack < 0) {
        g.down = 1;
        g.down_rc = rc;
        g.down_errno = err;
    }
    g.connected = 0;
    pthread_cond_broadcast(&g.cv);
    pthread_mutex_unlock(&g.mu);
}

static void on_message(struct mosquitto *m, void *u, const struct mosquitto_message *msg)
{
    sub_cb cbs[MAXCB];
    int n = 0;
    bool match;
    UNUSED(m); UNUSED(u);
    pthread_mutex_lock(&g.mu);  /* every registered filter that matches gets the message */
    for (struct sub *s = g.subs; s && n < MAXCB; s = s->next)
        if (mosquitto_topic_matches_sub(s->filter, msg->topic, &match) == MOSQ_ERR_SUCCESS && match)
            cbs[n++] = s->cb;
    pthread_mutex_unlock(&g.mu);
    if (!n) return;
    uint16_t *payload = u8_to_u16(msg->payload, msg->payloadlen > 0 ? (size_t)msg->payloadlen : 0);
    uint16_t *topic = u8_to_u16((const unsigned char *)msg->topic, strlen(msg->topic));
    for (int i = 0; payload && topic && i < n; i++) cbs[i](payload, topic);
    free(payload);
    free(topic);
}

/* --- helpers for the exports --- */

static struct timespec deadline(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    t.tv_sec += g.timeout_ms / 1000;
    t.tv_nsec += (long)(g.timeout_ms % 1000) * 1000000L;
    if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
    return t;
}

static int ms_left(const struct timespec *dl)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    long ms = (dl->tv_sec - t.tv_sec) * 1000L + (dl->tv_nsec - t.tv_nsec) / 1000000L;
    return ms > 0 ? (int)ms : 0;
}

static int32_t wait_ack(int mid)
{
    struct timespec dl = deadline();
    int r = 0, st;
    pthread_mutex_lock(&g.mu);
    for (;;) {
        for (int i = 0; i < NACKS; i++)
            if (g.acks[i].mid == mid) {
                g.acks[i].mid = -1;
                st = g.acks[i].status;
                goto done;
            }
        if (!g.connected) { st = MQ_MQTT_CONN_LOST; break; }
        if (r == ETIMEDOUT) { st = MQ_MQTT_TIMEOUT; break; }
        r = pthread_cond_timedwait(&g.cv, &g.mu, &dl);
    }
done:
    pthread_mutex_unlock(&g.mu);
    return st;
}

static void stop_loop(void)  /* caller holds the write lock */
{
    mosquitto_disconnect(g.mosq);           /* also stops automatic reconnects */
    mosquitto_loop_stop(g.mosq, false);     /* no-op if the thread is not running */
    pthread_mutex_lock(&g.mu);
    g.connected = 0;
    pthread_mutex_unlock(&g.mu);
}

/* Read-locks and returns the connected client, or NULL with *rc set. Caller unlocks g.life. */
static struct mosquitto *use_client(int32_t *rc)
{
    pthread_once(&once, init_once);
    pthread_rwlock_rdlock(&g.life);
    pthread_mutex_lock(&g.mu);
    *rc = !g.mosq ? MQ_NULL_VALUE : !g.connected ? MQ_MQTT_NOT_CONNECTED : MQ_OK;
    pthread_mutex_unlock(&g.mu);
    if (*rc == MQ_OK) return g.mosq;
    pthread_rwlock_unlock(&g.life);
    return NULL;
}

static void drop_sub(const char *filter, struct sub *which)  /* by filter name or by pointer */
{
    struct sub *gone = NULL;
    pthread_mutex_lock(&g.mu);
    for (struct sub **p = &g.subs; *p; p = &(*p)->next)
        if (*p == which || (filter && !strcmp((*p)->filter, filter))) {
            gone = *p;
            *p = gone->next;
            break;
        }
    pthread_mutex_unlock(&g.mu);
    if (gone) free(gone->filter);
    free(gone);
}

static void destroy_client(void)  /* caller holds the write lock */
{
    stop_loop();
    mosquitto_destroy(g.mosq);
    pthread_mutex_lock(&g.mu);
    g.mosq = NULL;
    pthread_mutex_unlock(&g.mu);
    while (g.subs) drop_sub(NULL, g.subs);
}

/* --- exports --- */

EXPORT const char *GetAwsIoTDeviceSdkVersionString(void)
{
    pthread_once(&once, init_once);
    return version;
}

EXPORT void *CreatetMqttClient(ST_AWSIOT_MQTT_OPTION *o)
{
    struct mosquitto *m = NULL;
    uintptr_t h;
    pthread_once(&once, init_once);
    if (!o) return NULL;
    pthread_rwlock_wrlock(&g.life);
    if (g.mosq) destroy_client();  /* one client per process: a new one replaces it */
    u16_to_u8(o->EndPoint, 2048, g.host, sizeof g.host);
    u16_to_u8(o->RootCAPath, 256, g.ca, sizeof g.ca);
    u16_to_u8(o->ClientCertPath, 256, g.cert, sizeof g.cert);
    u16_to_u8(o->ClientPrivateKey, 256, g.key, sizeof g.key);
    u16_to_u8(o->BaseClientID, 256, g.id, sizeof g.id);
    if (!g.host[0] || !g.ca[0]) goto fail;
    g.port = (uint16_t)o->MqttPort ? (uint16_t)o->MqttPort : 8883;
    g.keepalive = o->KeepAliveTimeoutSecond <= 0 ? 60 : o->KeepAliveTimeoutSecond < 5 ? 5
                : o->KeepAliveTimeoutSecond > 65535 ? 65535 : o->KeepAliveTimeoutSecond;
    g.timeout_ms = o->MqttCommandTimeoutMilliSecond > 0 ? o->MqttCommandTimeoutMilliSecond : 20000;
    if (!(m = mosquitto_new(g.id[0] ? g.id : NULL, o->isMqttCleanSession != 0, NULL))) goto fail;
    mosquitto_connect_callback_set(m, on_connect);
    mosquitto_disconnect_callback_set(m, on_disconnect);
    mosquitto_publish_callback_set(m, on_publish);
    mosquitto_subscribe_callback_set(m, on_subscribe);
    mosquitto_unsubscribe_callback_set(m, on_unsubscribe);
    mosquitto_message_callback_set(m, on_message);
    if (mosquitto_tls_set(m, g.ca, NULL, g.cert[0] ? g.cert : NULL, g.key[0] ? g.key : NULL, NULL))
        goto fail;
    pthread_mutex_lock(&g.mu);
    g.mosq = m;
    g.connected = 0;
    g.connack = -1;
    h = ++g.handle;
    pthread_mutex_unlock(&g.mu);
    pthread_rwlock_unlock(&g.life);
    return (void *)h;
fail:
    if (m) mosquitto_destroy(m);
    pthread_rwlock_unlock(&g.life);
    return NULL;
}

EXPORT int32_t isMqttConnected(void)
{
    pthread_mutex_lock(&g.mu);
    int32_t r = g.mosq && g.connected;
    pthread_mutex_unlock(&g.mu);
    return r;
}

EXPORT uint32_t MqttConnect(void)
{
    int32_t res = MQ_NULL_VALUE;
    int rc, err = 0, ms, settled = 0;
    pthread_once(&once, init_once);
    pthread_rwlock_wrlock(&g.life);
    if (!g.mosq || isMqttConnected()) {
        res = g.mosq ? MQ_OK : MQ_NULL_VALUE;
        goto out;
    }
    stop_loop();  /* a dropped connection may still be retrying in the background */
    pthread_mutex_lock(&g.mu);
    g.connack = -1;
    g.down = g.down_rc = g.down_errno = 0;
    memset(g.acks, 0xff, sizeof g.acks);
    pthread_mutex_unlock(&g.mu);

    errno = 0;
    rc = mosquitto_connect(g.mosq, g.host, g.port, g.keepalive);  /* TCP, TLS start, CONNECT */
    if (rc != MOSQ_ERR_SUCCESS) {
        err = errno;
        res = map_rc(rc, err);
        goto out;
    }
    /* Run the network loop on this thread until CONNACK, a failure or the deadline, so that a
     * failed connect leaves no thread behind (a pending TLS handshake would keep one alive). */
    struct timespec dl = deadline();
    while (!settled && (ms = ms_left(&dl)) > 0) {
        errno = 0;
        rc = mosquitto_loop(g.mosq, ms, 1);
        err = errno;
        pthread_mutex_lock(&g.mu);
        if (rc != MOSQ_ERR_SUCCESS && !g.down) {
            g.down = 1;
            g.down_rc = rc;
            g.down_errno = err;
        }
        settled = g.connack >= 0 || g.down;
        pthread_mutex_unlock(&g.mu);
    }
    pthread_mutex_lock(&g.mu);
    if (g.connack == 0) res = MQ_OK;
    else if (g.connack > 0) res = MQ_MQTT_CONNACK_REFUSED;
    else if (!g.down) res = MQ_MQTT_TIMEOUT;
    else if (g.down_errno == EPROTO || g.down_rc == MOSQ_ERR_TLS)  /* e.g. TLS 1.3: the server */
        res = MQ_TLS_REJECTED;                 /* rejects our certificate after its handshake */
    else res = map_rc(g.down_rc ? g.down_rc : MOSQ_ERR_CONN_LOST, g.down_errno);
    err = g.down_errno;
    pthread_mutex_unlock(&g.mu);
    if (res == MQ_OK && mosquitto_loop_start(g.mosq) != MOSQ_ERR_SUCCESS) res = MQ_FAILURE;
    if (res != MQ_OK) mosquitto_disconnect(g.mosq);  /* no reconnects; socket closed by the */
out:                                                 /* next connect or by destroy */
    pthread_rwlock_unlock(&g.life);
    if (res != MQ_OK) errno = err;  /* read by WSAGetLastError */
    return (uint32_t)res;
}

EXPORT uint32_t MqttPublish(const uint8_t *message, int32_t size, const char *topic, int32_t qos)
{
    int32_t res;
    int mid = -1;
    if (!topic || !*topic || size < 0 || (size > 0 && !message) || qos < 0 || qos > 2)
        return (uint32_t)MQ_NULL_VALUE;
    struct mosquitto *m = use_client(&res);
    if (!m) return (uint32_t)res;
    int rc = mosquitto_publish(m, &mid, topic, size, message, qos, false);
    res = map_rc(rc, errno);
    if (res == MQ_OK && qos > 0) res = wait_ack(mid);
    pthread_rwlock_unlock(&g.life);
    return (uint32_t)res;
}

EXPORT uint32_t MqttRegisterSubscribe(sub_cb cb, const char *topic, int32_t qos)
{
    int32_t res;
    int mid = -1;
    struct sub *s, *added = NULL;
    if (!cb || !topic || qos < 0 || qos > 2 || mosquitto_sub_topic_check(topic) != MOSQ_ERR_SUCCESS)
        return (uint32_t)MQ_NULL_VALUE;
    struct mosquitto *m = use_client(&res);
    if (!m) return (uint32_t)res;
    pthread_mutex_lock(&g.mu);  /* register first: retained messages follow the SUBACK at once */
    for (s = g.subs; s && strcmp(s->filter, topic); s = s->next) {}
    if (!s && (s = added = calloc(1, sizeof *s)) && !(s->filter = strdup(topic))) {
        free(s);
        s = added = NULL;
    }
    if (added) { added->next = g.subs; g.subs = added; }
    if (s) s->cb = cb;
    pthread_mutex_unlock(&g.mu);
    if (!s) res = MQ_FAILURE;
    else {
        int rc = mosquitto_subscribe(m, &mid, topic, qos);
        res = map_rc(rc, errno);
    }
    if (res == MQ_OK) res = wait_ack(mid);
    if (res != MQ_OK && added) drop_sub(NULL, added);
    pthread_rwlock_unlock(&g.life);
    return (uint32_t)res;
}

EXPORT uint32_t MqttUnRegisterSubscribe(const char *topic)
{
    int32_t res;
    int mid = -1;
    if (!topic || !*topic) return (uint32_t)MQ_NULL_VALUE;
    struct mosquitto *m = use_client(&res);
    if (!m) return (uint32_t)res;
    int rc = mosquitto_unsubscribe(m, &mid, topic);
    res = map_rc(rc, errno);
    if (res == MQ_OK) res = wait_ack(mid);
    if (res == MQ_OK) drop_sub(topic, NULL);
    pthread_rwlock_unlock(&g.life);
    return (uint32_t)res;
}

EXPORT uint32_t DestoryMqttClient(void *handle)
{
    pthread_once(&once, init_once);
    pthread_rwlock_wrlock(&g.life);
    if (!handle) {
        pthread_rwlock_unlock(&g.life);
        return (uint32_t)MQ_NULL_VALUE;
    }
    if (handle == (void *)g.handle && g.mosq) destroy_client();  /* a replaced client is gone already */
    pthread_rwlock_unlock(&g.life);
    return MQ_OK;
}
