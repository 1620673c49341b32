/*
 * bass.c - a stand-in for the closed BASS audio library (bass.dll, bassenc.dll,
 * bassenc_mp3.dll, bassenc_aac.dll) on Linux, for this project's tests and runs.
 *
 * It is not BASS: it implements only the functions this project calls (see
 * Audio/BassNative.cs), written from those callers. The real work is done by
 * libmp3lame (MP3), libavcodec's native "aac" encoder (AAC-LC, framed as ADTS
 * here) and TCP sockets (Icecast 2 SOURCE/PUT, Shoutcast v1-protocol
 * sources, admin metadata updates). With BASS_ENCODE_CAST_SSL the cast and its
 * title updates go over TLS through OpenSSL; the server's certificate is not
 * checked.
 *
 * Build (in this directory):
 *   gcc -shared -fPIC -O2 -o libbass.so bass.c -lmp3lame -lavcodec -lavutil -lssl -lcrypto -lpthread
 *   for n in bass bassenc bassenc_mp3 bassenc_aac; do ln -sf libbass.so $n.dll.so; done
 * .NET resolves [DllImport("bass.dll")] etc. to <name>.dll.so; all four names
 * point at the one library, so there is a single handle table.
 *
 * Handles: streams (BASS_StreamCreate) and encoders (BASS_Encode_*_Start*)
 * share one table behind a mutex; handles count up from 0x10000 and are not
 * reused. Each encoder has its own mutex, so a slow cast connect or a stalled
 * server never blocks other encoders. Notify callbacks run outside all locks;
 * EncodeProc callbacks run inside the encoder's lock (do not call
 * BASS_Encode_Stop on the same encoder from inside an EncodeProc).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <errno.h>
#include <unistd.h>
#include <pthread.h>
#include <poll.h>
#include <fcntl.h>
#include <netdb.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <lame/lame.h>
#include <libavcodec/avcodec.h>
#include <libavutil/channel_layout.h>
#include <libavutil/log.h>
#include <openssl/ssl.h>
#include <openssl/err.h>

#define API __attribute__((visibility("default")))
typedef int BOOL; /* C# bool = 4-byte Win32 BOOL */
typedef void (*EncodeProc)(uint32_t handle, uint32_t channel, const void *buf, uint32_t len, void *user);
typedef void (*EncodeNotifyProc)(uint32_t handle, uint32_t status, void *user);

enum { ERR_OK = 0, ERR_MEM = 1, ERR_FILEOPEN = 2, ERR_HANDLE = 5, ERR_FORMAT = 6, ERR_ALREADY = 14,
       ERR_ILLPARAM = 20, ERR_TIMEOUT = 40, ERR_BUSY = 46, ERR_SSL = 49, ERR_CAST_DENIED = 2100 };
enum { CAST_PUBLIC = 1, CAST_PUT = 2, CAST_SSL = 4, NOTIFY_CAST = 2 };
enum { CONNECT_MS = 5000, REPLY_MS = 5000, SEND_MS = 3000, MAXENC = 64, OBUF = 16384, CHUNK = 4096 };

static __thread int last_error;
static int fail(int code) { last_error = code; return 0; }
static int ok(void) { last_error = ERR_OK; return 1; }

typedef struct {              /* where a cast goes */
    int shout, sid, port, ssl; /* shout: Shoutcast v1 protocol on port+1; ssl: over TLS */
    char host[256], mount[512], user[128], pass[256];
} Cast;

typedef struct Obj {
    uint32_t h, chan;          /* own handle; for an encoder, its stream */
    int is_enc, refs;          /* refs: 1 for the table + 1 per caller using it */
    int rate, chans;
    pthread_mutex_t m;         /* encoder state lock */
    int stopped, dead;         /* read lock-free by IsActive (atomics) */
    int aac, notify_due;
    lame_t lame;
    AVCodecContext *av; AVFrame *frame; AVPacket *pkt;
    float *pend; int npend;    /* AAC: interleaved samples waiting for a full frame */
    int64_t pts; int sfi;      /* AAC: next pts, ADTS sampling frequency index */
    FILE *fp;
    EncodeProc proc; void *user;
    EncodeNotifyProc notify; void *nuser;
    int sock, cast;            /* cast: CastInit succeeded once */
    SSL *ssl;                  /* the cast's TLS session, or NULL */
    Cast c;
    uint64_t cin, cout, ccast;
    unsigned char obuf[OBUF];
} Obj;

/* ---------------------------------------------------------------- handle table */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Obj **tab;
static int ntab, captab;
static uint32_t next_h = 0x10000;

static Obj *lookup(uint32_t h) /* g_lock held */
{
    for (int i = 0; i < ntab; i++) if (tab[i]->h == h) return tab[i];
    return NULL;
}

/* Insert o; an encoder's stream must still exist. Returns the handle or 0. */
static uint32_t add_obj(Obj *o)
{
    uint32_t h = 0;
    pthread_mutex_lock(&g_lock);
    if (o->is_enc && !lookup(o->chan)) { last_error = ERR_HANDLE; goto out; }
    if (ntab == captab) {
        Obj **t = realloc(tab, (captab ? captab * 2 : 64) * sizeof *t);
        if (!t) { last_error = ERR_MEM; goto out; }
        tab = t; captab = captab ? captab * 2 : 64;
    }
    h = o->h = next_h++;
    if (next_h == 0) next_h = 0x10000;
    o->refs = 1;
    tab[ntab++] = o;
out:
    pthread_mutex_unlock(&g_lock);
    return h;
}

/* Take a reference to handle h (want_enc: 1 encoder, 0 stream). */
static Obj *find(uint32_t h, int want_enc)
{
    pthread_mutex_lock(&g_lock);
    Obj *o = lookup(h);
    if (o && o->is_enc == want_enc) o->refs++; else o = NULL;
    pthread_mutex_unlock(&g_lock);
    return o;
}

/* Take references to the encoders h designates: h itself, or all encoders of
   stream h. Returns their number, or -1 if h is not a handle. */
static int grab_encs(uint32_t h, Obj **out)
{
    int n = -1;
    pthread_mutex_lock(&g_lock);
    Obj *o = lookup(h);
    if (o && o->is_enc) { o->refs++; out[0] = o; n = 1; }
    else if (o) {
        n = 0;
        for (int i = 0; i < ntab && n < MAXENC; i++)
            if (tab[i]->is_enc && tab[i]->chan == h) { tab[i]->refs++; out[n++] = tab[i]; }
    }
    pthread_mutex_unlock(&g_lock);
    return n;
}

static void destroy(Obj *o) { pthread_mutex_destroy(&o->m); free(o); }

static void put(Obj *o)
{
    pthread_mutex_lock(&g_lock);
    int r = --o->refs;
    pthread_mutex_unlock(&g_lock);
    if (r == 0) destroy(o);
}

/* Remove o from the table (drops the table's reference; caller still holds one). */
static void unlist(Obj *o)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < ntab; i++)
        if (tab[i] == o) { tab[i] = tab[--ntab]; o->refs--; break; }
    pthread_mutex_unlock(&g_lock);
}

static Obj *new_obj(void)
{
    Obj *o = calloc(1, sizeof *o);
    if (o) { pthread_mutex_init(&o->m, NULL); o->sock = -1; }
    return o;
}

/* ---------------------------------------------------------------- small helpers */

/* UTF-16 (16-bit units, as .NET marshals LPWStr) to malloc'd UTF-8. */
static char *u16to8(const uint16_t *s)
{
    size_t n = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    if (!o) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* Value of option "-b N" / "-bN" (or another letter) in an options string, else def. */
static int opt_int(const char *opts, char letter, int def)
{
    for (const char *p = opts; p && (p = strchr(p, '-')); p++)
        if (p[1] == letter && (p == opts || p[-1] == ' ')) {
            char *end;
            long v = strtol(p + 2, &end, 10);
            if (end != p + 2) return (int)v;
        }
    return def;
}

static void base64(const char *in, char *out)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t n = strlen(in);
    const unsigned char *s = (const unsigned char *)in;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = s[i] << 16 | (i + 1 < n ? s[i + 1] << 8 : 0) | (i + 2 < n ? s[i + 2] : 0);
        *out++ = t[v >> 18]; *out++ = t[v >> 12 & 63];
        *out++ = i + 1 < n ? t[v >> 6 & 63] : '=';
        *out++ = i + 2 < n ? t[v & 63] : '=';
    }
    *out = 0;
}

static void urlenc(FILE *f, const char *s)
{
    for (; s && *s; s++) {
        unsigned char c = (unsigned char)*s;
        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || strchr("-_.~", c)) fputc(c, f);
        else fprintf(f, "%%%02X", c);
    }
}

/* ---------------------------------------------------------------- sockets */

static void set_timeout(int fd, int opt, int ms)
{
    struct timeval tv = { ms / 1000, (ms % 1000) * 1000 };
    setsockopt(fd, SOL_SOCKET, opt, &tv, sizeof tv);
}

/* Connect with a timeout. Returns fd, or -1 with *err set. */
static int tcp_connect(const char *host, int port, int *err)
{
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *res, *a;
    char ps[16];
    int fd = -1;
    snprintf(ps, sizeof ps, "%d", port);
    *err = ERR_FILEOPEN; /* only meaningful when -1 is returned */
    if (getaddrinfo(host, ps, &hints, &res) != 0) return -1;
    for (a = res; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype | SOCK_CLOEXEC, a->ai_protocol);
        if (fd < 0) continue;
        int fl = fcntl(fd, F_GETFL), e = 0;
        socklen_t el = sizeof e;
        fcntl(fd, F_SETFL, fl | O_NONBLOCK);
        if (connect(fd, a->ai_addr, a->ai_addrlen) < 0) {
            struct pollfd p = { fd, POLLOUT, 0 };
            if (errno != EINPROGRESS || poll(&p, 1, CONNECT_MS) != 1 ||
                getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &el) < 0 || e) { close(fd); fd = -1; continue; }
        }
        fcntl(fd, F_SETFL, fl);
    }
    freeaddrinfo(res);
    if (fd >= 0) set_timeout(fd, SO_RCVTIMEO, REPLY_MS);
    return fd;
}

static SSL_CTX *tls_ctx;
static void tls_init(void) { tls_ctx = SSL_CTX_new(TLS_client_method()); } /* verifies no certificate */

/* TLS client session on a connected socket (blocking, with the socket's
   timeouts). Returns NULL with *err set. */
static SSL *tls_open(int fd, const char *host, int *err)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, tls_init);
    *err = tls_ctx ? ERR_FILEOPEN : ERR_SSL;
    SSL *ssl = tls_ctx ? SSL_new(tls_ctx) : NULL;
    set_timeout(fd, SO_SNDTIMEO, SEND_MS);
    ERR_clear_error();
    if (ssl && SSL_set_fd(ssl, fd) && SSL_set_tlsext_host_name(ssl, host) && SSL_connect(ssl) == 1) return ssl;
    SSL_free(ssl);
    return NULL;
}

/* tcp_connect, with a TLS session on top when tls is set. Returns the fd and
   *ssl (NULL without TLS), or -1 with *err set. */
static int conn_open(const char *host, int port, int tls, SSL **ssl, int *err)
{
    int fd = tcp_connect(host, port, err);
    *ssl = fd >= 0 && tls ? tls_open(fd, host, err) : NULL;
    if (fd >= 0 && tls && !*ssl) { close(fd); fd = -1; }
    return fd;
}

static void conn_close(int fd, SSL *ssl)
{
    SSL_free(ssl);
    close(fd);
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* Send everything within SEND_MS in total, or fail (a stalled server counts
   as a dropped connection). Over TLS the socket's send timeout bounds it
   (the .NET runtime ignores SIGPIPE). */
static int send_all(int fd, SSL *ssl, const void *buf, size_t n)
{
    const char *p = buf;
    if (ssl) return ERR_clear_error(), SSL_write(ssl, buf, (int)n) == (int)n ? 0 : -1;
    long deadline = now_ms() + SEND_MS;
    while (n > 0) {
        ssize_t r = send(fd, p, n, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (r > 0) { p += r; n -= (size_t)r; continue; }
        if (r < 0 && errno == EINTR) continue;
        if (r == 0 || (errno != EAGAIN && errno != EWOULDBLOCK)) return -1;
        struct pollfd pf = { fd, POLLOUT, 0 };
        long left = deadline - now_ms();
        if (left <= 0 || poll(&pf, 1, (int)left) < 0) return -1;
    }
    return 0;
}

/* Receive into buf (NUL-terminated) until term appears (term NULL: until the
   peer closes), buf is full, or the receive timeout. Returns bytes read, or -1
   on timeout/error with nothing read. */
static int recv_until(int fd, SSL *ssl, char *buf, int max, const char *term)
{
    int n = 0;
    buf[0] = 0;
    while (n < max - 1 && !(term && strstr(buf, term))) {
        ssize_t r = ssl ? SSL_read(ssl, buf + n, max - 1 - n) : recv(fd, buf + n, (size_t)(max - 1 - n), 0);
        if (r < 0 && !ssl && errno == EINTR) continue;
        if (r <= 0) return (r < 0 && n == 0) ? -1 : n;
        n += (int)r;
        buf[n] = 0;
    }
    return n;
}

/* Non-blocking check that the peer is still there; discards anything it sent. */
static int peer_alive(int fd, SSL *ssl)
{
    struct pollfd p = { fd, POLLIN, 0 };
    char junk[512];
    if (poll(&p, 1, 0) <= 0) return 1;
    if (p.revents & (POLLERR | POLLNVAL)) return 0;
    if (ssl) { /* read it through TLS without blocking */
        int fl = fcntl(fd, F_GETFL);
        fcntl(fd, F_SETFL, fl | O_NONBLOCK);
        ERR_clear_error();
        int r = SSL_read(ssl, junk, sizeof junk), e = r > 0 ? SSL_ERROR_NONE : SSL_get_error(ssl, r);
        fcntl(fd, F_SETFL, fl);
        return e == SSL_ERROR_NONE || e == SSL_ERROR_WANT_READ || e == SSL_ERROR_WANT_WRITE;
    }
    ssize_t r = recv(fd, junk, sizeof junk, MSG_DONTWAIT);
    return r > 0 || (r < 0 && (errno == EAGAIN || errno == EINTR));
}

/* GET path on host:port; returns the HTTP status, or -error code. */
static int http_get(const char *host, int port, int tls, const char *path, const char *auth)
{
    int err, code = 0;
    SSL *ssl;
    int fd = conn_open(host, port, tls, &ssl, &err);
    if (fd < 0) return -err;
    char *req, buf[1024];
    size_t len;
    FILE *m = open_memstream(&req, &len);
    fprintf(m, "GET %s HTTP/1.0\r\nHost: %s:%d\r\nUser-Agent: Mozilla/5.0 (BASS stand-in)\r\n", path, host, port);
    if (auth) fprintf(m, "Authorization: Basic %s\r\n", auth);
    fputs("\r\n", m);
    fclose(m);
    if (send_all(fd, ssl, req, len) == 0 && recv_until(fd, ssl, buf, sizeof buf, "\r\n") > 0)
        sscanf(buf, "HTTP/%*s %d", &code);
    else code = -ERR_TIMEOUT;
    free(req);
    conn_close(fd, ssl);
    return code;
}

/* ---------------------------------------------------------------- encoding */

/* Deliver encoded bytes (encoder lock held). */
static void emit(Obj *e, const unsigned char *b, int n)
{
    if (n <= 0) return;
    e->cout += (uint64_t)n;
    if (e->fp) fwrite(b, 1, (size_t)n, e->fp);
    if (e->proc) e->proc(e->h, e->chan, b, (uint32_t)n, e->user);
    if (e->sock >= 0) {
        if (send_all(e->sock, e->ssl, b, (size_t)n) == 0 && peer_alive(e->sock, e->ssl)) e->ccast += (uint64_t)n;
        else { /* connection dropped, refused further data, or stalled */
            conn_close(e->sock, e->ssl);
            e->sock = -1; e->ssl = NULL;
            __atomic_store_n(&e->dead, 1, __ATOMIC_RELAXED);
            e->notify_due = 1;
        }
    }
}

/* Encode one AAC frame from e->pend (nsamp frames, zero-padded), or flush
   the encoder (nsamp < 0), emitting ADTS-framed packets. */
static void aac_frame(Obj *e, int nsamp)
{
    AVFrame *fr = NULL;
    int fs = e->av->frame_size, ch = e->chans;
    if (nsamp >= 0) {
        fr = e->frame;
        if (av_frame_make_writable(fr) < 0) return;
        for (int c = 0; c < ch; c++) {
            float *d = (float *)fr->data[c];
            for (int i = 0; i < fs; i++) d[i] = i < nsamp ? e->pend[i * ch + c] : 0.0f;
        }
        fr->pts = e->pts;
        e->pts += fs;
    }
    if (avcodec_send_frame(e->av, fr) < 0) return;
    while (avcodec_receive_packet(e->av, e->pkt) == 0) {
        int len = e->pkt->size + 7;
        if (len <= OBUF && len < 8192) {
            unsigned char *h = e->obuf;
            h[0] = 0xFF; h[1] = 0xF1; /* MPEG-4, layer 0, no CRC */
            h[2] = (unsigned char)(1 << 6 | e->sfi << 2 | ch >> 2); /* profile LC (2-1) */
            h[3] = (unsigned char)((ch & 3) << 6 | len >> 11);
            h[4] = (unsigned char)(len >> 3);
            h[5] = (unsigned char)((len & 7) << 5 | 0x1F); /* buffer fullness 0x7FF: VBR */
            h[6] = 0xFC;
            memcpy(h + 7, e->pkt->data, (size_t)e->pkt->size);
            emit(e, h, len);
        }
        av_packet_unref(e->pkt);
    }
}

static int encode(Obj *e, const float *f, int frames)
{
    while (frames > 0) {
        if (e->aac) {
            int k = e->av->frame_size - e->npend;
            if (k > frames) k = frames;
            memcpy(e->pend + e->npend * e->chans, f, (size_t)k * e->chans * sizeof *f);
            e->npend += k;
            if (e->npend == e->av->frame_size) { aac_frame(e, e->npend); e->npend = 0; }
            f += k * e->chans; frames -= k;
        } else {
            int k = frames < CHUNK ? frames : CHUNK, r;
            if (e->chans == 2) r = lame_encode_buffer_interleaved_ieee_float(e->lame, f, k, e->obuf, OBUF);
            else r = lame_encode_buffer_ieee_float(e->lame, f, f, k, e->obuf, OBUF);
            if (r < 0) return 0;
            emit(e, e->obuf, r);
            f += k * e->chans; frames -= k;
        }
    }
    return 1;
}

static void free_codec(Obj *e)
{
    if (e->lame) lame_close(e->lame);
    avcodec_free_context(&e->av);
    av_frame_free(&e->frame);
    av_packet_free(&e->pkt);
    free(e->pend);
    e->lame = NULL; e->pend = NULL;
}

/* Flush, finish the file / close the cast, release codec state. */
static void stop_enc(Obj *e)
{
    pthread_mutex_lock(&e->m);
    if (!e->stopped) {
        if (e->aac) {
            if (e->npend > 0) aac_frame(e, e->npend);
            aac_frame(e, -1);
        } else {
            emit(e, e->obuf, lame_encode_flush(e->lame, e->obuf, OBUF));
            if (e->fp) lame_mp3_tags_fid(e->lame, e->fp); /* rewrite the Info frame */
        }
        if (e->fp) fclose(e->fp);
        if (e->sock >= 0) conn_close(e->sock, e->ssl);
        e->fp = NULL; e->sock = -1; e->ssl = NULL;
        free_codec(e);
        __atomic_store_n(&e->stopped, 1, __ATOMIC_RELAXED);
    }
    e->notify_due = 0;
    pthread_mutex_unlock(&e->m);
}

/* Call the notify proc if a cast death is pending (outside the locks). */
static void fire_notify(Obj *e)
{
    EncodeNotifyProc p = NULL;
    void *u = NULL;
    pthread_mutex_lock(&e->m);
    if (e->notify_due) { e->notify_due = 0; p = e->notify; u = e->nuser; }
    pthread_mutex_unlock(&e->m);
    if (p) p(e->h, NOTIFY_CAST, u);
}

static int init_mp3(Obj *e, int kbps, int q)
{
    static const int rates[] = { 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000 };
    if (e->chans > 2 || !(e->lame = lame_init())) return 0;
    lame_set_in_samplerate(e->lame, e->rate);
    for (int i = 0; i < 9; i++)
        if (rates[i] == e->rate) lame_set_out_samplerate(e->lame, e->rate); /* else lame resamples */
    lame_set_num_channels(e->lame, e->chans);
    lame_set_mode(e->lame, e->chans == 1 ? MONO : JOINT_STEREO);
    lame_set_VBR(e->lame, vbr_off);
    lame_set_brate(e->lame, kbps);
    if (q >= 0 && q <= 9) lame_set_quality(e->lame, q);
    lame_set_bWriteVbrTag(e->lame, e->fp != NULL); /* Info frame only in files */
    return lame_init_params(e->lame) >= 0;
}

static int init_aac(Obj *e, int kbps)
{
    static const int rates[] = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
    const AVCodec *c = avcodec_find_encoder_by_name("aac");
    e->sfi = -1;
    for (int i = 0; i < 13; i++) if (rates[i] == e->rate) e->sfi = i;
    if (!c || e->sfi < 0 || e->chans > 6 || !(e->av = avcodec_alloc_context3(c))) return 0;
    av_log_set_level(AV_LOG_ERROR);
    e->av->sample_fmt = AV_SAMPLE_FMT_FLTP;
    e->av->sample_rate = e->rate;
    av_channel_layout_default(&e->av->ch_layout, e->chans);
    e->av->bit_rate = (int64_t)kbps * 1000;
    e->av->profile = FF_PROFILE_AAC_LOW;
    if (avcodec_open2(e->av, c, NULL) < 0 || !(e->frame = av_frame_alloc()) || !(e->pkt = av_packet_alloc())) return 0;
    e->frame->nb_samples = e->av->frame_size;
    e->frame->format = AV_SAMPLE_FMT_FLTP;
    e->frame->sample_rate = e->rate;
    av_channel_layout_copy(&e->frame->ch_layout, &e->av->ch_layout);
    if (av_frame_get_buffer(e->frame, 0) < 0) return 0;
    e->pend = malloc((size_t)e->av->frame_size * e->chans * sizeof(float));
    return e->pend != NULL;
}

static uint32_t start_enc(uint32_t chan, const uint16_t *options, int aac, EncodeProc proc, void *user, const uint16_t *file)
{
    Obj *s = find(chan, 0);
    if (!s) return fail(ERR_HANDLE);
    Obj *e = new_obj();
    if (!e) { put(s); return fail(ERR_MEM); }
    e->is_enc = 1; e->chan = chan; e->rate = s->rate; e->chans = s->chans;
    e->aac = aac; e->proc = proc; e->user = user;
    put(s);
    char *opts = u16to8(options);
    int kbps = opt_int(opts, 'b', 128), q = opt_int(opts, 'q', -1), err = ERR_FORMAT;
    free(opts);
    if (file) {
        char *path = u16to8(file);
        e->fp = path ? fopen(path, "wb+") /* lame reads back the Info frame */ : NULL;
        free(path);
        if (!e->fp) err = ERR_FILEOPEN;
    }
    if ((!file || e->fp) && (aac ? init_aac(e, kbps) : init_mp3(e, kbps, q))) {
        uint32_t h = add_obj(e);
        if (h) return ok(), h;
        err = last_error;
    }
    if (e->fp) fclose(e->fp);
    free_codec(e);
    destroy(e);
    return fail(err);
}

/* ---------------------------------------------------------------- BASS API */

API BOOL BASS_Init(int device, uint32_t freq, uint32_t flags, void *win, void *dsguid)
{
    (void)device; (void)freq; (void)flags; (void)win; (void)dsguid;
    return ok();
}

API BOOL BASS_SetConfig(uint32_t option, uint32_t value) { (void)option; (void)value; return ok(); }

API int BASS_ErrorGetCode(void) { return last_error; }

API uint32_t BASS_StreamCreate(uint32_t freq, uint32_t chans, uint32_t flags, void *proc, void *user)
{
    (void)flags; (void)proc; (void)user;
    if (freq < 1000 || freq > 384000 || chans < 1 || chans > 8) return fail(ERR_FORMAT);
    Obj *s = new_obj();
    if (!s) return fail(ERR_MEM);
    s->rate = (int)freq; s->chans = (int)chans;
    uint32_t h = add_obj(s);
    if (!h) { destroy(s); return 0; }
    return ok(), h;
}

API BOOL BASS_Encode_Stop(uint32_t handle)
{
    Obj *e[MAXENC];
    int n = grab_encs(handle, e);
    if (n < 0) return fail(ERR_HANDLE);
    for (int i = 0; i < n; i++) { stop_enc(e[i]); unlist(e[i]); put(e[i]); }
    return ok();
}

API BOOL BASS_StreamFree(uint32_t handle)
{
    Obj *s = find(handle, 0);
    if (!s) return fail(ERR_HANDLE);
    BASS_Encode_Stop(handle);
    unlist(s);
    put(s);
    return ok();
}

API BOOL BASS_Free(void)
{
    for (;;) {
        pthread_mutex_lock(&g_lock);
        uint32_t h = ntab ? tab[0]->h : 0;
        int enc = ntab ? tab[0]->is_enc : 0;
        pthread_mutex_unlock(&g_lock);
        if (!h) break;
        if (enc) BASS_Encode_Stop(h); else BASS_StreamFree(h);
    }
    return ok();
}

API uint32_t BASS_Encode_MP3_Start(uint32_t handle, const uint16_t *options, uint32_t flags, EncodeProc proc, void *user)
{
    (void)flags;
    return start_enc(handle, options, 0, proc, user, NULL);
}

API uint32_t BASS_Encode_MP3_StartFile(uint32_t handle, const uint16_t *options, uint32_t flags, const uint16_t *filename)
{
    (void)flags;
    if (!filename) return fail(ERR_FILEOPEN);
    return start_enc(handle, options, 0, NULL, NULL, filename);
}

API uint32_t BASS_Encode_AAC_Start(uint32_t handle, const uint16_t *options, uint32_t flags, EncodeProc proc, void *user)
{
    (void)flags;
    return start_enc(handle, options, 1, proc, user, NULL);
}

/* buffer: interleaved float samples at the stream's channel count. */
API BOOL BASS_Encode_Write(uint32_t handle, const void *buffer, uint32_t length)
{
    Obj *e[MAXENC];
    int n = grab_encs(handle, e), good = 1;
    if (n < 0) return fail(ERR_HANDLE);
    for (int i = 0; i < n; i++) {
        pthread_mutex_lock(&e[i]->m);
        if (e[i]->stopped || e[i]->dead) good = 0;
        else if (buffer && length) {
            e[i]->cin += length;
            if (!encode(e[i], buffer, (int)(length / (sizeof(float) * (uint32_t)e[i]->chans)))) good = 0;
        }
        pthread_mutex_unlock(&e[i]->m);
        fire_notify(e[i]);
        put(e[i]);
    }
    return good ? ok() : fail(ERR_HANDLE);
}

API uint32_t BASS_Encode_IsActive(uint32_t handle)
{
    Obj *e[MAXENC];
    int n = grab_encs(handle, e), active = 0;
    if (n < 0) return fail(ERR_HANDLE);
    for (int i = 0; i < n; i++) {
        if (!__atomic_load_n(&e[i]->stopped, __ATOMIC_RELAXED) && !__atomic_load_n(&e[i]->dead, __ATOMIC_RELAXED)) active = 1;
        put(e[i]);
    }
    ok();
    return (uint32_t)active; /* BASS_ACTIVE_PLAYING 1 / BASS_ACTIVE_STOPPED 0 */
}

API BOOL BASS_Encode_SetNotify(uint32_t handle, EncodeNotifyProc proc, void *user)
{
    Obj *e[MAXENC];
    int n = grab_encs(handle, e);
    if (n < 0) return fail(ERR_HANDLE);
    for (int i = 0; i < n; i++) {
        pthread_mutex_lock(&e[i]->m);
        e[i]->notify = proc; e[i]->nuser = user;
        pthread_mutex_unlock(&e[i]->m);
        put(e[i]);
    }
    return ok();
}

/* count: 0 IN (PCM bytes fed), 1 OUT (encoded bytes), 2 CAST (bytes sent), 3 QUEUE (always 0). */
API uint64_t BASS_Encode_GetCount(uint32_t handle, uint32_t count)
{
    Obj *e = find(handle, 1);
    uint64_t v = (uint64_t)-1;
    if (!e) return fail(ERR_HANDLE), v;
    pthread_mutex_lock(&e->m);
    if (count == 0) v = e->cin;
    else if (count == 1) v = e->cout;
    else if (count == 2 && e->cast) v = e->ccast;
    else if (count == 3) v = 0;
    pthread_mutex_unlock(&e->m);
    put(e);
    if (v == (uint64_t)-1) return fail(ERR_ILLPARAM), v;
    return ok(), v;
}

/* After the Shoutcast headers a server says nothing if it accepts; Icecast's
   compat port answers at once with an HTTP error (e.g. 403 "Mountpoint in
   use") and closes. Wait up to 500 ms of silence for such an answer. */
static int shout_verdict(int fd, SSL *ssl)
{
    char buf[1024];
    int n = 0, closed = 0;
    struct pollfd p = { fd, POLLIN, 0 };
    buf[0] = 0;
    while (!closed && n < (int)sizeof buf - 1 && poll(&p, 1, 500) == 1) {
        ssize_t r = ssl ? SSL_read(ssl, buf + n, (int)sizeof buf - 1 - n) : recv(fd, buf + n, sizeof buf - 1 - (size_t)n, 0);
        if (r <= 0) closed = 1; else { n += (int)r; buf[n] = 0; }
    }
    if (strcasestr(buf, "in use")) return ERR_BUSY;
    return closed || strstr(buf, "HTTP/") ? ERR_CAST_DENIED : 0;
}

/* Parse "[http://]host:port/mount" (Icecast) or "host:port[,sid]" (Shoutcast). */
static int parse_server(const char *s, Cast *c)
{
    if (!strncasecmp(s, "http://", 7)) s += 7;
    const char *colon = NULL, *p = s;
    if (*s == '[') { p = strchr(s, ']'); if (!p) return 0; colon = p[1] == ':' ? p + 1 : NULL; }
    else colon = strchr(s, ':');
    if (!colon) return 0;
    const char *hs = *s == '[' ? s + 1 : s, *he = *s == '[' ? p : colon;
    if (he <= hs || (size_t)(he - hs) >= sizeof c->host) return 0;
    memcpy(c->host, hs, (size_t)(he - hs));
    c->host[he - hs] = 0;
    char *end;
    long port = strtol(colon + 1, &end, 10);
    if (end == colon + 1 || port < 1 || port > 65534) return 0;
    c->port = (int)port;
    c->sid = 1;
    if (*end == '/') {
        if (strlen(end) >= sizeof c->mount || !end[1]) return 0;
        strcpy(c->mount, end);
        c->shout = 0;
    } else {
        c->shout = 1;
        if (*end == ',') { c->sid = (int)strtol(end + 1, &end, 10); if (c->sid < 1) return 0; }
        if (*end && *end != '/') return 0;
    }
    return 1;
}

API BOOL BASS_Encode_CastInit(uint32_t handle, const char *server, const char *pass, const char *content,
                              const char *name, const char *url, const char *genre, const char *desc,
                              const char *headers, uint32_t bitrate, uint32_t flags)
{
    int err;
    Cast c;
    memset(&c, 0, sizeof c);
    if (!server || !parse_server(server, &c)) return fail(ERR_ILLPARAM);
    Obj *e = find(handle, 1);
    if (!e) return fail(ERR_HANDLE);
    pthread_mutex_lock(&e->m);
    err = e->stopped ? ERR_HANDLE : e->sock >= 0 ? ERR_ALREADY : 0;
    pthread_mutex_unlock(&e->m);
    if (err) { put(e); return fail(err); }

    const char *pw = pass ? pass : "", *sep = strchr(pw, ':');
    if (!c.shout && sep && (size_t)(sep - pw) < sizeof c.user) {
        memcpy(c.user, pw, (size_t)(sep - pw));
        pw = sep + 1;
    } else strcpy(c.user, "source");
    snprintf(c.pass, sizeof c.pass, "%s", pw);
    c.ssl = (flags & CAST_SSL) != 0;

    SSL *ssl;
    int fd = conn_open(c.host, c.port + c.shout, c.ssl, &ssl, &err);
    if (fd < 0) { put(e); return fail(err); }
    err = 0;
    char *req, buf[2048];
    size_t len;
    FILE *m = open_memstream(&req, &len);
    if (!c.shout) {
        char up[400], auth[540];
        snprintf(up, sizeof up, "%s:%s", c.user, c.pass);
        base64(up, auth);
        fprintf(m, "%s %s HTTP/1.%d\r\nHost: %s:%d\r\nAuthorization: Basic %s\r\nUser-Agent: BASS stand-in\r\n",
                flags & CAST_PUT ? "PUT" : "SOURCE", c.mount, flags & CAST_PUT ? 1 : 0, c.host, c.port, auth);
        fprintf(m, "Content-Type: %s\r\nice-public: %d\r\n", content ? content : "audio/mpeg", flags & CAST_PUBLIC ? 1 : 0);
        if (name) fprintf(m, "ice-name: %s\r\n", name);
        if (url) fprintf(m, "ice-url: %s\r\n", url);
        if (genre) fprintf(m, "ice-genre: %s\r\n", genre);
        if (desc) fprintf(m, "ice-description: %s\r\n", desc);
        if (bitrate) fprintf(m, "ice-bitrate: %u\r\n", bitrate);
    } else {
        fprintf(m, "icy-name:%s\r\nicy-genre:%s\r\nicy-url:%s\r\nicy-pub:%d\r\n",
                name ? name : "", genre ? genre : "", url ? url : "", flags & CAST_PUBLIC ? 1 : 0);
        if (bitrate) fprintf(m, "icy-br:%u\r\n", bitrate);
        fprintf(m, "content-type:%s\r\n", content ? content : "audio/mpeg");
    }
    if (headers && *headers) fprintf(m, "%s%s", headers, headers[strlen(headers) - 1] == '\n' ? "" : "\r\n");
    fputs("\r\n", m);
    fclose(m);

    if (!c.shout) {
        int code = 0;
        if (send_all(fd, ssl, req, len) < 0 || recv_until(fd, ssl, buf, sizeof buf, "\r\n\r\n") <= 0) err = ERR_TIMEOUT;
        else if (sscanf(buf, "HTTP/%*s %d", &code) != 1 || code < 200 || code > 299) {
            int n = (int)strlen(buf);
            recv_until(fd, ssl, buf + n, (int)sizeof buf - n, NULL); /* the body may say why */
            err = code == 403 && strcasestr(buf, "in use") ? ERR_BUSY : ERR_CAST_DENIED;
        }
    } else {
        char line[300];
        snprintf(line, sizeof line, c.sid > 1 ? "%s:#%d\r\n" : "%s\r\n", c.pass, c.sid);
        int n = send_all(fd, ssl, line, strlen(line)) < 0 ? -1 : recv_until(fd, ssl, buf, sizeof buf, "\n");
        if (n < 0) err = ERR_TIMEOUT;
        else if (strncmp(buf, "OK", 2) != 0) err = ERR_CAST_DENIED;
        else if (send_all(fd, ssl, req, len) < 0) err = ERR_FILEOPEN;
        else err = shout_verdict(fd, ssl);
    }
    free(req);
    if (!err) {
        pthread_mutex_lock(&e->m);
        if (e->stopped) err = ERR_HANDLE;
        else if (e->sock >= 0) err = ERR_ALREADY;
        else {
            e->sock = fd; e->ssl = ssl; e->cast = 1; e->c = c;
            __atomic_store_n(&e->dead, 0, __ATOMIC_RELAXED); /* a dead cast may be re-initialised */
        }
        pthread_mutex_unlock(&e->m);
    }
    put(e);
    if (err) { conn_close(fd, ssl); return fail(err); }
    return ok();
}

API BOOL BASS_Encode_CastSetTitle(uint32_t handle, const char *title, const char *url)
{
    Obj *e = find(handle, 1);
    if (!e) return fail(ERR_HANDLE);
    pthread_mutex_lock(&e->m);
    Cast c = e->c;
    int cast = e->cast;
    pthread_mutex_unlock(&e->m);
    put(e);
    if (!cast) return fail(ERR_HANDLE);

    char *path, auth[540] = "";
    size_t len;
    FILE *m = open_memstream(&path, &len);
    if (!c.shout) {
        char up[400];
        snprintf(up, sizeof up, "%s:%s", c.user, c.pass);
        base64(up, auth);
        fputs("/admin/metadata?mode=updinfo&mount=", m); urlenc(m, c.mount);
        fputs("&song=", m); urlenc(m, title);
        fputs("&charset=UTF-8", m);
    } else {
        fputs("/admin.cgi?mode=updinfo&pass=", m); urlenc(m, c.pass);
        fputs("&song=", m); urlenc(m, title);
        if (url) { fputs("&url=", m); urlenc(m, url); }
        fprintf(m, "&sid=%d", c.sid);
    }
    fclose(m);
    int code = http_get(c.host, c.port, c.ssl, path, c.shout ? NULL : auth);
    free(path);
    if (code < 0) return fail(-code);
    if (code < 200 || code > 299) return fail(code == 401 || code == 403 ? ERR_CAST_DENIED : ERR_ILLPARAM);
    return ok();
}
