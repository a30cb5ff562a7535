/*
 * Stand-in for Windows (kernel32, user32, hid, setupapi), the FWFilterUsb filter driver and the
 * wheels, so that FWLogBeta's own Windows code runs unchanged under Mono on Linux. It is not a
 * driver and talks to no device:
 * - the attached HID devices are the lines of the text file named by FWSTUB_DEVICES, read afresh
 *   at each use: a device interface path, then, for a device the driver filters, its driver key
 *   under HKLM;
 * - every 8-byte report a device receives, and every settings reload the driver is asked for, is
 *   appended as a line to the report log named by FWSTUB_REPORTS;
 * - a window registered for the HID interface class is told of devices that appear in or leave
 *   the device file, with WM_DEVICECHANGE posted through Mono's WinForms.
 * Handles are file descriptors of /dev/null opened by Mono itself, so that Mono accepts them.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_DEVICES 32
#define MAX_NAME 260
#define MAX_HANDLES 1024
#define MAX_WINDOWS 16

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_DEVTYP_DEVICEINTERFACE 5

#define IOCTL_FW_FILTER_USB_REGISTRY_SETTINGS_RELOAD 0x222000
#define IOCTL_FW_FILTER_USB_REGISTRY_HARDWARE_KEYNAME_GET 0x222004
#define CONTROL_DEVICE "\\\\.\\FWFilterUsb"

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001
#define HIDP_STATUS_USAGE_NOT_FOUND 0xC0110004
#define HIDP_STATUS_BUFFER_TOO_SMALL 0xC0110007
#define HIDP_INPUT 0
#define BUTTON_COUNT 16

typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
static const GUID HID_GUID = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

typedef struct { char path[MAX_NAME]; char key[MAX_NAME]; } device_t;
typedef struct { int count; device_t devices[MAX_DEVICES]; } device_list_t;

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved; GUID dbcc_classguid; uint16_t dbcc_name[1]; } DEV_BROADCAST_DEVICEINTERFACE;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct
{
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength, Reserved[17];
    uint16_t NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
typedef struct
{
    uint16_t UsagePage; uint8_t ReportID, IsAlias; uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute; uint32_t Reserved[10];
    uint16_t UsageMin, UsageMax, StringMin, StringMax, DesignatorMin, DesignatorMax, DataIndexMin, DataIndexMax;
} HIDP_BUTTON_CAPS;
typedef struct
{
    uint16_t UsagePage; uint8_t ReportID, IsAlias; uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved; uint16_t BitSize, ReportCount, Reserved2[5];
    uint32_t UnitsExp, Units; int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    uint16_t Usage, Reserved1, StringIndex, Reserved3, DesignatorIndex, Reserved4, DataIndex, Reserved5;
} HIDP_VALUE_CAPS;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static char g_handles[MAX_HANDLES][MAX_NAME];       /* what each open handle stands for */
static char g_speaking_for[MAX_NAME];               /* the device the control device speaks for */
static void *g_windows[MAX_WINDOWS];                /* windows registered for the HID class */
static int g_watching;

/* Mono's embedding API, looked up in the running mono process */
#define MONO(ret, name, ...) ((ret (*)(__VA_ARGS__))dlsym(RTLD_DEFAULT, #name))

static void read_devices(device_list_t *list)
{
    const char *name = getenv("FWSTUB_DEVICES");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[2 * MAX_NAME];

    list->count = 0;
    while (f && list->count < MAX_DEVICES && fgets(line, sizeof line, f))
    {
        device_t *dev = &list->devices[list->count];
        char *key;

        line[strcspn(line, "\r\n")] = 0;
        key = line + strcspn(line, " \t");
        if (*key)
            *key++ = 0;
        key += strspn(key, " \t");
        if (line[0] == 0)
            continue;
        snprintf(dev->path, MAX_NAME, "%s", line);
        snprintf(dev->key, MAX_NAME, "%s", key);
        list->count++;
    }
    if (f)
        fclose(f);
}

static int find_device(device_list_t *list, const char *path)
{
    for (int i = 0; i < list->count; i++)
        if (strcasecmp(list->devices[i].path, path) == 0)
            return i;
    return -1;
}

/* The attached device that the handle was opened on, or NULL */
static device_t *handle_device(HANDLE h, device_list_t *list)
{
    intptr_t fd = (intptr_t)h;
    int i;

    if (fd < 0 || fd >= MAX_HANDLES)
        return NULL;
    read_devices(list);
    i = find_device(list, g_handles[fd]);
    return i < 0 ? NULL : &list->devices[i];
}

static void vid_pid(const char *path, unsigned *vid, unsigned *pid)
{
    const char *v = strcasestr(path, "vid_"), *p = strcasestr(path, "pid_");

    *vid = *pid = 0;
    if (v)
        sscanf(v + 4, "%4x", vid);
    if (p)
        sscanf(p + 4, "%4x", pid);
}

static void report(const char *path, const char *text)
{
    const char *name = getenv("FWSTUB_REPORTS");
    FILE *f = name ? fopen(name, "a") : NULL;
    unsigned vid, pid;

    if (!f)
        return;
    vid_pid(path, &vid, &pid);
    fprintf(f, "VID_%04X&PID_%04X %s\n", vid, pid, text);
    fclose(f);
}

/* Copies an ASCII text with its NUL into a UTF-16 buffer */
static void widen(uint16_t *out, const char *text)
{
    do
        *out++ = (unsigned char)*text;
    while (*text++);
}

static int fail(int error)
{
    errno = error;      /* Mono reads errno as the last Win32 error */
    return 0;
}

/* Opens /dev/null through Mono's own System.IO.MonoIO.Open, so that a FileStream accepts it */
static intptr_t mono_open_null(void)
{
    void *klass = MONO(void *, mono_class_from_name, void *, const char *, const char *)(MONO(void *, mono_get_corlib, void)(), "System.IO", "MonoIO");
    void *desc = MONO(void *, mono_method_desc_new, const char *, int)("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    void *method = MONO(void *, mono_method_desc_search_in_class, void *, void *)(desc, klass);
    void *path = MONO(void *, mono_string_new, void *, const char *)(MONO(void *, mono_domain_get, void)(), "/dev/null");
    int mode = 3, access = 3, share = 3, options = 0, error = 0;      /* Open, ReadWrite, ReadWrite, None */
    void *args[] = { path, &mode, &access, &share, &options, &error };
    void *exc = NULL;
    void *result = MONO(void *, mono_runtime_invoke, void *, void *, void **, void **)(method, NULL, args, &exc);

    MONO(void, mono_method_desc_free, void *)(desc);
    if (exc || !result || error)
        return -1;
    return *(intptr_t *)MONO(void *, mono_object_unbox, void *)(result);
}

/* kernel32 */

HANDLE CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, HANDLE template_file)
{
    device_list_t list;
    intptr_t fd;

    read_devices(&list);
    if (strcmp(name, CONTROL_DEVICE) != 0 && find_device(&list, name) < 0)
    {
        fail(ERROR_FILE_NOT_FOUND);
        return INVALID_HANDLE_VALUE;
    }
    fd = mono_open_null();
    if (fd < 0 || fd >= MAX_HANDLES)
    {
        fail(ERROR_INVALID_HANDLE);
        return INVALID_HANDLE_VALUE;
    }
    snprintf(g_handles[fd], MAX_NAME, "%s", name);
    return (HANDLE)fd;
}

int WriteFile(HANDLE h, const uint8_t *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    device_list_t list;
    device_t *dev = handle_device(h, &list);
    char text[3 * 8 + 1], *end = text;
    int acquire = 1, release = 1;

    if (!dev)
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    if (length != 8)
        return fail(ERROR_INVALID_PARAMETER);
    for (int i = 0; i < 8; i++)
    {
        end += sprintf(end, i ? " %02X" : "%02X", buffer[i]);
        acquire &= buffer[i] == (i ? 0xFF : 0x00);
        release &= buffer[i] == 0x00;
    }
    report(dev->path, text);

    /* 00 FF FF FF FF FF FF FF makes the control device speak for this device; eight zeros end it */
    pthread_mutex_lock(&g_lock);
    if (acquire)
        snprintf(g_speaking_for, MAX_NAME, "%s", dev->path);
    else if (release)
        g_speaking_for[0] = 0;
    pthread_mutex_unlock(&g_lock);

    *written = length;
    return 1;
}

int DeviceIoControl(HANDLE h, uint32_t code, void *in, uint32_t in_size, uint16_t *out, uint32_t out_size, uint32_t *returned, void *overlapped)
{
    device_list_t list;
    device_t *dev;
    char name[2 * MAX_NAME];
    intptr_t fd = (intptr_t)h;
    int i;
    size_t length;

    if (fd < 0 || fd >= MAX_HANDLES || strcmp(g_handles[fd], CONTROL_DEVICE) != 0)
        return fail(ERROR_INVALID_HANDLE);
    read_devices(&list);
    pthread_mutex_lock(&g_lock);
    i = find_device(&list, g_speaking_for);
    pthread_mutex_unlock(&g_lock);
    if (i < 0 || list.devices[i].key[0] == 0)
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    dev = &list.devices[i];

    switch (code)
    {
    case IOCTL_FW_FILTER_USB_REGISTRY_SETTINGS_RELOAD:
        report(dev->path, "reload");
        *returned = 0;
        return 1;

    case IOCTL_FW_FILTER_USB_REGISTRY_HARDWARE_KEYNAME_GET:
        snprintf(name, sizeof name, "\\REGISTRY\\MACHINE\\%s", dev->key);
        length = strlen(name) + 1;
        if (!out || out_size < length * 2)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        widen(out, name);
        *returned = length * 2;
        return 1;

    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t id, uint32_t language, uint16_t *buffer, uint32_t size, void *arguments)
{
    static const struct { uint32_t id; const char *text; } messages[] =
    {
        { ERROR_INVALID_FUNCTION, "Incorrect function." },
        { ERROR_FILE_NOT_FOUND, "The system cannot find the file specified." },
        { ERROR_INVALID_HANDLE, "The handle is invalid." },
        { ERROR_INVALID_PARAMETER, "The parameter is incorrect." },
        { ERROR_INSUFFICIENT_BUFFER, "The data area passed to a system call is too small." },
        { ERROR_NO_MORE_ITEMS, "No more data is available." },
        { ERROR_DEVICE_NOT_CONNECTED, "The device is not connected." },
    };
    char text[128];
    size_t length;

    for (size_t m = 0; m < sizeof messages / sizeof messages[0]; m++)
    {
        if (messages[m].id != id)
            continue;
        length = snprintf(text, sizeof text, "%s\r\n", messages[m].text);
        if (length >= size)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        widen(buffer, text);
        return length;
    }
    return fail(317);   /* ERROR_MR_MID_NOT_FOUND */
}

/* user32: there is no window manager, so no window is minimized, shown or brought to the front */

int IsIconic(void *hwnd) { return 0; }
int ShowWindowAsync(void *hwnd, int show) { return 0; }
int ShowWindow(void *hwnd, int show) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }

/* Posts WM_DEVICECHANGE with the device's DEV_BROADCAST_DEVICEINTERFACE to the window */
static void post_device_change(void *hwnd, uintptr_t event, const char *path)
{
    size_t length = strlen(path) + 1;
    void *thread = MONO(void *, mono_thread_attach, void *)(MONO(void *, mono_get_root_domain, void)());
    void *image = MONO(void *, mono_image_loaded, const char *)("System.Windows.Forms");
    void *klass = image ? MONO(void *, mono_class_from_name, void *, const char *, const char *)(image, "System.Windows.Forms", "XplatUI") : NULL;
    void *desc = MONO(void *, mono_method_desc_new, const char *, int)("System.Windows.Forms.XplatUI:PostMessage(intptr,System.Windows.Forms.Msg,intptr,intptr)", 1);
    void *method = klass ? MONO(void *, mono_method_desc_search_in_class, void *, void *)(desc, klass) : NULL;
    /* The message is read after this returns, so the broadcast is never freed */
    DEV_BROADCAST_DEVICEINTERFACE *broadcast = method ? calloc(1, sizeof *broadcast + 2 * length) : NULL;
    int msg = WM_DEVICECHANGE;
    void *args[] = { &hwnd, &msg, &event, &broadcast }, *exc = NULL;

    if (broadcast)
    {
        broadcast->dbcc_size = sizeof *broadcast + 2 * length;
        broadcast->dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
        broadcast->dbcc_classguid = HID_GUID;
        widen(broadcast->dbcc_name, path);
        MONO(void *, mono_runtime_invoke, void *, void *, void **, void **)(method, NULL, args, &exc);
    }
    MONO(void, mono_method_desc_free, void *)(desc);
    MONO(void, mono_thread_detach, void *)(thread);
}

/* Tells the registered windows of the devices that appear in or leave the device file */
static void *watch_devices(void *unused)
{
    static device_list_t before, now;
    void *windows[MAX_WINDOWS];

    read_devices(&before);
    for (;;)
    {
        usleep(200000);
        read_devices(&now);
        pthread_mutex_lock(&g_lock);
        memcpy(windows, g_windows, sizeof windows);
        pthread_mutex_unlock(&g_lock);

        for (int w = 0; w < MAX_WINDOWS; w++)
        {
            for (int i = 0; windows[w] && i < now.count; i++)
                if (find_device(&before, now.devices[i].path) < 0)
                    post_device_change(windows[w], DBT_DEVICEARRIVAL, now.devices[i].path);
            for (int i = 0; windows[w] && i < before.count; i++)
                if (find_device(&now, before.devices[i].path) < 0)
                    post_device_change(windows[w], DBT_DEVICEREMOVECOMPLETE, before.devices[i].path);
        }
        before = now;
    }
    return NULL;
}

/* A notification handle is the address of its slot: a window's slot for the HID class, or a
   device handle's own record */
void *RegisterDeviceNotificationW(void *hwnd, const DEV_BROADCAST_DEVICEINTERFACE *filter, uint32_t flags)
{
    void *notification = NULL;
    pthread_t thread;

    if (!hwnd || !filter)
    {
        fail(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    if (filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE || memcmp(&filter->dbcc_classguid, &HID_GUID, sizeof HID_GUID) != 0)
        return malloc(1);

    pthread_mutex_lock(&g_lock);
    for (int w = 0; w < MAX_WINDOWS && !notification; w++)
        if (!g_windows[w])
        {
            g_windows[w] = hwnd;
            notification = &g_windows[w];
        }
    if (notification && !g_watching)
        g_watching = pthread_create(&thread, NULL, watch_devices, NULL) == 0;
    pthread_mutex_unlock(&g_lock);
    if (!notification)
        fail(ERROR_INVALID_PARAMETER);
    return notification;
}

int UnregisterDeviceNotification(void *notification)
{
    if (!notification)
        return fail(ERROR_INVALID_HANDLE);
    if ((char *)notification >= (char *)g_windows && (char *)notification < (char *)(g_windows + MAX_WINDOWS))
    {
        pthread_mutex_lock(&g_lock);
        *(void **)notification = NULL;
        pthread_mutex_unlock(&g_lock);
    }
    else
        free(notification);
    return 1;
}

/* setupapi: a device information set is a snapshot of the device file */

void *SetupDiGetClassDevsA(const GUID *guid, const char *enumerator, void *hwnd, uint32_t flags)
{
    device_list_t *set = malloc(sizeof *set);

    if (!set)
    {
        fail(ERROR_INVALID_PARAMETER);
        return INVALID_HANDLE_VALUE;
    }
    read_devices(set);
    if (memcmp(guid, &HID_GUID, sizeof HID_GUID) != 0)
        set->count = 0;
    return set;
}

int SetupDiEnumDeviceInterfaces(device_list_t *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;            /* SPINT_ACTIVE */
    data->Reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailA(device_list_t *set, SP_DEVICE_INTERFACE_DATA *data, char *detail, uint32_t size, uint32_t *required, void *info)
{
    const char *path = set->devices[data->Reserved].path;
    uint32_t needed = 4 + strlen(path) + 1;     /* cbSize, then DevicePath */

    if (required)
        *required = needed;
    if (!detail || size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_list_t *set)
{
    free(set);
    return 1;
}

/* hid: every device is a wheel-like controller with 16 buttons and one axis, and 8-byte reports */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = HID_GUID;
}

int HidD_GetAttributes(HANDLE h, HIDD_ATTRIBUTES *attributes)
{
    device_list_t list;
    device_t *dev = handle_device(h, &list);
    unsigned vid, pid;

    if (!dev)
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    vid_pid(dev->path, &vid, &pid);
    attributes->VendorID = vid;
    attributes->ProductID = pid;
    attributes->VersionNumber = 0;
    return 1;
}

int HidD_GetPreparsedData(HANDLE h, void **preparsed)
{
    device_list_t list;

    if (!handle_device(h, &list))
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    *preparsed = strdup("preparsed");
    return 1;
}

int HidD_FreePreparsedData(void *preparsed)
{
    free(preparsed);
    return 1;
}

uint32_t HidP_GetCaps(void *preparsed, HIDP_CAPS *caps)
{
    if (!preparsed)
        return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(caps, 0, sizeof *caps);
    caps->Usage = 0x04;          /* joystick */
    caps->UsagePage = 0x01;
    caps->InputReportByteLength = 8;
    caps->OutputReportByteLength = 8;
    caps->NumberInputButtonCaps = 1;
    caps->NumberInputValueCaps = 1;
    caps->NumberInputDataIndices = BUTTON_COUNT + 1;
    return HIDP_STATUS_SUCCESS;
}

uint32_t HidP_GetButtonCaps(int type, HIDP_BUTTON_CAPS *caps, uint16_t *count, void *preparsed)
{
    if (type != HIDP_INPUT)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    if (*count < 1)
        return HIDP_STATUS_BUFFER_TOO_SMALL;
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = 0x09;
    caps->IsRange = caps->IsAbsolute = 1;
    caps->UsageMin = 1;
    caps->UsageMax = BUTTON_COUNT;
    caps->DataIndexMax = BUTTON_COUNT - 1;
    *count = 1;
    return HIDP_STATUS_SUCCESS;
}

uint32_t HidP_GetValueCaps(int type, HIDP_VALUE_CAPS *caps, uint16_t *count, void *preparsed)
{
    if (type != HIDP_INPUT)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    if (*count < 1)
        return HIDP_STATUS_BUFFER_TOO_SMALL;
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = 0x01;
    caps->Usage = 0x30;          /* the wheel's X axis */
    caps->IsAbsolute = 1;
    caps->BitSize = 16;
    caps->ReportCount = 1;
    caps->LogicalMax = caps->PhysicalMax = 0xFFFF;
    caps->DataIndex = BUTTON_COUNT;
    *count = 1;
    return HIDP_STATUS_SUCCESS;
}

uint32_t HidP_MaxUsageListLength(int type, uint16_t usage_page, void *preparsed)
{
    return type == HIDP_INPUT && (usage_page == 0 || usage_page == 0x09) ? BUTTON_COUNT : 0;
}
