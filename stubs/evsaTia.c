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
typedef struct { int eventType, eventValue; char message[256]; } SensorEvent;
typedef void (*EventCallback)(SensorEvent *event, void *workspace);

enum { ANT_TESTSIGNAL, ANT_1, ANT_2, ANT_AUTO };
enum { RES_SENSOR, RES_TUNER, RES_FFT, NUM_RESOURCES };
enum { LOCK_NONE, LOCK_EXCLUSIVE };

/* ---- the lab ---- */
typedef struct {
    char name[64];
    double minFreq, maxFreq, noise;
    int fftMax, dma, preamp, gps;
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

static pthread_mutex_t salLock = PTHREAD_MUTEX_INITIALIZER;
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
            m->preamp = (int)labNumber(line, "preamp", 0);
            m->gps = (int)labNumber(line, "gps", 0);
            m->noise = labNumber(line, "noise", -110);
        } else if (!strcmp(word, "sms") && numSms < 4) {
            copyString(smsHosts[numSms], 64, name);
            if (numSms++ == 0) {
                copyString(smsAddressHost, sizeof smsAddressHost, name);
                smsAddressPort = (unsigned short)labNumber(line, "port", 0);
                copyString(smsAddressDirectory, sizeof smsAddressDirectory, labValue(line, "directory", value, sizeof value));
            }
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
            s->tuner.sampleRate = 28e6;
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

static void lockLab(void)
{
    pthread_once(&labOnce, loadLab);
    pthread_mutex_lock(&salLock);
}

static void unlockLab(void)
{
    pthread_mutex_unlock(&salLock);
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
 * that waits for a measurement's thread. A sensor connection closes its measurements first. */
static void closeHandle(Handle *h)
{
    if (h->type == H_SENSOR) {
        for (unsigned i = 0; i < sizeof handles / sizeof handles[0]; i++)
            if (handles[i] && handles[i]->owner == h) closeHandle(handles[i]);
        releaseLocks((SensorHandle *)h);
    }
    dropHandle(h);
    if (h->destroy) h->destroy(h);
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
    SensorHandle *c;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *version = err ? 0 : c->sensor->serverMajor << 16 | c->sensor->serverMinor;
    unlockLab();
    return err;
}

EXPORT int salSetService(void *sensorHandle, int service)
{
    SensorHandle *c;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    if (!err && (service < 0 || service > 2)) err = SAL_ERR_PARAMETER;
    if (!err) c->service = service;
    unlockLab();
    return err;
}

EXPORT int salGetSensorTime(void *sensorHandle, TimeInfo *time)
{
    SensorHandle *c;
    lockLab();
    int err = sensorOf(sensorHandle, &c);
    *time = sensorClock();
    unlockLab();
    return err;
}
