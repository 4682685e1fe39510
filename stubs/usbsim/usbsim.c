/* Stand-in for Windows' kernel32, hid.dll and setupapi.dll as teltaTia calls them, and for the USB RF
   signal generators of the SSG family behind them. It is not the real hardware nor Windows: it lists the
   generators named in the environment variable TELTATIA_GENERATORS ("MODEL:SERIAL:ADDRESS;..."), hands out
   handles to them, and answers each command code in the byte layout that teltaTia's reader of that reply
   expects. Values that are set are stored and come back from the matching get; fixed facts of a model come
   from the table below. All device state lives in this one library. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_GENERATORS 8
#define MAX_HANDLES 256
#define HANDLE_BASE 100
#define WAIT_TIMEOUT 258

typedef struct {
    const char *model; /* NULL: any other model */
    double min_hz, max_hz;
    unsigned step; /* read as kHz by GetGenStepFreq */
    double min_dbm, max_dbm;
    unsigned char firmware[4];
    const char *firmware_letters;
    int ext_ref, noise_spur_mode;
    const char *temperature;
    long operation_time;
    int min_dwell, max_dwell; /* ms */
    double psweep_start, psweep_stop, psweep_step, psweep_mhz;
} model_info;

static const model_info models[] = {
    {"SSG-6000", 25e6, 6000e6, 1000, -60, 10, {14, 31, 2, 5}, "A6", 0, 0, "31.25", 1200, 20, 10000, -20, 0, 0.5, 3000},
    {"SSG-6000RC", 25e6, 6000e6, 1000, -60, 10, {17, 31, 3, 1}, "B2", 1, 1, "33.5", 5400, 20, 10000, -30, 5, 1, 2500},
    {"SSG-6001RC", 25e6, 6000e6, 1000, -60, 10, {17, 31, 3, 2}, "B3", 0, 1, "32.0", 300, 20, 10000, -30, 5, 1, 2500},
    {"SSG-15G-RC", 10e6, 15000e6, 100000, -45, 10, {21, 41, 1, 7}, "C1", 1, 0, "38.75", 800, 1, 60000, -25, 5, 0.25, 12000},
    {"SSG-10G-RC", 10e6, 10000e6, 100000, -45, 10, {21, 42, 1, 3}, "C2", 0, 0, "37.0", 90, 1, 60000, -25, 5, 0.25, 8000},
    {"SSG-6400HS", 0.25e6, 6400e6, 1, -75, 10, {30, 51, 4, 0}, "D4", 1, 2, "41.5", 2500, 1, 10000, -40, 0, 0.1, 5000},
    {NULL, 250e6, 4000e6, 5000, -40, 15, {9, 12, 7, 4}, "E9", 0, 0, "29.0", 7000, 30, 3000, -10, 10, 0.5, 1500},
};

typedef struct {
    char model[32], serial[32], path[160];
    const model_info *info;
    unsigned char eeprom[65536];
    double freq_mhz, power_dbm, phase;
    int rf_on, ot_required, date_required;
    char cal_date[8], ot_value[16];
    unsigned char sweep[3][10][62];      /* 200/202/204 payloads (from byte03) by value number */
    unsigned char hop_points[256][61];   /* 204 value 1 payloads (from byte04) by point number */
    unsigned char reply[65];
    int has_reply;
} generator;

typedef struct {
    int used, generator, is_read, got_data;
} handle_slot;

static generator generators[MAX_GENERATORS];
static int generator_count;
static handle_slot handles[MAX_HANDLES];
static char attached[1024] = "\x01"; /* the variable's value the list was made from */
static const unsigned char hid_guid[16] = {0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30};

static int contains(const char *text, const char *part) { return strstr(text, part) != NULL; }

static int is_6000_family(const generator *g)
{
    return !strcmp(g->model, "SSG-6000") || !strcmp(g->model, "SSG-6000RC") || !strcmp(g->model, "SSG-6001RC");
}

static int is_ascii_family(const generator *g) { return !strcmp(g->model, "SSG-15G-RC") || !strcmp(g->model, "SSG-10G-RC"); }

static void put_be(unsigned char *p, uint64_t value, int bytes)
{
    for (int i = bytes - 1; i >= 0; i--, value >>= 8) p[i] = (unsigned char)(value & 255);
}

static uint64_t get_be(const unsigned char *p, int bytes)
{
    uint64_t value = 0;
    for (int i = 0; i < bytes; i++) value = value * 256 + p[i];
    return value;
}

/* sign byte (1 = negative) then hundredths of a dB in two bytes */
static void put_power(unsigned char *p, double dbm)
{
    p[0] = dbm < 0;
    put_be(p + 1, (uint64_t)llround(fabs(dbm) * 100), 2);
}

static double get_power(const unsigned char *p) { return (p[0] == 1 ? -1 : 1) * (double)get_be(p + 1, 2) / 100; }

/* the power-sweep values that no setter writes, in the layout the getters read (text where the model has "15G") */
static void put_sweep_value(generator *g, int value_no, double value, int is_frequency)
{
    unsigned char *p = g->sweep[1][value_no];
    if (contains(g->model, "15G")) snprintf((char *)p, 61, "%g", value);
    else if (is_frequency) put_be(p, (uint64_t)llround(value * 1e6), 5);
    else put_power(p, value);
}

static void attach(const char *spec)
{
    char copy[1024], *save = NULL;
    snprintf(copy, sizeof copy, "%s", spec);
    memset(generators, 0, sizeof generators);
    memset(handles, 0, sizeof handles);
    generator_count = 0;
    for (char *item = strtok_r(copy, ";", &save); item && generator_count < MAX_GENERATORS; item = strtok_r(NULL, ";", &save)) {
        char model[32] = "", serial[32] = "";
        int address = 0;
        if (sscanf(item, " %31[^:]:%31[^:]:%d", model, serial, &address) < 2) continue;
        generator *g = &generators[generator_count];
        strcpy(g->model, model);
        strcpy(g->serial, serial);
        snprintf(g->path, sizeof g->path, "\\\\?\\hid#vid_20ce&pid_0012#%d&%s#{4d1e55b2-f16f-11cf-88cb-001111000030}", generator_count, serial);
        g->info = &models[0];
        while (g->info->model && strcmp(g->info->model, model)) g->info++;
        /* an SSG-6400HS and the RC models keep their address at 40, the others at 64500 */
        g->eeprom[g->info->model && strcmp(model, "SSG-6000") ? 40 : 64500] = (unsigned char)address;
        put_sweep_value(g, 0, g->info->psweep_start, 0);
        put_sweep_value(g, 1, g->info->psweep_stop, 0);
        put_sweep_value(g, 2, g->info->psweep_step, 0);
        put_sweep_value(g, 3, g->info->psweep_mhz, 1);
        generator_count++;
    }
}

static void refresh(void)
{
    const char *value = getenv("TELTATIA_GENERATORS");
    if (!value) value = "";
    if (strcmp(value, attached)) {
        snprintf(attached, sizeof attached, "%s", value);
        attach(value);
    }
}

static handle_slot *find_handle(int handle)
{
    int index = handle - HANDLE_BASE;
    if (index < 0 || index >= MAX_HANDLES || !handles[index].used) return NULL;
    return &handles[index];
}

static void put_text(unsigned char *reply, const char *text) { strncpy((char *)reply + 2, text, 62); }

static int scpi(generator *g, const char *command, char *reply)
{
    if (!strcmp(command, ":PWR:RF:OFF")) g->rf_on = 0;
    else if (!strcmp(command, ":PWR:RF?")) return sprintf(reply, "%s", g->rf_on ? "ON" : "OFF");
    else if (!strcmp(command, ":FREQ?")) return sprintf(reply, "%.6f", g->freq_mhz);
    else if (!strcmp(command, ":PWR?")) return sprintf(reply, "%.2f", g->power_dbm);
    else if (!strcmp(command, ":PHASE?")) return sprintf(reply, "%.2f", g->phase);
    else if (!strcmp(command, ":REF?")) return sprintf(reply, "%s", g->info->ext_ref ? "EXT" : "INT");
    else if (!strncmp(command, ":FREQ:", 6)) g->freq_mhz = strtod(command + 6, NULL), g->rf_on = 1;
    else if (!strncmp(command, ":PWR:", 5)) g->power_dbm = strtod(command + 5, NULL), g->rf_on = 1;
    else if (!strncmp(command, ":PHASE:", 7)) g->phase = strtod(command + 7, NULL);
    else return sprintf(reply, "0");
    return sprintf(reply, "1");
}

/* 103: frequency and power in the layout of the generator's own family */
static void set_frequency_and_power(generator *g, const unsigned char *in)
{
    if (is_ascii_family(g)) {
        g->freq_mhz = strtod((const char *)in + 2, NULL);
        g->power_dbm = strtod((const char *)in + 21, NULL);
    } else if (is_6000_family(g)) {
        g->freq_mhz = get_be(in + 2, 5) / 1e6;
        g->power_dbm = get_power(in + 7);
    } else {
        g->freq_mhz = get_be(in + 2, 4) / 1e6;
        g->power_dbm = get_power(in + 6);
    }
    g->rf_on = 1;
}

/* 105: output status, as GetGenStatusAlter_SSG15 (15G/10G) or GetGenStatusAlter (binary models) reads it */
static void put_status(const generator *g, unsigned char *out)
{
    out[2] = (unsigned char)g->rf_on;
    out[3] = 1; /* locked */
    if (is_ascii_family(g)) {
        snprintf((char *)out + 4, 17, "%.6f", g->freq_mhz);
        snprintf((char *)out + 21, 20, "%.2f", g->power_dbm);
    } else {
        put_be(out + 4, (uint64_t)llround(g->freq_mhz * 1e6), 5);
        put_power(out + 9, g->power_dbm);
    }
}

/* 201/203/205: the getters' value numbers 7, 8, 9 read what the setters wrote as 5, 6, 7; 5 and 6 are the dwell limits */
static void get_sweep_value(const generator *g, const unsigned char *in, unsigned char *out)
{
    static const int set_as[10] = {0, 1, 2, 3, 4, -1, -1, 5, 6, 7};
    int kind = (in[1] - 201) / 2, value_no = in[2];
    if (kind == 2 && value_no == 1) memcpy(out + 2, g->hop_points[in[3]], 61);
    else if (value_no == 5 || value_no == 6) put_be(out + 2, value_no == 5 ? g->info->max_dwell : g->info->min_dwell, 2);
    else if (value_no < 10) memcpy(out + 2, g->sweep[kind][set_as[value_no]], 62);
}

/* Answers one request; a command the generator does not know gets no answer */
static void answer(generator *g, const unsigned char *in)
{
    const model_info *m = g->info;
    unsigned char *out = g->reply;
    memset(out, 0, 65);
    out[1] = in[1];
    /* an SSG-6400HS sets and reads its output through SCPI only, and only it speaks SCPI */
    g->has_reply = strcmp(g->model, "SSG-6400HS") ? in[1] != 1 : in[1] < 103 || in[1] > 105;
    if (!g->has_reply) return;
    switch (in[1]) {
    case 1: scpi(g, (const char *)in + 2, (char *)out + 2); break;
    case 5:
        for (int i = 0; i < in[5] && i < 63 && in[2] * 256 + in[3] + i < 65536; i++) out[2 + i] = g->eeprom[in[2] * 256 + in[3] + i];
        break;
    case 13: case 116: break; /* trigger bits */
    case 24: out[2] = g->eeprom[40]; break;
    case 40: put_text(out, g->model); break;
    case 41: put_text(out, g->serial); break;
    case 42: put_be(out + 2, (uint64_t)m->min_hz, 4); break;
    case 43: put_be(out + 2, (uint64_t)m->max_hz, is_6000_family(g) ? 5 : 4); break;
    case 44: put_be(out + 2, m->step, 4); break;
    case 45: put_power(out + 2, m->min_dbm); break;
    case 46: put_power(out + 2, m->max_dbm); break;
    case 47: out[2] = (unsigned char)m->ext_ref; break;
    case 52: snprintf((char *)out + 2, 62, "%ld", m->operation_time); break;
    case 56: memcpy(g->cal_date, in + 4, 6); out[2] = 1; break;
    case 57: put_text(out, g->cal_date); break;
    case 58: snprintf(g->ot_value, sizeof g->ot_value, "%s", (const char *)in + 4); out[2] = 1; break;
    case 59: put_text(out, g->ot_value); break;
    case 62: g->ot_required = in[4]; out[2] = 1; break;
    case 63: g->date_required = in[4]; out[2] = 1; break;
    case 64: out[2] = (unsigned char)g->ot_required; break;
    case 65: out[2] = (unsigned char)g->date_required; break;
    case 99: memcpy(out + 2, m->firmware, 4); memcpy(out + 6, m->firmware_letters, 2); break;
    case 103: set_frequency_and_power(g, in); break;
    case 104: g->rf_on = 0; break;
    case 105: put_status(g, out); break;
    case 107: out[2] = (unsigned char)m->noise_spur_mode; break;
    case 114: put_text(out, m->temperature); break;
    case 200: case 202: case 204:
        if (in[1] == 204 && in[2] == 1) memcpy(g->hop_points[in[3]], in + 4, 61);
        else if (in[2] < 10) memcpy(g->sweep[(in[1] - 200) / 2][in[2]], in + 3, 62);
        break;
    case 201: case 203: case 205: get_sweep_value(g, in, out); break;
    default: g->has_reply = 0;
    }
}

/* ---- kernel32 ---- */

int CreateFileA(const char *name, int access, int share, void *security, int disposition, int flags, int template_file)
{
    for (int i = 0; name && i < generator_count; i++) {
        if (strcmp(name, generators[i].path)) continue;
        for (int h = 0; h < MAX_HANDLES; h++) {
            if (handles[h].used) continue;
            handles[h] = (handle_slot){1, i, (flags & 0x40000000) != 0, 0};
            return HANDLE_BASE + h;
        }
    }
    return -1; /* INVALID_HANDLE_VALUE */
}

int CloseHandle(int handle)
{
    handle_slot *slot = find_handle(handle);
    if (!slot) return 0;
    slot->used = 0;
    return 1;
}

int WriteFile(int handle, const unsigned char *buffer, int size, int *written, void *overlapped)
{
    handle_slot *slot = find_handle(handle);
    if (!slot || size < 65) return 0;
    answer(&generators[slot->generator], buffer);
    if (written) *written = size;
    return 1;
}

int ReadFile(int handle, unsigned char *buffer, int size, int *read, void *overlapped)
{
    handle_slot *slot = find_handle(handle);
    if (!slot) return 0;
    generator *g = &generators[slot->generator];
    slot->got_data = g->has_reply;
    if (g->has_reply) {
        memcpy(buffer, g->reply, size < 65 ? size : 65);
        g->has_reply = 0;
        if (read) *read = size < 65 ? size : 65;
    }
    return 1;
}

/* An invalid or closed handle, or a read that found no answer, waits in vain */
int WaitForSingleObject(int handle, int milliseconds)
{
    handle_slot *slot = find_handle(handle);
    if (!slot || (slot->is_read && !slot->got_data)) return WAIT_TIMEOUT;
    return 0;
}

/* ---- hid.dll and setupapi.dll ---- */

typedef struct {
    uint32_t cbSize;
    unsigned char guid[16];
    uint32_t flags;
    uintptr_t reserved; /* the member index */
} device_interface_data;

void HidD_GetHidGuid(unsigned char *guid) { memcpy(guid, hid_guid, 16); }

void *SetupDiGetClassDevsA(const void *guid, const char *enumerator, int parent, int flags)
{
    refresh();
    return generators;
}

int SetupDiEnumDeviceInterfaces(void *set, int info, const void *guid, int index, device_interface_data *data)
{
    if (index < 0 || index >= generator_count) return 0;
    memcpy(data->guid, hid_guid, 16);
    data->flags = 1;
    data->reserved = (uintptr_t)index;
    return 1;
}

/* Fills DevicePath (after the 4-byte cbSize) only when the size given holds all of it, as Windows does */
int SetupDiGetDeviceInterfaceDetailA(void *set, device_interface_data *data, unsigned char *detail, int size, int *required, void *info)
{
    if (data->reserved >= (uintptr_t)generator_count) return 0;
    const char *path = generators[data->reserved].path;
    int need = 4 + (int)strlen(path) + 1;
    if (required) *required = need;
    if (!detail || size < need) return 0;
    memcpy(detail + 4, path, strlen(path) + 1);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }
