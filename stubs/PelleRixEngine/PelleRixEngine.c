/*
 * PelleRixEngine.c - a plain stand-in of the native engine (PelleRixEngine.dll), for running the
 * managed code off Windows. There is no real audio: it offers a fixed set of pretend outputs and
 * apps, keeps routes in a table and reports them running, and computes the helpers the managed
 * code calls. Written from the callers in PelleRix.Win.Core/src/Engine/NativeMethods.cs; the
 * enum numbers are the ones in EngineTypes.cs. Licence keys and tokens are always refused.
 *
 * Built as libPelleRixEngine.so by the test project: gcc -shared -fPIC -O2 ... -lm
 */
#include <math.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define PI 3.14159265358979323846

/* CharSet.Unicode strings are UTF-16 on both sides (wchar_t is 4 bytes here). */
typedef uint16_t pr_wchar;

enum { PR_ID_LEN = 256, PR_NAME_LEN = 128, PR_PATH_LEN = 512,
       PR_BANDS = 25, PR_VIS_BANDS = 33, PR_VIS_WAVE = 128 };

/* EngineTypes.cs: DeviceState, FormFactor, EventKind, EngineResult, RouteState, SessionState. */
enum { DEVICE_ACTIVE = 1 };
enum { FORM_SPEAKERS = 1, FORM_HEADPHONES = 3 };
enum { EVENT_ROUTE_FAILED = 1 };
enum { OK = 0, INVALID_ARGUMENT = 1, DEVICE_NOT_FOUND = 2, APP_NOT_FOUND = 3, FAILED = 5 };
enum { ROUTE_RUNNING = 1, ROUTE_FAILED = 4 };
enum { SESSION_INACTIVE = 0, SESSION_ACTIVE = 1 };

typedef struct {
    pr_wchar id[PR_ID_LEN];
    pr_wchar name[PR_NAME_LEN];
    int32_t state, formFactor, isDefault, isDefaultCommunications, channels;
    double sampleRate;
    int32_t isInput;
} pr_device;

typedef struct {
    pr_wchar key[PR_NAME_LEN];
    pr_wchar name[PR_NAME_LEN];
    pr_wchar exePath[PR_PATH_LEN];
    pr_wchar iconPath[PR_PATH_LEN];
    uint32_t rootPid, sessionPid;
    int32_t state, isProtected, sessionCount;
    float peak;
} pr_app;

typedef struct {
    int32_t enabled;
    float preampDB, bassDB;
    float gainsDB[PR_BANDS];
} pr_eq;

typedef struct {
    uint32_t structSize;
    int32_t driftCompensation;
    double delaySeconds;
} pr_route_options;

typedef struct {
    int32_t kind;
    pr_wchar id[PR_ID_LEN];
    uint32_t route;
    int32_t code;
} pr_event;

typedef struct {
    int32_t state, lastError;
    uint64_t framesRouted;
    uint32_t underruns, overruns, ringFill;
    double captureRate, renderRate, ratio;
    int32_t captureIsFloat;
    float peakIn, peakOut;
    float bands[PR_BANDS];
    int32_t isFadedOut;
    float peakOutLeft, peakOutRight;
    int32_t delayFrames, delayTargetFrames, delayDrained, driftCompensation, reserved3;
    double delaySeconds, nominalRatio, renderLatencySeconds;
} pr_route_status;

typedef struct { double lastHot; float intensity; int32_t hot, clipped, hasLastHot; } pr_meter_glow;
typedef struct {
    double lastBeat;
    float left, right, average, previousLoud;
    int32_t beat, beatCount;
} pr_glow_envelope;
typedef struct { double hue, lastChange, secondsWanted; int32_t beatsSinceChange, beatsWanted; } pr_glow_palette;
typedef struct {
    double levels[PR_VIS_BANDS], shown[PR_VIS_BANDS], wave[PR_VIS_WAVE];
    double idle, bass, mids, highs, loud, left, right, balance;
    double beat, beatStrength, lastBeat, flash, bassAverage;
    int32_t beatFired, reserved;
} pr_visual_sound;

typedef void (*pr_log_fn)(void *context, const pr_wchar *line);

/* The managed structs use default sequential layout; these pin the offsets it expects. */
_Static_assert(sizeof(pr_device) == 808 && offsetof(pr_device, state) == 768
               && offsetof(pr_device, sampleRate) == 792 && offsetof(pr_device, isInput) == 800, "Device");
_Static_assert(sizeof(pr_app) == 2584 && offsetof(pr_app, rootPid) == 2560
               && offsetof(pr_app, peak) == 2580, "App");
_Static_assert(sizeof(pr_eq) == 112 && sizeof(pr_route_options) == 16, "EqSetting, NativeRouteOptions");
_Static_assert(sizeof(pr_event) == 524 && offsetof(pr_event, route) == 516, "Event");
_Static_assert(sizeof(pr_route_status) == 224 && offsetof(pr_route_status, captureRate) == 32
               && offsetof(pr_route_status, bands) == 68 && offsetof(pr_route_status, isFadedOut) == 168
               && offsetof(pr_route_status, reserved3) == 196 && offsetof(pr_route_status, delaySeconds) == 200,
               "RouteStatus");
_Static_assert(sizeof(pr_meter_glow) == 24 && sizeof(pr_glow_envelope) == 32 && sizeof(pr_glow_palette) == 32,
               "glow states");
_Static_assert(sizeof(pr_visual_sound) == 1664 && offsetof(pr_visual_sound, idle) == 1552
               && offsetof(pr_visual_sound, beatFired) == 1656, "VisualSoundState");

/* ---------------------------------------------------------------------------------------------
 * The pretend machine: two active outputs (the speakers are the default) and two apps, of which
 * the music player is playing.
 */
typedef struct { const char *id, *name; int32_t formFactor, isDefault; double rate; } fixture_device;
typedef struct { const char *key, *name, *exe; uint32_t pid; int32_t state; float peak; } fixture_app;

static const fixture_device DEVICES[] = {
    { "{0.0.0.00000000}.{standin-speakers}", "Speakers (Stand-in)", FORM_SPEAKERS, 1, 48000 },
    { "{0.0.0.00000000}.{standin-headphones}", "Headphones (Stand-in)", FORM_HEADPHONES, 0, 44100 },
};
static const fixture_app APPS[] = {
    { "player.exe", "Music Player", "C:\\Program Files\\Music Player\\player.exe", 4100, SESSION_ACTIVE, 0.5f },
    { "chat.exe", "Chat", "C:\\Program Files\\Chat\\chat.exe", 5200, SESSION_INACTIVE, 0.0f },
};
enum { DEVICE_COUNT = 2, APP_COUNT = 2, MAX_ROUTES = 128, MAX_EVENTS = 64 };

typedef struct {
    uint32_t id;            /* 0 = free slot */
    uint32_t pid;
    int device;
    int32_t silence, muted, state, lastError, drift, bandMeters, visuals;
    int32_t channelMode, crossoverRole;
    float gain, balance, crossoverHz;
    double delaySeconds;
    uint64_t frames;
    pr_eq eq;
} route;

typedef struct {
    pr_log_fn log;
    void *context;
    uint32_t selfPid;
    pr_wchar selfKey[PR_NAME_LEN];
    uint32_t nextId;
    route routes[MAX_ROUTES];
    pr_event events[MAX_EVENTS];
    int eventHead, eventCount;
} engine;

/* ASCII into a UTF-16 field, always NUL-terminated within capacity units. */
static void put(pr_wchar *out, int capacity, const char *s) {
    int i = 0;
    for (; s[i] && i < capacity - 1; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

/* Case-insensitive comparison of a UTF-16 string with an ASCII one. */
static int same(const pr_wchar *a, const char *b) {
    for (; *a && *b; a++, b++) {
        pr_wchar x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a;
        char y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != (pr_wchar)y) return 0;
    }
    return *a == 0 && *b == 0;
}

static void say(engine *e, const char *line) {
    pr_wchar text[256];
    if (!e->log) return;
    put(text, 256, line);
    e->log(e->context, text);
}

static int device_of(const pr_wchar *id) {
    if (!id) return -1;
    for (int i = 0; i < DEVICE_COUNT; i++) if (same(id, DEVICES[i].id)) return i;
    return -1;
}

static const fixture_app *app_of(uint32_t pid) {
    for (int i = 0; i < APP_COUNT; i++) if (APPS[i].pid == pid) return &APPS[i];
    return NULL;
}

static route *route_of(engine *e, uint32_t id) {
    if (!e || id == 0) return NULL;
    for (int i = 0; i < MAX_ROUTES; i++) if (e->routes[i].id == id) return &e->routes[i];
    return NULL;
}

/* What the route's app would sound like after its gain, 0..1; silent when muted. */
static float level_of(const route *r) {
    const fixture_app *a = app_of(r->pid);
    float v = a && !r->muted ? a->peak * r->gain : 0.0f;
    return v > 1.0f ? 1.0f : v < 0.0f ? 0.0f : v;
}

/* ---------------------------------------------------------------------------------------------
 * Engine and devices.
 */
int32_t alloy_engine_api_version(void) { return 4; }

void *alloy_engine_create(pr_log_fn log, void *context, uint32_t selfPid, const pr_wchar *selfKey) {
    engine *e = calloc(1, sizeof(engine));
    if (!e) return NULL;
    e->log = log;
    e->context = context;
    e->selfPid = selfPid;
    for (int i = 0; selfKey && selfKey[i] && i < PR_NAME_LEN - 1; i++) e->selfKey[i] = selfKey[i];
    e->nextId = 1;
    say(e, "PelleRixEngine stand-in started (no real audio)");
    return e;
}

void alloy_engine_destroy(void *e) { free(e); }

int32_t alloy_engine_devices(void *e, pr_device *out, int32_t capacity) {
    if (!e) return 0;
    if (out && capacity > 0) memset(out, 0, sizeof(pr_device) * (size_t)capacity);
    for (int i = 0; out && i < DEVICE_COUNT && i < capacity; i++) {
        put(out[i].id, PR_ID_LEN, DEVICES[i].id);
        put(out[i].name, PR_NAME_LEN, DEVICES[i].name);
        out[i].state = DEVICE_ACTIVE;
        out[i].formFactor = DEVICES[i].formFactor;
        out[i].isDefault = out[i].isDefaultCommunications = DEVICES[i].isDefault;
        out[i].channels = 2;
        out[i].sampleRate = DEVICES[i].rate;
    }
    return DEVICE_COUNT;
}

int32_t alloy_engine_default_device(void *e, pr_wchar *id, int32_t capacity) {
    if (!e || !id || capacity <= (int32_t)strlen(DEVICES[0].id)) return -1;
    put(id, capacity, DEVICES[0].id);
    return 0;
}

/* The engine's own process is never listed. */
int32_t alloy_engine_apps(void *e, pr_app *out, int32_t capacity) {
    engine *en = e;
    int n = 0;
    if (!en) return 0;
    if (out && capacity > 0) memset(out, 0, sizeof(pr_app) * (size_t)capacity);
    for (int i = 0; i < APP_COUNT; i++) {
        if (APPS[i].pid == en->selfPid || same(en->selfKey, APPS[i].key)) continue;
        if (out && n < capacity) {
            pr_app *a = &out[n];
            put(a->key, PR_NAME_LEN, APPS[i].key);
            put(a->name, PR_NAME_LEN, APPS[i].name);
            put(a->exePath, PR_PATH_LEN, APPS[i].exe);
            a->rootPid = a->sessionPid = APPS[i].pid;
            a->state = APPS[i].state;
            a->sessionCount = 1;
            a->peak = APPS[i].peak;
        }
        n++;
    }
    return n;
}

int32_t alloy_engine_restore_sessions(void *e, const pr_wchar *silencedFile) {
    (void)e; (void)silencedFile;
    return 0;
}

int32_t alloy_engine_poll_events(void *e, pr_event *out, int32_t capacity) {
    engine *en = e;
    int n = 0;
    if (!en || !out || capacity <= 0) return 0;
    memset(out, 0, sizeof(pr_event) * (size_t)capacity);
    for (; n < capacity && en->eventCount > 0; n++, en->eventCount--) {
        out[n] = en->events[en->eventHead];
        en->eventHead = (en->eventHead + 1) % MAX_EVENTS;
    }
    return n;
}

/* ---------------------------------------------------------------------------------------------
 * Routes.
 */
int32_t alloy_engine_route_create_ex(void *e, uint32_t rootPid, const pr_wchar *deviceId, int32_t silence,
                                     float initialGain, float initialBalance, int32_t initialMuted,
                                     const pr_eq *initialEq, const pr_route_options *options, uint32_t *routeId) {
    engine *en = e;
    route *r = NULL;
    if (!en || !routeId) return INVALID_ARGUMENT;
    int device = device_of(deviceId);
    if (device < 0) return DEVICE_NOT_FOUND;
    if (!app_of(rootPid)) return APP_NOT_FOUND;
    for (int i = 0; i < MAX_ROUTES && !r; i++) if (en->routes[i].id == 0) r = &en->routes[i];
    if (!r) return FAILED;
    memset(r, 0, sizeof *r);
    r->id = en->nextId++;
    r->pid = rootPid;
    r->device = device;
    r->silence = silence;
    r->gain = initialGain;
    r->balance = initialBalance;
    r->muted = initialMuted;
    r->state = ROUTE_RUNNING;
    if (initialEq) r->eq = *initialEq;
    /* Only the fields inside structSize are read; the rest keep drift on and no delay. */
    r->drift = 1;
    if (options && options->structSize >= offsetof(pr_route_options, delaySeconds))
        r->drift = options->driftCompensation != 0;
    if (options && options->structSize >= sizeof(pr_route_options)) r->delaySeconds = options->delaySeconds;
    *routeId = r->id;
    return OK;
}

int32_t alloy_engine_route_create(void *e, uint32_t rootPid, const pr_wchar *deviceId, int32_t silence,
                                  float initialGain, float initialBalance, int32_t initialMuted,
                                  const pr_eq *initialEq, uint32_t *routeId) {
    return alloy_engine_route_create_ex(e, rootPid, deviceId, silence, initialGain, initialBalance,
                                        initialMuted, initialEq, NULL, routeId);
}

/* The setters answer Ok for a known route and InvalidArgument otherwise; the callers ignore it. */
int32_t alloy_engine_route_set_delay(void *e, uint32_t id, double seconds) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->delaySeconds = seconds;
    return OK;
}

int32_t alloy_engine_route_set_clock(void *e, uint32_t id, int32_t driftCompensation) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->drift = driftCompensation != 0;
    return OK;
}

int32_t alloy_engine_route_set_levels(void *e, uint32_t id, float gain, float balance, int32_t muted) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->gain = gain;
    r->balance = balance;
    r->muted = muted;
    return OK;
}

int32_t alloy_engine_route_set_equalizer(void *e, uint32_t id, const pr_eq *eq) {
    route *r = route_of(e, id);
    if (!r || !eq) return INVALID_ARGUMENT;
    r->eq = *eq;
    return OK;
}

int32_t alloy_engine_route_set_output_split(void *e, uint32_t id, int32_t channelMode, int32_t crossoverRole,
                                            float crossoverHz) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->channelMode = channelMode;
    r->crossoverRole = crossoverRole;
    r->crossoverHz = crossoverHz;
    return OK;
}

int32_t alloy_engine_route_set_band_meters(void *e, uint32_t id, int32_t on) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->bandMeters = on != 0;
    return OK;
}

int32_t alloy_engine_route_set_visuals(void *e, uint32_t id, int32_t on) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->visuals = on != 0;
    return OK;
}

/* A pretend fade is over at once, so fading out removes the route just as destroying does. */
int32_t alloy_engine_route_destroy(void *e, uint32_t id) {
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->id = 0;
    return OK;
}

int32_t alloy_engine_route_fade_out(void *e, uint32_t id) { return alloy_engine_route_destroy(e, id); }

int32_t alloy_engine_route_count(void *e) {
    engine *en = e;
    int n = 0;
    for (int i = 0; en && i < MAX_ROUTES; i++) n += en->routes[i].id != 0;
    return n;
}

int32_t alloy_engine_delay_frames(double seconds, double rate);

/* Each read advances the route by 10 ms of frames and echoes what was set. */
int32_t alloy_engine_route_status(void *e, uint32_t id, pr_route_status *s) {
    route *r = route_of(e, id);
    if (!r || !s) return -1;
    double rate = DEVICES[r->device].rate;
    float level = r->state == ROUTE_FAILED ? 0.0f : level_of(r);
    memset(s, 0, sizeof *s);
    if (r->state != ROUTE_FAILED) r->frames += (uint64_t)(rate / 100);
    s->state = r->state;
    s->lastError = r->lastError;
    s->framesRouted = r->frames;
    s->captureRate = s->renderRate = rate;
    s->ratio = s->nominalRatio = 1.0;
    s->captureIsFloat = 1;
    s->peakIn = r->state == ROUTE_FAILED ? 0.0f : app_of(r->pid)->peak;
    s->peakOut = level;
    s->peakOutLeft = r->balance > 0 ? level * (1 - r->balance) : level;
    s->peakOutRight = r->balance < 0 ? level * (1 + r->balance) : level;
    for (int i = 0; r->bandMeters && i < PR_BANDS; i++) {
        float v = r->eq.enabled ? level * powf(10.0f, (r->eq.preampDB + r->eq.gainsDB[i]) / 20) : level;
        s->bands[i] = v > 1.0f ? 1.0f : v;
    }
    s->delayFrames = s->delayTargetFrames = alloy_engine_delay_frames(r->delaySeconds, rate);
    s->delayDrained = s->delayFrames == 0;
    s->driftCompensation = r->drift;
    s->delaySeconds = r->delaySeconds;
    s->renderLatencySeconds = 0.01;
    return 0;
}

/* Pre-EQ: every band at the route's level after its gain. */
int32_t alloy_engine_route_read_spectrum(void *e, uint32_t id, float *bands) {
    route *r = route_of(e, id);
    if (!r || !bands) return -1;
    for (int i = 0; i < PR_BANDS; i++) bands[i] = level_of(r);
    return 0;
}

/* A route with visuals off is a dry read: the buffers are left alone. */
int32_t alloy_engine_route_visuals(void *e, uint32_t id, float *bands, float *wave) {
    route *r = route_of(e, id);
    if (!r || !r->visuals || !bands || !wave) return -1;
    float level = level_of(r);
    bands[0] = 0;
    for (int i = 1; i < PR_VIS_BANDS; i++) bands[i] = level;
    for (int i = 0; i < PR_VIS_WAVE; i++) wave[i] = level * sinf(2 * (float)PI * 4 * i / PR_VIS_WAVE);
    return 0;
}

/* Not in NativeMethods: lets a test make the engine report a route failed, as a real device loss
 * would. The route reports Failed with the code and a RouteFailed event is queued. */
int32_t alloy_stub_fail_route(void *e, uint32_t id, int32_t code) {
    engine *en = e;
    route *r = route_of(e, id);
    if (!r) return INVALID_ARGUMENT;
    r->state = ROUTE_FAILED;
    r->lastError = code;
    if (en->eventCount < MAX_EVENTS) {
        pr_event *ev = &en->events[(en->eventHead + en->eventCount++) % MAX_EVENTS];
        memset(ev, 0, sizeof *ev);
        ev->kind = EVENT_ROUTE_FAILED;
        put(ev->id, PR_ID_LEN, DEVICES[r->device].id);
        ev->route = id;
        ev->code = code;
    }
    say(en, "a route failed");
    return OK;
}

/* ---------------------------------------------------------------------------------------------
 * Licence: the stand-in verifies nothing, so every key and token is refused.
 */
int32_t alloy_engine_license_verify_key(const char *key, const char *publicKeyBase64, uint8_t *payload,
                                        int32_t capacity) {
    (void)key; (void)publicKeyBase64; (void)payload; (void)capacity;
    return -1;
}

int32_t alloy_engine_license_verify_token(const char *token, const char *publicKeyBase64, uint8_t *payload,
                                          int32_t capacity) {
    (void)token; (void)publicKeyBase64; (void)payload; (void)capacity;
    return -1;
}

/* ---------------------------------------------------------------------------------------------
 * Helpers. Those with a managed twin use its formula: Alignment.Frames, ControlScale and
 * EqualizerBands.
 */
int32_t alloy_engine_delay_frames(double seconds, double rate) {
    if (!isfinite(seconds) || seconds <= 0.0 || !(rate > 0.0)) return 0;
    return (int32_t)fmin(288000.0, round(seconds * rate));
}

/* The indices that get a route: all of them within the budget, otherwise live routes first, then
 * playing apps, then the rest in order. */
int32_t alloy_engine_plan_within_budget(const int32_t *live, const int32_t *playing, int32_t count, int32_t budget,
                                        int32_t *chosen) {
    int n = 0;
    if (count <= 0 || budget <= 0 || !live || !playing || !chosen) return 0;
    for (int pass = 0; pass < 3; pass++)
        for (int i = 0; i < count && n < budget; i++) {
            int rank = live[i] ? 0 : playing[i] ? 1 : 2;
            if (rank == pass) chosen[n++] = i;
        }
    return n;
}

/* 0 no halo, 1 playing but not routed, 2 routed, 3 routed and heard. */
int32_t alloy_engine_strip_glow(int32_t playing, int32_t routed, int32_t muted, int32_t usingEQ) {
    (void)usingEQ;
    if (routed) return playing && !muted ? 3 : 2;
    return playing ? 1 : 0;
}

double alloy_engine_scale_factor(double width, double height) {
    if (!isfinite(width) || !isfinite(height)) return 1;
    return fmax(1.0, fmin(1.9, fmin(width / 940.0, height / 900.0)));
}

float alloy_engine_db_step(double throwPoints, double spanDB) {
    static const float steps[] = { 1.0f, 0.5f, 0.25f, 0.1f };
    float chosen = steps[0];
    if (!isfinite(throwPoints) || !isfinite(spanDB) || throwPoints <= 0 || spanDB <= 0) return chosen;
    for (int i = 0; i < 4; i++) if (throwPoints / spanDB * steps[i] >= 3.0) chosen = steps[i];
    return chosen;
}

float alloy_engine_balance_step(double throwPoints) {
    static const float steps[] = { 0.05f, 0.02f, 0.01f };
    float chosen = steps[0];
    if (!isfinite(throwPoints) || throwPoints <= 0) return chosen;
    for (int i = 0; i < 3; i++) if (throwPoints / 2.0 * steps[i] >= 3.0) chosen = steps[i];
    return chosen;
}

float alloy_engine_snap(float value, float step, float range) {
    if (!isfinite(value)) return 0.0f;
    float clamped = fmaxf(-range, fminf(range, value));
    if (!(step > 0)) return clamped;
    return roundf(roundf(clamped / step) * step * 1000.0f) / 1000.0f;
}

double alloy_engine_eq_centre(int32_t band) {
    if (band < 0 || band >= PR_BANDS) return 0;
    return 1000.0 * pow(10.0, (band - 13) / 10.0);
}

/* A bump a third of an octave wide per band, a shelf below 100 Hz and the preamp; bands at or
 * above 0.45 x the rate are left flat. */
double alloy_engine_eq_response_db(const pr_eq *eq, double frequency, double sampleRate) {
    if (!eq || !eq->enabled || !(frequency > 0)) return 0;
    double db = eq->preampDB + eq->bassDB / (1 + (frequency / 100) * (frequency / 100));
    for (int i = 0; i < PR_BANDS; i++) {
        double centre = alloy_engine_eq_centre(i);
        if (sampleRate > 0 && centre >= sampleRate * 0.45) continue;
        double thirds = 3 * log2(frequency / centre);
        db += eq->gainsDB[i] * exp(-2 * thirds * thirds);
    }
    return db;
}

/* Each preset is a line from its low through its mid to its high gain, in 0.5 dB steps, with the
 * preamp lowered by its largest boost. Enabled and bass are left as they were. */
int32_t alloy_engine_eq_apply_preset(pr_eq *eq, const char *name) {
    static const struct { const char *name; float low, mid, high; } PRESETS[] = {
        { "Flat", 0, 0, 0 },     { "Voice", -4, 4, 1 }, { "Dance", 6, 0, 3 },  { "Game", 2, -1, 4 },
        { "Bass", 8, 0, 0 },     { "Treble", 0, 0, 8 }, { "Rock", 5, -2, 5 },  { "Pop", -1, 4, 2 },
        { "Classical", 3, 0, 3 }, { "Loudness", 6, 0, 5 }, { "Movie", 4, 1, 3 },
    };
    if (!eq || !name) return 0;
    for (size_t p = 0; p < sizeof PRESETS / sizeof PRESETS[0]; p++) {
        if (strcmp(PRESETS[p].name, name) != 0) continue;
        float boost = fmaxf(0, fmaxf(PRESETS[p].low, fmaxf(PRESETS[p].mid, PRESETS[p].high)));
        for (int i = 0; i < PR_BANDS; i++) {
            float t = i / (float)(PR_BANDS - 1);
            float g = t < 0.5f ? PRESETS[p].low + (PRESETS[p].mid - PRESETS[p].low) * t * 2
                               : PRESETS[p].mid + (PRESETS[p].high - PRESETS[p].mid) * (t - 0.5f) * 2;
            eq->gainsDB[i] = roundf(g * 2) / 2;
        }
        eq->preampDB = -boost;
        return 1;
    }
    return 0;
}

/* Hot from 0.9 (about -1 dBFS), clipped at full scale; the halo fades over half a second after
 * the last hot frame. The all-zero state is the start. */
void alloy_engine_meter_glow_update(pr_meter_glow *g, float level, double time) {
    if (!g) return;
    g->hot = level >= 0.9f;
    if (level >= 0.999f) g->clipped = 1;
    if (g->hot) {
        g->lastHot = time;
        g->hasLastHot = 1;
    }
    float left = g->hasLastHot ? (float)(1 - (time - g->lastHot) / 0.5) : 0;
    g->intensity = left > 1 ? 1 : left < 0 ? 0 : left;
}

void alloy_engine_meter_glow_clear_clip(pr_meter_glow *g) { if (g) g->clipped = 0; }

/* The loudest app taken whole: its two channels, never two apps' channels mixed. */
void alloy_engine_master_combine(const float *left, const float *right, int32_t count, float *outLeft,
                                 float *outRight) {
    int best = -1;
    for (int i = 0; left && right && i < count; i++) {
        float peak = fmaxf(left[i], right[i]);
        if (!isnan(peak) && (best < 0 || peak > fmaxf(left[best], right[best]))) best = i;
    }
    if (outLeft) *outLeft = best < 0 ? 0 : left[best];
    if (outRight) *outRight = best < 0 ? 0 : right[best];
}

void alloy_engine_glow_envelope_reset(pr_glow_envelope *e) { if (e) memset(e, 0, sizeof *e); }

/* Envelopes jump up and fall with a 0.25 s time constant; a beat is a rise well over the one-second
 * average, at most four a second. */
void alloy_engine_glow_envelope_update(pr_glow_envelope *e, float left, float right, double time, double dt) {
    if (!e) return;
    float fall = (float)exp(-fmax(dt, 0) / 0.25);
    e->left = fmaxf(left, e->left * fall);
    e->right = fmaxf(right, e->right * fall);
    float loud = (left + right) / 2;
    e->beat = loud > 0.1f && loud > e->average * 1.5f && loud > e->previousLoud && time - e->lastBeat >= 0.25;
    if (e->beat) {
        e->lastBeat = time;
        e->beatCount++;
    }
    e->average += (loud - e->average) * (float)fmin(1, fmax(dt, 0));
    e->previousLoud = loud;
}

void alloy_engine_glow_palette_reset(pr_glow_palette *p) {
    if (!p) return;
    memset(p, 0, sizeof *p);
    p->hue = 85;
}

/* The hue moves on after a few beats or a few seconds, whichever comes first; r0 picks how far,
 * r1 and r2 how long the next colour stays. */
int32_t alloy_engine_glow_palette_advance(pr_glow_palette *p, int32_t beat, double time, double r0, double r1,
                                          double r2) {
    if (!p) return 0;
    if (beat) p->beatsSinceChange++;
    int first = p->beatsWanted == 0;
    int due = !first && (p->beatsSinceChange >= p->beatsWanted || time - p->lastChange >= p->secondsWanted);
    if (due) p->hue = fmod(p->hue + 60 + r0 * 240, 360);
    if (first || due) {
        p->lastChange = time;
        p->beatsSinceChange = 0;
        p->beatsWanted = 4 + (int32_t)(r1 * 5);
        p->secondsWanted = 4 + r2 * 8;
    }
    return due;
}

static double unit(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }

/* OKLab (Ottosson) to sRGB, clipped into the gamut. */
void alloy_engine_oklch_to_srgb(double lightness, double chroma, double hue, double *rgb) {
    if (!rgb) return;
    double h = hue * PI / 180, a = chroma * cos(h), b = chroma * sin(h);
    double l = pow(lightness + 0.3963377774 * a + 0.2158037573 * b, 3);
    double m = pow(lightness - 0.1055613458 * a - 0.0638541728 * b, 3);
    double s = pow(lightness - 0.0894841775 * a - 1.2914855480 * b, 3);
    double lin[3] = {
        4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s,
        -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s,
        -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s,
    };
    for (int i = 0; i < 3; i++) {
        double x = unit(lin[i]);
        rgb[i] = x <= 0.0031308 ? 12.92 * x : 1.055 * pow(x, 1 / 2.4) - 0.055;
    }
}

void alloy_engine_visual_sound_reset(pr_visual_sound *s) { if (s) memset(s, 0, sizeof *s); }

static double mean(const double *v, int from, int to) {
    double sum = 0;
    for (int i = from; i < to; i++) sum += v[i];
    return sum / (to - from);
}

/* Levels scaled by the sensitivity; shown levels follow them at about twelve per second (at once
 * under reduce motion); a beat is bass well over its two-second average, at most four a second. */
void alloy_engine_visual_sound_update(pr_visual_sound *s, double dt, const float *bands, const float *sides,
                                      const float *wave, double sensitivity, double clock, double realTime,
                                      int32_t reduceMotion) {
    (void)clock;
    if (!s || !bands || !sides || !wave) return;
    double follow = reduceMotion ? 1 : fmin(1, dt * 12);
    for (int i = 0; i < PR_VIS_BANDS; i++) {
        s->levels[i] = unit(bands[i] * sensitivity);
        s->shown[i] += (s->levels[i] - s->shown[i]) * follow;
    }
    for (int i = 0; i < PR_VIS_WAVE; i++) s->wave[i] = fmax(-1, fmin(1, wave[i] * sensitivity));
    s->bass = mean(s->shown, 1, 9);
    s->mids = mean(s->shown, 9, 21);
    s->highs = mean(s->shown, 21, PR_VIS_BANDS);
    s->loud = mean(s->shown, 1, PR_VIS_BANDS);
    s->left = unit(sides[0] * sensitivity);
    s->right = unit(sides[1] * sensitivity);
    s->balance = s->left + s->right > 0 ? (s->right - s->left) / (s->left + s->right) : 0;
    s->beatFired = s->bass > s->bassAverage * 1.3 + 0.05 && realTime - s->lastBeat >= 0.25;
    if (s->beatFired) {
        s->lastBeat = realTime;
        s->beatStrength = unit(s->bass - s->bassAverage);
        s->beat = 1;
    } else {
        s->beat *= exp(-dt * 6);
    }
    s->bassAverage += (s->bass - s->bassAverage) * fmin(1, dt / 2);
    s->flash = reduceMotion ? 0 : s->beat * s->beatStrength;
    s->idle += ((s->loud < 0.01 ? 1 : 0) - s->idle) * fmin(1, dt / 2);
}

/* Each palette is a hue range at a fixed lightness and chroma, walked by index/count + cycle
 * turns; the full-circle ones go round, the others swing across their range and back. */
void alloy_engine_visual_rgb(int32_t palette, int32_t index, int32_t count, double cycle, int32_t light,
                             double *rgb) {
    static const struct { double start, span, lightness, chroma; } PALETTES[] = {
        { 0, 360, 0.75, 0.15 },  /* Spectrum */
        { 0, 360, 0.70, 0.20 },  /* Rainbow */
        { 280, 140, 0.72, 0.24 }, /* Neon: magenta to cyan */
        { 0, 80, 0.70, 0.17 },   /* Sunset */
        { 180, 90, 0.68, 0.12 }, /* Ocean */
        { 100, 60, 0.85, 0.22 }, /* Acid */
        { 60, 90, 0.68, 0.10 },  /* Natural */
        { 0, 0, 0.80, 0.00 },    /* Mono */
    };
    if (!rgb) return;
    if (palette < 0 || palette > 7) palette = 0;
    double t = (count > 0 ? (double)index / count : 0) + (isfinite(cycle) ? cycle : 0);
    t -= floor(t);
    double hue = PALETTES[palette].span >= 360 ? 360 * t
               : PALETTES[palette].start + PALETTES[palette].span * (0.5 - 0.5 * cos(2 * PI * t));
    double lightness = PALETTES[palette].lightness - (light ? 0.2 : 0);
    if (palette == 7) lightness -= 0.3 * t;
    alloy_engine_oklch_to_srgb(lightness, PALETTES[palette].chroma, hue, rgb);
}
