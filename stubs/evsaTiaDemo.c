/*
 * evsaTiaDemo.c - stand-in for the evsaTiaDemo native library that src/EvsaTiaDemo/EvsaTiaDemoLib.cs
 * loads as evsaTiaDemo_x64.dll: FM discrimination and decimation, AM/FM demodulation to 16-bit audio,
 * an FFT with magnitudes and a loopback TCP server socket, done for real, and a plain stand-in for the
 * sound device (queued blocks drain at the sample rate; full buffers and underruns are counted).
 */
#include <arpa/inet.h>
#include <errno.h>
#include <math.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include <fcntl.h>
#include <poll.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- FM discrimination and demodulation ---- */
static int fmDecimations;
static float fmPrevI = 1, fmPrevQ;

static int log2Ratio(double ratio)
{
    int n = 0;
    if (ratio < 1 || ratio != floor(ratio)) return -1;
    for (long r = (long)ratio; r > 1; r >>= 1, n++)
        if (r & 1) return -1;
    return n;
}

EXPORT int fmDemodInit(int iqDataSampleRate, int audioSampleRate)
{
    fmDecimations = audioSampleRate > 0 ? log2Ratio((double)iqDataSampleRate / audioSampleRate) : -1;
    fmPrevI = 1;
    fmPrevQ = 0;
    return fmDecimations;
}

/* The phase step of each interleaved IQ sample from the one before, in radians, from nSamples samples. */
static void discriminate(int nSamples, const float *iq, float *out, float *prevI, float *prevQ)
{
    for (int i = 0; i < nSamples; i++) {
        float I = iq[2 * i], Q = iq[2 * i + 1];
        out[i] = atan2f(*prevI * Q - *prevQ * I, *prevI * I + *prevQ * Q);
        *prevI = I;
        *prevQ = Q;
    }
}

/* Averages each run of 2^decimations values into one; returns the number of values out. */
static int decimate(float *data, int n, int decimations)
{
    int step = 1 << decimations, out = n / step;
    for (int i = 0; i < out; i++) {
        float sum = 0;
        for (int j = 0; j < step; j++) sum += data[i * step + j];
        data[i] = sum / step;
    }
    return out;
}

EXPORT float fmDemod(int nSamples, const float *iqDataIn, float *audioDataOut)
{
    float peak = 0;
    if (fmDecimations < 0) return 0;
    discriminate(nSamples, iqDataIn, audioDataOut, &fmPrevI, &fmPrevQ);
    int n = decimate(audioDataOut, nSamples, fmDecimations);
    for (int i = 0; i < n; i++) peak = fmaxf(peak, fabsf(audioDataOut[i]));
    return peak;
}

enum { DEMOD_NONE, DEMOD_AM, DEMOD_FM };   /* the values of EvsaTiaLib.Demodulation */
static int demodDecimations, demodType = -1;
static float demodPrevI = 1, demodPrevQ;

EXPORT int demodInit(int numDecimations, int type)
{
    if (numDecimations < 0 || numDecimations > 16 || (type != DEMOD_AM && type != DEMOD_FM)) return -1;
    demodDecimations = numDecimations;
    demodType = type;
    demodPrevI = 1;
    demodPrevQ = 0;
    return 0;
}

/* AM gives the envelope's swing about its mean, FM the phase step; both as 16-bit audio. */
EXPORT float demod(int nSamples, const float *iqDataIn, short *audioDataOut)
{
    if (demodType < 0 || nSamples <= 0) return 0;
    float *work = malloc(sizeof(float) * nSamples), peak = 0, mean = 0, scale;
    if (demodType == DEMOD_FM) {
        discriminate(nSamples, iqDataIn, work, &demodPrevI, &demodPrevQ);
        scale = 32767.0f / (float)M_PI;
    } else {
        for (int i = 0; i < nSamples; i++) mean += work[i] = hypotf(iqDataIn[2 * i], iqDataIn[2 * i + 1]);
        mean /= nSamples;
        for (int i = 0; i < nSamples; i++) work[i] -= mean;
        scale = mean > 0 ? 16384.0f / mean : 0;
    }
    int n = decimate(work, nSamples, demodDecimations);
    for (int i = 0; i < n; i++) {
        float v = fmaxf(-32767.0f, fminf(32767.0f, work[i] * scale));
        audioDataOut[i] = (short)lrintf(v);
        peak = fmaxf(peak, fabsf(v));
    }
    free(work);
    return peak;
}

/* ---- FFT ---- */
EXPORT void doFFTandMagnitude(const float *dataIn, double scalar, float *dataOut, long numComplexPairs)
{
    long n = numComplexPairs;
    if (n < 1 || (n & (n - 1))) return;
    double *re = malloc(sizeof(double) * n), *im = malloc(sizeof(double) * n);
    for (long i = 0, j = 0; i < n; i++) {          /* bit-reversed order */
        re[j] = dataIn[2 * i];
        im[j] = dataIn[2 * i + 1];
        long bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j |= bit;
    }
    for (long len = 2; len <= n; len <<= 1) {
        double angle = -2 * M_PI / len;
        for (long i = 0; i < n; i += len)
            for (long k = 0; k < len / 2; k++) {
                double wr = cos(angle * k), wi = sin(angle * k);
                long a = i + k, b = a + len / 2;
                double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                re[b] = re[a] - tr; im[b] = im[a] - ti;
                re[a] += tr; im[a] += ti;
            }
    }
    for (long i = 0; i < n; i++) dataOut[i] = (float)(hypot(re[i], im[i]) * scalar);
    free(re);
    free(im);
}

/* ---- the sound device stand-in ---- */
enum { WAVE_BUFFER_NOT_READY = -999, WAVE_BLOCKSIZE_MISMATCH = -2, WAVE_NOT_OPEN = -1 };
static int waveOpen, waveBlockSize, waveBuffers, waveQueued, wavePauses;
static double waveBlockSeconds, waveHeadStarted;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Plays the queued blocks up to now, one block each block time; the device running dry is a pause. */
static void waveDrain(void)
{
    double t = now();
    while (waveQueued > 0 && t - waveHeadStarted >= waveBlockSeconds) {
        waveHeadStarted += waveBlockSeconds;
        if (--waveQueued == 0) wavePauses++;
    }
}

EXPORT int waveAudioOpen(double sampleRate, int numSamplesPerBlock, int numWaveOutBuffers)
{
    if (sampleRate <= 0 || numSamplesPerBlock <= 0 || numWaveOutBuffers <= 0) return WAVE_NOT_OPEN;
    waveOpen = 1;
    waveBlockSize = numSamplesPerBlock;
    waveBuffers = numWaveOutBuffers;
    waveBlockSeconds = numSamplesPerBlock / sampleRate;
    waveQueued = wavePauses = 0;
    return 0;
}

EXPORT int waveAudioClose(void)
{
    if (!waveOpen) return WAVE_NOT_OPEN;
    waveOpen = 0;
    waveQueued = 0;
    return 0;
}

EXPORT int waveAudioWrite(int numSamples, const short *data)
{
    (void)data;
    if (!waveOpen) return WAVE_NOT_OPEN;
    if (numSamples != waveBlockSize) return WAVE_BLOCKSIZE_MISMATCH;
    waveDrain();
    if (waveQueued == waveBuffers) return WAVE_BUFFER_NOT_READY;
    if (waveQueued++ == 0) waveHeadStarted = now();
    return 0;
}

EXPORT int waveAudioBufferStatus(float *utilization, int *numPauses)
{
    if (!waveOpen) { *utilization = 0; *numPauses = 0; return WAVE_NOT_OPEN; }
    waveDrain();
    *utilization = (float)waveQueued / waveBuffers;
    *numPauses = wavePauses;
    return 0;
}

/* ---- loopback server socket ---- */
typedef void (*ClientCallback)(void);
#define MAX_CLIENTS 8
#define SERVER_BUFFER_MAX_LENGTH 512
static int listenFd = -1, clientFds[MAX_CLIENTS], numClients;
static ClientCallback clientAdded, clientData, clientDropped;

/* serverName gives the port: "5025" or "host:5025"; the socket listens on loopback only. */
EXPORT int serverSocketOpen(const char *serverName, ClientCallback added, ClientCallback data, ClientCallback dropped)
{
    const char *colon = strrchr(serverName, ':');
    int port = atoi(colon ? colon + 1 : serverName), one = 1;
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    if (port <= 0 || port > 65535 || listenFd >= 0) return -1;
    listenFd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(listenFd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(listenFd, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(listenFd, MAX_CLIENTS) < 0) {
        int e = -errno;
        close(listenFd);
        listenFd = -1;
        return e;
    }
    fcntl(listenFd, F_SETFL, O_NONBLOCK);
    clientAdded = added;
    clientData = data;
    clientDropped = dropped;
    numClients = 0;
    return 0;
}

/* Accepts a new client, notices data waiting and clients that left; returns the number of clients. */
EXPORT int serverSocketCheck(void)
{
    if (listenFd < 0) return -1;
    int fd = accept(listenFd, NULL, NULL);
    if (fd >= 0 && numClients < MAX_CLIENTS) {
        clientFds[numClients++] = fd;
        if (clientAdded) clientAdded();
    } else if (fd >= 0) {
        close(fd);
    }
    for (int i = 0; i < numClients; i++) {
        struct pollfd p = { clientFds[i], POLLIN, 0 };
        char c;
        if (poll(&p, 1, 0) <= 0) continue;
        if (recv(clientFds[i], &c, 1, MSG_PEEK) > 0) {
            if (clientData) clientData();
        } else {
            close(clientFds[i]);
            clientFds[i--] = clientFds[--numClients];
            if (clientDropped) clientDropped();
        }
    }
    return numClients;
}

/* Reads up to bufferSize bytes (SERVER_BUFFER_MAX_LENGTH at most) that a client sent. */
EXPORT int serverSocketGetData(int bufferSize, int *numBytesReturned, char *buffer)
{
    *numBytesReturned = 0;
    if (listenFd < 0) return -1;
    if (bufferSize > SERVER_BUFFER_MAX_LENGTH) bufferSize = SERVER_BUFFER_MAX_LENGTH;
    for (int i = 0; i < numClients; i++) {
        long n = recv(clientFds[i], buffer, (size_t)bufferSize, MSG_DONTWAIT);
        if (n > 0) {
            *numBytesReturned = (int)n;
            break;
        }
    }
    return 0;
}
