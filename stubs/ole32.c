/* Stand-in for Windows' CoCreateInstance and the native Recycle Bin cleaner, which Mono loads as
   libole32.so. Its Recycle Bin is the freedesktop trash. */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; char d4[8]; } GUID;
#define E_NOTIMPL 0x80004001
#define E_NOINTERFACE 0x80004002
#define REGDB_E_CLASSNOTREG 0x80040154
#define CONNECT_E_NOCONNECTION 0x80040200
#define CALL(p, n, a, b) ((HRESULT (*)(void *, intptr_t, intptr_t))(*(void ***)(p))[n])(p, (intptr_t)(a), (intptr_t)(b))

static const GUID CLSID_CRecycleCleaner = { 0x39EEC235, 0x3E42, 0x4FE3, "\xA1\xBD\x9E\x71\xB0\x7E\x1B\x07" };
static const GUID IID_IUnknown = { 0, 0, 0, "\xC0\0\0\0\0\0\0\x46" };
static const GUID IID_IRecycleCleaner = { 0x345987BB, 0x61F5, 0x4E94, "\x92\xDE\xB6\xE2\xA9\xA7\x61\x7B" };
static const GUID IID_IConnectionPointContainer = { 0xB196B284, 0xBAB4, 0x101A, "\xB6\x9C\0\xAA\0\x34\x1D\x07" };
static const GUID IID_IConnectionPoint = { 0xB196B286, 0xBAB4, 0x101A, "\xB6\x9C\0\xAA\0\x34\x1D\x07" };
static const GUID IID_IRecycleCleanerEvents = { 0x8602D3EF, 0x0E4C, 0x4B9A, "\x8C\x9F\x97\xCC\x66\x32\xDF\x1E" };

/* A component and its three interfaces. */
typedef struct Iface { void **vtbl; struct Cleaner *owner; } Iface;
typedef struct Cleaner { Iface main, container, point; int refs, running, abort, count; void **sinks; } Cleaner;
enum { SCAN = 10, CLEAN = 12 }; /* the sink slots of their start events; the finish follows */

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }
static HRESULT notimpl(void) { return E_NOTIMPL; }

static HRESULT query(Iface *self, const GUID *iid, void **out)
{
    Cleaner *c = self->owner;
    if (self == &c->point)
        *out = same(iid, &IID_IUnknown) || same(iid, &IID_IConnectionPoint) ? self : NULL;
    else if (same(iid, &IID_IUnknown) || same(iid, &IID_IRecycleCleaner))
        *out = &c->main;
    else
        *out = same(iid, &IID_IConnectionPointContainer) ? &c->container : NULL;
    if (!*out) return E_NOINTERFACE;
    c->refs++;
    return 0;
}

static uint32_t addref(Iface *self) { return ++self->owner->refs; }

static void raise(Cleaner *c, int n, intptr_t a, intptr_t b)
{
    int i;
    for (i = 0; i < c->count; i++)
        if (c->sinks[i]) CALL(c->sinks[i], n, a, b);
}

static uint32_t release(Iface *self)
{
    Cleaner *c = self->owner;
    if (--c->refs) return c->refs;
    raise(c, 2, 0, 0);
    free(c->sinks);
    free(c);
    return 0;
}

/* OnItemChanged and OnProgress for item i of n, its name passed as a BSTR. */
static void item(Cleaner *c, int i, int n, char *name)
{
    size_t in = strlen(name), out = in * 2;
    char *b = calloc(1, 4 + out + 2), *o = b + 4;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &name, &in, &o, &out);
    iconv_close(cd);
    *(uint32_t *)b = o - b - 4;
    raise(c, 9, i, (intptr_t)(b + 4));
    raise(c, 8, (intptr_t)(b + 4), (i + 1) * 100 / n);
    free(b);
}

static int visible(const struct dirent *e) { return strcmp(e->d_name, ".") && strcmp(e->d_name, ".."); }
static int removeone(const char *path, const struct stat *st, int flag, struct FTW *ftw) { return remove(path); }

static HRESULT run(Cleaner *c, int kind)
{
    char *home = getenv("XDG_DATA_HOME"), trash[4096], path[8192];
    struct dirent **items = NULL;
    int n, i;
    c->running = kind;
    c->abort = 0;
    raise(c, kind, 0, 0);
    snprintf(trash, sizeof trash, home ? "%s/Trash" : "%s/.local/share/Trash", home ? home : getenv("HOME"));
    snprintf(path, sizeof path, "%s/files", trash);
    if ((n = scandir(path, &items, visible, alphasort)) < 0) raise(c, 7, errno, 0);
    for (i = 0; i < n; free(items[i++])) {
        char *name = items[i]->d_name;
        if (c->abort) continue;
        if (kind == CLEAN) {
            snprintf(path, sizeof path, "%s/files/%s", trash, name);
            if (nftw(path, removeone, 16, FTW_DEPTH | FTW_PHYS)) raise(c, 7, errno, 0);
            snprintf(path, sizeof path, "%s/info/%s.trashinfo", trash, name);
            if (unlink(path) && errno != ENOENT) raise(c, 7, errno, 0);
        }
        item(c, i, n, name);
    }
    free(items);
    c->running = 0;
    raise(c, kind + 1, c->abort ? -1 : 0, 0);
    return 0;
}

static HRESULT stop(Cleaner *c, int kind) { c->abort |= c->running == kind; return 0; }
static HRESULT scaningstart(Iface *self) { return run(self->owner, SCAN); }
static HRESULT scaningabort(Iface *self) { return stop(self->owner, SCAN); }
static HRESULT cleaningstart(Iface *self) { return run(self->owner, CLEAN); }
static HRESULT cleaningabort(Iface *self) { return stop(self->owner, CLEAN); }

static HRESULT findconnectionpoint(Iface *self, const GUID *iid, void **out)
{
    *out = NULL;
    return same(iid, &IID_IRecycleCleanerEvents) ? query(&self->owner->point, &IID_IConnectionPoint, out) : CONNECT_E_NOCONNECTION;
}

static HRESULT advise(Iface *self, void *unknown, uint32_t *cookie)
{
    Cleaner *c = self->owner;
    c->sinks = realloc(c->sinks, ++c->count * sizeof(void *));
    *cookie = c->count;
    return CALL(unknown, 0, &IID_IRecycleCleanerEvents, &c->sinks[c->count - 1]);
}

static HRESULT unadvise(Iface *self, uint32_t cookie)
{
    Cleaner *c = self->owner;
    void *sink = cookie - 1 < (uint32_t)c->count ? c->sinks[cookie - 1] : NULL;
    if (!sink) return CONNECT_E_NOCONNECTION;
    c->sinks[cookie - 1] = NULL;
    CALL(sink, 2, 0, 0);
    return 0;
}

static void *mainvtbl[] = { query, addref, release, notimpl, notimpl, notimpl, notimpl, scaningstart, scaningabort, cleaningstart, cleaningabort };
static void *containervtbl[] = { query, addref, release, notimpl, findconnectionpoint };
static void *pointvtbl[] = { query, addref, release, notimpl, notimpl, advise, unadvise, notimpl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Cleaner *c = calloc(1, sizeof *c);
    HRESULT hr = REGDB_E_CLASSNOTREG;
    *out = NULL;
    *c = (Cleaner){ { mainvtbl, c }, { containervtbl, c }, { pointvtbl, c }, 1 };
    if (same(clsid, &CLSID_CRecycleCleaner)) hr = query(&c->main, iid, out);
    release(&c->main);
    return hr;
}
