/* Stand-in for the product's COM server "VelviZoCom" (interface IVelviZoComServer) and the
   ole32 calls that reach it; Mono maps ole32.dll to this library. Not the real thing: the
   licence check always says no, and the other methods only check and journal their arguments. */
#include <stdio.h>
#include <stdlib.h>
#include "stub.h"

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((int)0x80004002)
#define E_OUTOFMEMORY ((int)0x8007000E)
#define E_INVALIDARG ((int)0x80070057)
#define CLASS_E_NOAGGREGATION ((int)0x80040110)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)
#define CO_E_NOTINITIALIZED ((int)0x800401F0)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID CLSID_VelviZoCom = { 0xe80285fc, 0x09f5, 0x46dc, { 0xba, 0x1a, 0x6b, 0x87, 0x52, 0x0f, 0x20, 0x62 } };
static const GUID IID_IVelviZoComServer = { 0x8bff6425, 0x405a, 0x4d3d, { 0x93, 0x89, 0x93, 0xf3, 0xf8, 0x97, 0x44, 0xdc } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };

static int same_guid(const GUID *a, const GUID *b)
{
    if (!a || a->d1 != b->d1 || a->d2 != b->d2 || a->d3 != b->d3) return 0;
    for (int i = 0; i < 8; i++)
        if (a->d4[i] != b->d4[i]) return 0;
    return 1;
}

static int known_iid(const GUID *iid)
{
    return same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IVelviZoComServer);
}

struct server { void **vtbl; int refs; };

/* One journal line per method call; *result is written only on success. */
static int finish(const char *method, const char *arg, int hr, int *result, int value)
{
    if (hr != S_OK) return journal("VelviZoCom.%s(%s) failed 0x%08x", method, arg, (unsigned)hr), hr;
    *result = value;
    journal("VelviZoCom.%s(%s) = %d", method, arg, value);
    return S_OK;
}

/* Window methods answer the handle they were given; the licence check always answers 0. */
static int window_call(const char *method, void *window, int *result, int licence_check)
{
    char arg[24];
    snprintf(arg, sizeof arg, "0x%lx", (unsigned long)(uintptr_t)window);
    if (licence_check) return finish(method, arg, S_OK, result, 0);
    return finish(method, arg, window ? S_OK : E_INVALIDARG, result, (int)(uintptr_t)window);
}

/* Text methods take a BSTR and answer its length in UTF-16 units. */
static int text_call(const char *method, uint16_t *bstr, int *result)
{
    unsigned units = SysStringByteLen(bstr) / 2;
    char *arg = malloc(3 * (size_t)units + 3);
    if (!arg) return finish(method, "\"\"", E_OUTOFMEMORY, result, 0);
    arg[0] = '"';
    unsigned n = utf16_to_utf8(bstr, units, arg + 1);
    arg[n + 1] = '"';
    arg[n + 2] = 0;
    int hr = finish(method, arg, units ? S_OK : E_INVALIDARG, result, (int)units);
    free(arg);
    return hr;
}

static unsigned AddRef(void *self) { return __atomic_add_fetch(&((struct server *)self)->refs, 1, __ATOMIC_SEQ_CST); }

static unsigned Release(void *self)
{
    unsigned refs = __atomic_sub_fetch(&((struct server *)self)->refs, 1, __ATOMIC_SEQ_CST);
    if (!refs) delete(self);
    return refs;
}

static int QueryInterface(void *self, const GUID *iid, void **ppv)
{
    if (!known_iid(iid)) return *ppv = NULL, E_NOINTERFACE;
    AddRef(self);
    *ppv = self;
    return S_OK;
}

static int PluginCanRun(void *self, void *w, int *r) { return window_call("PluginCanRun", w, r, 1); }
static int ShowWelcomePage(void *self, void *w, int *r) { return window_call("ShowWelcomePage", w, r, 0); }
static int ShowAboutDialog(void *self, void *w, int *r) { return window_call("ShowAboutDialog", w, r, 0); }
static int SaveToSharePoint(void *self, uint16_t *s, int *r) { return text_call("SaveToSharePoint", s, r); }
static int UrlIsAValidSharePointLocation(void *self, uint16_t *s, int *r) { return text_call("UrlIsAValidSharePointLocation", s, r); }
static int ThereIsALocalLocation(void *self, uint16_t *s, int *r) { return text_call("ThereIsALocalLocation", s, r); }
static int OpenFromExplorerApp(void *self, uint16_t *s, int *r) { return text_call("OpenFromExplorerApp", s, r); }
static int LaunchUrl(void *self, uint16_t *s, int *r) { return text_call("LaunchUrl", s, r); }

static void *vtbl[] = {
    QueryInterface, AddRef, Release, PluginCanRun, ShowWelcomePage, ShowAboutDialog, SaveToSharePoint,
    UrlIsAValidSharePointLocation, ThereIsALocalLocation, OpenFromExplorerApp, LaunchUrl,
};

static __thread int com_inits;

int CoInitializeEx(void *reserved, unsigned coinit) { return com_inits++ ? S_FALSE : S_OK; }
void CoUninitialize(void) { if (com_inits) com_inits--; }

int CoCreateInstance(const GUID *clsid, void *outer, unsigned ctx, const GUID *iid, void **ppv)
{
    *ppv = NULL;
    if (!com_inits) return CO_E_NOTINITIALIZED;
    if (!same_guid(clsid, &CLSID_VelviZoCom)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (!known_iid(iid)) return E_NOINTERFACE;
    struct server *o = new(sizeof *o);
    if (!o) return E_OUTOFMEMORY;
    o->vtbl = vtbl;
    o->refs = 1;
    *ppv = o;
    return S_OK;
}

int OleRun(void *unknown) { return unknown ? S_OK : E_INVALIDARG; }
