/* Stand-in for the Steam client behind steam_api64.dll (Steam is not rebuilt here): only the flat
 * functions SteamWorkshopNative.Native looks up (SteamWorkshopNative.cs). stubs/start.sh builds it into the
 * stand-in game folder. Subscribing marks an item subscribed; downloading runs
 * $STANDIN_WORKSHOP_FETCH <id> <folder> (stubs/steam/workshop_fetch.py, which fetches the item's
 * archive from the stand-in server) into <library>/steamapps/workshop/content/108600/<id>, and
 * posts a DownloadItemResult_t (callback 3406) with EResult 1, or 2 when the fetch failed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_ITEMS 256
#define SUBSCRIBED 1
#define INSTALLED 4
#define DOWNLOADING 16

struct item { uint64_t id; uint32_t state; };
struct result { uint32_t app; uint32_t pad; uint64_t id; int32_t eresult; int32_t pad2; };
struct callback { int32_t user, callback; void *data; int32_t size; };

static struct item items[MAX_ITEMS];
static int item_count;
static struct result pending[MAX_ITEMS];
static int pending_count;
static struct result delivered;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static char library[4096];
static int interfaces[3];

static struct item *find(uint64_t id, int create)
{
    for (int i = 0; i < item_count; i++) if (items[i].id == id) return &items[i];
    if (!create || item_count == MAX_ITEMS) return NULL;
    items[item_count].id = id;
    items[item_count].state = 0;
    return &items[item_count++];
}

static void folder(uint64_t id, char *out, size_t size)
{
    snprintf(out, size, "%s/steamapps/workshop/content/108600/%llu", library, (unsigned long long)id);
}

/* The library is two folders above the game folder that holds this file (steamapps/common/<game>). */
int SteamAPI_InitFlat(char *error)
{
    Dl_info self;
    if (!dladdr((void *)SteamAPI_InitFlat, &self) || !getenv("STANDIN_WORKSHOP_FETCH"))
    {
        if (error) strcpy(error, "stand-in Steam is not set up");
        return 1;
    }
    snprintf(library, sizeof library, "%s", self.dli_fname);
    for (int up = 0; up < 4; up++) { char *slash = strrchr(library, '/'); if (slash) *slash = 0; }
    return 0;
}

void *SteamAPI_SteamUGC_v021(void) { return &interfaces[0]; }
void *SteamAPI_SteamUser_v023(void) { return &interfaces[1]; }
void *SteamAPI_SteamUtils_v010(void) { return &interfaces[2]; }
int SteamAPI_ISteamUser_BLoggedOn(void *self) { (void)self; return 1; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { (void)self; return 108600; }
void SteamAPI_ManualDispatch_Init(void) { }
int SteamAPI_GetHSteamPipe(void) { return 1; }
void SteamAPI_ManualDispatch_RunFrame(int pipe) { (void)pipe; }
void SteamAPI_Shutdown(void) { }

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id)
{
    (void)self;
    pthread_mutex_lock(&gate);
    struct item *item = find(id, 0);
    uint32_t state = item ? item->state : 0;
    pthread_mutex_unlock(&gate);
    return state;
}

/* The call handle is the item id; the subscription completes at once. */
uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id)
{
    (void)self;
    pthread_mutex_lock(&gate);
    struct item *item = find(id, 1);
    if (item) item->state |= SUBSCRIBED;
    pthread_mutex_unlock(&gate);
    return item ? id : 0;
}

int SteamAPI_ISteamUtils_IsAPICallCompleted(void *self, uint64_t call, int8_t *failed)
{
    (void)self; (void)call;
    *failed = 0;
    return 1;
}

int SteamAPI_ManualDispatch_GetAPICallResult(int pipe, uint64_t call, void *data, int size, int expected, int8_t *failed)
{
    (void)pipe;
    *failed = 0;
    if (expected != 1313 || size < 4) return 0;
    memset(data, 0, size);
    *(int32_t *)data = SteamAPI_ISteamUGC_GetItemState(NULL, call) & SUBSCRIBED ? 1 : 2;
    return 1;
}

static void *fetch(void *arg)
{
    uint64_t id = *(uint64_t *)arg;
    char target[4200], command[9000];
    free(arg);
    folder(id, target, sizeof target);
    snprintf(command, sizeof command, "%s %llu '%s'", getenv("STANDIN_WORKSHOP_FETCH"), (unsigned long long)id, target);
    int ok = system(command) == 0;
    pthread_mutex_lock(&gate);
    struct item *item = find(id, 1);
    item->state = SUBSCRIBED | (ok ? INSTALLED : 0);
    if (pending_count < MAX_ITEMS)
    {
        struct result done = { 108600, 0, id, ok ? 1 : 2, 0 };
        pending[pending_count++] = done;
    }
    pthread_mutex_unlock(&gate);
    return NULL;
}

int SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, int high)
{
    pthread_t worker;
    uint64_t *arg = malloc(sizeof *arg);
    (void)self; (void)high;
    *arg = id;
    pthread_mutex_lock(&gate);
    struct item *item = find(id, 1);
    if (item) item->state = (item->state & SUBSCRIBED) | DOWNLOADING;
    pthread_mutex_unlock(&gate);
    if (!item || pthread_create(&worker, NULL, fetch, arg) != 0) { free(arg); return 0; }
    pthread_detach(worker);
    return 1;
}

int SteamAPI_ManualDispatch_GetNextCallback(int pipe, struct callback *message)
{
    (void)pipe;
    pthread_mutex_lock(&gate);
    int any = pending_count > 0;
    if (any)
    {
        delivered = pending[0];
        memmove(pending, pending + 1, --pending_count * sizeof pending[0]);
        message->user = 1;
        message->callback = 3406;
        message->data = &delivered;
        message->size = 24;
    }
    pthread_mutex_unlock(&gate);
    return any;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int pipe) { (void)pipe; }

int SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *done, uint64_t *total)
{
    uint32_t state = SteamAPI_ISteamUGC_GetItemState(self, id);
    *total = 1;
    *done = state & INSTALLED ? 1 : 0;
    return state != 0;
}

int SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *path, uint32_t length, uint32_t *stamp)
{
    struct stat info;
    char target[4200];
    if (!(SteamAPI_ISteamUGC_GetItemState(self, id) & INSTALLED)) return 0;
    folder(id, target, sizeof target);
    if (stat(target, &info) != 0 || strlen(target) >= length) return 0;
    strcpy(path, target);
    *size = 0;
    *stamp = (uint32_t)info.st_mtime;
    return 1;
}
