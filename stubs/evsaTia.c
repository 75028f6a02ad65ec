/*
 * evsaTia.c - stand-in for the evsaTia native library (the SAL C library with its diagnostics
 * entry points) that src/EvsaTiaLib.cs and src/EvsaTiaDiagLib.cs load as evsaTia_x64.dll.
 *
 * It does the library's own work for real (handles, lists, groups, callbacks from its own threads,
 * time arithmetic, location math) and holds a plain stand-in for the SMS and the sensors behind it:
 * each sensor's state (tuner, attributes, locks, antenna table, location, clock) lives here, and the
 * lab it describes (SMS host, attached and discoverable sensors, direct host names) comes from the
 * data file stubs/lab.txt (or the file named by EVSATIA_LAB).
 */
#include <math.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#ifndef SAL_LAB_FILE
#define SAL_LAB_FILE "lab.txt"
#endif

#define EXPORT __attribute__((visibility("default")))
#define MAX_SENSOR_RATE 28e6           /* the widest span a sensor samples */

enum {
    SAL_ERR_NONE = 0, SAL_ERR_INVALID_HANDLE = -2, SAL_ERR_PARAMETER = -3, SAL_ERR_BUFFER_TOO_SMALL = -4,
    SAL_ERR_NOT_FOUND = -5, SAL_ERR_NO_DATA_AVAILABLE = -6, SAL_ERR_TIMEOUT = -7, SAL_ERR_RESOURCE_IN_USE = -8,
    SAL_ERR_SENSOR_NOT_CONNECTED = -9, SAL_ERR_COMMAND_FAILED = -10, SAL_ERR_SMS_NOT_CONNECTED = -11,
    SAL_ERR_SMS_EXCEPTION = -17
};

/* ---- the structs the binding passes, laid out as src/EvsaTiaLib.cs declares them ---- */
typedef struct { uint32_t sec, nsec; } TimeInfo;
typedef struct { char hostName[64], ipAddress[64]; } SensorInfo;
typedef struct { double latitude, longitude, elevation, x_offset, y_offset, z_offset, rotation; } Location;
typedef struct { char name[64], hostName[64], ipAddress[64]; Location location; uint32_t lastHeardFrom; int16_t timeSyncAlarms; } SensorStatus;
typedef struct { int type; uint32_t sessionId; } LockInfo;
typedef struct { double centerFrequency, sampleRate, attenuation, mixerLevel; int antenna, preamp; } TunerParms;
typedef struct { double startFreq, stopFreq; int antenna, preamp; double attenuation, mixerLevel; } AntennaAuto;
typedef struct { double minFrequency, maxFrequency; int fftMaxBlocksize; uint32_t rfFifoBytes; int hasDmaHardware; } SensorCapabilities;
typedef struct { int eventValue; char message[256]; } SensorEvent;   /* a BIT result: the failed tests' mask */
typedef void (*EventCallback)(SensorEvent *event, void *workspace);

enum { ANT_TESTSIGNAL, ANT_1, ANT_2, ANT_AUTO };
enum { RES_SENSOR, RES_TUNER, RES_FFT, NUM_RESOURCES };
enum { LOCK_NONE, LOCK_EXCLUSIVE };

/* ---- the lab ---- */
typedef struct {
    char name[64];
    double minFreq, maxFreq, noise, preampMax;   /* the preamp works up to preampMax, 0 for none */
    int fftMax, dma, gps;
    uint32_t fifo;
} Model;

typedef struct {
    char name[64], host[64], ip[64];
    const Model *model;
    Location location;
    int attached, direct;
    unsigned serverMajor, serverMinor;
    double variance, offset;            /* the clock the sensor measures */
    /* state */
    TunerParms tuner;
    AntennaAuto antenna[16];
    unsigned numAntenna;
    int lockType[NUM_RESOURCES];
    uint32_t lockSession[NUM_RESOURCES];
    unsigned lockCount[NUM_RESOURCES];
    int timeSyncMode, ieeeDomain, ieeePriority1, ieeePriority2;
    double varianceThreshold, offsetThreshold;
    float cpuThreshold;
    double answersAgainAt;              /* monotonic seconds; a rebooting sensor does not answer before */
    unsigned reboots;
    int errorMessagesEnabled, forceFail;
    char errorQueue[8][128];
    unsigned errorHead, errorCount;
    double startedAt;
    uint64_t bytesSent, blocksSent;
} Sensor;

static Model models[8];
static unsigned numModels;
static Sensor sensors[32];
static unsigned numSensors;
static char smsHosts[4][64];
static unsigned numSms;
static char smsAddressHost[256], smsAddressDirectory[256];
static unsigned short smsAddressPort;
static char smsException[512];

typedef struct { char name[64], id[64]; } Algorithm;
static Algorithm algorithms[8];
static unsigned numAlgorithms;

typedef struct { char name[64]; double freq, bw, latitude, longitude, power; int pulse; } Emitter;
static Emitter emitters[16];
static unsigned numEmitters;

static pthread_mutex_t salLock;     /* recursive: callbacks run under it and may call back in */
static pthread_once_t labOnce = PTHREAD_ONCE_INIT;

static double monotonicSeconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static TimeInfo sensorClock(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    TimeInfo t = { (uint32_t)ts.tv_sec, (uint32_t)ts.tv_nsec };
    return t;
}

static void copyString(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src ? src : "");
}

static const char *labValue(const char *line, const char *key, char *out, size_t size)
{
    char pattern[40];
    snprintf(pattern, sizeof pattern, " %s=", key);
    const char *p = strstr(line, pattern);
    if (!p) return NULL;
    p += strlen(pattern);
    size_t n = strcspn(p, " \t\r\n");
    if (n >= size) n = size - 1;
    memcpy(out, p, n);
    out[n] = 0;
    return out;
}

static double labNumber(const char *line, const char *key, double otherwise)
{
    char value[64];
    return labValue(line, key, value, sizeof value) ? atof(value) : otherwise;
}

static void loadLab(void)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&salLock, &attr);
    const char *path = getenv("EVSATIA_LAB");
    FILE *f = fopen(path ? path : SAL_LAB_FILE, "r");
    char line[512], word[16], name[64], value[64];
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%15s %63s", word, name) != 2 || word[0] == '#') continue;
        if (!strcmp(word, "model") && numModels < 8) {
            Model *m = &models[numModels++];
            copyString(m->name, sizeof m->name, name);
            m->minFreq = labNumber(line, "minfreq", 20e6);
            m->maxFreq = labNumber(line, "maxfreq", 6e9);
            m->fftMax = (int)labNumber(line, "fftmax", 16384);
            m->fifo = (uint32_t)labNumber(line, "fifo", 262144);
            m->dma = (int)labNumber(line, "dma", 1);
            m->preampMax = labNumber(line, "preampmax", 0);
            m->gps = (int)labNumber(line, "gps", 0);
            m->noise = labNumber(line, "noise", -110);
        } else if (!strcmp(word, "sms") && numSms < 4) {
            copyString(smsHosts[numSms], 64, name);
            if (numSms++ == 0) {
                copyString(smsAddressHost, sizeof smsAddressHost, name);
                smsAddressPort = (unsigned short)labNumber(line, "port", 0);
                copyString(smsAddressDirectory, sizeof smsAddressDirectory, labValue(line, "directory", value, sizeof value));
            }
        } else if (!strcmp(word, "algorithm") && numAlgorithms < 8) {
            Algorithm *a = &algorithms[numAlgorithms++];
            const char *rest = strstr(line, name) + strlen(name);
            rest += strspn(rest, " \t");
            copyString(a->id, sizeof a->id, name);
            copyString(a->name, sizeof a->name, rest);
            a->name[strcspn(a->name, "\r\n")] = 0;
        } else if (!strcmp(word, "emitter") && numEmitters < 16) {
            Emitter *e = &emitters[numEmitters++];
            copyString(e->name, sizeof e->name, name);
            e->freq = labNumber(line, "freq", 0);
            e->bw = labNumber(line, "bw", 0);
            e->latitude = labNumber(line, "lat", 0);
            e->longitude = labNumber(line, "lon", 0);
            e->power = labNumber(line, "power", 0);
            e->pulse = (int)labNumber(line, "pulse", 0);
        } else if (!strcmp(word, "sensor") && numSensors < 32) {
            Sensor *s = &sensors[numSensors++];
            copyString(s->name, sizeof s->name, name);
            copyString(s->host, sizeof s->host, labValue(line, "host", value, sizeof value));
            copyString(s->ip, sizeof s->ip, labValue(line, "ip", value, sizeof value));
            s->model = &models[0];
            for (unsigned i = 0; labValue(line, "model", value, sizeof value) && i < numModels; i++)
                if (!strcmp(models[i].name, value)) s->model = &models[i];
            s->location.latitude = labNumber(line, "lat", 0);
            s->location.longitude = labNumber(line, "lon", 0);
            s->location.elevation = labNumber(line, "elev", 0);
            double server = labNumber(line, "server", 1.0);
            s->serverMajor = (unsigned)server;
            s->serverMinor = (unsigned)lround((server - s->serverMajor) * 10);
            s->attached = (int)labNumber(line, "attached", 0);
            s->direct = (int)labNumber(line, "direct", 0);
            s->variance = labNumber(line, "variance", 3e-15);
            s->offset = labNumber(line, "offset", 2e-8);
            s->tuner.centerFrequency = 100e6;
            s->tuner.sampleRate = MAX_SENSOR_RATE;
            s->tuner.antenna = ANT_1;
            s->timeSyncMode = s->model->gps ? 1 : 2;
            s->ieeeDomain = 0;
            s->ieeePriority1 = 128;
            s->ieeePriority2 = 128;
            s->varianceThreshold = 1e-14;
            s->offsetThreshold = 1e-7;
            s->cpuThreshold = 0.75f;
            s->startedAt = monotonicSeconds();
        }
    }
    fclose(f);
}

static __thread int lockDepth;

static void lockLab(void)
{
    pthread_once(&labOnce, loadLab);
    pthread_mutex_lock(&salLock);
    lockDepth++;
}

static void unlockLab(void)
{
    lockDepth--;
    pthread_mutex_unlock(&salLock);
}

/* Lets go of the salLock however deep this thread holds it, for waiting on another thread. */
static int releaseLab(void)
{
    int depth = lockDepth;
    while (lockDepth) unlockLab();
    return depth;
}

static void retakeLab(int depth)
{
    while (depth--) lockLab();
}

static Sensor *findSensor(const char *nameOrHost, int attachedOnly)
{
    for (unsigned i = 0; i < numSensors; i++) {
        Sensor *s = &sensors[i];
        if ((!attachedOnly || s->attached) && (!strcmp(s->name, nameOrHost) || !strcmp(s->host, nameOrHost)))
            return s;
    }
    return NULL;
}

static int sensorAnswers(const Sensor *s)
{
    return monotonicSeconds() >= s->answersAgainAt;
}

/* The clock the sensor measures drifts slowly around the lab's figures. */
static double measuredVariance(const Sensor *s)
{
    return s->variance * (1.0 + 0.1 * sin(monotonicSeconds() / 30.0));
}

static double measuredOffset(const Sensor *s)
{
    return s->offset * (1.0 + 0.1 * cos(monotonicSeconds() / 30.0));
}

static float cpuLoad(const Sensor *s)
{
    (void)s;
    double load[3];
    if (getloadavg(load, 1) < 1) return 0.1f;
    float l = (float)(load[0] / sysconf(_SC_NPROCESSORS_ONLN));
    return l < 0.01f ? 0.01f : l;
}

static int16_t timeSyncAlarms(const Sensor *s)
{
    return (int16_t)((measuredVariance(s) > s->varianceThreshold ? 0x1 : 0) | (fabs(measuredOffset(s)) > s->offsetThreshold ? 0x2 : 0));
}

/* ---- handles ---- */
enum { H_SMS = 1, H_SENSOR, H_DISCOVERY, H_SENSOR_LIST, H_GROUP, H_LOCATION, H_HISTORY, H_SWEEP, H_TIMEDATA, H_IQSTREAM, H_SYNCSWEEP };

typedef struct Handle {
    int type;
    struct Handle *owner;               /* the sensor connection a measurement belongs to */
    void (*destroy)(struct Handle *);
} Handle;

typedef struct { Handle h; } SmsHandle;
typedef struct { Handle h; Sensor *sensor; uint32_t session; int service; EventCallback events; void *eventWorkspace; } SensorHandle;
typedef struct { Handle h; unsigned count, next; Sensor *items[32]; char names[32][64]; } ListHandle;

static Handle *handles[4096];
static uint32_t nextSession = 1000;

static void *newHandle(int type, size_t size)
{
    Handle *h = calloc(1, size);
    h->type = type;
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        if (!handles[i]) { handles[i] = h; return h; }
    free(h);
    return NULL;
}

static Handle *lookup(void *p, int type)
{
    if (!p) return NULL;
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        if (handles[i] == p) return (type == 0 || handles[i]->type == type) ? handles[i] : NULL;
    return NULL;
}

static void dropHandle(Handle *h)
{
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        if (handles[i] == h) handles[i] = NULL;
}

static void releaseLocks(SensorHandle *c)
{
    for (int r = 0; r < NUM_RESOURCES; r++)
        if (c->sensor->lockType[r] == LOCK_EXCLUSIVE && c->sensor->lockSession[r] == c->session) {
            c->sensor->lockType[r] = LOCK_NONE;
            c->sensor->lockCount[r] = 0;
        }
}

/* Closes a handle with the salLock held; the lock may be dropped and taken again by a destroy hook
 * that waits for a measurement's thread. The handles it owns close with it: a sensor connection's
 * measurements, a synchronized sweep's connections (after its destroy hook stopped their threads). */
static void closeHandle(Handle *h)
{
    dropHandle(h);
    if (h->destroy) h->destroy(h);
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        if (handles[i] && handles[i]->owner == h) closeHandle(handles[i]);
    if (h->type == H_SENSOR) releaseLocks((SensorHandle *)h);
    free(h);
}

static int sensorOf(void *handle, SensorHandle **out)
{
    SensorHandle *c = (SensorHandle *)lookup(handle, H_SENSOR);
    if (!c) return SAL_ERR_INVALID_HANDLE;
    *out = c;
    return sensorAnswers(c->sensor) ? SAL_ERR_NONE : SAL_ERR_SENSOR_NOT_CONNECTED;
}

/* ---- SMS, connections, lists ---- */
EXPORT const char *salGetVersionString(void)
{
    return "evsaTia stand-in SAL 1.0.0";
}

EXPORT const char *salGetErrorString(int err, int language)
{
    (void)language;
    switch (err) {
    case SAL_ERR_NONE: return "No error";
    case SAL_ERR_INVALID_HANDLE: return "Invalid handle";
    case SAL_ERR_PARAMETER: return "Invalid parameter";
    case SAL_ERR_BUFFER_TOO_SMALL: return "Buffer too small";
    case SAL_ERR_NOT_FOUND: return "Not found";
    case SAL_ERR_NO_DATA_AVAILABLE: return "No data available";
    case SAL_ERR_TIMEOUT: return "Timeout";
    case SAL_ERR_RESOURCE_IN_USE: return "Resource in use";
    case SAL_ERR_SENSOR_NOT_CONNECTED: return "Sensor not connected";
    case SAL_ERR_COMMAND_FAILED: return "Command failed";
    case SAL_ERR_SMS_NOT_CONNECTED: return "SMS not connected";
    case SAL_ERR_SMS_EXCEPTION: return "SMS exception";
    default: return "Unknown error";
    }
}

EXPORT int salGetSMSAddress(char *host, int hostSize, unsigned short *port, char *directory, int directorySize)
{
    lockLab();
    copyString(host, hostSize, smsAddressHost);
    copyString(directory, directorySize, smsAddressDirectory);
    *port = smsAddressPort;
    unlockLab();
    return SAL_ERR_NONE;
}

EXPORT int salSetSMSAddress(const char *host, unsigned short port, const char *directory)
{
    lockLab();
    copyString(smsAddressHost, sizeof smsAddressHost, host);
    copyString(smsAddressDirectory, sizeof smsAddressDirectory, directory);
    smsAddressPort = port;
    unlockLab();
    return SAL_ERR_NONE;
}

EXPORT int salOpenSms(void **smsHandle, const char *host, unsigned short port, const char *directory)
{
    (void)port; (void)directory;
    int err = SAL_ERR_SMS_NOT_CONNECTED;
    lockLab();
    *smsHandle = NULL;
    for (unsigned i = 0; i < numSms; i++)
        if (!strcmp(smsHosts[i], host && *host ? host : smsAddressHost)) {
            *smsHandle = newHandle(H_SMS, sizeof(SmsHandle));
            err = SAL_ERR_NONE;
        }
    if (err) snprintf(smsException, sizeof smsException, "SMS host %s is not reachable", host);
    unlockLab();
    return err;
}

EXPORT int salQuerySmsExceptionString(char *text, int size)
{
    lockLab();
    copyString(text, size, smsException);
    unlockLab();
    return SAL_ERR_NONE;
}

EXPORT int salClose(void *handle)
{
    lockLab();
    Handle *h = lookup(handle, 0);
    if (h) closeHandle(h);
    unlockLab();
    return h ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

static int openList(void **listHandle, void *smsHandle, uint32_t *count, int type)
{
    lockLab();
    *listHandle = NULL;
    *count = 0;
    if (!lookup(smsHandle, H_SMS)) { unlockLab(); return SAL_ERR_INVALID_HANDLE; }
    ListHandle *l = newHandle(type, sizeof(ListHandle));
    for (unsigned i = 0; i < numSensors; i++)
        if (type == H_DISCOVERY || sensors[i].attached) l->items[l->count++] = &sensors[i];
    *listHandle = l;
    *count = l->count;
    unlockLab();
    return SAL_ERR_NONE;
}

static Sensor *nextListed(void *listHandle, int type)
{
    ListHandle *l = (ListHandle *)lookup(listHandle, type);
    return l && l->next < l->count ? l->items[l->next++] : NULL;
}

EXPORT int salDiscoverSensors(void **discoveryHandle, void *smsHandle, uint32_t *count)
{
    return openList(discoveryHandle, smsHandle, count, H_DISCOVERY);
}

EXPORT int salGetNextDiscoveredSensor(void *discoveryHandle, SensorInfo *info)
{
    lockLab();
    Sensor *s = nextListed(discoveryHandle, H_DISCOVERY);
    memset(info, 0, sizeof *info);
    if (s) {
        copyString(info->hostName, sizeof info->hostName, s->host);
        copyString(info->ipAddress, sizeof info->ipAddress, s->ip);
    }
    unlockLab();
    return s ? SAL_ERR_NONE : SAL_ERR_NO_DATA_AVAILABLE;
}

EXPORT int salOpenSensorList2(void **sensorListHandle, void *smsHandle, uint32_t *count)
{
    return openList(sensorListHandle, smsHandle, count, H_SENSOR_LIST);
}

EXPORT int salGetNextSensor(void *sensorListHandle, SensorStatus *status)
{
    lockLab();
    Sensor *s = nextListed(sensorListHandle, H_SENSOR_LIST);
    memset(status, 0, sizeof *status);
    if (s) {
        copyString(status->name, sizeof status->name, s->name);
        copyString(status->hostName, sizeof status->hostName, s->host);
        copyString(status->ipAddress, sizeof status->ipAddress, s->ip);
        status->location = s->location;
        /* the SMS hears from each answering sensor every 10 seconds */
        uint32_t now = sensorClock().sec;
        status->lastHeardFrom = sensorAnswers(s) ? now - now % 10 : now - 60;
        status->timeSyncAlarms = timeSyncAlarms(s);
    }
    unlockLab();
    return s ? SAL_ERR_NONE : SAL_ERR_NO_DATA_AVAILABLE;
}

EXPORT int salCloseSensorList(void *sensorListHandle)
{
    return lookup(sensorListHandle, H_SENSOR_LIST) ? salClose(sensorListHandle) : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salAddSensor(void *smsHandle, const char *hostName, const char *sensorName)
{
    int err = SAL_ERR_NOT_FOUND;
    lockLab();
    Sensor *s = findSensor(hostName, 0);
    if (!lookup(smsHandle, H_SMS)) err = SAL_ERR_INVALID_HANDLE;
    else if (findSensor(sensorName, 1) || (s && s->attached)) err = SAL_ERR_PARAMETER;
    else if (s) {
        copyString(s->name, sizeof s->name, sensorName);
        s->attached = 1;
        err = SAL_ERR_NONE;
    }
    unlockLab();
    return err;
}

EXPORT int salRemoveSensor(void *smsHandle, const char *sensorName)
{
    int err = SAL_ERR_NOT_FOUND;
    lockLab();
    Sensor *s = findSensor(sensorName, 1);
    if (!lookup(smsHandle, H_SMS)) err = SAL_ERR_INVALID_HANDLE;
    else if (s) {
        s->attached = 0;
        err = SAL_ERR_NONE;
    }
    unlockLab();
    return err;
}

EXPORT int salRebootSensor(void *smsHandle, const char *sensorName)
{
    int err = SAL_ERR_NOT_FOUND;
    lockLab();
    Sensor *s = findSensor(sensorName, 1);
    if (!lookup(smsHandle, H_SMS)) err = SAL_ERR_INVALID_HANDLE;
    else if (s) {
        s->answersAgainAt = monotonicSeconds() + 30.0;  /* the reboot takes half a minute */
        s->startedAt = s->answersAgainAt;
        s->reboots++;
        err = SAL_ERR_NONE;
    }
    unlockLab();
    return err;
}

EXPORT int salConnectSensor2(void **sensorHandle, void *smsHandle, const char *sensorName, const char *applicationName, uint32_t options)
{
    (void)applicationName; (void)options;
    int err = SAL_ERR_NONE;
    lockLab();
    *sensorHandle = NULL;
    Sensor *s = NULL;
    if (smsHandle) {
        if (!lookup(smsHandle, H_SMS)) err = SAL_ERR_INVALID_HANDLE;
        else s = findSensor(sensorName, 1);
    } else {
        for (unsigned i = 0; i < numSensors; i++)
            if (sensors[i].direct && !strcmp(sensors[i].host, sensorName)) s = &sensors[i];
    }
    if (!err && !s) err = SAL_ERR_NOT_FOUND;
    else if (!err && !sensorAnswers(s)) err = SAL_ERR_SENSOR_NOT_CONNECTED;
    if (!err) {
        SensorHandle *c = newHandle(H_SENSOR, sizeof(SensorHandle));
        c->sensor = s;
        c->session = nextSession++;
        *sensorHandle = c;
    }
    unlockLab();
    return err;
}

EXPORT int salDisconnectSensor(void *sensorHandle)
{
    return lookup(sensorHandle, H_SENSOR) ? salClose(sensorHandle) : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salValidSensorHandle(void *sensorHandle)
{
    lockLab();
    int valid = lookup(sensorHandle, H_SENSOR) != NULL;
    unlockLab();
    return valid ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salGetServerVersion(void *sensorHandle, uint32_t *version)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *version = err ? 0 : c->sensor->serverMajor << 16 | c->sensor->serverMinor;
    unlockLab();
    return err;
}

EXPORT int salSetService(void *sensorHandle, int service)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (service < 0 || service > 2)) err = SAL_ERR_PARAMETER;
    if (!err) c->service = service;
    unlockLab();
    return err;
}

EXPORT int salGetSensorTime(void *sensorHandle, TimeInfo *time)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *time = sensorClock();
    unlockLab();
    return err;
}

/* ---- resources, tuner, antenna table ---- */
EXPORT int salLockResource(void *sensorHandle, int resource)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (resource < 0 || resource >= NUM_RESOURCES)) err = SAL_ERR_PARAMETER;
    if (!err) {
        Sensor *s = c->sensor;
        if (s->lockType[resource] == LOCK_EXCLUSIVE && s->lockSession[resource] != c->session) err = SAL_ERR_RESOURCE_IN_USE;
        else {
            s->lockType[resource] = LOCK_EXCLUSIVE;
            s->lockSession[resource] = c->session;
            s->lockCount[resource]++;
        }
    }
    unlockLab();
    return err;
}

EXPORT int salUnlockResource(void *sensorHandle, int resource)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (resource < 0 || resource >= NUM_RESOURCES)) err = SAL_ERR_PARAMETER;
    if (!err) {
        Sensor *s = c->sensor;
        if (s->lockType[resource] != LOCK_EXCLUSIVE || s->lockSession[resource] != c->session) err = SAL_ERR_PARAMETER;
        else if (--s->lockCount[resource] == 0) s->lockType[resource] = LOCK_NONE;
    }
    unlockLab();
    return err;
}

EXPORT int salQueryResource(void *sensorHandle, int resource, LockInfo *info)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    memset(info, 0, sizeof *info);
    if (!err && (resource < 0 || resource >= NUM_RESOURCES)) err = SAL_ERR_PARAMETER;
    if (!err) {
        info->type = c->sensor->lockType[resource];
        info->sessionId = info->type == LOCK_EXCLUSIVE ? c->sensor->lockSession[resource] : 0;
    }
    unlockLab();
    return err;
}

/* The tuner as the sensor sets it: the Auto antenna takes the antenna, attenuation and mixer level of
 * the auto-antenna range holding the centre frequency, and the preamp where the model has one. */
static TunerParms effectiveTuner(const Sensor *s, TunerParms t)
{
    if (t.antenna != ANT_AUTO) return t;
    t.antenna = ANT_1;
    for (unsigned i = 0; i < s->numAntenna; i++) {
        const AntennaAuto *a = &s->antenna[i];
        if (t.centerFrequency >= a->startFreq && t.centerFrequency <= a->stopFreq) {
            t.antenna = a->antenna;
            t.attenuation = a->attenuation;
            t.mixerLevel = a->mixerLevel;
            t.preamp = t.centerFrequency <= s->model->preampMax ? a->preamp : 0;
            break;
        }
    }
    return t;
}

EXPORT int salSetTuner(void *sensorHandle, const TunerParms *tuner)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (tuner->centerFrequency < 0 || tuner->sampleRate <= 0 || tuner->antenna < ANT_TESTSIGNAL || tuner->antenna > ANT_AUTO))
        err = SAL_ERR_PARAMETER;
    if (!err) c->sensor->tuner = effectiveTuner(c->sensor, *tuner);
    unlockLab();
    return err;
}

EXPORT int salGetTuner(void *sensorHandle, TunerParms *tuner)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *tuner = c && !err ? c->sensor->tuner : (TunerParms){ 0 };
    unlockLab();
    return err;
}

EXPORT int salSetSensorAutoAntenna(void *sensorHandle, const AntennaAuto *table, uint32_t count)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && count > sizeof c->sensor->antenna / sizeof c->sensor->antenna[0]) err = SAL_ERR_PARAMETER;
    if (!err) {
        memcpy(c->sensor->antenna, table, count * sizeof *table);
        c->sensor->numAntenna = count;
    }
    unlockLab();
    return err;
}

EXPORT int salGetSensorAutoAntenna(void *sensorHandle, AntennaAuto *table, uint32_t maxCount, uint32_t *count)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *count = 0;
    if (!err && maxCount < c->sensor->numAntenna) err = SAL_ERR_BUFFER_TOO_SMALL;
    if (!err) {
        memcpy(table, c->sensor->antenna, c->sensor->numAntenna * sizeof *table);
        *count = c->sensor->numAntenna;
    }
    unlockLab();
    return err;
}

/* ---- capabilities and attributes ---- */
EXPORT int salGetSensorCapabilities(void *sensorHandle, SensorCapabilities *cap)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    memset(cap, 0, sizeof *cap);
    if (!err) {
        const Model *m = c->sensor->model;
        cap->minFrequency = m->minFreq;
        cap->maxFrequency = m->maxFreq;
        cap->fftMaxBlocksize = m->fftMax;
        cap->rfFifoBytes = m->fifo;
        cap->hasDmaHardware = m->dma;
    }
    unlockLab();
    return err;
}

enum { T_DOUBLE, T_FLOAT, T_INT32, T_UINT32, T_UINT64, T_STRING };
/* the type of each attribute, as EvsaTiaLib.SensorAttributeTypes lists them */
static const int attributeTypes[] = {
    T_STRING, T_STRING, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_INT32, T_UINT32, T_STRING, T_STRING, T_STRING,
    T_DOUBLE, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_INT32, T_INT32, T_UINT64,
    T_INT32, T_INT32, T_INT32, T_INT32, T_INT32, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_DOUBLE, T_FLOAT,
    T_FLOAT, T_INT32, T_UINT32, T_UINT32, T_UINT32, T_DOUBLE, T_DOUBLE, T_INT32, T_INT32, T_STRING,
    T_UINT64, T_UINT32, T_UINT32, T_DOUBLE, T_INT32, T_UINT32, T_STRING, T_DOUBLE, T_DOUBLE, T_DOUBLE,
    T_DOUBLE, T_UINT32, T_UINT64, T_UINT64, T_INT32, T_UINT32, T_INT32, T_FLOAT, T_INT32, T_UINT32,
    T_DOUBLE, T_DOUBLE, T_UINT32, T_DOUBLE, T_INT32, T_UINT32, T_STRING
};
#define NUM_ATTRIBUTES ((int)(sizeof attributeTypes / sizeof attributeTypes[0]))
enum {
    A_TIME_SYNC_MODE = 20, A_IEEE1588_STATE, A_IEEE1588_DOMAIN, A_IEEE1588_PRIORITY1, A_IEEE1588_PRIORITY2,
    A_SENSOR_VARIANCE, A_SENSOR_OFFSET, A_VARIANCE_ALARM_THRESHOLD, A_OFFSET_ALARM_THRESHOLD, A_CPU_ALARM_THRESHOLD
};

static double boardTemperature(const Sensor *s, int board)
{
    return 38.0 + 6.0 * board + 1.5 * sin((monotonicSeconds() - s->startedAt) / 120.0);
}

static int ieee1588State(const Sensor *s)
{
    if (s->timeSyncMode == 2) return s->ieeePriority1 < 128 ? 6 : 9;    /* master, slave */
    if (s->timeSyncMode == 4) return s->ieeePriority1 < 128 ? 6 : 7;    /* master, passive */
    return -1;
}

static unsigned openMeasurements(const SensorHandle *c)
{
    unsigned n = 0;
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        if (handles[i] && handles[i]->owner == &c->h) n++;
    return n;
}

/* Reads an attribute of the sensor into a double (numbers) or a string. */
static void readAttribute(const SensorHandle *c, int a, double *v, char *str, size_t size)
{
    const Sensor *s = c->sensor;
    TimeInfo now = sensorClock();
    unsigned locks = 0, sessions = 0;
    for (int r = 0; r < NUM_RESOURCES; r++) locks += s->lockType[r] == LOCK_EXCLUSIVE;
    for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
        sessions += handles[i] && handles[i]->type == H_SENSOR && ((SensorHandle *)handles[i])->sensor == s;
    *v = 0;
    switch (a) {
    case 0: copyString(str, size, s->name); break;
    case 1: copyString(str, size, s->host); break;
    case 2: *v = s->model->minFreq; break;
    case 3: *v = s->model->maxFreq; break;
    case 4: case 63: *v = MAX_SENSOR_RATE; break;
    case 5: *v = s->model->fftMax; break;
    case 6: *v = s->model->fifo; break;
    case 7: copyString(str, size, s->model->name); break;
    case 8: snprintf(str, size, "SN-%s", s->name); break;
    case 9: copyString(str, size, s->ip); break;
    case 10: *v = s->location.latitude; break;
    case 11: *v = s->location.longitude; break;
    case 12: *v = s->location.elevation; break;
    case 13: *v = s->tuner.centerFrequency; break;
    case 14: *v = s->tuner.sampleRate; break;
    case 15: *v = s->tuner.attenuation; break;
    case 16: *v = s->tuner.mixerLevel; break;
    case 17: *v = s->tuner.antenna; break;
    case 18: *v = s->tuner.preamp; break;
    case 19: *v = floor(monotonicSeconds() - s->startedAt); break;
    case A_TIME_SYNC_MODE: *v = s->timeSyncMode; break;
    case A_IEEE1588_STATE: *v = ieee1588State(s); break;
    case A_IEEE1588_DOMAIN: *v = s->ieeeDomain; break;
    case A_IEEE1588_PRIORITY1: *v = s->ieeePriority1; break;
    case A_IEEE1588_PRIORITY2: *v = s->ieeePriority2; break;
    case A_SENSOR_VARIANCE: *v = measuredVariance(s); break;
    case A_SENSOR_OFFSET: *v = measuredOffset(s); break;
    case A_VARIANCE_ALARM_THRESHOLD: *v = s->varianceThreshold; break;
    case A_OFFSET_ALARM_THRESHOLD: *v = s->offsetThreshold; break;
    case A_CPU_ALARM_THRESHOLD: *v = s->cpuThreshold; break;
    case 30: *v = cpuLoad(s); break;
    case 31: *v = timeSyncAlarms(s); break;
    case 32: *v = sessions; break;
    case 33: *v = openMeasurements(c); break;
    case 34: *v = s->numAntenna; break;
    case 35: case 36: *v = boardTemperature(s, a - 35); break;
    case 37: *v = s->model->gps; break;
    case 38: *v = s->model->preampMax > 0; break;
    case 39: snprintf(str, size, "%u.%u", s->serverMajor, s->serverMinor); break;
    case 40: *v = (double)now.sec * 1e9 + now.nsec; break;
    case 41: *v = now.sec; break;
    case 42: *v = now.nsec; break;
    case 43: *v = s->model->noise; break;
    case 44: *v = c->service; break;
    case 45: *v = s->serverMajor << 16 | s->serverMinor; break;
    case 46: copyString(str, size, smsAddressHost); break;
    case 47: *v = s->location.x_offset; break;
    case 48: *v = s->location.y_offset; break;
    case 49: *v = s->location.z_offset; break;
    case 50: *v = s->location.rotation; break;
    case 51: *v = locks; break;
    case 52: *v = (double)s->bytesSent; break;
    case 53: *v = (double)s->blocksSent; break;
    case 54: *v = s->errorMessagesEnabled; break;
    case 55: *v = s->errorCount; break;
    case 56: *v = s->forceFail; break;
    case 57: *v = s->model->gps ? boardTemperature(s, 0) - 3.0 : 0; break;
    case 58: *v = s->model->gps && monotonicSeconds() - s->startedAt > 10; break;
    case 59: *v = s->reboots; break;
    case 60: *v = 30.0; break;
    case 61: *v = 70.0; break;
    case 62: *v = 2; break;
    case 64: *v = s->model->dma; break;
    case 65: *v = s->model->fftMax; break;
    case 66: {
        unsigned b[4] = { 0 };
        sscanf(s->ip, "%u.%u.%u.%u", &b[0], &b[1], &b[2], &b[3]);
        snprintf(str, size, "00:30:d3:%02x:%02x:%02x", b[1] & 0xff, b[2] & 0xff, b[3] & 0xff);
        break;
    }
    }
}

static const size_t attributeSizes[] = { 8, 4, 4, 4, 8, 0 };

EXPORT int salGetSensorAttribute2(void *sensorHandle, int attribute, void *value, int size, int refresh)
{
    (void)refresh;
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (attribute < 0 || attribute >= NUM_ATTRIBUTES)) err = SAL_ERR_PARAMETER;
    if (!err && (size_t)size < attributeSizes[attributeTypes[attribute]]) err = SAL_ERR_BUFFER_TOO_SMALL;
    if (!err) {
        double v;
        char str[256] = "";
        readAttribute(c, attribute, &v, str, sizeof str);
        switch (attributeTypes[attribute]) {
        case T_DOUBLE: memcpy(value, &v, 8); break;
        case T_FLOAT: { float f = (float)v; memcpy(value, &f, 4); break; }
        case T_INT32: { int32_t i = (int32_t)v; memcpy(value, &i, 4); break; }
        case T_UINT32: { uint32_t u = (uint32_t)v; memcpy(value, &u, 4); break; }
        case T_UINT64: { uint64_t u = (uint64_t)v; memcpy(value, &u, 8); break; }
        default:
            if (strlen(str) >= (size_t)size) err = SAL_ERR_BUFFER_TOO_SMALL;
            else copyString(value, size, str);
        }
    }
    unlockLab();
    return err;
}

EXPORT int salSetSensorAttribute(void *sensorHandle, int attribute, const void *value, int size)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (attribute < 0 || attribute >= NUM_ATTRIBUTES)) err = SAL_ERR_PARAMETER;
    if (!err && (size_t)size != attributeSizes[attributeTypes[attribute]]) err = SAL_ERR_PARAMETER;
    if (!err) {
        Sensor *s = c->sensor;
        int32_t i;
        memcpy(&i, value, 4);
        switch (attribute) {
        case A_TIME_SYNC_MODE:
            if (i < 0 || i > 4) err = SAL_ERR_PARAMETER;
            else s->timeSyncMode = i;
            break;
        case A_IEEE1588_DOMAIN: if (i < 0 || i > 255) err = SAL_ERR_PARAMETER; else s->ieeeDomain = i; break;
        case A_IEEE1588_PRIORITY1: if (i < 0 || i > 255) err = SAL_ERR_PARAMETER; else s->ieeePriority1 = i; break;
        case A_IEEE1588_PRIORITY2: if (i < 0 || i > 255) err = SAL_ERR_PARAMETER; else s->ieeePriority2 = i; break;
        case A_VARIANCE_ALARM_THRESHOLD: memcpy(&s->varianceThreshold, value, 8); break;
        case A_OFFSET_ALARM_THRESHOLD: memcpy(&s->offsetThreshold, value, 8); break;
        case A_CPU_ALARM_THRESHOLD: memcpy(&s->cpuThreshold, value, 4); break;
        default: err = SAL_ERR_PARAMETER;   /* read-only */
        }
    }
    unlockLab();
    return err;
}

EXPORT int salRegisterEventHandler(void *sensorHandle, EventCallback handler, void *workspace)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err) {
        c->events = handler;
        c->eventWorkspace = workspace;
    }
    unlockLab();
    return err;
}

/* ---- diagnostics (src/EvsaTiaDiagLib.cs) ---- */
enum { BIT_LAST = 8, BIT_FORCE_FAIL_ON = 1715004, BIT_FORCE_FAIL_OFF };
static const char *bitNames[BIT_LAST] = { "ShortConfidence", "LongConfidence", "Beep", "Pci", "SdramShort", "SdramLong", "SignalPath", "LoUnlock" };

static void queueErrorMessage(Sensor *s, const char *text)
{
    if (!s->errorMessagesEnabled) return;
    unsigned slot = (s->errorHead + s->errorCount) % 8;
    copyString(s->errorQueue[slot], sizeof s->errorQueue[slot], text);
    if (s->errorCount < 8) s->errorCount++;
    else s->errorHead = (s->errorHead + 1) % 8;
}

typedef struct { SensorHandle *connection; int mask; } BitRun;

/* Runs the built-in tests on the sensor's own thread and sends the result to the event handler. */
static void *runBit(void *arg)
{
    BitRun run = *(BitRun *)arg;
    free(arg);
    int tests = 0;
    for (int t = 0; t < BIT_LAST; t++) tests += (run.mask >> t) & 1;
    usleep(50000 * tests);
    lockLab();
    if (lookup(run.connection, H_SENSOR)) {
        Sensor *s = run.connection->sensor;
        SensorEvent event = { 0, "" };
        size_t used = 0;
        for (int t = 0; t < BIT_LAST; t++) {
            if (!((run.mask >> t) & 1)) continue;
            int failed = s->forceFail;
            if (failed) {
                char text[128];
                event.eventValue |= 1 << t;
                snprintf(text, sizeof text, "BIT %s failed on %s", bitNames[t], s->name);
                queueErrorMessage(s, text);
            }
            used += snprintf(event.message + used, sizeof event.message - used, "%s%s: %s", used ? ", " : "", bitNames[t], failed ? "fail" : "pass");
            if (used >= sizeof event.message) used = sizeof event.message - 1;
        }
        if (run.connection->events) run.connection->events(&event, run.connection->eventWorkspace);
    }
    unlockLab();
    return NULL;
}

EXPORT int salDiagBIT(void *sensorHandle, int mask)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && mask == BIT_FORCE_FAIL_ON) c->sensor->forceFail = 1;
    else if (!err && mask == BIT_FORCE_FAIL_OFF) c->sensor->forceFail = 0;
    else if (!err && (mask <= 0 || mask >= 1 << BIT_LAST)) err = SAL_ERR_PARAMETER;
    else if (!err) {
        pthread_t thread;
        BitRun *run = malloc(sizeof *run);
        run->connection = c;
        run->mask = mask;
        pthread_create(&thread, NULL, runBit, run);
        pthread_detach(thread);
    }
    unlockLab();
    return err;
}

EXPORT int salDiagSetArbParm(void *sensorHandle, const char *name, const char *value)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && !strcmp(name, "ERROR_MESSAGES_ENABLED")) c->sensor->errorMessagesEnabled = atoi(value) != 0;
    else if (!err && !strcmp(name, "IEEE1588_DOMAIN")) c->sensor->ieeeDomain = atoi(value);
    else if (!err) err = SAL_ERR_PARAMETER;
    unlockLab();
    return err;
}

EXPORT int salDiagGetNextErrorMessage(void *sensorHandle, char *text, int size)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && c->sensor->errorCount == 0) err = SAL_ERR_NO_DATA_AVAILABLE;
    if (!err && strlen(c->sensor->errorQueue[c->sensor->errorHead]) >= (size_t)size) err = SAL_ERR_BUFFER_TOO_SMALL;
    if (!err) {
        copyString(text, size, c->sensor->errorQueue[c->sensor->errorHead]);
        c->sensor->errorHead = (c->sensor->errorHead + 1) % 8;
        c->sensor->errorCount--;
    }
    unlockLab();
    return err;
}

/* Answers a text attribute: an error for an attribute out of range or a buffer too small. */
static int answerText(void *sensorHandle, int attribute, int last, char *raw, int size,
                      void (*text)(const SensorHandle *, int, char *, size_t))
{
    SensorHandle *c = NULL;
    char value[256] = "";
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (attribute < 0 || attribute >= last)) err = SAL_ERR_PARAMETER;
    if (!err) text(c, attribute, value, sizeof value);
    if (!err && strlen(value) >= (size_t)size) err = SAL_ERR_BUFFER_TOO_SMALL;
    if (!err) copyString(raw, size, value);
    unlockLab();
    return err;
}

static void networkText(const SensorHandle *c, int a, char *v, size_t size)
{
    const Sensor *s = c->sensor;
    double mac;
    switch (a) {
    case 0: copyString(v, size, s->host); break;
    case 1: copyString(v, size, s->ip); break;
    case 2: copyString(v, size, "255.0.0.0"); break;
    case 3: case 4: copyString(v, size, "127.0.0.1"); break;
    case 5: copyString(v, size, "0.0.0.0"); break;
    case 6: copyString(v, size, "DHCP"); break;
    default: readAttribute(c, 66, &mac, v, size);
    }
}

EXPORT int salDiagNetworkInfo(void *sensorHandle, int attribute, char *raw, int size)
{
    return answerText(sensorHandle, attribute, 8, raw, size, networkText);
}

enum { HW_GPS_STATUS = 21, HW_GPS_STATUS_STRING, HW_IS_TIMESYNCED = 31, HW_LAST };
static const char *hwComponents[] = { "", "ANALOG_RF", "DIGITAL_IF", "GPS_MODULE", "SDRAM", "CPU_MODULE", "RFP_MODULE" };

static void hardwareText(const SensorHandle *c, int a, char *v, size_t size)
{
    const Sensor *s = c->sensor;
    /* the component each attribute belongs to, and which of its fields it is */
    static const int component[] = { 0, 0, 0, 0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 3, 3, 3, 3, 3, 4, 4, 0, 0, 5, 5, 5, 5, 6, 6, 6, 6, 0 };
    static const int field[] = { 2, 0, 5, 6, 0, 1, 2, 3, 4, 0, 1, 2, 3, 4, 0, 1, 2, 3, 4, 0, 3, 7, 7, 0, 1, 2, 3, 0, 1, 2, 3, 8 };
    const char *comp = hwComponents[component[a]];
    switch (field[a]) {
    case 0: snprintf(v, size, "%s%s%s", s->model->name, *comp ? "-" : "-MFG", comp); break;
    case 1: snprintf(v, size, "A.%02u", s->serverMinor + component[a]); break;
    case 2: snprintf(v, size, "%s%sSN-%s", comp, *comp ? "-" : "", s->name); break;
    case 3: snprintf(v, size, "20%02u-%02u", 20 + component[a], 1 + s->serverMinor); break;
    case 4: snprintf(v, size, "%u.%u.%u", s->serverMajor, s->serverMinor, component[a]); break;
    case 5: snprintf(v, size, "%s%s", s->model->gps ? "GPS" : "", s->model->preampMax > 0 ? (s->model->gps ? ",PREAMP" : "PREAMP") : ""); break;
    case 6: snprintf(v, size, "%s %u antennas", s->model->name, 2u); break;
    case 7: snprintf(v, size, "%s", !s->model->gps ? "no GPS" : monotonicSeconds() - s->startedAt > 10 ? "locked, survey complete" : "surveying"); break;
    default: snprintf(v, size, "%d", timeSyncAlarms(s) == 0);
    }
}

typedef struct {
    int operatingState, timingMode, timeSec;
    double latitude, longitude, altitude, temperature;
    int surveyComplete, receiverMode, decodingStatus, gpsAlarms;
    double fpgaTimeError;
    int timeSyncAlarms;
} GpsStatus;

EXPORT int salDiagHardwareInfo(void *sensorHandle, int attribute, void *raw, int size)
{
    if (attribute != HW_GPS_STATUS) return answerText(sensorHandle, attribute, HW_LAST, raw, size, hardwareText);
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && !c->sensor->model->gps) err = SAL_ERR_NOT_FOUND;
    if (!err && (size_t)size < sizeof(GpsStatus)) err = SAL_ERR_BUFFER_TOO_SMALL;
    if (!err) {
        const Sensor *s = c->sensor;
        int surveyed = monotonicSeconds() - s->startedAt > 10;
        GpsStatus g = { surveyed ? 1 : 0, s->timeSyncMode, (int)sensorClock().sec, s->location.latitude, s->location.longitude,
                        s->location.elevation, boardTemperature(s, 0) - 3.0, surveyed, s->timeSyncMode == 1, 0,
                        timeSyncAlarms(s) ? 1 : 0, measuredOffset(s), timeSyncAlarms(s) };
        memcpy(raw, &g, sizeof g);
    }
    unlockLab();
    return err;
}

static void softwareText(const SensorHandle *c, int a, char *v, size_t size)
{
    const Sensor *s = c->sensor;
    static const char *parts[] = { "release", "build", "ramdisk", "jffs2", "cfg", "node", "dolphin", "minolib", "http", "linux", "fpga", "fpga dates", "fpga versions", "fpga crcs" };
    if (a == 0) snprintf(v, size, "%u.%u", s->serverMajor, s->serverMinor);
    else if (a == 1) snprintf(v, size, "%u", 1000 * s->serverMajor + 10 * s->serverMinor);
    else if (a == 9) copyString(v, size, "Linux 2.6.33");
    else snprintf(v, size, "%s %u.%u.%d", parts[a], s->serverMajor, s->serverMinor, a);
}

EXPORT int salDiagSoftwareInfo(void *sensorHandle, int attribute, char *raw, int size)
{
    return answerText(sensorHandle, attribute, 14, raw, size, softwareText);
}

static void calibrationText(const SensorHandle *c, int a, char *v, size_t size)
{
    static const char *kinds[] = { "RF", "IF shift", "frequency DAC" };
    snprintf(v, size, "%s calibration of %s: %s, %u.%u", kinds[a], c->sensor->name, c->sensor->model->name, c->sensor->serverMajor, c->sensor->serverMinor);
}

EXPORT int salDiagCalibrationInfo(void *sensorHandle, int attribute, char *raw, int size)
{
    return answerText(sensorHandle, attribute, 3, raw, size, calibrationText);
}

EXPORT int salDiagTemperatureInfo(void *sensorHandle, int location, double *temperature)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *temperature = 0;
    if (!err && (location < 0 || location > 1)) err = SAL_ERR_PARAMETER;
    if (!err) *temperature = boardTemperature(c->sensor, location);
    unlockLab();
    return err;
}

enum { CMD_GPS_RESET_FACTORY_STATIC, CMD_GPS_RESET_TO_FACTORY_MOBILE, CMD_GPS_RESET_TO_MOBILE, CMD_GPS_RESET_TO_STATIC,
       CMD_GPS_PERFORM_SURVEY, CMD_TIME_SYNC_MODE_SET, CMD_NUM };

EXPORT int salDiagSendCommand(void *sensorHandle, int command, int parameter)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (command < 0 || command >= CMD_NUM)) err = SAL_ERR_PARAMETER;
    else if (!err && command == CMD_TIME_SYNC_MODE_SET) {
        if (parameter < 0 || parameter > 4) err = SAL_ERR_PARAMETER;
        else c->sensor->timeSyncMode = parameter;
    } else if (!err && !c->sensor->model->gps) {
        err = SAL_ERR_COMMAND_FAILED;
    } else if (!err) {
        c->sensor->startedAt = monotonicSeconds();   /* the GPS surveys again */
    }
    if (err && c) queueErrorMessage(c->sensor, "command rejected");
    unlockLab();
    return err;
}

/* ---- sensor groups ---- */
EXPORT int salOpenSensorGroup2(void **groupHandle, void *smsHandle)
{
    lockLab();
    *groupHandle = lookup(smsHandle, H_SMS) ? newHandle(H_GROUP, sizeof(ListHandle)) : NULL;
    unlockLab();
    return *groupHandle ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salSensorGroupAddSensor(void *groupHandle, const char *sensorName)
{
    int err = SAL_ERR_NONE;
    lockLab();
    ListHandle *g = (ListHandle *)lookup(groupHandle, H_GROUP);
    Sensor *s = findSensor(sensorName, 1);
    if (!g) err = SAL_ERR_INVALID_HANDLE;
    else if (!s) err = SAL_ERR_NOT_FOUND;
    else if (g->count == sizeof g->items / sizeof g->items[0]) err = SAL_ERR_PARAMETER;
    else {
        g->items[g->count] = s;
        copyString(g->names[g->count++], 64, sensorName);
    }
    unlockLab();
    return err;
}

EXPORT int salSensorGroupGetNumber(void *groupHandle, uint32_t *number)
{
    lockLab();
    ListHandle *g = (ListHandle *)lookup(groupHandle, H_GROUP);
    *number = g ? g->count : 0;
    unlockLab();
    return g ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salSensorGroupGetName(void *groupHandle, uint32_t index, char *name, int size)
{
    int err = SAL_ERR_NONE;
    lockLab();
    ListHandle *g = (ListHandle *)lookup(groupHandle, H_GROUP);
    if (!g) err = SAL_ERR_INVALID_HANDLE;
    else if (index >= g->count) err = SAL_ERR_PARAMETER;
    else if (strlen(g->names[index]) >= (size_t)size) err = SAL_ERR_BUFFER_TOO_SMALL;
    else copyString(name, size, g->names[index]);
    unlockLab();
    return err;
}

/* ---- location: WGS84 ---- */
#define WGS84_A 6378137.0
#define WGS84_E2 6.69437999014e-3
#define DEG (M_PI / 180.0)

static double meridianRadius(double latitude)
{
    double s = sin(latitude * DEG);
    return WGS84_A * (1 - WGS84_E2) / pow(1 - WGS84_E2 * s * s, 1.5);
}

static double parallelRadius(double latitude)
{
    double s = sin(latitude * DEG);
    return WGS84_A / sqrt(1 - WGS84_E2 * s * s) * cos(latitude * DEG);
}

EXPORT int salGetSensorLocation(void *sensorHandle, Location *location)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *location = err ? (Location){ 0 } : c->sensor->location;
    unlockLab();
    return err;
}

EXPORT int salSetSensorLocation(void *sensorHandle, const Location *location)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (fabs(location->latitude) > 90 || fabs(location->longitude) > 180)) err = SAL_ERR_PARAMETER;
    if (!err) c->sensor->location = *location;
    unlockLab();
    return err;
}

/* The north offset goes through the meridian radius at the origin's latitude, the east offset through
 * the parallel's radius at the resulting latitude. */
EXPORT int salGetAbsoluteLocation(const Location *location, Location *absolute)
{
    Location a = *location;
    a.latitude = location->latitude + location->y_offset / meridianRadius(location->latitude) / DEG;
    a.longitude = location->longitude + location->x_offset / parallelRadius(a.latitude) / DEG;
    a.elevation = location->elevation + location->z_offset;
    a.x_offset = a.y_offset = a.z_offset = 0;
    *absolute = a;
    return fabs(a.latitude) < 90 ? SAL_ERR_NONE : SAL_ERR_PARAMETER;
}

EXPORT int salComputeLocationOffset(const Location *origin, const Location *location, double *xOffset, double *yOffset)
{
    Location a, b;
    int err = salGetAbsoluteLocation(origin, &a);
    if (!err) err = salGetAbsoluteLocation(location, &b);
    *yOffset = err ? 0 : (b.latitude - a.latitude) * DEG * meridianRadius(a.latitude);
    *xOffset = err ? 0 : (b.longitude - a.longitude) * DEG * parallelRadius(b.latitude);
    return err;
}

/* ---- the signal model: the level an emitter gives at a sensor ---- */
static double distanceMeters(double lat1, double lon1, double lat2, double lon2)
{
    double north = (lat2 - lat1) * DEG * meridianRadius(lat1);
    double east = (lon2 - lon1) * DEG * parallelRadius(lat2);
    return sqrt(north * north + east * east);
}

/* An emitter is silent outside [freq - span/2, freq + span/2], and a pulsed one also in the second half
 * of each pulse period. */
static int emitterSilent(const Emitter *e, double freq, double span, double timeSeconds)
{
    return fabs(e->freq - freq) > (span + e->bw) / 2 || (e->pulse && fmod(timeSeconds, e->pulse) >= e->pulse / 2.0);
}

/* Received power in dBm of the emitters that are not silent at a location; the noise floor of the model
 * when none is there. */
static double signalLevel(const Sensor *s, const Location *at, double freq, double span, double timeSeconds)
{
    double milliwatts = pow(10.0, s->model->noise / 10.0);
    for (unsigned i = 0; i < numEmitters; i++) {
        const Emitter *e = &emitters[i];
        if (emitterSilent(e, freq, span, timeSeconds)) continue;
        double d = fmax(distanceMeters(e->latitude, e->longitude, at->latitude, at->longitude), 1.0);
        double pathLoss = 20 * log10(d) + 20 * log10(e->freq) - 147.55;
        milliwatts += pow(10.0, (e->power - pathLoss) / 10.0);
    }
    return 10 * log10(milliwatts);
}

/* ---- geolocation through the SMS ---- */
typedef struct { char name[64], id[64]; } GeolocationAlgorithm;
typedef struct {
    uint32_t numSensors; double frequency, bandwidth; int antenna; double attenuation; uint32_t numSamples;
    int triggerType; double triggerLevel; uint32_t triggerTimeSecs, triggerTimeNSecs; double timeout;
    int priority; double triggerHoldoff, triggerMinimumInterval;
} LocateMeasParms2;
typedef struct { uint32_t width, height; } LocateImage;
typedef struct {
    double north, south, east, west; LocateImage image; int outputTypes, dopplerComp; char algorithm[64];
    void *userWorkspace; uint32_t numSensorsMax; void *excludeSensorGroup; double maxDopplerSpeed;
    int trimTimeSeriesMode; uint32_t beginTimeSec, beginTimeNsec, endTimeSec, endTimeNsec;
} LocateResultParms3;
typedef struct {
    double north, south, east, west, altitude; LocateImage image; int outputTypes, dopplerComp; char algorithm[64];
    void *userWorkspace; uint32_t numSensorsMax; void *excludeSensorGroup; double maxDopplerSpeed;
    int trimTimeSeriesMode; uint32_t beginTimeSec, beginTimeNsec, endTimeSec, endTimeNsec;
} LocateResultParms4;
typedef struct {
    char sensorName[64]; double addAttenuation; int disableTrigger, antennaOverride; double addThreshold;
    int useTriggerLevel; double triggerLevel;
} GeoSensorSetup;
typedef struct { int measurementId, numSensors, numValidSensors; double resultQuality, cepRadius; } LocateResult2;
typedef struct { char triggerSource[64]; } TimeseriesInfo2;
typedef struct { uint32_t measId; double frequency, span; uint32_t validCaptures, errorCaptures; char comment[128]; } HistoricMeasurementDescription;
typedef int (*LocateCallback)(void *locationHandle, int err, void *userWorkspace);

enum { TRIGGER_RELATIVE_TIME, TRIGGER_RELATIVE_LEVEL };
#define MAX_GEO_SENSORS 16

/* a stored measurement: what each sensor captured */
typedef struct {
    int id;
    double frequency, span, noise[MAX_GEO_SENSORS], level[MAX_GEO_SENSORS];
    Location at[MAX_GEO_SENSORS];
    unsigned numSensors, numValid;
    char names[MAX_GEO_SENSORS][64], triggerSource[64], comment[128];
} GeoRecord;

static GeoRecord *geoRecords[1024];
static unsigned numGeoRecords;
static int nextMeasurementId = 1;

typedef struct { Handle h; int ready; LocateResult2 result; char triggerSource[64]; GeoRecord capture; } LocationHandle;

typedef struct {
    LocationHandle *location;
    LocateCallback callback;
    void *userWorkspace;
    int measurementId;              /* recalculation of a stored measurement, or 0 for a new one */
    LocateMeasParms2 parms;
    GeoSensorSetup table[MAX_GEO_SENSORS];
} GeoJob;

static uint32_t geoRandom(uint32_t *state)
{
    *state = *state * 1664525u + 1013904223u;
    return *state >> 8;
}

/* Locates the emitter from the captures: the centroid of the sensors weighted by amplitude; the result
 * quality is the correlation of the levels with the path loss from that point, the CEP the weighted
 * spread of the sensors around it. */
static void locate(const GeoRecord *r, LocateResult2 *result)
{
    double w = 0, lat = 0, lon = 0, spread = 0;
    for (unsigned i = 0; i < r->numSensors; i++) {
        double a = pow(10.0, (r->level[i] - r->noise[i]) / 20.0);
        w += a; lat += a * r->at[i].latitude; lon += a * r->at[i].longitude;
    }
    lat /= w; lon /= w;
    double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
    for (unsigned i = 0; i < r->numSensors; i++) {
        double d = fmax(distanceMeters(lat, lon, r->at[i].latitude, r->at[i].longitude), 1.0);
        double x = -20 * log10(d), y = r->level[i];
        double a = pow(10.0, (r->level[i] - r->noise[i]) / 20.0);
        spread += a * d * d;
        sx += x; sy += y; sxx += x * x; syy += y * y; sxy += x * y;
    }
    double n = r->numSensors;
    double den = sqrt((n * sxx - sx * sx) * (n * syy - sy * sy));
    result->measurementId = r->id;
    result->numSensors = (int)r->numSensors;
    result->numValidSensors = (int)r->numValid;
    result->resultQuality = den > 0 ? fabs(n * sxy - sx * sy) / den : 0;
    result->cepRadius = 0.59 * 2 * sqrt(spread / w);
}

static void *runGeo(void *arg)
{
    GeoJob *job = arg;
    GeoRecord capture = { 0 };
    int err = SAL_ERR_NONE;
    double wait = job->measurementId ? 0.05 : job->parms.triggerType == TRIGGER_RELATIVE_TIME
                  ? job->parms.triggerTimeSecs + job->parms.triggerTimeNSecs / 1e9 : 0.2;
    usleep((useconds_t)(wait * 1e6));
    lockLab();
    if (job->measurementId) {
        err = SAL_ERR_SMS_EXCEPTION;
        for (unsigned i = 0; i < numGeoRecords; i++)
            if (geoRecords[i]->id == job->measurementId) { capture = *geoRecords[i]; err = SAL_ERR_NONE; }
        if (err) snprintf(smsException, sizeof smsException, "measurement %d is not stored", job->measurementId);
    } else {
        uint32_t seed = (uint32_t)nextMeasurementId * 2654435761u;
        double now = sensorClock().sec;
        capture.frequency = job->parms.frequency;
        capture.span = job->parms.bandwidth;
        capture.numSensors = job->parms.numSensors;
        for (unsigned i = 0; i < capture.numSensors && !err; i++) {
            const GeoSensorSetup *t = &job->table[i];
            Sensor *s = findSensor(t->sensorName, 1);
            if (!s || !sensorAnswers(s)) {
                err = SAL_ERR_SMS_EXCEPTION;
                snprintf(smsException, sizeof smsException, "sensor %s is not available", t->sensorName);
                break;
            }
            copyString(capture.names[i], 64, t->sensorName);
            salGetAbsoluteLocation(&s->location, &capture.at[i]);
            capture.noise[i] = s->model->noise;
            capture.level[i] = signalLevel(s, &capture.at[i], capture.frequency, capture.span, now)
                               - t->addAttenuation + (geoRandom(&seed) % 1000) / 1000.0 - 0.5;
            capture.numValid += capture.level[i] > capture.noise[i] + 10;
            double threshold = (t->useTriggerLevel ? t->triggerLevel : capture.noise[i] + job->parms.triggerLevel) + t->addThreshold;
            if (job->parms.triggerType == TRIGGER_RELATIVE_LEVEL && !capture.triggerSource[0] && !t->disableTrigger
                && t->antennaOverride == 0 && capture.level[i] > threshold)
                snprintf(capture.triggerSource, sizeof capture.triggerSource, "level trigger: %s", t->sensorName);
        }
        if (!err && job->parms.triggerType == TRIGGER_RELATIVE_TIME)
            snprintf(capture.triggerSource, sizeof capture.triggerSource, "time trigger: %u s", job->parms.triggerTimeSecs);
        if (!err && !capture.triggerSource[0]) {
            err = SAL_ERR_SMS_EXCEPTION;
            snprintf(smsException, sizeof smsException, "no sensor triggered within %.1f s", job->parms.timeout);
        }
        if (!err && numGeoRecords < sizeof geoRecords / sizeof geoRecords[0]) {
            capture.id = nextMeasurementId++;
            snprintf(capture.comment, sizeof capture.comment, "%u sensors at %.3f MHz", capture.numSensors, capture.frequency / 1e6);
            geoRecords[numGeoRecords] = malloc(sizeof capture);
            *geoRecords[numGeoRecords++] = capture;
        }
    }
    if (lookup(job->location, H_LOCATION)) {
        if (!err) {
            job->location->capture = capture;
            locate(&capture, &job->location->result);
            job->location->ready = 1;
        }
        if (job->callback) job->callback(job->location, err, job->userWorkspace);
    }
    unlockLab();
    free(job);
    return NULL;
}

static int startGeo(void **locationHandle, void *smsHandle, GeoJob *job)
{
    pthread_t thread;
    lockLab();
    *locationHandle = NULL;
    if (!lookup(smsHandle, H_SMS)) { unlockLab(); free(job); return SAL_ERR_INVALID_HANDLE; }
    if (!job->measurementId && (job->parms.numSensors == 0 || job->parms.numSensors > MAX_GEO_SENSORS)) { unlockLab(); free(job); return SAL_ERR_PARAMETER; }
    job->location = newHandle(H_LOCATION, sizeof(LocationHandle));
    *locationHandle = job->location;
    pthread_create(&thread, NULL, runGeo, job);
    pthread_detach(thread);
    unlockLab();
    return SAL_ERR_NONE;
}

static int measureLocation(void **locationHandle, void *smsHandle, const LocateMeasParms2 *parms, void *userWorkspace,
                           LocateCallback callback, const GeoSensorSetup *table)
{
    GeoJob *job = calloc(1, sizeof *job);
    job->parms = *parms;
    job->callback = callback;
    job->userWorkspace = userWorkspace;
    memcpy(job->table, table, sizeof(GeoSensorSetup) * (parms->numSensors <= MAX_GEO_SENSORS ? parms->numSensors : 0));
    return startGeo(locationHandle, smsHandle, job);
}

EXPORT int salMeasureLocation3(void **locationHandle, void *smsHandle, const LocateMeasParms2 *parms, const LocateResultParms3 *resultParms,
                               LocateCallback callback, const GeoSensorSetup *table)
{
    return measureLocation(locationHandle, smsHandle, parms, resultParms->userWorkspace, callback, table);
}

EXPORT int salMeasureLocation4(void **locationHandle, void *smsHandle, const LocateMeasParms2 *parms, const LocateResultParms4 *resultParms,
                               LocateCallback callback, const GeoSensorSetup *table)
{
    return measureLocation(locationHandle, smsHandle, parms, resultParms->userWorkspace, callback, table);
}

static int recalculate(void **locationHandle, void *smsHandle, int measurementId, void *userWorkspace, LocateCallback callback)
{
    GeoJob *job = calloc(1, sizeof *job);
    job->measurementId = measurementId;
    job->callback = callback;
    job->userWorkspace = userWorkspace;
    return startGeo(locationHandle, smsHandle, job);
}

EXPORT int salRecalculateLocation3(void **locationHandle, void *smsHandle, int measurementId, const LocateResultParms3 *resultParms, LocateCallback callback)
{
    return recalculate(locationHandle, smsHandle, measurementId, resultParms->userWorkspace, callback);
}

EXPORT int salRecalculateLocation4(void **locationHandle, void *smsHandle, int measurementId, const LocateResultParms4 *resultParms, LocateCallback callback)
{
    return recalculate(locationHandle, smsHandle, measurementId, resultParms->userWorkspace, callback);
}

EXPORT int salGetLocationResult2(void *locationHandle, LocateResult2 *result)
{
    lockLab();
    LocationHandle *l = (LocationHandle *)lookup(locationHandle, H_LOCATION);
    int err = !l ? SAL_ERR_INVALID_HANDLE : !l->ready ? SAL_ERR_NO_DATA_AVAILABLE : SAL_ERR_NONE;
    *result = err ? (LocateResult2){ 0 } : l->result;
    unlockLab();
    return err;
}

/* The time series of one sensor: interleaved IQ of its capture's level, in volts into 50 ohms. */
EXPORT int salGetTimeseriesInfo2(void *locationHandle, uint32_t index, TimeseriesInfo2 *info, float *iq, uint32_t numFloats)
{
    lockLab();
    LocationHandle *l = (LocationHandle *)lookup(locationHandle, H_LOCATION);
    int err = !l ? SAL_ERR_INVALID_HANDLE : !l->ready ? SAL_ERR_NO_DATA_AVAILABLE : index >= l->capture.numSensors ? SAL_ERR_PARAMETER : SAL_ERR_NONE;
    memset(info, 0, sizeof *info);
    if (!err) {
        copyString(info->triggerSource, sizeof info->triggerSource, l->capture.triggerSource);
        double volts = sqrt(pow(10.0, l->capture.level[index] / 10.0) / 1000.0 * 50.0);
        for (uint32_t i = 0; i + 1 < numFloats; i += 2) {
            iq[i] = (float)(volts * cos(0.3 * i));
            iq[i + 1] = (float)(volts * sin(0.3 * i));
        }
    }
    unlockLab();
    return err;
}

EXPORT int salGetAlgorithms(void *smsHandle, GeolocationAlgorithm *list, uint32_t maxCount, uint32_t *count)
{
    lockLab();
    int err = lookup(smsHandle, H_SMS) ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
    if (!err && maxCount < numAlgorithms) err = SAL_ERR_BUFFER_TOO_SMALL;
    *count = err ? 0 : numAlgorithms;
    for (unsigned i = 0; i < *count; i++) {
        copyString(list[i].name, sizeof list[i].name, algorithms[i].name);
        copyString(list[i].id, sizeof list[i].id, algorithms[i].id);
    }
    unlockLab();
    return err;
}

typedef struct { Handle h; unsigned count, next; HistoricMeasurementDescription items[256]; } HistoryHandle;

EXPORT int salLocateHistoryOpen(void **listHandle, void *smsHandle, uint32_t numberToReturn, uint32_t offsetFromLatest,
                                uint32_t *actualNumEntries, uint32_t *totalMeasurements, uint32_t *maxMeasurementId, uint32_t *minMeasurementId)
{
    lockLab();
    *listHandle = NULL;
    *actualNumEntries = *totalMeasurements = *maxMeasurementId = *minMeasurementId = 0;
    if (!lookup(smsHandle, H_SMS)) { unlockLab(); return SAL_ERR_INVALID_HANDLE; }
    HistoryHandle *h = newHandle(H_HISTORY, sizeof(HistoryHandle));
    for (int i = (int)numGeoRecords - 1 - (int)offsetFromLatest; i >= 0 && h->count < numberToReturn && h->count < 256; i--) {
        const GeoRecord *r = geoRecords[i];
        HistoricMeasurementDescription *d = &h->items[h->count++];
        d->measId = (uint32_t)r->id;
        d->frequency = r->frequency;
        d->span = r->span;
        d->validCaptures = r->numValid;
        d->errorCaptures = r->numSensors - r->numValid;
        copyString(d->comment, sizeof d->comment, r->comment);
    }
    *listHandle = h;
    *actualNumEntries = h->count;
    *totalMeasurements = numGeoRecords;
    if (numGeoRecords) {
        *maxMeasurementId = (uint32_t)geoRecords[numGeoRecords - 1]->id;
        *minMeasurementId = (uint32_t)geoRecords[0]->id;
    }
    unlockLab();
    return SAL_ERR_NONE;
}

EXPORT int salLocateHistoryGetNext(void *listHandle, HistoricMeasurementDescription *description)
{
    lockLab();
    HistoryHandle *h = (HistoryHandle *)lookup(listHandle, H_HISTORY);
    int err = !h ? SAL_ERR_INVALID_HANDLE : h->next >= h->count ? SAL_ERR_NO_DATA_AVAILABLE : SAL_ERR_NONE;
    memset(description, 0, sizeof *description);
    if (!err) *description = h->items[h->next++];
    unlockLab();
    return err;
}

EXPORT int salDeleteLocationData(int measurementId)
{
    int err = SAL_ERR_NOT_FOUND;
    lockLab();
    for (unsigned i = 0; i < numGeoRecords; i++)
        if (geoRecords[i]->id == measurementId) {
            free(geoRecords[i]);
            memmove(&geoRecords[i], &geoRecords[i + 1], (numGeoRecords - i - 1) * sizeof geoRecords[0]);
            numGeoRecords--;
            err = SAL_ERR_NONE;
            break;
        }
    unlockLab();
    return err;
}

/* ---- FFT sweeps ---- */
typedef struct {
    uint32_t numSweeps, numSegments; int window; void *userWorkspace; int dataType; uint32_t syncSweepEnable;
    double sweepInterval; uint32_t syncSweepSec, syncSweepNSec; int monitorMode;
} SweepParms;
typedef struct {
    int antenna, preamp; uint32_t numFftPoints; int averageType; uint32_t numAverages, firstPoint, numPoints, repeatAverage;
    double attenuation, centerFrequency, sampleRate, duration, mixerLevel;
    int overlapType, dataType, noTunerChange; uint32_t noDataTransfer;
} FrequencySegment;
typedef struct {
    void *sensorHandle, *measHandle, *userWorkspace;
    uint32_t sequenceNumber, sweepIndex, segmentIndex, numPoints, numAverages;
    double startFrequency, frequencyStep, averageDuration;
    uint32_t timestampSec, timestampNSec; int errorNum; uint32_t sweepFlags, lastSegment;
} SegmentData;
typedef struct { uint32_t pacingPolicy; float maxBacklogSeconds; uint32_t maxBacklogMessages, maxBytesPerSec, maxBacklogBytes; } FlowControl;
typedef struct {
    FlowControl flowControlStatus;
    uint32_t backlogBytes, discardBytes, backlogMessages, discardMessages, rxBytesPerSec, txBytesPerSec; float backlogSeconds;
} BacklogStatus;
typedef struct { double startFrequency, stopFrequency, rbw; } SweepComputationParms;
typedef struct {
    uint32_t numSegments, fftBlockSize; double fftBinSize, actualRbw; uint32_t numBinsReturned, numBinsReturnedLastSegment;
    double centerFrequencyFirstSegment, centerFrequencyLastSegment;
} SweepComputationResults;
typedef struct { double minSegmentDurationClamp, minSweepDurationClamp, segmentPadTime, sweepStartDelay; } SyncSweepControl;
typedef int (*SegmentCallback)(SegmentData *header, float *data);

enum { AVERAGE_OFF, AVERAGE_RMS, AVERAGE_PEAK };
enum { OVERLAP_ON, OVERLAP_OFF };
enum { FLAG_LAST_SEGMENT = 0x1, FLAG_MISSING_DATA = 0x2, FLAG_OUT_OF_RANGE = 0x80, FLAG_CPU_ALARM = 0x20000 };
enum { SWEEP_WAITING, SWEEP_RUNNING, SWEEP_DONE, SWEEP_STOPPED };
#define NO_DATA_TRANSFER 0xffu      /* the low bits of noDataTransfer ask for no result; the others are segment options */
#define HANN_ENBW 1.5

typedef struct Queued { struct Queued *next; SegmentData header; double queuedAt; float data[]; } Queued;

typedef struct {
    SensorHandle *connection;
    void *measHandle, *userWorkspace;
    SweepParms parms;
    FrequencySegment *segments;
    SegmentCallback callback;
    FlowControl flow;
    SyncSweepControl sync;
    int isSync, status, stop, started;
    uint64_t startNs;
    double startedAt;
    pthread_t thread;
    uint32_t sequence;
    Queued *head, *tail;
    uint32_t queued, queuedBytes, discards, discardBytes;
    uint64_t producedBytes, deliveredBytes;
} Sweep;

typedef struct { Handle h; Sweep sweep; } SweepHandle;
typedef struct { Handle h; unsigned count; Sweep sweeps[16]; } SyncSweepHandle;

static pthread_cond_t sweepWake = PTHREAD_COND_INITIALIZER;

static uint64_t clockNs(void)
{
    TimeInfo t = sensorClock();
    return (uint64_t)t.sec * 1000000000u + t.nsec;
}

/* Sleeps on the salLock (held once by this thread) until the sensor's clock reaches a time or the sweep stops. */
static void waitUntil(const int *stop, uint64_t ns)
{
    while (!*stop && clockNs() < ns) {
        struct timespec ts = { (time_t)(ns / 1000000000u), (long)(ns % 1000000000u) };
        pthread_cond_timedwait(&sweepWake, &salLock, &ts);
    }
}

static double segmentSeconds(const Sweep *w, const FrequencySegment *seg)
{
    double d = seg->duration;
    if (d <= 0) {
        double averages = seg->averageType == AVERAGE_OFF || seg->numAverages == 0 ? 1 : seg->numAverages;
        d = seg->numFftPoints / seg->sampleRate * (seg->overlapType == OVERLAP_ON ? (averages + 1) / 2 : averages);
    }
    if (w->isSync) d = fmax(d, w->sync.minSegmentDurationClamp) + w->sync.segmentPadTime;
    return d;
}

static Queued *dequeue(Sweep *w)
{
    Queued *q = w->head;
    w->head = q->next;
    if (!w->head) w->tail = NULL;
    w->queued--;
    w->queuedBytes -= q->header.numPoints * 4;
    return q;
}

static void discardOldest(Sweep *w)
{
    Queued *q = dequeue(w);
    w->discards++;
    w->discardBytes += q->header.numPoints * 4;
    free(q);
}

/* Measures one segment: the tuner moves to it unless it keeps the tuner, and each point is the level of
 * the signal model in its bin. The result goes to the callback, or waits in the queue within the backlog. */
static void measureSegment(Sweep *w, uint32_t sweepIndex, uint32_t index, uint64_t at, double seconds, uint32_t *seed)
{
    Sensor *s = w->connection->sensor;
    const FrequencySegment *seg = &w->segments[index];
    TunerParms t = { seg->centerFrequency, seg->sampleRate, seg->attenuation, seg->mixerLevel, seg->antenna, seg->preamp };
    if (!seg->noTunerChange) s->tuner = effectiveTuner(s, t);
    double step = seg->sampleRate / seg->numFftPoints;
    SegmentData h = { &w->connection->h, w->measHandle, w->userWorkspace, w->sequence++, sweepIndex, index, seg->numPoints,
                      seg->numAverages, s->tuner.centerFrequency + ((double)seg->firstPoint - seg->numFftPoints / 2) * step, step,
                      seconds, (uint32_t)(at / 1000000000u), (uint32_t)(at % 1000000000u), SAL_ERR_NONE, 0,
                      index == w->parms.numSegments - 1 };
    if (h.lastSegment) h.sweepFlags |= FLAG_LAST_SEGMENT;
    if (h.startFrequency < s->model->minFreq || h.startFrequency + (seg->numPoints - 1.0) * step > s->model->maxFreq) h.sweepFlags |= FLAG_OUT_OF_RANGE;
    if (cpuLoad(s) > s->cpuThreshold) h.sweepFlags |= FLAG_CPU_ALARM;
    if (!sensorAnswers(s)) { h.sweepFlags |= FLAG_MISSING_DATA; h.errorNum = SAL_ERR_SENSOR_NOT_CONNECTED; h.numPoints = 0; }
    Queued *q = malloc(sizeof *q + sizeof(float) * (h.numPoints ? h.numPoints : 1));
    Location at2;
    salGetAbsoluteLocation(&s->location, &at2);
    for (uint32_t k = 0; k < h.numPoints; k++)
        q->data[k] = (float)(signalLevel(s, &at2, h.startFrequency + k * step, step, h.timestampSec + h.timestampNSec / 1e9)
                             + (geoRandom(seed) % 1000) / 1000.0 - 0.5);
    w->producedBytes += h.numPoints * 4;
    s->bytesSent += h.numPoints * 4;
    s->blocksSent++;
    if (w->callback) {
        w->deliveredBytes += h.numPoints * 4;
        w->callback(&h, q->data);
        free(q);
        return;
    }
    q->header = h;
    q->next = NULL;
    q->queuedAt = monotonicSeconds();
    if (w->tail) w->tail->next = q; else w->head = q;
    w->tail = q;
    w->queued++;
    w->queuedBytes += h.numPoints * 4;
    while (w->queued && ((w->flow.maxBacklogMessages && w->queued > w->flow.maxBacklogMessages)
                         || (w->flow.maxBacklogBytes && w->queuedBytes > w->flow.maxBacklogBytes)
                         || (w->flow.maxBacklogSeconds > 0 && q->queuedAt - w->head->queuedAt > w->flow.maxBacklogSeconds)))
        discardOldest(w);
}

static void *runSweep(void *arg)
{
    Sweep *w = arg;
    uint32_t seed = (uint32_t)(uintptr_t)w;
    lockLab();
    uint64_t cursor = w->startNs;
    waitUntil(&w->stop, cursor);
    w->status = SWEEP_RUNNING;
    w->startedAt = monotonicSeconds();
    for (uint32_t sweep = 0; !w->stop && (w->parms.numSweeps == 0 || sweep < w->parms.numSweeps); sweep++) {
        uint64_t sweepStart = cursor;
        for (uint32_t i = 0; i < w->parms.numSegments && !w->stop; i++) {
            double seconds = segmentSeconds(w, &w->segments[i]);
            uint64_t at = cursor;
            cursor += (uint64_t)llround(seconds * 1e9);
            waitUntil(&w->stop, cursor);
            while (!w->stop && w->flow.pacingPolicy && w->flow.maxBytesPerSec
                   && w->deliveredBytes > w->flow.maxBytesPerSec * (monotonicSeconds() - w->startedAt))
                waitUntil(&w->stop, clockNs() + 1000000);
            if (!w->stop && !(w->segments[i].noDataTransfer & NO_DATA_TRANSFER)) measureSegment(w, sweep, i, at, seconds, &seed);
        }
        if (w->isSync) cursor = sweepStart + (uint64_t)llround(fmax((cursor - sweepStart) / 1e9, w->sync.minSweepDurationClamp) * 1e9);
        cursor += (uint64_t)llround(w->parms.sweepInterval * 1e9);
    }
    w->status = w->stop ? SWEEP_STOPPED : SWEEP_DONE;
    unlockLab();
    return NULL;
}

static void startSweepThread(Sweep *w, uint64_t startNs)
{
    w->startNs = startNs;
    w->started = 1;
    pthread_create(&w->thread, NULL, runSweep, w);
}

/* Stops a measurement's thread, letting go of the salLock while it ends; no callback comes after this
 * returns. A thread that stops itself (from its own callback) is left to end on its own. */
static void stopThread(pthread_t thread, int *stop)
{
    *stop = 1;
    pthread_cond_broadcast(&sweepWake);
    if (!pthread_equal(thread, pthread_self())) {
        int depth = releaseLab();
        pthread_join(thread, NULL);
        retakeLab(depth);
    } else {
        pthread_detach(thread);
    }
}

static void stopSweep(Sweep *w)
{
    if (w->started) stopThread(w->thread, &w->stop);
    while (w->head) discardOldest(w);
    free(w->segments);
}

static void destroySweep(Handle *h)
{
    stopSweep(&((SweepHandle *)h)->sweep);
}

static int checkSegments(const SweepParms *parms, const FrequencySegment *segments)
{
    if (parms->numSegments == 0) return SAL_ERR_PARAMETER;
    for (uint32_t i = 0; i < parms->numSegments; i++) {
        const FrequencySegment *s = &segments[i];
        if (s->numFftPoints < 2 || s->sampleRate <= 0 || s->firstPoint + s->numPoints > s->numFftPoints) return SAL_ERR_PARAMETER;
    }
    return SAL_ERR_NONE;
}

static void setupSweep(Sweep *w, SensorHandle *c, void *measHandle, const SweepParms *parms, const FrequencySegment *segments,
                       SegmentCallback callback, void *userWorkspace)
{
    w->connection = c;
    w->measHandle = measHandle;
    w->userWorkspace = userWorkspace;
    w->parms = *parms;
    w->segments = malloc(sizeof *segments * parms->numSegments);
    memcpy(w->segments, segments, sizeof *segments * parms->numSegments);
    w->callback = callback;
}

EXPORT int salStartSweep2(void **measHandle, void *sensorHandle, const SweepParms *parms, const FrequencySegment *segments,
                          const FlowControl *flowControl, SegmentCallback callback)
{
    SensorHandle *c = NULL;
    lockLab();
    *measHandle = NULL;
    int err = sensorOf(sensorHandle, &c);
    if (!err) err = checkSegments(parms, segments);
    if (!err) {
        SweepHandle *m = newHandle(H_SWEEP, sizeof(SweepHandle));
        m->h.owner = &c->h;
        m->h.destroy = destroySweep;
        setupSweep(&m->sweep, c, m, parms, segments, callback, parms->userWorkspace);
        if (flowControl) m->sweep.flow = *flowControl;
        uint64_t start = parms->syncSweepEnable && parms->syncSweepSec ? (uint64_t)parms->syncSweepSec * 1000000000u + parms->syncSweepNSec : clockNs();
        startSweepThread(&m->sweep, start);
        *measHandle = m;
    }
    unlockLab();
    return err;
}

EXPORT int salStartSweep(void **measHandle, void *sensorHandle, const SweepParms *parms, const FrequencySegment *segments, SegmentCallback callback)
{
    return salStartSweep2(measHandle, sensorHandle, parms, segments, NULL, callback);
}

EXPORT int salGetSegmentData(void *measHandle, SegmentData *header, float *data, uint32_t dataSize)
{
    lockLab();
    SweepHandle *m = (SweepHandle *)lookup(measHandle, H_SWEEP);
    int err = !m ? SAL_ERR_INVALID_HANDLE : !m->sweep.head ? SAL_ERR_NO_DATA_AVAILABLE : SAL_ERR_NONE;
    memset(header, 0, sizeof *header);
    if (!err) {
        Queued *q = dequeue(&m->sweep);
        *header = q->header;
        memcpy(data, q->data, sizeof(float) * (q->header.numPoints < dataSize ? q->header.numPoints : dataSize));
        m->sweep.deliveredBytes += q->header.numPoints * 4;
        free(q);
    }
    unlockLab();
    return err;
}

EXPORT int salGetSweepBacklogStatus(void *measHandle, BacklogStatus *status)
{
    lockLab();
    SweepHandle *m = (SweepHandle *)lookup(measHandle, H_SWEEP);
    memset(status, 0, sizeof *status);
    if (m) {
        Sweep *w = &m->sweep;
        double elapsed = fmax(monotonicSeconds() - w->startedAt, 1e-3);
        status->flowControlStatus = w->flow;
        status->backlogBytes = w->queuedBytes;
        status->discardBytes = w->discardBytes;
        status->backlogMessages = w->queued;
        status->discardMessages = w->discards;
        status->rxBytesPerSec = (uint32_t)(w->producedBytes / elapsed);
        status->txBytesPerSec = (uint32_t)(w->deliveredBytes / elapsed);
        status->backlogSeconds = w->head ? (float)(monotonicSeconds() - w->head->queuedAt) : 0;
    }
    unlockLab();
    return m ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salGetSweepStatus2(void *measHandle, int sensorIndex, int *status, double *elapsedSeconds)
{
    lockLab();
    Sweep *w = NULL;
    SweepHandle *m = (SweepHandle *)lookup(measHandle, H_SWEEP);
    SyncSweepHandle *y = (SyncSweepHandle *)lookup(measHandle, H_SYNCSWEEP);
    if (m && sensorIndex == 0) w = &m->sweep;
    if (y && sensorIndex >= 0 && (unsigned)sensorIndex < y->count) w = &y->sweeps[sensorIndex];
    *status = w ? w->status : 0;
    *elapsedSeconds = w && w->status != SWEEP_WAITING ? monotonicSeconds() - w->startedAt : 0;
    unlockLab();
    return w ? SAL_ERR_NONE : (m || y) ? SAL_ERR_PARAMETER : SAL_ERR_INVALID_HANDLE;
}

/* The segment table for a range and resolution bandwidth: the widest span (28 MHz halved as often as
 * needed) and the smallest power-of-two FFT whose Hann bins give that RBW; each segment returns the
 * middle 1/1.4 of its bins, the segments follow each other bin for bin from the start frequency, and
 * the last returns only the bins that reach the stop frequency. */
EXPORT int salComputeFftSegmentTableSize(const SweepComputationParms *c, SweepParms *parms, SweepComputationResults *r)
{
    memset(r, 0, sizeof *r);
    if (c->rbw <= 0 || c->stopFrequency <= c->startFrequency) return SAL_ERR_PARAMETER;
    double rate = MAX_SENSOR_RATE;
    uint32_t n = 16, maxPoints = 16384;
    while (HANN_ENBW * rate / n > c->rbw) {
        if (n < maxPoints) n *= 2;
        else if (rate > 1e3) { rate /= 2; n = 16; }
        else return SAL_ERR_PARAMETER;
    }
    double bin = rate / n;
    uint32_t returned = (uint32_t)(n / 1.4), first = (n - returned) / 2;
    uint64_t total = (uint64_t)ceil((c->stopFrequency - c->startFrequency) / bin) + 1;
    r->numSegments = (uint32_t)((total + returned - 1) / returned);
    r->fftBlockSize = n;
    r->fftBinSize = bin;
    r->actualRbw = HANN_ENBW * bin;
    r->numBinsReturned = returned;
    r->numBinsReturnedLastSegment = (uint32_t)(total - (uint64_t)(r->numSegments - 1) * returned);
    r->centerFrequencyFirstSegment = c->startFrequency + (n / 2.0 - first) * bin;
    r->centerFrequencyLastSegment = r->centerFrequencyFirstSegment + (double)(r->numSegments - 1) * returned * bin;
    parms->numSegments = r->numSegments;
    return SAL_ERR_NONE;
}

EXPORT int salInitializeFftSegmentTable(const SweepComputationParms *c, SweepParms *parms, const FrequencySegment *defaults,
                                        FrequencySegment *segments, uint32_t maxSegments, SweepComputationResults *r)
{
    int err = salComputeFftSegmentTableSize(c, parms, r);
    if (!err && maxSegments < r->numSegments) err = SAL_ERR_BUFFER_TOO_SMALL;
    for (uint32_t i = 0; !err && i < r->numSegments; i++) {
        FrequencySegment *s = &segments[i];
        *s = *defaults;
        s->numFftPoints = r->fftBlockSize;
        s->sampleRate = r->fftBinSize * r->fftBlockSize;
        s->firstPoint = (r->fftBlockSize - r->numBinsReturned) / 2;
        s->numPoints = i == r->numSegments - 1 ? r->numBinsReturnedLastSegment : r->numBinsReturned;
        s->centerFrequency = r->centerFrequencyFirstSegment + (double)i * r->numBinsReturned * r->fftBinSize;
    }
    return err;
}

/* ---- synchronized sweeps over a sensor group ---- */
static void destroySyncSweep(Handle *h)
{
    SyncSweepHandle *y = (SyncSweepHandle *)h;
    for (unsigned i = 0; i < y->count; i++) stopSweep(&y->sweeps[i]);
}

EXPORT int salSyncSweepInit(void **measHandle, void *smsHandle, void *groupHandle, const SweepParms *parms, const FrequencySegment *segments,
                            const SyncSweepControl *control, SegmentCallback callback, void *const *userWorkspaces)
{
    lockLab();
    *measHandle = NULL;
    ListHandle *g = (ListHandle *)lookup(groupHandle, H_GROUP);
    int err = !lookup(smsHandle, H_SMS) || !g ? SAL_ERR_INVALID_HANDLE : g->count == 0 || g->count > 16 ? SAL_ERR_PARAMETER : checkSegments(parms, segments);
    for (unsigned i = 0; !err && i < g->count; i++)
        if (!sensorAnswers(g->items[i])) err = SAL_ERR_SENSOR_NOT_CONNECTED;
    if (!err) {
        SyncSweepHandle *y = newHandle(H_SYNCSWEEP, sizeof(SyncSweepHandle));
        y->h.destroy = destroySyncSweep;
        y->count = g->count;
        for (unsigned i = 0; i < g->count; i++) {
            SensorHandle *c = newHandle(H_SENSOR, sizeof(SensorHandle));
            c->h.owner = &y->h;
            c->sensor = g->items[i];
            c->session = nextSession++;
            setupSweep(&y->sweeps[i], c, y, parms, segments, callback, userWorkspaces ? userWorkspaces[i] : parms->userWorkspace);
            y->sweeps[i].isSync = 1;
            y->sweeps[i].sync = *control;
        }
        *measHandle = y;
    }
    unlockLab();
    return err;
}

EXPORT int salSyncSweepGetNumSensors(void *measHandle, uint32_t *numSensors)
{
    lockLab();
    SyncSweepHandle *y = (SyncSweepHandle *)lookup(measHandle, H_SYNCSWEEP);
    *numSensors = y ? y->count : 0;
    unlockLab();
    return y ? SAL_ERR_NONE : SAL_ERR_INVALID_HANDLE;
}

EXPORT int salSyncSweepGetSensorNames(void *measHandle, char *names, uint32_t numNames)
{
    lockLab();
    SyncSweepHandle *y = (SyncSweepHandle *)lookup(measHandle, H_SYNCSWEEP);
    int err = !y ? SAL_ERR_INVALID_HANDLE : numNames < y->count ? SAL_ERR_BUFFER_TOO_SMALL : SAL_ERR_NONE;
    for (unsigned i = 0; !err && i < y->count; i++) copyString(names + 64 * i, 64, y->sweeps[i].connection->sensor->name);
    unlockLab();
    return err;
}

EXPORT int salSyncSweepGetSensorHandles(void *measHandle, void **sensorHandles, uint32_t numHandles)
{
    lockLab();
    SyncSweepHandle *y = (SyncSweepHandle *)lookup(measHandle, H_SYNCSWEEP);
    int err = !y ? SAL_ERR_INVALID_HANDLE : numHandles < y->count ? SAL_ERR_BUFFER_TOO_SMALL : SAL_ERR_NONE;
    for (unsigned i = 0; !err && i < y->count; i++) sensorHandles[i] = y->sweeps[i].connection;
    unlockLab();
    return err;
}

/* Starts every sensor's sweep at the same sensor time (now plus sweepStartDelay when none is given). */
EXPORT int salSyncSweepStart(void *measHandle, uint32_t startSec, uint32_t startNSec)
{
    lockLab();
    SyncSweepHandle *y = (SyncSweepHandle *)lookup(measHandle, H_SYNCSWEEP);
    int err = !y ? SAL_ERR_INVALID_HANDLE : y->sweeps[0].started ? SAL_ERR_PARAMETER : SAL_ERR_NONE;
    if (!err) {
        uint64_t start = startSec ? (uint64_t)startSec * 1000000000u + startNSec
                                  : clockNs() + (uint64_t)llround(y->sweeps[0].sync.sweepStartDelay * 1e9);
        for (unsigned i = 0; i < y->count; i++) startSweepThread(&y->sweeps[i], start);
    }
    unlockLab();
    return err;
}

/* ---- IQ time data ---- */
typedef struct { double sampleRate, squelchLevel; int squelchState; } AudioParms;
typedef struct { int ifMagTriggerEnabled, useLearnEnv, triggerSlope; float userTriggerLevel; double ifSearchTimeout, triggerHoldoff; } IfTrigParms;
typedef struct {
    void *userWorkspace; double centerFrequency, sampleRate; uint32_t triggerTimeSecs, triggerTimeNSecs, numTransferSamples;
    uint64_t numSamples; int dataType, demodulation; AudioParms audioParms; IfTrigParms ifTrigParms; uint32_t reserved;
    FlowControl flowControl;        /* salRequestTimeData3 only */
} TimeDataParms;
typedef struct {
    void *sensorHandle, *measHandle, *userWorkspace; uint32_t sequenceNumber, numSamples; int dataType;
    double scaleToVolts, centerFrequency, sampleRate; uint32_t timestampSeconds, timestampNSeconds;
    int triggerSlope; uint32_t stateEventIndicator; int error;
} TimeData;
typedef int (*TimeDataCallback)(TimeData *header, void *data);

enum { DATA_COMPLEX16, DATA_COMPLEX32, DATA_COMPLEX_FLOAT32, DATA_REAL_INT16 };
enum { DEMOD_NONE, DEMOD_AM, DEMOD_FM };
enum { SLOPE_RISING = 1, SLOPE_FALLING, SLOPE_EITHER };
enum { STATE_LAST_BLOCK = 0x1, STATE_SAMPLE_LOSS = 0x2 };
#define FULL_SCALE_VOLTS 1.0
#define MAX_QUEUED_BLOCKS 64
/* the IF magnitude detector confirms a falling edge after 10 of its 20 kHz samples below the level */
#define FALLING_EDGE_NS 500000u

static unsigned bytesPerSample(int dataType)
{
    return dataType == DATA_COMPLEX16 ? 4 : dataType == DATA_REAL_INT16 ? 2 : 8;
}

static double noiseVolts(const Sensor *s)
{
    return sqrt(pow(10.0, s->model->noise / 10.0) / 1000.0 * 50.0);
}

/* One IQ sample, in volts, of the signal model at a centre frequency and span at a time (seconds):
 * each emitter in the span is a tone at its offset, keyed by its pulse, over the noise floor. With the
 * test-signal antenna the sensor's own calibrator tone stands 100 kHz above the centre. */
static void iqSample(const Sensor *s, const Location *at, double cf, double span, int antenna, double t, uint32_t *seed, double *i, double *q)
{
    double n = noiseVolts(s) * 1.7320508;
    *i = n * ((geoRandom(seed) % 20001) / 10000.0 - 1.0);
    *q = n * ((geoRandom(seed) % 20001) / 10000.0 - 1.0);
    if (antenna == ANT_TESTSIGNAL) {
        *i += 0.01 * cos(2 * M_PI * 1e5 * fmod(t, 1.0));
        *q += 0.01 * sin(2 * M_PI * 1e5 * fmod(t, 1.0));
        return;
    }
    for (unsigned k = 0; k < numEmitters; k++) {
        const Emitter *e = &emitters[k];
        if (emitterSilent(e, cf, span, t)) continue;
        double d = fmax(distanceMeters(e->latitude, e->longitude, at->latitude, at->longitude), 1.0);
        double volts = sqrt(2 * pow(10.0, (e->power - 20 * log10(d) - 20 * log10(e->freq) + 147.55) / 10.0) / 1000.0 * 50.0);
        double phase = 2 * M_PI * fmod((e->freq - cf) * fmod(t, 1000.0), 1.0);
        *i += volts * cos(phase);
        *q += volts * sin(phase);
    }
}

/* The first edge after `from` (seconds) where the level crosses `level` with the slope asked for, within
 * `limit` seconds; the signal model changes only on half seconds. Returns the edge time, or -1. */
static double findEdge(const Sensor *s, const Location *at, double cf, double span, double from, double limit, double level, int slope, int *fired)
{
    for (double t = ceil(from * 2) / 2; t <= from + limit; t += 0.5) {
        double before = signalLevel(s, at, cf, span, t - 1e-4), after = signalLevel(s, at, cf, span, t + 1e-4);
        int rising = before < level && after >= level, falling = before >= level && after < level;
        if ((rising && slope != SLOPE_FALLING) || (falling && slope != SLOPE_RISING)) {
            *fired = rising ? SLOPE_RISING : SLOPE_FALLING;
            return t;
        }
    }
    return -1;
}

typedef struct QueuedBlock { struct QueuedBlock *next; TimeData header; unsigned char data[]; } QueuedBlock;

typedef struct {
    Handle h;
    SensorHandle *connection;
    TimeDataParms parms;
    TimeDataCallback callback;
    pthread_t thread;
    int stop, lockedFft;
    QueuedBlock *head, *tail;
    unsigned queued;
} TimeDataHandle;

static void releaseFft(TimeDataHandle *m)
{
    Sensor *s = m->connection->sensor;
    if (m->lockedFft && s->lockType[RES_FFT] == LOCK_EXCLUSIVE && s->lockSession[RES_FFT] == m->connection->session
        && --s->lockCount[RES_FFT] == 0)
        s->lockType[RES_FFT] = LOCK_NONE;
    m->lockedFft = 0;
}

/* Fills one block from startSeconds on: IQ in the data type asked for, or FM/AM audio that the sensor
 * demodulates. */
static double fillBlock(TimeDataHandle *m, const Location *at, double startSeconds, double rate, uint32_t n, void *out, uint32_t *seed)
{
    const TimeDataParms *p = &m->parms;
    const Sensor *s = m->connection->sensor;
    double scale = p->dataType == DATA_COMPLEX_FLOAT32 ? 1.0 : FULL_SCALE_VOLTS / (p->dataType == DATA_COMPLEX32 ? 2147483647.0 : 32767.0);
    for (uint32_t k = 0; k < n; k++) {
        double t = startSeconds + k / rate, i, q;
        iqSample(s, at, p->centerFrequency, p->sampleRate, s->tuner.antenna, t, seed, &i, &q);
        if (p->dataType == DATA_REAL_INT16) {
            double i2, q2, a;
            iqSample(s, at, p->centerFrequency, p->sampleRate, s->tuner.antenna, t + 1 / p->sampleRate, seed, &i2, &q2);
            a = p->demodulation == DEMOD_AM ? (hypot(i, q) / FULL_SCALE_VOLTS) : atan2(i * q2 - q * i2, i * i2 + q * q2) / M_PI;
            ((int16_t *)out)[k] = (int16_t)fmax(-32767, fmin(32767, a * 32767));
        } else if (p->dataType == DATA_COMPLEX_FLOAT32) {
            ((float *)out)[2 * k] = (float)i;
            ((float *)out)[2 * k + 1] = (float)q;
        } else if (p->dataType == DATA_COMPLEX32) {
            ((int32_t *)out)[2 * k] = (int32_t)lrint(fmax(-2147483647.0, fmin(2147483647.0, i / scale)));
            ((int32_t *)out)[2 * k + 1] = (int32_t)lrint(fmax(-2147483647.0, fmin(2147483647.0, q / scale)));
        } else {
            ((int16_t *)out)[2 * k] = (int16_t)lrint(fmax(-32767, fmin(32767, i / scale)));
            ((int16_t *)out)[2 * k + 1] = (int16_t)lrint(fmax(-32767, fmin(32767, q / scale)));
        }
    }
    return p->dataType == DATA_REAL_INT16 ? 1.0 / 32767 : scale;
}

static void deliverBlock(TimeDataHandle *m, TimeData *h, QueuedBlock *b)
{
    m->connection->sensor->bytesSent += (uint64_t)h->numSamples * bytesPerSample(h->dataType);
    m->connection->sensor->blocksSent++;
    if (m->callback) {
        m->callback(h, b->data);
        free(b);
        return;
    }
    while (!m->stop && m->queued >= MAX_QUEUED_BLOCKS)       /* a slow poller holds the sensor back */
        waitUntil(&m->stop, clockNs() + 5000000);
    b->header = *h;
    b->next = NULL;
    if (m->tail) m->tail->next = b; else m->head = b;
    m->tail = b;
    m->queued++;
}

static void *runTimeData(void *arg)
{
    TimeDataHandle *m = arg;
    const TimeDataParms *p = &m->parms;
    Sensor *s = m->connection->sensor;
    uint32_t seed = (uint32_t)(uintptr_t)m, sequence = 0;
    int slope = 0, err = SAL_ERR_NONE;
    lockLab();
    Location at;
    salGetAbsoluteLocation(&s->location, &at);
    int demod = p->demodulation != DEMOD_NONE && p->dataType == DATA_REAL_INT16;
    double rate = demod ? p->audioParms.sampleRate : p->sampleRate;
    uint64_t start = p->triggerTimeSecs ? (uint64_t)p->triggerTimeSecs * 1000000000u + p->triggerTimeNSecs : clockNs();
    if (p->ifTrigParms.ifMagTriggerEnabled) {
        double now = clockNs() / 1e9, timeout = p->ifTrigParms.ifSearchTimeout;
        double edge = findEdge(s, &at, p->centerFrequency, p->sampleRate, now, timeout > 0 ? timeout : 2.0,
                               p->ifTrigParms.userTriggerLevel, p->ifTrigParms.triggerSlope, &slope);
        if (edge < 0) {
            /* no crossing: the sensor searches until the timeout, or without end for a timeout of 0 */
            waitUntil(&m->stop, timeout > 0 ? (uint64_t)((now + timeout) * 1e9) : UINT64_MAX);
            err = SAL_ERR_TIMEOUT;
        } else {
            start = (uint64_t)(edge * 2) * 500000000u + (slope == SLOPE_FALLING ? FALLING_EDGE_NS : 0)
                    + (uint64_t)llround(p->ifTrigParms.triggerHoldoff * 1e9);
        }
    }
    uint32_t transfer = p->numTransferSamples ? p->numTransferSamples : 4096;
    for (uint64_t done = 0; !m->stop && (err || p->numSamples == 0 || done < p->numSamples); ) {
        uint32_t n = err ? 0 : (uint32_t)(p->numSamples && p->numSamples - done < transfer ? p->numSamples - done : transfer);
        uint64_t at0 = start + (uint64_t)llround(done * 1e9 / rate);
        waitUntil(&m->stop, start + (uint64_t)llround((done + n) * 1e9 / rate));
        if (m->stop) break;
        QueuedBlock *b = malloc(sizeof *b + (size_t)n * bytesPerSample(p->dataType) + 1);
        TimeData h = { &m->connection->h, m, p->userWorkspace, sequence++, n, p->dataType, 0, p->centerFrequency, rate,
                       (uint32_t)(at0 / 1000000000u), (uint32_t)(at0 % 1000000000u), slope, 0, err };
        /* the signal model repeats every 1000 s: counting from the last such mark keeps sample times exact */
        h.scaleToVolts = fillBlock(m, &at, start % 1000000000000u / 1e9 + done / rate, rate, n, b->data, &seed);
        done += n;
        if (err || (p->numSamples && done >= p->numSamples)) h.stateEventIndicator |= STATE_LAST_BLOCK;
        deliverBlock(m, &h, b);
        if (err) break;
    }
    unlockLab();
    return NULL;
}

static void destroyTimeData(Handle *h)
{
    TimeDataHandle *m = (TimeDataHandle *)h;
    stopThread(m->thread, &m->stop);
    releaseFft(m);
    while (m->head) {
        QueuedBlock *b = m->head;
        m->head = b->next;
        free(b);
    }
}

static int requestTimeData(void **measHandle, void *sensorHandle, const TimeDataParms *parms, TimeDataCallback callback)
{
    SensorHandle *c = NULL;
    lockLab();
    *measHandle = NULL;
    int err = sensorOf(sensorHandle, &c);
    if (!err && (parms->sampleRate <= 0 || parms->dataType < DATA_COMPLEX16 || parms->dataType > DATA_REAL_INT16
                 || (parms->dataType == DATA_REAL_INT16 && parms->audioParms.sampleRate <= 0)))
        err = SAL_ERR_PARAMETER;
    if (!err) err = salLockResource(sensorHandle, RES_FFT);
    if (!err) {
        TimeDataHandle *m = newHandle(H_TIMEDATA, sizeof(TimeDataHandle));
        m->h.owner = &c->h;
        m->h.destroy = destroyTimeData;
        m->connection = c;
        m->parms = *parms;
        m->callback = callback;
        m->lockedFft = 1;
        pthread_create(&m->thread, NULL, runTimeData, m);
        *measHandle = m;
    }
    unlockLab();
    return err;
}

EXPORT int salRequestTimeData2(void **measHandle, void *sensorHandle, const TimeDataParms *parms, TimeDataCallback callback)
{
    TimeDataParms p = { 0 };
    memcpy(&p, parms, offsetof(TimeDataParms, flowControl));
    return requestTimeData(measHandle, sensorHandle, &p, callback);
}

EXPORT int salRequestTimeData3(void **measHandle, void *sensorHandle, const TimeDataParms *parms, TimeDataCallback callback)
{
    return requestTimeData(measHandle, sensorHandle, parms, callback);
}

EXPORT int salGetTimeData(void *measHandle, TimeData *header, void *data, uint32_t dataBytes)
{
    lockLab();
    TimeDataHandle *m = (TimeDataHandle *)lookup(measHandle, H_TIMEDATA);
    int err = !m ? SAL_ERR_INVALID_HANDLE : !m->head ? SAL_ERR_NO_DATA_AVAILABLE
              : (uint64_t)m->head->header.numSamples * bytesPerSample(m->head->header.dataType) > dataBytes ? SAL_ERR_BUFFER_TOO_SMALL : SAL_ERR_NONE;
    memset(header, 0, sizeof *header);
    if (!err) {
        QueuedBlock *b = m->head;
        *header = b->header;
        memcpy(data, b->data, (size_t)b->header.numSamples * bytesPerSample(b->header.dataType));
        m->head = b->next;
        if (!m->head) m->tail = NULL;
        m->queued--;
        free(b);
    }
    unlockLab();
    return err;
}

/* ---- IQ streams ---- */
typedef struct {
    uint32_t numSamples; double sampleRate, centerFrequency, attenuation; int preamp, antenna, iqMode, dataType;
    double maxBufferSeconds; int maxBufferAction;
} IqParameters;
typedef struct { int id; } IqArg;
typedef struct {
    void *userWorkspace; uint32_t sequenceNumber, numSamples; int dataType; double scaleToVolts;
    uint32_t timestampSec, timestampNsec, stateEventIndicator; void *pSamples;
} IqDataHeader;
typedef int (*IqCallback)(IqDataHeader *header);

typedef struct {
    Handle h;
    SensorHandle *connection;
    IqCallback callback;
    void *userWorkspace;
    IqParameters parms;
    void *data;                     /* the time data request, owned by the stream, that feeds it once it starts */
} IqStreamHandle;

static int streamBlock(TimeData *h, void *samples)
{
    IqStreamHandle *st = h->userWorkspace;
    IqDataHeader d = { st->userWorkspace, h->sequenceNumber, h->numSamples, h->dataType, h->scaleToVolts,
                       h->timestampSeconds, h->timestampNSeconds, h->stateEventIndicator, samples };
    return st->callback ? st->callback(&d) : 0;
}

EXPORT int salIqOpenDataStream(void **streamHandle, void *sensorHandle, int protocol, IqCallback callback, void *userWorkspace)
{
    SensorHandle *c = NULL;
    lockLab();
    *streamHandle = NULL;
    int err = sensorOf(sensorHandle, &c);
    if (!err && protocol != 0) err = SAL_ERR_PARAMETER;
    if (!err) {
        IqStreamHandle *st = newHandle(H_IQSTREAM, sizeof(IqStreamHandle));
        st->h.owner = &c->h;
        st->connection = c;
        st->callback = callback;
        st->userWorkspace = userWorkspace;
        *streamHandle = st;
    }
    unlockLab();
    return err;
}

EXPORT int salIqSetParameters(void *streamHandle, const IqParameters *parms)
{
    lockLab();
    IqStreamHandle *st = (IqStreamHandle *)lookup(streamHandle, H_IQSTREAM);
    int err = !st ? SAL_ERR_INVALID_HANDLE : parms->sampleRate <= 0 || parms->dataType == DATA_REAL_INT16 ? SAL_ERR_PARAMETER : SAL_ERR_NONE;
    if (!err) st->parms = *parms;
    unlockLab();
    return err;
}

/* Streams blocks of IQ from the sensor until the stream is closed or numSamples (0: without end) is reached. */
EXPORT int salIqStart(void *streamHandle, const IqArg *arg)
{
    (void)arg;
    void *meas = NULL;
    lockLab();
    IqStreamHandle *st = (IqStreamHandle *)lookup(streamHandle, H_IQSTREAM);
    int err = !st ? SAL_ERR_INVALID_HANDLE : st->parms.sampleRate <= 0 || st->data ? SAL_ERR_PARAMETER : SAL_ERR_NONE;
    if (!err) {
        Sensor *s = st->connection->sensor;
        TunerParms t = { st->parms.centerFrequency, s->tuner.sampleRate, st->parms.attenuation, 0, st->parms.antenna, st->parms.preamp };
        s->tuner = effectiveTuner(s, t);
        TimeDataParms p = { st, st->parms.centerFrequency, st->parms.sampleRate, 0, 0, 4096, st->parms.numSamples, st->parms.dataType };
        err = requestTimeData(&meas, st->connection, &p, streamBlock);
        st->data = meas;
        if (meas) ((Handle *)meas)->owner = &st->h;
    }
    unlockLab();
    return err;
}

EXPORT int salIqCloseDataStream(void *streamHandle)
{
    return lookup(streamHandle, H_IQSTREAM) ? salClose(streamHandle) : SAL_ERR_INVALID_HANDLE;
}

/* ---- FFT timestamp refinement ---- */
typedef struct {
    uint32_t timestampSec, timestampNSec, numSamples, edgeSelect;
    double centerFrequency, sampleRate, triggerLevel, lowSignalTime, retrySpan;
} FftTimestampParam;
typedef struct { uint32_t timestampSec, timestampNSec; int edgeDetected; double peak; uint32_t firstPoint, lastPoint; } FftTimestampResult;
#define EDGE_RISING 0x40
#define EDGE_FALLING 0x80

/* Searches the signal within retrySpan of the given time for the edge asked for (either when none is
 * selected) after lowSignalTime below the level, and refines the timestamp to it; the points over the
 * level are those of numSamples samples from the refined time. */
EXPORT int salRefineFftTimestamp(void *sensorHandle, const FftTimestampParam *p, FftTimestampResult *r)
{
    SensorHandle *c = NULL;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    memset(r, 0, sizeof *r);
    if (!err && (p->sampleRate <= 0 || p->numSamples == 0)) err = SAL_ERR_PARAMETER;
    if (!err) {
        const Sensor *s = c->sensor;
        Location at;
        salGetAbsoluteLocation(&s->location, &at);
        /* the signal model repeats every two seconds: times count from an even second before the span searched */
        uint32_t base = (p->timestampSec - (uint32_t)ceil(fmax(p->retrySpan, 0))) & ~1u;
        double t0 = p->timestampSec - base + p->timestampNSec / 1e9, from = t0 - p->retrySpan, t = t0;
        int slope = p->edgeSelect & EDGE_RISING ? SLOPE_RISING : p->edgeSelect & EDGE_FALLING ? SLOPE_FALLING : SLOPE_EITHER, fired;
        for (double edge; (edge = findEdge(s, &at, p->centerFrequency, p->sampleRate, from, t0 + p->retrySpan - from, p->triggerLevel, slope, &fired)) >= 0; from = edge + 0.25) {
            if (fired == SLOPE_RISING && signalLevel(s, &at, p->centerFrequency, p->sampleRate, edge - p->lowSignalTime) >= p->triggerLevel) continue;
            t = edge;
            r->edgeDetected = 1;
            break;
        }
        r->timestampSec = base + (uint32_t)floor(t);
        r->timestampNSec = (uint32_t)llround((t - floor(t)) * 1e9) % 1000000000u;
        r->peak = -1000;
        for (uint32_t k = 0, over = 0; k < p->numSamples; k++) {
            double level = signalLevel(s, &at, p->centerFrequency, p->sampleRate, t + k / p->sampleRate);
            r->peak = fmax(r->peak, level);
            if (level >= p->triggerLevel) {
                if (!over++) r->firstPoint = k;
                r->lastPoint = k;
            }
        }
    }
    unlockLab();
    return err;
}
