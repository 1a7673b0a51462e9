/* Stand-in for ole32.dll and the audio session API (WASAPI) behind it, on Linux, under Mono: the
 * calls src/WasapiProbe.cs makes (CoInitializeEx, CoCreateInstance for the device enumerator,
 * PropVariantClear, CoTaskMemFree) and objects with the vtable slots it reads, each counting its
 * references as IUnknown does. There is one capture endpoint, active: winmm.c's microphone, under its
 * name, mixing in the format of the WAV file ZALVENO_MIC_WAV names, or in the one its capabilities
 * give (its channels at its highest rate, 16-bit) when there is none. Its audio client opens in shared
 * mode at that format. Written from the probe's own declarations; linked against libwinmm.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_POINTER ((int)0x80004003)
#define E_INVALIDARG ((int)0x80070057)
#define E_NOTFOUND ((int)0x80070490)
#define CLASS_NOT_REGISTERED ((int)0x80040154)
#define ALREADY_INITIALIZED ((int)0x88890002)
#define UNSUPPORTED_FORMAT ((int)0x88890008)
#define EXCLUSIVE_MODE_NOT_ALLOWED ((int)0x8889000E)
#define CAPTURE 1
#define ALL_FLOWS 2
#define ACTIVE 1
#define VT_EMPTY 0
#define VT_LPWSTR 31

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
typedef struct { Guid format; int32_t id; } PropertyKey;
typedef struct { uint16_t type, r1, r2, r3; void *value, *value2; } PropVariant;
typedef struct { int16_t formatTag, channels; int32_t samplesPerSec, avgBytesPerSec; int16_t blockAlign, bitsPerSample; } Format;
typedef struct { int32_t size; uint16_t productName[32]; int32_t formats, channels, minimumSampleRate, maximumSampleRate; } CapsW;

/* From winmm.c. */
uint32_t waveInGetDevCapsW(uint32_t device, void *info, uint32_t size);
int16_t *mic_wav(Format *format, size_t *frames);

static const Guid Enumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const Guid IEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const Guid IAudioClient = { 0x1CB9AD4C, 0xDBFA, 0x4C32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const Guid FriendlyName = { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } };

/* Every object: its vtable and its reference count; a list holds how many endpoints it has, and an
 * audio client whether it is open. */
typedef struct { void **vtable; long refs; int endpoints, initialized; } Object;

static long add_ref(Object *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static long release(Object *o) {
    long left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (!left) free(o);
    return left;
}

/* What the probe never calls. */
static int none(void) { return E_NOTIMPL; }

static void *made(void **vtable) {
    Object *o = calloc(1, sizeof(Object));
    o->vtable = vtable;
    o->refs = 1;
    return o;
}

int CoInitializeEx(void *reserved, int model) { (void)reserved; (void)model; return S_OK; }

void *CoTaskMemAlloc(size_t size) { return malloc(size); }

void CoTaskMemFree(void *p) { free(p); }

int PropVariantClear(PropVariant *v) {
    if (!v) return E_POINTER;
    if (v->type == VT_LPWSTR) CoTaskMemFree(v->value);
    memset(v, 0, sizeof *v);
    return S_OK;
}

/* The microphone's format as the endpoint mixes it, with WAVEFORMATEX's cbSize of 0 after it. */
static void mix(Format *f) {
    size_t frames;
    int16_t *pcm = mic_wav(f, &frames);
    free(pcm);
    if (!pcm) {
        CapsW caps = { 0 };
        waveInGetDevCapsW(0, &caps, sizeof caps);
        *f = (Format){ 1, (int16_t)caps.channels, caps.maximumSampleRate, 0, 0, 16 };
    }
    f->blockAlign = (int16_t)(f->channels * f->bitsPerSample / 8);
    f->avgBytesPerSec = f->samplesPerSec * f->blockAlign;
}

/* ---- the audio client: 3 Initialize, 8 GetMixFormat ---- */

static int get_mix_format(Object *self, void **format) {
    (void)self;
    if (!format) return E_POINTER;
    uint8_t *f = CoTaskMemAlloc(sizeof(Format) + 2);
    mix((Format *)f);
    f[sizeof(Format)] = f[sizeof(Format) + 1] = 0;
    *format = f;
    return S_OK;
}

static int initialize(Object *self, int share, int flags, int64_t duration, int64_t period, const Format *format, const void *session) {
    (void)flags; (void)duration; (void)period; (void)session;
    if (!format) return E_POINTER;
    if (self->initialized) return ALREADY_INITIALIZED;
    if (share != 0) return EXCLUSIVE_MODE_NOT_ALLOWED;
    Format own;
    mix(&own);
    if (memcmp(format, &own, sizeof own)) return UNSUPPORTED_FORMAT;
    self->initialized = 1;
    return S_OK;
}

static void *client_vtable[] = { none, add_ref, release, initialize, none, none, none, none, get_mix_format };

/* ---- the property store: 5 GetValue ---- */

static int get_value(Object *self, const PropertyKey *key, PropVariant *v) {
    (void)self;
    if (!key || !v) return E_POINTER;
    memset(v, 0, sizeof *v);
    if (memcmp(&key->format, &FriendlyName, sizeof(Guid)) || key->id != 14) { v->type = VT_EMPTY; return S_OK; }
    CapsW caps = { 0 };
    waveInGetDevCapsW(0, &caps, sizeof caps);
    uint16_t *name = CoTaskMemAlloc(sizeof caps.productName + 2);
    memcpy(name, caps.productName, sizeof caps.productName);
    name[32] = 0;
    v->type = VT_LPWSTR;
    v->value = name;
    return S_OK;
}

static void *store_vtable[] = { none, add_ref, release, none, none, get_value };

/* ---- the endpoint: 3 Activate, 4 OpenPropertyStore, 6 GetState ---- */

static int activate(Object *self, const Guid *iid, int context, void *parameters, void **out) {
    (void)self; (void)context; (void)parameters;
    if (!iid || !out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &IAudioClient, sizeof(Guid))) return E_NOINTERFACE;
    *out = made(client_vtable);
    return S_OK;
}

static int open_store(Object *self, int access, void **out) {
    (void)self; (void)access;
    if (!out) return E_POINTER;
    *out = made(store_vtable);
    return S_OK;
}

static int get_state(Object *self, int *state) {
    (void)self;
    if (!state) return E_POINTER;
    *state = ACTIVE;
    return S_OK;
}

static void *device_vtable[] = { none, add_ref, release, activate, open_store, none, get_state };

/* ---- the endpoint list: 3 GetCount, 4 Item ---- */

static int get_count(Object *self, int *count) {
    if (!count) return E_POINTER;
    *count = self->endpoints;
    return S_OK;
}

static int item(Object *self, int i, void **device) {
    if (!device) return E_POINTER;
    *device = NULL;
    if (i < 0 || i >= self->endpoints) return E_INVALIDARG;
    *device = made(device_vtable);
    return S_OK;
}

static void *list_vtable[] = { none, add_ref, release, get_count, item };

/* ---- the enumerator: 3 EnumAudioEndpoints, 4 GetDefaultAudioEndpoint ---- */

static int enumerate(Object *self, int flow, int mask, void **list) {
    (void)self;
    if (!list) return E_POINTER;
    Object *l = made(list_vtable);
    l->endpoints = (flow == CAPTURE || flow == ALL_FLOWS) && (mask & ACTIVE);
    *list = l;
    return S_OK;
}

static int default_endpoint(Object *self, int flow, int role, void **device) {
    (void)self; (void)role;
    if (!device) return E_POINTER;
    *device = NULL;
    if (flow != CAPTURE) return E_NOTFOUND;
    *device = made(device_vtable);
    return S_OK;
}

static void *enumerator_vtable[] = { none, add_ref, release, enumerate, default_endpoint };

int CoCreateInstance(const Guid *clsid, void *outer, int context, const Guid *iid, void **out) {
    (void)outer; (void)context;
    if (!clsid || !iid || !out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &Enumerator, sizeof(Guid))) return CLASS_NOT_REGISTERED;
    if (memcmp(iid, &IEnumerator, sizeof(Guid))) return E_NOINTERFACE;
    *out = made(enumerator_vtable);
    return S_OK;
}
