/*
 * Stand-in for the Windows APIs that IxteLor.IDReader calls (kernel32, setupapi, user32) together
 * with the ZenlaVio USB kernel driver and the ID reader ("wand", VID 0x6666 / PID 0x7171, Cypress
 * FX2 + FPGA) behind it. Mono sends the assembly's P/Invokes here through its dllmap
 * (IxteLor.IDReader.dll.config). Only the functions the reader's jobs call are implemented.
 *
 * Settings (environment variables, read on the caller's thread by every enumeration and open; the
 * background thread reads only the values kept from them):
 *   IDREADER_READERS  readers attached: comma list of MODEL[:UNITID], MODEL = V1, V2 or V3
 *                     (e.g. "V3:4711,V1"); empty or unset = none. A reader left out is unplugged.
 *   IDREADER_TAGS     logical tag IDs the laser sweeps over once after each laser start, in order
 *                     (e.g. "101,5200"). V1/V2 readers decode only legacy IDs (below 1024).
 *   IDREADER_DWELL_MS time each tag stays in front of the laser (default 500).
 *   IDREADER_LASER    factory laser record "offset,mod,mod2,diodeRef" (default 2400,1000,800,3000).
 *
 * The simulated reader keeps a register file, four DACs and a 64 KB EEPROM (parameter record at
 * 0xFFE0 with the unit id at byte 28, factory user records below it). The FX2 mailbox (vendor
 * request 0xAF) carries [opcode][payload LE][0] and answers [status][length][opcode][payload].
 * While the laser is powered (register 1 bit 9) the tag in front is read every 50 ms: V1/V2 queue
 * 32-bit decode words that a BlockRead write (register 16) moves to bulk endpoint 6; V3 streams
 * framed 16-bit packets (flag 0x7EFF, escape 0x7DFF ^ 0x2000, CRC-16/CCITT before the flag) while
 * StreamCtrl (register 26) enables them, plus time-stamp packets from the clock set through
 * registers 24/25.
 *
 * Build: make -C stubs/winapi-reader   (gives libwinapi-reader.so)
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

#define ERROR_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define WAIT_TIMEOUT 258
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_ABANDONED_WAIT_0 735
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_USER_BUFFER 1784

#define STATUS_SUCCESS 0x0u
#define STATUS_PENDING 0x103u
#define STATUS_CANCELLED 0xC0000120u
#define STATUS_DEVICE_NOT_CONNECTED 0xC000009Du

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; HANDLE hEvent; } OVERLAPPED;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

static const GUID GUID_ZENLAVIO = {0x101CDC60, 0x1B2C, 0x48AF, {0x8E, 0x2A, 0x4B, 0x9D, 0x30, 0xB9, 0x6F, 0x8D}};
#define PATH_FMT "\\\\?\\usb#vid_6666&pid_7171#%u#{101cdc60-1b2c-48af-8e2a-4b9d30b96f8d}"

/* ZenlaVio IOCTLs: CTL_CODE(FILE_DEVICE_UNKNOWN, n, method, FILE_ANY_ACCESS) */
#define IOCTL_GET_CONFIG_DESCRIPTOR 0x220000u
#define IOCTL_GET_STRING_DESCRIPTOR 0x22000Cu
#define IOCTL_PUT_CONTROL_REQUEST 0x220011u
#define IOCTL_GET_CONTROL_REQUEST 0x220016u
#define CR_ACCESS_EEPROM 0xA2
#define CR_ACCESS_CONFIG 0xAF

#define UNLOCK_CLIENT 23531234u
#define REG_INIT 0
#define REG_FEATURES 1
#define REG_BLOCK_READ 16
#define REG_TIME_LO 24
#define REG_TIME_HI 25
#define REG_STREAM_CTRL 26
#define REG_UNLOCK 39
#define FEATURE_LASER_POWER (1u << 9)
#define READ_PERIOD_NS 50000000LL
#define FIFO_WORDS 2048
#define BULK_BYTES 65536

/* ---------------------------------------------------------------- state */

typedef struct device {
    unsigned unit;
    int model; /* 1, 2, 3 */
    int attached;
    uint32_t wreg[256];
    uint16_t dac[8];
    uint8_t eeprom[65536];
    uint8_t rsp[64];
    int rsp_len;
    int64_t laser_on_ns; /* 0 while off */
    int64_t next_read_ns;
    int64_t last_ts_ns;
    /* V1/V2 decode FIFO */
    uint32_t fifo[FIFO_WORDS];
    int fifo_len;
    uint32_t last_time_field;
    /* V3 per-tag stream state */
    int cur_tag;
    unsigned reads_of_tag, pending_repeats;
    int64_t last_tag_packet_ns;
    /* V3 device clock, units of 256 DateTime ticks */
    uint32_t clk_hi;
    uint64_t clk_base;
    int64_t clk_set_ns;
    /* bytes going out on bulk endpoint 6 */
    uint8_t bulk[BULK_BYTES];
    int bulk_len;
    struct device *next;
} device;

enum { H_FREE, H_EVENT, H_PORT, H_CTRL, H_BULK, H_DEVINFO, H_NOTIFY };

typedef struct packet { DWORD bytes; uintptr_t key; OVERLAPPED *ov; uint32_t status; struct packet *next; } packet;
typedef struct pread { OVERLAPPED *ov; uint8_t *buf; DWORD len; struct pread *next; } pread;

typedef struct {
    int type;
    /* event */
    int manual, signaled;
    /* port */
    packet *head, *tail;
    /* file */
    device *dev;
    int port; /* associated completion port handle index, -1 none */
    uintptr_t key;
    pread *reads;
    /* devinfo */
    int ndev;
    unsigned units[16];
} hobj;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static hobj *g_h;
static int g_nh;
static device *g_devices;
static uint64_t g_tags[64];
static int g_ntags;
static int64_t g_dwell_ns;

#define HBASE 0x10000

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

static void *ticker(void *arg);

static void init_once(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&g_cond, &a);
    pthread_t t;
    pthread_create(&t, NULL, ticker, NULL);
    pthread_detach(t);
}

/* Sets the thread's last error; Mono reads errno after a SetLastError call. */
static int fail(DWORD err)
{
    errno = (int)err;
    return 0;
}
static int ok(void)
{
    errno = 0;
    return 1;
}

static HANDLE new_handle(int type)
{
    int i;
    for (i = 0; i < g_nh && g_h[i].type != H_FREE; i++) {}
    if (i == g_nh) {
        g_nh = g_nh ? g_nh * 2 : 64;
        g_h = realloc(g_h, g_nh * sizeof(hobj));
        memset(g_h + i, 0, (g_nh - i) * sizeof(hobj));
    }
    memset(&g_h[i], 0, sizeof(hobj));
    g_h[i].type = type;
    g_h[i].port = -1;
    return (HANDLE)(intptr_t)(HBASE + 4 * i);
}

static int hindex(HANDLE h)
{
    intptr_t v = (intptr_t)h - HBASE;
    if (v < 0 || v % 4 || v / 4 >= g_nh) return -1;
    return (int)(v / 4);
}

static hobj *get(HANDLE h, int type)
{
    int i = hindex(h);
    if (i < 0 || g_h[i].type != type) return NULL;
    return &g_h[i];
}

/* ---------------------------------------------------------------- settings */

static int parse_readers(int *models, unsigned *units, int max)
{
    const char *s = getenv("IDREADER_READERS");
    int n = 0;
    if (!s) return 0;
    char *copy = strdup(s), *save = NULL;
    for (char *tok = strtok_r(copy, ", ", &save); tok && n < max; tok = strtok_r(NULL, ", ", &save)) {
        if ((tok[0] != 'V' && tok[0] != 'v') || tok[1] < '1' || tok[1] > '3') continue;
        models[n] = tok[1] - '0';
        units[n] = tok[2] == ':' ? (unsigned)strtoul(tok + 3, NULL, 10) : 1001u + n;
        n++;
    }
    free(copy);
    return n;
}

static int parse_tags(uint64_t *tags, int max)
{
    const char *s = getenv("IDREADER_TAGS");
    int n = 0;
    while (s && *s && n < max) {
        char *end;
        uint64_t v = strtoull(s, &end, 10);
        if (end == s) { s++; continue; }
        tags[n++] = v;
        s = end;
    }
    return n;
}

static int64_t dwell_ns(void)
{
    const char *s = getenv("IDREADER_DWELL_MS");
    long ms = s ? strtol(s, NULL, 10) : 500;
    return (ms > 0 ? ms : 500) * 1000000LL;
}

/* Bit-field write into a little-endian byte record (the layout of the C# BitfieldStructs). */
static void put_bits(uint8_t *rec, int start, int len, uint64_t v)
{
    for (int i = 0; i < len; i++) {
        int b = start + i;
        if ((v >> i) & 1) rec[b / 8] |= (uint8_t)(1 << (b % 8));
        else rec[b / 8] &= (uint8_t)~(1 << (b % 8));
    }
}

/* Factory programming: parameter record with the unit id, user flags, laser record, strobes. */
static void factory_eeprom(device *d)
{
    memset(d->eeprom, 0xFF, sizeof d->eeprom);
    uint8_t *param = d->eeprom + 0xFFE0;
    memset(param, 0, 32);
    memcpy(param + 28, &d->unit, 4);
    uint8_t *flags = d->eeprom + 0xFFE0 - 84; /* UserFlags, 4 bytes */
    memset(flags, 0, 4);
    put_bits(flags, 0, 1, 0);  /* LaserParamsNotSet */
    put_bits(flags, 1, 1, 1);  /* PulsingParamsNotSet */
    put_bits(flags, 2, 1, 1);  /* UseTuneFileInfo */
    put_bits(flags, 3, 1, 1);  /* InvertA2DIn */
    put_bits(flags, 4, 8, 3);  /* MinRepeatCount */
    put_bits(flags, 12, 8, 3); /* MinRepeatCountLegacy */
    unsigned l[4] = {2400, 1000, 800, 3000};
    const char *s = getenv("IDREADER_LASER");
    if (s) sscanf(s, "%u,%u,%u,%u", &l[0], &l[1], &l[2], &l[3]);
    uint8_t *laser = d->eeprom + 0xFFE0 - 56; /* LaserParameters, 8 bytes */
    memset(laser, 0, 8);
    put_bits(laser, 0, 12, l[0]);
    put_bits(laser, 12, 12, l[1]);
    put_bits(laser, 32, 12, l[2]);
    put_bits(laser, 44, 12, l[3]);
    uint32_t strobes[6] = {0x00FF00FFu, 0x0000FFFFu, 0x00000F0Fu, 0xFF00FF00u, 0xFFFF0000u, 0x0F0F0000u};
    memcpy(d->eeprom + 0xFFE0 - 24, strobes, 24); /* StrobeSet.NativeStrobeSet */
}

static device *find_device(unsigned unit)
{
    for (device *d = g_devices; d; d = d->next)
        if (d->unit == unit && d->attached) return d;
    return NULL;
}

/* Completes every pending read of handle index i with the given status. */
static void complete_read(hobj *f, pread *r, DWORD bytes, uint32_t status)
{
    r->ov->InternalHigh = bytes;
    r->ov->Internal = status;
    hobj *e = get(r->ov->hEvent, H_EVENT);
    if (e) e->signaled = 1;
    if (f->port >= 0 && g_h[f->port].type == H_PORT && !((uintptr_t)r->ov->hEvent & 1)) {
        packet *p = calloc(1, sizeof *p);
        p->bytes = bytes;
        p->key = f->key;
        p->ov = r->ov;
        p->status = status;
        hobj *port = &g_h[f->port];
        if (port->tail) port->tail->next = p; else port->head = p;
        port->tail = p;
    }
    free(r);
    pthread_cond_broadcast(&g_cond);
}

static void fail_reads(hobj *f, uint32_t status)
{
    while (f->reads) {
        pread *r = f->reads;
        f->reads = r->next;
        complete_read(f, r, 0, status);
    }
}

/* Hands bulk data of a device to the reads pending on its bulk handles, oldest first. */
static void service_bulk(device *d)
{
    for (int i = 0; i < g_nh && d->bulk_len > 0; i++) {
        hobj *f = &g_h[i];
        if (f->type != H_BULK || f->dev != d) continue;
        while (f->reads && d->bulk_len > 0) {
            pread *r = f->reads;
            DWORD n = r->len < (DWORD)d->bulk_len ? r->len : (DWORD)d->bulk_len;
            if (d->model < 3 && n >= 4) n &= ~3u; /* whole decode words */
            memcpy(r->buf, d->bulk, n);
            memmove(d->bulk, d->bulk + n, d->bulk_len - n);
            d->bulk_len -= n;
            f->reads = r->next;
            complete_read(f, r, n, STATUS_SUCCESS);
        }
    }
    pthread_cond_broadcast(&g_cond);
}

/* Reads the settings: marks devices no longer in them unplugged, creates those newly plugged
   and keeps the tags and dwell for the background thread. */
static void refresh_devices(void)
{
    int models[16];
    unsigned units[16];
    int n = parse_readers(models, units, 16);
    g_ntags = parse_tags(g_tags, 64);
    g_dwell_ns = dwell_ns();
    for (device *d = g_devices; d; d = d->next) {
        if (!d->attached) continue;
        int present = 0;
        for (int i = 0; i < n; i++) present |= units[i] == d->unit && models[i] == d->model;
        if (present) continue;
        d->attached = 0;
        for (int i = 0; i < g_nh; i++)
            if ((g_h[i].type == H_BULK || g_h[i].type == H_CTRL) && g_h[i].dev == d)
                fail_reads(&g_h[i], STATUS_DEVICE_NOT_CONNECTED);
    }
    for (int i = 0; i < n; i++) {
        if (find_device(units[i])) continue;
        device *d = calloc(1, sizeof *d);
        d->unit = units[i];
        d->model = models[i];
        d->attached = 1;
        d->cur_tag = -1;
        factory_eeprom(d);
        d->next = g_devices;
        g_devices = d;
    }
}

/* ---------------------------------------------------------------- FPGA and FX2 */

static uint64_t device_time(device *d)
{
    if (!d->clk_set_ns) {
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        uint64_t ticks = 621355968000000000ULL + (uint64_t)ts.tv_sec * 10000000ULL + ts.tv_nsec / 100;
        return ticks >> 8;
    }
    return d->clk_base + (uint64_t)(now_ns() - d->clk_set_ns) / 25600;
}

static uint32_t read_register(device *d, unsigned reg)
{
    switch (reg) {
    case 14: /* features: unlock bit and the FPGA version once unlocked for the Windows client */
        if (d->model >= 2 && d->wreg[REG_UNLOCK] == UNLOCK_CLIENT)
            return 1u | (d->model == 3 ? (3u << 4) | (3u << 12) : (1u << 4) | (2u << 12));
        return 0;
    case 15: return 0x100u * d->model; /* version */
    default: return d->wreg[reg & 0xFF];
    }
}

static void push_bulk(device *d, const void *data, int n)
{
    if (d->bulk_len + n > BULK_BYTES) return; /* endpoint FIFO full: dropped */
    memcpy(d->bulk + d->bulk_len, data, n);
    d->bulk_len += n;
}

static void write_register(device *d, unsigned reg, uint32_t v)
{
    reg &= 0xFF;
    uint32_t old = d->wreg[reg];
    d->wreg[reg] = v;
    switch (reg) {
    case REG_FEATURES:
        if ((v & FEATURE_LASER_POWER) && !(old & FEATURE_LASER_POWER)) {
            d->laser_on_ns = now_ns(); /* a laser start sweeps the tags again */
            d->next_read_ns = d->laser_on_ns;
            d->cur_tag = -1;
        } else if (!(v & FEATURE_LASER_POWER)) {
            d->laser_on_ns = 0;
        }
        break;
    case REG_BLOCK_READ:
        /* Enable (bit 31) with State decode (bit 16 clear): up to Count words out on EP6 */
        if ((v >> 31) && !((v >> 16) & 1) && d->model < 3) {
            int n = (int)(v & 0x7FF);
            if (n > d->fifo_len) n = d->fifo_len;
            push_bulk(d, d->fifo, n * 4);
            memmove(d->fifo, d->fifo + n, (d->fifo_len - n) * 4);
            d->fifo_len -= n;
            service_bulk(d);
        }
        break;
    case REG_TIME_HI:
        d->clk_hi = v & 0xFFFFFF;
        break;
    case REG_TIME_LO:
        d->clk_base = ((uint64_t)d->clk_hi << 32) | v;
        d->clk_set_ns = now_ns();
        break;
    }
}

static uint16_t adc_value(device *d, int op)
{
    int on = d->laser_on_ns != 0;
    switch (op) {
    case 5: return (uint16_t)(250 + (on ? (now_ns() - d->laser_on_ns) / 1000000000LL % 40 : 0)); /* PCB temp */
    case 6: return on ? d->dac[1] >> 2 : 0; /* monitor diode follows the diode reference DAC */
    default: return on ? 660 : 640; /* Vdd sags a little under laser load */
    }
}

/* Runs one mailbox command and leaves the reply for the next 0xAF read. */
static void mailbox(device *d, const uint8_t *cmd, DWORD len)
{
    uint8_t *r = d->rsp;
    memset(r, 0, sizeof d->rsp);
    r[2] = len ? cmd[0] : 0;
    r[1] = 3;
    if (len < 2 || cmd[len - 1] != 0) { r[0] = 2; d->rsp_len = 3; return; } /* unterminated */
    uint8_t op = cmd[0];
    switch (op) {
    case 1: /* IOP_WRITE_REG [reg][u32] */
        if (len < 7) { r[0] = 2; break; }
        {
            uint32_t v;
            memcpy(&v, cmd + 2, 4);
            write_register(d, cmd[1], v);
            v = read_register(d, cmd[1]);
            r[3] = 0;
            memcpy(r + 4, &v, 4);
            r[1] = 9;
        }
        break;
    case 2: /* IOP_READ_REG [reg] */
        if (len < 3) { r[0] = 2; break; }
        {
            uint32_t v = read_register(d, cmd[1]);
            r[3] = 0;
            memcpy(r + 4, &v, 4);
            r[1] = 9;
        }
        break;
    case 4: /* IOP_WRITE_DAC [index][u16] */
        if (len < 5) { r[0] = 2; break; }
        r[3] = cmd[1] < 4;
        if (cmd[1] < 4) d->dac[cmd[1]] = (uint16_t)((cmd[2] | cmd[3] << 8) & 0xFFF);
        r[1] = 5;
        break;
    case 5: case 6: case 7: /* ADC reads */
        {
            uint16_t v = adc_value(d, op);
            r[3] = 1;
            r[4] = (uint8_t)v;
            r[5] = (uint8_t)(v >> 8);
            r[1] = 7;
        }
        break;
    default:
        r[0] = 1; /* unknown operation */
    }
    d->rsp_len = r[1];
}

/* ---------------------------------------------------------------- tag reads */

static const uint64_t id_bases[8] = {0, 0, 1024, 5120, 70656, 1119232, 17896448, 286331904};

static int id_type(uint64_t logical, uint64_t *physical)
{
    int t = logical < 1024 ? 0 : 2;
    for (int i = 3; i < 8; i++)
        if (logical >= id_bases[i]) t = i;
    if (logical > id_bases[7] + 0xFFFFFFFFULL) return -1;
    *physical = logical - id_bases[t];
    return t;
}

typedef struct { uint16_t w[64]; int n; uint16_t crc; } frame;

static void crc_byte(uint16_t *crc, uint8_t b)
{
    *crc ^= (uint16_t)(b << 8);
    for (int i = 0; i < 8; i++) *crc = (*crc & 0x8000) ? (uint16_t)((*crc << 1) ^ 0x1021) : (uint16_t)(*crc << 1);
}

static void put_raw(frame *f, uint16_t w)
{
    if (w == 0x7EFF || w == 0x7DFF) {
        f->w[f->n++] = 0x7DFF;
        w ^= 0x2000;
    }
    f->w[f->n++] = w;
}

static void put_word(frame *f, uint16_t w)
{
    crc_byte(&f->crc, (uint8_t)w);
    crc_byte(&f->crc, (uint8_t)(w >> 8));
    put_raw(f, w);
}

static void begin_frame(frame *f)
{
    f->n = 0;
    f->crc = 0xFFFF;
    f->w[f->n++] = 0x7EFF;
}

static void send_frame(device *d, frame *f)
{
    put_raw(f, f->crc);
    f->w[f->n++] = 0x7EFF;
    push_bulk(d, f->w, f->n * 2);
}

static void send_timestamp(device *d)
{
    uint64_t t = device_time(d);
    frame f;
    begin_frame(&f);
    put_word(&f, (uint16_t)(0xE000 | ((t >> 48) & 0xFF)));
    put_word(&f, (uint16_t)(t >> 32));
    put_word(&f, (uint16_t)(t >> 16));
    put_word(&f, (uint16_t)t);
    send_frame(d, &f);
}

static void put_id(frame *f, int type, uint64_t physical)
{
    put_word(f, (uint16_t)physical);
    if (type >= 4) put_word(f, (uint16_t)(physical >> 16));
}

static void send_repeats(device *d, uint64_t tag)
{
    uint64_t physical = 0;
    int type = id_type(tag, &physical);
    if (type < 0) return;
    frame f;
    begin_frame(&f);
    put_word(&f, (uint16_t)(0xFE00 | type));
    put_word(&f, (uint16_t)device_time(d));
    put_id(&f, type, physical);
    put_word(&f, (uint16_t)((5u << 11) | (d->pending_repeats & 0x7FF))); /* quality 5, count */
    put_word(&f, 0);
    send_frame(d, &f);
    d->pending_repeats = 0;
}

/* One read of the tag in front of a V3 reader, streamed as the stream control register asks. */
static void stream_read(device *d, uint64_t tag, int64_t now)
{
    uint32_t ctrl = d->wreg[REG_STREAM_CTRL];
    unsigned pre = ((ctrl >> 12) & 3) + 1, freq = (ctrl >> 8) & 7;
    int64_t period = freq == 2 ? 13100000LL : freq == 4 ? 52400000LL : freq == 6 ? 209700000LL : 0;
    uint64_t physical;
    int type = id_type(tag, &physical);
    if (type < 0) return;
    d->reads_of_tag++;
    if (d->reads_of_tag <= pre || !period) {
        frame f;
        begin_frame(&f);
        /* stream 0, signal quality 5, decoder 0, ID type, status: legacy 0 / coded GoodCRC4 */
        put_word(&f, (uint16_t)((5u << 10) | (type << 4) | (type >= 2)));
        put_word(&f, (uint16_t)device_time(d));
        put_id(&f, type, physical);
        send_frame(d, &f);
        d->last_tag_packet_ns = now;
        return;
    }
    d->pending_repeats++;
    if (now - d->last_tag_packet_ns >= period) {
        send_repeats(d, tag);
        d->last_tag_packet_ns = now;
    }
}

static void legacy_read(device *d, uint64_t tag, int64_t now)
{
    if (tag >= 1024 || d->fifo_len + 2 > FIFO_WORDS) return;
    uint64_t ms = (uint64_t)(now - d->laser_on_ns) / 1000000ULL;
    uint32_t field = (uint32_t)(ms >> 2) & 0x7FF;
    if (field < d->last_time_field) /* time rollover word: Tag bit 23, Time bits 0-22 */
        d->fifo[d->fifo_len++] = (1u << 23) | (uint32_t)((ms >> 13) & 0x7FFFFF);
    d->last_time_field = field;
    d->fifo[d->fifo_len++] = (uint32_t)tag | (field << 11); /* ID bits 0-9, time bits 11-21 */
}

static void tick_device(device *d, int64_t now, const uint64_t *tags, int ntags, int64_t dwell)
{
    uint32_t ctrl = d->wreg[REG_STREAM_CTRL];
    int streaming = d->model == 3 && (ctrl & 1);
    if (streaming && (ctrl & 8) && now - d->last_ts_ns >= 250000000LL) {
        send_timestamp(d);
        d->last_ts_ns = now;
    }
    if (d->laser_on_ns && now >= d->next_read_ns) {
        d->next_read_ns = now + READ_PERIOD_NS;
        int64_t idx = (now - d->laser_on_ns) / dwell;
        int tag = idx < ntags ? (int)idx : -1;
        if (tag != d->cur_tag) {
            if (d->cur_tag >= 0 && d->pending_repeats && streaming && d->cur_tag < ntags)
                send_repeats(d, tags[d->cur_tag]);
            d->cur_tag = tag;
            d->reads_of_tag = 0;
            d->pending_repeats = 0;
        }
        if (tag >= 0) {
            if (d->model < 3) legacy_read(d, tags[tag], now);
            else if (streaming && (ctrl & 2)) stream_read(d, tags[tag], now);
        }
    }
    if (d->bulk_len) service_bulk(d);
}

static void *ticker(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&g_lock);
    for (;;) {
        struct timespec ts;
        clock_gettime(CLOCK_MONOTONIC, &ts);
        ts.tv_nsec += 10000000;
        if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&g_cond, &g_lock, &ts);
        int64_t now = now_ns();
        for (device *d = g_devices; d; d = d->next)
            if (d->attached) tick_device(d, now, g_tags, g_ntags, g_dwell_ns);
    }
    return NULL;
}

/* ---------------------------------------------------------------- setupapi */

HANDLE SetupDiGetClassDevs(const GUID *guid, const void *enumerator, HANDLE hwnd, DWORD flags)
{
    (void)enumerator; (void)hwnd; (void)flags;
    pthread_once(&g_once, init_once);
    pthread_mutex_lock(&g_lock);
    refresh_devices();
    HANDLE h = new_handle(H_DEVINFO);
    hobj *o = get(h, H_DEVINFO);
    if (guid && !memcmp(guid, &GUID_ZENLAVIO, sizeof(GUID)))
        for (device *d = g_devices; d && o->ndev < 16; d = d->next)
            if (d->attached) o->units[o->ndev++] = d->unit;
    pthread_mutex_unlock(&g_lock);
    ok();
    return h;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE hDevInfo, void *devInfo, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)devInfo;
    pthread_mutex_lock(&g_lock);
    hobj *o = get(hDevInfo, H_DEVINFO);
    int n = o ? o->ndev : -1;
    pthread_mutex_unlock(&g_lock);
    if (n < 0) return fail(ERROR_INVALID_HANDLE);
    if (!data || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) return fail(ERROR_INVALID_USER_BUFFER);
    if (!guid || memcmp(guid, &GUID_ZENLAVIO, sizeof(GUID)) || index >= (DWORD)n) return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = GUID_ZENLAVIO;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index;
    return ok();
}

/* The ANSI form (Mono's CharSet.Auto): DWORD cbSize, then the path's chars. */
BOOL SetupDiGetDeviceInterfaceDetail(HANDLE hDevInfo, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, DWORD size, DWORD *required, void *devInfoData)
{
    (void)devInfoData;
    char path[256];
    pthread_mutex_lock(&g_lock);
    hobj *o = get(hDevInfo, H_DEVINFO);
    int valid = o && data && data->Reserved < (uintptr_t)o->ndev;
    if (valid) snprintf(path, sizeof path, PATH_FMT, o->units[data->Reserved]);
    pthread_mutex_unlock(&g_lock);
    if (!o) return fail(ERROR_INVALID_HANDLE);
    if (!valid) return fail(ERROR_INVALID_PARAMETER);
    DWORD need = 4 + (DWORD)strlen(path) + 1;
    if (required) *required = need;
    if (!detail) return fail(ERROR_INSUFFICIENT_BUFFER);
    DWORD cb;
    memcpy(&cb, detail, 4);
    if (cb != (sizeof(void *) == 8 ? 8u : 5u)) return fail(ERROR_INVALID_USER_BUFFER);
    if (size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(detail + 4, path, need - 4);
    return ok();
}

/* Frees a handle of the given type: a device info set or a notification registration. */
static BOOL free_handle(HANDLE h, int type)
{
    pthread_mutex_lock(&g_lock);
    hobj *o = get(h, type);
    if (o) o->type = H_FREE;
    pthread_mutex_unlock(&g_lock);
    return o ? ok() : fail(ERROR_INVALID_HANDLE);
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE hDevInfo)
{
    return free_handle(hDevInfo, H_DEVINFO);
}

/* ---------------------------------------------------------------- user32 */

typedef struct { DWORD dbcc_size, dbcc_devicetype, dbcc_reserved; GUID dbcc_classguid; } DEV_BROADCAST_DEVICEINTERFACE_HDR;

HANDLE RegisterDeviceNotification(HANDLE recipient, const DEV_BROADCAST_DEVICEINTERFACE_HDR *filter, DWORD flags)
{
    (void)flags;
    if (!recipient || !filter || filter->dbcc_size < sizeof *filter || filter->dbcc_devicetype != 5) {
        fail(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    pthread_mutex_lock(&g_lock);
    HANDLE h = new_handle(H_NOTIFY);
    pthread_mutex_unlock(&g_lock);
    ok();
    return h;
}

BOOL UnregisterDeviceNotification(HANDLE h)
{
    return free_handle(h, H_NOTIFY);
}

/* ---------------------------------------------------------------- kernel32: handles, events */

/* Accepts the ANSI string Mono passes for CharSet.Auto, or UTF-16 if given. */
static void narrow(const void *name, char *out, int max)
{
    const uint8_t *p = name;
    int wide = p[0] && !p[1];
    int i = 0;
    for (; i < max - 1; i++) {
        uint8_t c = wide ? p[2 * i] : p[i];
        if (!c || (wide && p[2 * i + 1])) break;
        out[i] = (char)c;
    }
    out[i] = 0;
}

HANDLE CreateFile(const void *name, DWORD access, DWORD share, void *sa, DWORD disposition, DWORD flags, HANDLE tmpl)
{
    (void)access; (void)share; (void)sa; (void)disposition; (void)flags; (void)tmpl;
    char path[512], devpath[256];
    if (!name) { fail(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
    narrow(name, path, sizeof path);
    pthread_once(&g_once, init_once);
    pthread_mutex_lock(&g_lock);
    refresh_devices();
    for (device *d = g_devices; d; d = d->next) {
        if (!d->attached) continue;
        snprintf(devpath, sizeof devpath, PATH_FMT, d->unit);
        size_t n = strlen(devpath);
        if (strncasecmp(path, devpath, n)) continue;
        int type;
        if (!path[n]) type = H_CTRL;
        else if (!strncasecmp(path + n, "\\PIPE", 5) && strtol(path + n + 5, NULL, 10) == 1) type = H_BULK; /* EP 0x86 */
        else break;
        HANDLE h = new_handle(type);
        get(h, type)->dev = d;
        pthread_mutex_unlock(&g_lock);
        ok();
        return h;
    }
    pthread_mutex_unlock(&g_lock);
    fail(ERROR_FILE_NOT_FOUND);
    return INVALID_HANDLE_VALUE;
}

HANDLE CreateEvent(void *sa, BOOL manual, BOOL initial, const char *name)
{
    (void)sa; (void)name;
    pthread_mutex_lock(&g_lock);
    HANDLE h = new_handle(H_EVENT);
    hobj *e = get(h, H_EVENT);
    e->manual = manual;
    e->signaled = initial;
    pthread_mutex_unlock(&g_lock);
    ok();
    return h;
}

BOOL SetEvent(HANDLE h)
{
    pthread_mutex_lock(&g_lock);
    hobj *e = get(h, H_EVENT);
    if (e) e->signaled = 1;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return e ? ok() : fail(ERROR_INVALID_HANDLE);
}

static int wait_until(const struct timespec *deadline)
{
    if (!deadline) return pthread_cond_wait(&g_cond, &g_lock);
    return pthread_cond_timedwait(&g_cond, &g_lock, deadline);
}

static struct timespec *deadline_in(DWORD ms, struct timespec *ts)
{
    if (ms == 0xFFFFFFFFu) return NULL;
    clock_gettime(CLOCK_MONOTONIC, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts->tv_nsec >= 1000000000L) { ts->tv_sec++; ts->tv_nsec -= 1000000000L; }
    return ts;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    struct timespec ts, *dl = deadline_in(ms, &ts);
    pthread_mutex_lock(&g_lock);
    for (;;) {
        hobj *e = get(h, H_EVENT);
        if (!e) { pthread_mutex_unlock(&g_lock); fail(ERROR_INVALID_HANDLE); return 0xFFFFFFFFu; }
        if (e->signaled) {
            if (!e->manual) e->signaled = 0;
            pthread_mutex_unlock(&g_lock);
            ok();
            return 0; /* WAIT_OBJECT_0 */
        }
        if (ms == 0 || wait_until(dl) == ETIMEDOUT) {
            pthread_mutex_unlock(&g_lock);
            ok();
            return WAIT_TIMEOUT;
        }
    }
}

BOOL CloseHandle(HANDLE h)
{
    pthread_mutex_lock(&g_lock);
    int i = hindex(h);
    if (i < 0 || g_h[i].type == H_FREE) { pthread_mutex_unlock(&g_lock); return fail(ERROR_INVALID_HANDLE); }
    hobj *o = &g_h[i];
    fail_reads(o, STATUS_CANCELLED);
    while (o->head) { packet *p = o->head; o->head = p->next; free(p); }
    o->type = H_FREE;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return ok();
}

/* ---------------------------------------------------------------- kernel32: local memory */

/* Fixed memory only (LPTR): the handle is the zeroed block itself. */
HANDLE LocalAlloc(DWORD flags, size_t bytes)
{
    (void)flags;
    return calloc(1, bytes ? bytes : 1);
}

HANDLE LocalLock(HANDLE h) { return h; }

BOOL LocalUnlock(HANDLE h)
{
    (void)h;
    ok();
    return 0; /* fixed memory is never locked */
}

HANDLE LocalFree(HANDLE h)
{
    free(h);
    ok();
    return NULL;
}

/* ---------------------------------------------------------------- kernel32: I/O */

static DWORD dos_error(uint32_t status)
{
    return status == STATUS_CANCELLED ? ERROR_OPERATION_ABORTED
         : status == STATUS_DEVICE_NOT_CONNECTED ? ERROR_DEVICE_NOT_CONNECTED : ERROR_GEN_FAILURE;
}

/* Control pipe requests. Returns 0 or a Win32 error; *out_bytes gets the bytes returned. */
static DWORD control(device *d, DWORD code, const uint8_t *in, DWORD in_size, uint8_t *out, DWORD out_size, DWORD *out_bytes)
{
    *out_bytes = 0;
    switch (code) {
    case IOCTL_GET_CONFIG_DESCRIPTOR: {
        static const uint8_t cfg[] = {
            9, 2, 32, 0, 1, 1, 0, 0x80, 50,          /* configuration, wTotalLength 32 */
            9, 4, 0, 0, 2, 0xFF, 0, 0, 0,            /* interface, two endpoints */
            7, 5, 0x02, 2, 0x00, 0x02, 0,            /* bulk OUT 2, 512 bytes */
            7, 5, 0x86, 2, 0x00, 0x02, 0};           /* bulk IN 6, 512 bytes */
        DWORD n = out_size < sizeof cfg ? out_size : sizeof cfg;
        if (!out) return ERROR_INVALID_PARAMETER;
        memcpy(out, cfg, n);
        *out_bytes = n;
        return 0;
    }
    case IOCTL_GET_STRING_DESCRIPTOR: {
        uint32_t index;
        char text[64];
        if (!in || in_size < 4 || !out) return ERROR_INVALID_PARAMETER;
        memcpy(&index, in, 4);
        uint8_t desc[2 + 2 * 63];
        int len;
        if (index == 0) { /* supported languages: en-US */
            desc[2] = 0x09; desc[3] = 0x04;
            len = 4;
        } else {
            if (index == 1) snprintf(text, sizeof text, "ZenlaVio");
            else if (index == 2) snprintf(text, sizeof text, "IDReader V%d", d->model);
            else if (index == 3) snprintf(text, sizeof text, "%d-06-15", 2010 + d->model);
            else return ERROR_GEN_FAILURE; /* stall: no such string */
            len = 2;
            for (const char *c = text; *c; c++) { desc[len++] = (uint8_t)*c; desc[len++] = 0; }
        }
        desc[0] = (uint8_t)len;
        desc[1] = 3;
        DWORD n = out_size < (DWORD)len ? out_size : (DWORD)len;
        memcpy(out, desc, n);
        *out_bytes = n;
        return 0;
    }
    case IOCTL_PUT_CONTROL_REQUEST:
    case IOCTL_GET_CONTROL_REQUEST: {
        if (!in || in_size < 4 || (out_size && !out)) return ERROR_INVALID_PARAMETER;
        uint8_t request = in[0];
        unsigned offset = in[2] | in[3] << 8;
        int put = code == IOCTL_PUT_CONTROL_REQUEST;
        if (request == CR_ACCESS_EEPROM) {
            if (offset + out_size > sizeof d->eeprom) return ERROR_GEN_FAILURE;
            if (put) memcpy(d->eeprom + offset, out, out_size);
            else memcpy(out, d->eeprom + offset, out_size);
            *out_bytes = out_size;
            return 0;
        }
        if (request == CR_ACCESS_CONFIG) {
            if (put) {
                mailbox(d, out, out_size);
                *out_bytes = out_size;
                return 0;
            }
            if (!d->rsp_len) return ERROR_GEN_FAILURE; /* nothing to answer */
            DWORD n = out_size < (DWORD)d->rsp_len ? out_size : (DWORD)d->rsp_len;
            memcpy(out, d->rsp, n);
            *out_bytes = n;
            return 0;
        }
        return ERROR_GEN_FAILURE; /* request stalled */
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD in_size, void *out, DWORD out_size, DWORD *returned, OVERLAPPED *ov)
{
    DWORD bytes = 0, err;
    pthread_mutex_lock(&g_lock);
    hobj *f = get(h, H_CTRL);
    if (!f) err = ERROR_INVALID_HANDLE;
    else if (!f->dev->attached) err = ERROR_DEVICE_NOT_CONNECTED;
    else err = control(f->dev, code, in, in_size, out, out_size, &bytes);
    if (!err && f->dev->bulk_len) service_bulk(f->dev);
    pthread_mutex_unlock(&g_lock);
    if (returned) *returned = bytes;
    if (err) return fail(err);
    if (!ov) return ok();
    /* The driver queues the request and finishes it at once: the caller sees it pending and
       its GetOverlappedResult returns straight away. */
    ov->InternalHigh = bytes;
    ov->Internal = STATUS_SUCCESS;
    if (ov->hEvent) SetEvent(ov->hEvent);
    return fail(ERROR_IO_PENDING);
}

BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *ov, DWORD *bytes, BOOL wait)
{
    (void)h;
    if (!ov) return fail(ERROR_INVALID_PARAMETER);
    pthread_mutex_lock(&g_lock);
    while (ov->Internal == STATUS_PENDING) {
        if (!wait) { pthread_mutex_unlock(&g_lock); return fail(ERROR_IO_INCOMPLETE); }
        wait_until(NULL);
    }
    pthread_mutex_unlock(&g_lock);
    if (bytes) *bytes = (DWORD)ov->InternalHigh;
    return ov->Internal == STATUS_SUCCESS ? ok() : fail(dos_error((uint32_t)ov->Internal));
}

BOOL ReadFile(HANDLE h, void *buf, DWORD len, DWORD *read, OVERLAPPED *ov)
{
    (void)read;
    pthread_mutex_lock(&g_lock);
    hobj *f = get(h, H_BULK);
    if (!f) { pthread_mutex_unlock(&g_lock); return fail(get(h, H_CTRL) ? ERROR_INVALID_FUNCTION : ERROR_INVALID_HANDLE); }
    if (!f->dev->attached) { pthread_mutex_unlock(&g_lock); return fail(ERROR_DEVICE_NOT_CONNECTED); }
    pread *r = calloc(1, sizeof *r);
    r->ov = ov;
    r->buf = buf;
    r->len = len;
    r->ov->Internal = STATUS_PENDING;
    r->ov->InternalHigh = 0;
    hobj *e = get(r->ov->hEvent, H_EVENT);
    if (e) e->signaled = 0;
    pread **tail = &f->reads;
    while (*tail) tail = &(*tail)->next;
    *tail = r;
    service_bulk(f->dev);
    pthread_mutex_unlock(&g_lock);
    return fail(ERROR_IO_PENDING);
}

BOOL CancelIo(HANDLE h)
{
    pthread_mutex_lock(&g_lock);
    int i = hindex(h);
    int valid = i >= 0 && (g_h[i].type == H_BULK || g_h[i].type == H_CTRL);
    if (valid) fail_reads(&g_h[i], STATUS_CANCELLED);
    pthread_mutex_unlock(&g_lock);
    return valid ? ok() : fail(ERROR_INVALID_HANDLE);
}

/* ---------------------------------------------------------------- kernel32: completion ports */

HANDLE CreateIoCompletionPort(HANDLE file, HANDLE existing, uintptr_t key, DWORD threads)
{
    (void)threads;
    pthread_mutex_lock(&g_lock);
    HANDLE port = existing;
    if (!port || !get(port, H_PORT)) {
        if (existing) { pthread_mutex_unlock(&g_lock); fail(ERROR_INVALID_PARAMETER); return NULL; }
        port = new_handle(H_PORT);
    }
    if (file != INVALID_HANDLE_VALUE) {
        int i = hindex(file);
        if (i < 0 || (g_h[i].type != H_BULK && g_h[i].type != H_CTRL)) {
            pthread_mutex_unlock(&g_lock);
            fail(ERROR_INVALID_HANDLE);
            return NULL;
        }
        g_h[i].port = hindex(port);
        g_h[i].key = key;
    }
    pthread_mutex_unlock(&g_lock);
    ok();
    return port;
}

BOOL GetQueuedCompletionStatus(HANDLE port, DWORD *bytes, uintptr_t *key, OVERLAPPED **ov, DWORD ms)
{
    struct timespec ts, *dl = deadline_in(ms, &ts);
    *ov = NULL;
    pthread_mutex_lock(&g_lock);
    int idx = hindex(port);
    for (;;) {
        hobj *o = get(port, H_PORT);
        if (!o) { pthread_mutex_unlock(&g_lock); return fail(idx >= 0 ? ERROR_ABANDONED_WAIT_0 : ERROR_INVALID_HANDLE); }
        if (o->head) {
            packet *p = o->head;
            o->head = p->next;
            if (!o->head) o->tail = NULL;
            pthread_mutex_unlock(&g_lock);
            *bytes = p->bytes;
            *key = p->key;
            *ov = p->ov;
            uint32_t status = p->status;
            free(p);
            return status == STATUS_SUCCESS ? ok() : fail(dos_error(status));
        }
        if (ms == 0 || wait_until(dl) == ETIMEDOUT) { pthread_mutex_unlock(&g_lock); return fail(WAIT_TIMEOUT); }
    }
}

BOOL PostQueuedCompletionStatus(HANDLE port, DWORD bytes, uintptr_t key, OVERLAPPED *ov)
{
    pthread_mutex_lock(&g_lock);
    hobj *o = get(port, H_PORT);
    if (o) {
        packet *p = calloc(1, sizeof *p);
        p->bytes = bytes;
        p->key = key;
        p->ov = ov;
        if (o->tail) o->tail->next = p; else o->head = p;
        o->tail = p;
        pthread_cond_broadcast(&g_cond);
    }
    pthread_mutex_unlock(&g_lock);
    return o ? ok() : fail(ERROR_INVALID_HANDLE);
}

/* ---------------------------------------------------------------- inspection for tests */

/* What an attached reader holds: the last value written to register `index` (dac 0) or the value
   of DAC `index` (dac 1); 0xFFFFFFFF when no such reader is attached. */
uint32_t IDReaderSim_State(unsigned unit, int dac, unsigned index)
{
    pthread_mutex_lock(&g_lock);
    device *d = find_device(unit);
    uint32_t v = !d ? 0xFFFFFFFFu : dac ? d->dac[index & 7] : d->wreg[index & 0xFF];
    pthread_mutex_unlock(&g_lock);
    return v;
}
