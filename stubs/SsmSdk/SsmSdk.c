/*
 * Stand-in for the native SSM media SDK behind 007 SdkWrapper (NativeMethods in Module1.cs),
 * which is not on this machine. Built with gcc into libSsmSdk.so by SdkWrapper.csproj.
 *
 * It keeps the callbacks that SsmSdkWrapper.InitializeMedia registers, per media id. Opening a
 * medium starts a thread for the stream that looks for the folder
 *   $SSM_METADATA_ROOT/<host>_<port>/      (host and port of rtsp://host:port/..., port 554 if none)
 * and, when it is there, reports Connected (event 0), then delivers its files once, in name order
 * (a stream that takes up where a closed stream of the folder stopped starts after the last file that
 * one delivered: a camera's live stream sends only what happens after it is opened):
 * each *.xml through the meta callback and each *.jpg / *.jpeg through the meta-image callback
 * (codec 3 = JPEG, width and height from the JPEG's SOF header; the object id is the number after
 * the last '_' of the file name, or the whole name: 42.jpg, 0001_42.jpg). Then, until the stream is
 * closed or released, it looks at the folder every half second and delivers the files added there
 * whose names sort after the last one delivered, as a live stream does. No such folder: it reports
 * ConnectFailed (event 1).
 */
#include <dirent.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/time.h>
#include <time.h>

typedef void (*OnEventFromMedia)(uint32_t id, void *ctx);
typedef void (*OnMeta)(uint32_t mediaId, uint32_t streamId, uint16_t seq, const char *recTime, uint32_t utc,
                       uint32_t ts, uint32_t size, const uint8_t *meta, void *ctx);
typedef void (*OnMetaImage)(uint32_t mediaId, uint32_t codec, uint16_t frameType, uint32_t objectId,
                            const char *recTime, uint32_t utcMs, uint32_t w, uint32_t h, uint32_t size,
                            const uint8_t *image, void *ctx);

typedef struct Media {
    uint32_t id;
    OnEventFromMedia onEventFromMedia;
    OnMeta onMeta;
    OnMetaImage onMetaImage;
    char url[1024];
    pthread_t thread;
    bool open, stop;
    uint16_t seq;
    struct Media *next;
} Media;

/* where a closed stream of a folder stopped, kept for this process; the next stream opened on the folder takes it up */
typedef struct Resume {
    char dir[1024], last[256];
    struct Resume *next;
} Resume;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_stopped = PTHREAD_COND_INITIALIZER;
static Media *g_media = NULL;
static Resume *g_resume = NULL;
static uint32_t g_lastId = 0;

static Media *find(uint32_t id)
{
    Media *m = g_media;
    while (m && m->id != id) m = m->next;
    return m;
}

static bool stopping(Media *m)
{
    pthread_mutex_lock(&g_lock);
    bool stop = m->stop;
    pthread_mutex_unlock(&g_lock);
    return stop;
}

/* <root>/<host>_<port> of rtsp://[user:pw@]host[:port]/... */
static bool stream_folder(const char *url, char *dir, size_t len)
{
    const char *root = getenv("SSM_METADATA_ROOT");
    const char *host = strstr(url, "://");
    if (!root || !host) return false;
    host += 3;
    size_t hostEnd = strcspn(host, "/");
    const char *at = memchr(host, '@', hostEnd);
    if (at) host = at + 1;
    size_t hostLen = strcspn(host, ":/");
    const char *port = host[hostLen] == ':' ? host + hostLen + 1 : "554";
    int n = snprintf(dir, len, "%s/%.*s_%.*s", root, (int)hostLen, host, (int)strcspn(port, "/"), port);
    return n > 0 && (size_t)n < len;
}

static void jpeg_size(const uint8_t *p, long n, uint32_t *w, uint32_t *h)
{
    *w = *h = 0;
    for (long i = 2; i + 8 < n && p[i] == 0xFF; i += 2 + (p[i + 2] << 8 | p[i + 3])) {
        uint8_t marker = p[i + 1];
        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) {
            *h = p[i + 5] << 8 | p[i + 6];
            *w = p[i + 7] << 8 | p[i + 8];
            return;
        }
    }
}

static void deliver(Media *m, const char *dir, const char *name)
{
    const char *ext = strrchr(name, '.');
    bool xml = ext && strcasecmp(ext, ".xml") == 0;
    bool jpg = ext && (strcasecmp(ext, ".jpg") == 0 || strcasecmp(ext, ".jpeg") == 0);
    if (!xml && !jpg) return;

    char path[2048];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "rb");
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(size > 0 ? size : 1);
    size = (long)fread(data, 1, size, f);
    fclose(f);

    struct timeval now;
    gettimeofday(&now, NULL);
    char recTime[32];
    strftime(recTime, sizeof recTime, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now.tv_sec));
    uint32_t utcMs = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_usec / 1000);

    if (xml && m->onMeta) {
        m->onMeta(m->id, 0, m->seq++, recTime, (uint32_t)now.tv_sec, utcMs, (uint32_t)size, data, NULL);
    } else if (jpg && m->onMetaImage) {
        const char *idText = strrchr(name, '_');
        uint32_t objectId = (uint32_t)strtoul(idText ? idText + 1 : name, NULL, 10);
        uint32_t w, h;
        jpeg_size(data, size, &w, &h);
        m->onMetaImage(m->id, 3, 0, objectId, recTime, utcMs, w, h, (uint32_t)size, data, NULL);
    }
    free(data);
}

/* waits until the stream is stopped or the time passed; true when it is stopped */
static bool wait_stopped(Media *m, long milliseconds)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += milliseconds % 1000 * 1000000L;
    if (until.tv_nsec >= 1000000000L) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&g_lock);
    if (!m->stop) pthread_cond_timedwait(&g_stopped, &g_lock, &until);
    bool stop = m->stop;
    pthread_mutex_unlock(&g_lock);
    return stop;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static void *stream(void *arg)
{
    Media *m = arg;
    char dir[1024], last[256] = "";
    struct dirent **names = NULL;
    int n = stream_folder(m->url, dir, sizeof dir) ? scandir(dir, &names, NULL, by_name) : -1;
    pthread_mutex_lock(&g_lock);
    for (Resume **p = &g_resume; n >= 0 && *p; p = &(*p)->next) {
        if (strcmp((*p)->dir, dir) == 0) {
            Resume *r = *p;
            *p = r->next;
            snprintf(last, sizeof last, "%s", r->last);
            free(r);
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (m->onEventFromMedia) m->onEventFromMedia(n < 0 ? 1 : 0, NULL);
    while (n >= 0) {
        for (int i = 0; i < n; i++) {
            if (!stopping(m) && strcmp(names[i]->d_name, last) > 0) {
                deliver(m, dir, names[i]->d_name);
                snprintf(last, sizeof last, "%s", names[i]->d_name);
            }
            free(names[i]);
        }
        free(names);
        names = NULL;
        n = wait_stopped(m, 500) ? -1 : scandir(dir, &names, NULL, by_name);
    }

    pthread_mutex_lock(&g_lock);
    while (!m->stop) pthread_cond_wait(&g_stopped, &g_lock);
    if (last[0]) {
        Resume *r = calloc(1, sizeof *r);
        snprintf(r->dir, sizeof r->dir, "%s", dir);
        snprintf(r->last, sizeof r->last, "%s", last);
        r->next = g_resume;
        g_resume = r;
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

/* the response, event, video and audio callbacks are not used: this stand-in sends no responses, no
   SDK events and no video or audio */
uint32_t NativeInitializeMedia(void *hwnd, int mode, void *onResponse, void *onEvent,
                               OnEventFromMedia onEventFromMedia, void *onVideo, void *onAudio,
                               OnMeta onMeta, OnMetaImage onMetaImage)
{
    Media *m = calloc(1, sizeof *m);
    m->onEventFromMedia = onEventFromMedia;
    m->onMeta = onMeta;
    m->onMetaImage = onMetaImage;
    pthread_mutex_lock(&g_lock);
    m->id = ++g_lastId;
    m->next = g_media;
    g_media = m;
    pthread_mutex_unlock(&g_lock);
    return m->id;
}

void NativeMediaClose(uint32_t mediaId)
{
    pthread_mutex_lock(&g_lock);
    Media *m = find(mediaId);
    bool wasOpen = m && m->open;
    if (wasOpen) {
        m->open = false;
        m->stop = true;
        pthread_cond_broadcast(&g_stopped);
    }
    pthread_mutex_unlock(&g_lock);
    if (wasOpen) pthread_join(m->thread, NULL);
}

void NativeOpenMedia(uint32_t mediaId, const char *url, const char *user, const char *password, const char *title,
                     uint32_t mediaType, const char *p6, const char *p7, bool p8, uint32_t flag)
{
    NativeMediaClose(mediaId);
    pthread_mutex_lock(&g_lock);
    Media *m = find(mediaId);
    if (m) {
        snprintf(m->url, sizeof m->url, "%s", url ? url : "");
        m->stop = false;
        m->open = pthread_create(&m->thread, NULL, stream, m) == 0;
    }
    pthread_mutex_unlock(&g_lock);
}

uint32_t NativeReleaseMedia(uint32_t mediaId)
{
    NativeMediaClose(mediaId);
    pthread_mutex_lock(&g_lock);
    for (Media **p = &g_media; *p; p = &(*p)->next) {
        if ((*p)->id == mediaId) {
            Media *m = *p;
            *p = m->next;
            free(m);
            break;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return 0;
}

void NativeRelease(void)
{
    for (;;) {
        pthread_mutex_lock(&g_lock);
        uint32_t id = g_media ? g_media->id : 0;
        pthread_mutex_unlock(&g_lock);
        if (id == 0) break;
        NativeReleaseMedia(id);
    }
}
