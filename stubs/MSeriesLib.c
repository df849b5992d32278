/*
 * Stand-in for MSeriesLib.dll, the M-Series device's native control library, which can't be had
 * here. It is not the device or its driver: it holds one attached device in memory, so that the
 * program starts and every job runs on a Windows machine with no M-Series device or driver.
 * It exports only the functions that src/MSeriesDLLWrapper.cs binds and the program calls.
 * Every call returns 0 for success.
 *
 * Build: x86_64-w64-mingw32-gcc -shared -o src/bin/Debug/net48/MSeriesLib.dll stubs/MSeriesLib.c
 */
#define EXPORT __declspec(dllexport) int __stdcall

typedef void(__stdcall *NotificationCallback)(unsigned int notification, unsigned int arg);

enum {
    DEVICE_HANDLE = 1,
    NOTIFY_STATE_CHANGED = 1,
    NOTIFY_AUDIO_ENGINE_ERROR = 4,            /* arg carries the error code */
    USB_CONTROLLER_ERROR = 0x00030000,        /* class 3: buffer size too low for this system */
    DIAGNOSTIC_DPC_STEPS = 3,                 /* (3 - 1) * 125 usec of DPC latency */
    DIAGNOSTIC_ISO_LATENCY = 300,             /* usec */
    LATENCY_USEC = (DIAGNOSTIC_DPC_STEPS - 1) * 125 + DIAGNOSTIC_ISO_LATENCY
};

static NotificationCallback callback;
static unsigned int sampleRate = 48000;
static unsigned int hostBufferSize = 128;
static unsigned int lowLatencyOffsets = 1;    /* 0 means the lowest latency offsets are in use */
static unsigned int waveSRC = 1;

static void notify(unsigned int notification, unsigned int arg)
{
    if (callback) callback(notification, arg);
}

/* Writes text into one of the caller's 32-byte buffers. */
static void copyText(char *buffer, const char *text)
{
    int i = 0;
    for (; text[i] && i < 31; i++) buffer[i] = text[i];
    buffer[i] = 0;
}

EXPORT MSeriesInit(void) { return 0; }

EXPORT MSeriesFree(void) { return 0; }

EXPORT RegisterGUINotificationCallback(NotificationCallback func)
{
    callback = func;
    return 0;
}

EXPORT MSeriesGetDevice(unsigned int n, unsigned int *devRef)
{
    if (n != 0) return -1;
    *devRef = DEVICE_HANDLE;
    return 0;
}

EXPORT MSeriesGetDeviceInfo(unsigned int devRef, char *firmwareVersion, char *serialNumber, char *deviceName)
{
    copyText(firmwareVersion, "1.00");
    copyText(serialNumber, "STANDIN-0001");
    copyText(deviceName, "M-Series stand-in");
    return 0;
}

EXPORT MSeriesGetDriverVersion(char *version)
{
    copyText(version, "0.0 (stand-in)");
    return 0;
}

EXPORT MSeriesGetCurrentState(unsigned int devRef, unsigned int *rate, unsigned int *bufferSize,
                              unsigned int *xso1x, unsigned int *waveInEnables, unsigned int *waveOutEnables)
{
    *rate = sampleRate;
    *bufferSize = hostBufferSize;
    *xso1x = lowLatencyOffsets;
    *waveInEnables = 0;
    *waveOutEnables = 0;
    return 0;
}

EXPORT MSeriesSetSampleRate(unsigned int devRef, unsigned int rate)
{
    /* The smallest host buffer size at 1x, 2x and 4x rates. */
    unsigned int smallest = rate > 96000 ? 64 : rate > 48000 ? 32 : 16;
    sampleRate = rate;
    if (hostBufferSize < smallest) hostBufferSize = smallest;
    notify(NOTIFY_STATE_CHANGED, 0);
    return 0;
}

EXPORT MSeriesSetHostBufferSize(unsigned int devRef, unsigned int bufferSize)
{
    hostBufferSize = bufferSize;
    notify(NOTIFY_STATE_CHANGED, 0);
    /* A buffer that lasts less than the reported latency can't be kept up with. */
    if ((unsigned long long)bufferSize * 1000000 < (unsigned long long)LATENCY_USEC * sampleRate)
        notify(NOTIFY_AUDIO_ENGINE_ERROR, USB_CONTROLLER_ERROR);
    return 0;
}

EXPORT MSeriesEnableLowLatencyMode(unsigned int devRef, int enable)
{
    lowLatencyOffsets = enable ? 0 : 1;
    notify(NOTIFY_STATE_CHANGED, 0);
    return 0;
}

EXPORT MSeriesGetWaveSRCEnabled(unsigned int devRef, unsigned int *outEnabled)
{
    *outEnabled = waveSRC;
    return 0;
}

EXPORT MSeriesSetWaveSRCEnabled(unsigned int devRef, unsigned int isEnabled)
{
    waveSRC = isEnabled;
    notify(NOTIFY_STATE_CHANGED, 0);
    return 0;
}

EXPORT MSeriesGetDiagnostics(unsigned int devRef, int *errorFlags, int *latDpc, int *latIso, int *downstreamUsbState)
{
    *errorFlags = 0;
    *latDpc = DIAGNOSTIC_DPC_STEPS;
    *latIso = DIAGNOSTIC_ISO_LATENCY;
    *downstreamUsbState = 0;
    return 0;
}
