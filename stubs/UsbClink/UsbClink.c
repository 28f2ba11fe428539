/*
 * UsbClink.c: a plain stand-in for the native USB bridge library UsbClink.dll and the devices behind it,
 * written from its callers only (DorvevikBackend/src/HidPinvoke.cs, Hid.cs, SimpleIO.cs, Usb.cs).
 * Built into libUsbClink.so, which Mono loads for [DllImport("UsbClink.dll")].
 *
 * It answers as one bridge, vid 0x1B1C, pid 0x0C02, 8 channels:
 *   channel 0  SMBus node 0x3C (HydroNode): 1 LED, 1 temperature, 2 fans and a pump
 *   channel 1  SMBus node 0x38 (MantaNode): 4 temperatures, fans on channels 0 and 1
 *   channel 2  SMBus node 0x39 (CongaNode): 2 LED channels
 *   channel 3  PMBus power supply (PmbusNode)
 *   channel 4  AFP memory node (AfpNode)
 *   channels 5-7 empty
 * Each channel keeps one register store: command registers with banks selected by other registers
 * (HydroNode, PMBus), word memory (MantaNode) or byte memory (CongaNode, AFP). Writes store, reads return
 * what is stored (truncated or zero-padded to the size asked for); every reply is built from the request
 * and the store. Besides storing, the stand-in does what a device does on its own after a write:
 *   - bit 7 of a fan mode byte is the device's "connected" flag and keeps its value when the host writes;
 *   - a HydroNode fan turns at max * pwm / 255 in PWM mode and at its target in RPM mode (register 16);
 *   - an LED in static mode shows its first cycle colour as the current colour;
 *   - a PSU 12 V rail reports its OCP limit (EB) as the limit set (EA) when OCP is on (EC), else FFFF.
 * A command to a channel without a node, or of a size no node handles, gets a status with an error bit.
 */
#include <stdint.h>
#include <string.h>
#include <math.h>
#include <pthread.h>

#define REPORT 64
#define CHANNELS 8
#define BANKS 16
#define CELL 32
#define MEMORY 512

enum kind { EMPTY, HYDRO, MANTA, CONGA, PMBUS, AFP };

struct channel {
    enum kind kind;
    uint8_t cells[BANKS][256][CELL];   /* command registers: [bank][register] */
    uint8_t mem[MEMORY];               /* byte or word memory */
};

struct bridge {
    uint16_t vid, pid;
    const char *path, *version;
    uint16_t dial;                     /* raw dial reading */
    struct channel ch[CHANNELS];
    pthread_mutex_t lock;
    int listed;
};

static struct bridge bridge0;
static struct bridge *list[4];
static uint32_t listed;
static pthread_mutex_t list_lock = PTHREAD_MUTEX_INITIALIZER;
static int ready;

/* ---- register stores ---- */

/* The bank a command register lives in, from the select registers of its node. */
static int bank_of(struct channel *c, uint8_t reg)
{
    if (c->kind == HYDRO) {
        if (reg >= 0x12 && reg <= 0x1A) return c->cells[0][0x10][0] % BANKS;
        if (reg == 0x0E) return c->cells[0][0x0C][0] % BANKS;
        if (reg >= 0x06 && reg <= 0x0B) return c->cells[0][0x04][0] % BANKS;
    } else if (c->kind == PMBUS) {
        if (reg == 0x8B || reg == 0x8C || reg == 0x96) return c->cells[0][0x00][0] % BANKS;
        if (reg >= 0xE8 && reg <= 0xEC) return c->cells[0][0xE7][0] % BANKS;
    }
    return 0;
}

static uint8_t *cell(struct channel *c, uint8_t reg) { return c->cells[bank_of(c, reg)][reg]; }

static void put(struct channel *c, int bank, uint8_t reg, const void *data, int n)
{
    memset(c->cells[bank][reg], 0, CELL);
    memcpy(c->cells[bank][reg], data, n);
}

static void put_word(struct channel *c, int bank, uint8_t reg, int v)
{
    uint8_t w[2] = { (uint8_t)v, (uint8_t)(v >> 8) };
    put(c, bank, reg, w, 2);
}

static void mem_word(struct channel *c, int addr, int v)
{
    c->mem[addr] = (uint8_t)v;
    c->mem[addr + 1] = (uint8_t)(v >> 8);
}

static int word_at(const uint8_t *p) { return p[0] | (p[1] << 8); }

/* PMBus LINEAR11: a signed 5-bit exponent N and a signed 11-bit mantissa Y, value = Y * 2^N. */
static int linear11(double v)
{
    int n = -16;
    while (n < 15 && fabs(v / ldexp(1.0, n)) > 1023.0)
        n++;
    int y = (int)lround(v / ldexp(1.0, n));
    return ((n & 0x1F) << 11) | (y & 0x7FF);
}

/* Memory address of a register: word memory holds register r at bytes 2r and 2r+1. */
static int mem_addr(struct channel *c, uint8_t reg) { return c->kind == MANTA ? reg * 2 : reg; }

/* What the device does by itself after a write (see the top of the file). */
static void settle(struct channel *c, uint8_t reg)
{
    if (c->kind == HYDRO) {
        int b = bank_of(c, 0x12);
        uint8_t *mode = c->cells[b][0x12];
        int max = word_at(c->cells[b][0x17]);
        if ((mode[0] & 0x0E) == 0x02)
            put_word(c, b, 0x16, max * c->cells[b][0x13][0] / 255);
        else if ((mode[0] & 0x0E) == 0x04)
            put_word(c, b, 0x16, word_at(c->cells[b][0x14]));
        int l = bank_of(c, 0x06);
        if ((c->cells[l][0x06][0] >> 6) == 0)
            put(c, l, 0x07, c->cells[l][0x0B], 3);
    } else if (c->kind == CONGA) {
        for (int k = 0; k < 2; k++)
            if ((c->mem[0x10 + 0x20 * k] >> 6) == 0)
                memcpy(&c->mem[6 + 3 * k], &c->mem[0x20 + 0x20 * k], 3);
    } else if (c->kind == PMBUS && (reg == 0xEA || reg == 0xEC)) {
        int r = bank_of(c, 0xEB);
        if (c->cells[r][0xEC][0])
            put(c, r, 0xEB, c->cells[r][0xEA], 2);
        else
            put_word(c, r, 0xEB, 0xFFFF);
    }
}

static void read_reg(struct channel *c, uint8_t reg, uint8_t *out, int n)
{
    if (c->kind == HYDRO || c->kind == PMBUS) {
        memcpy(out, cell(c, reg), n);
    } else {
        for (int i = 0; i < n; i++) {
            int a = mem_addr(c, reg) + i;
            out[i] = a < MEMORY ? c->mem[a] : 0;
        }
    }
}

static void write_reg(struct channel *c, uint8_t reg, const uint8_t *data, int n)
{
    if (n > CELL)
        n = CELL;
    if (c->kind == HYDRO || c->kind == PMBUS) {
        uint8_t *p = cell(c, reg);
        uint8_t connected = p[0] & 0x80;
        memset(p, 0, CELL);
        memcpy(p, data, n);
        if (c->kind == HYDRO && reg == 0x12)
            p[0] = (p[0] & 0x7F) | connected;
    } else {
        int a = mem_addr(c, reg);
        uint8_t connected = c->mem[a] & 0x80;
        for (int i = 0; i < n && a + i < MEMORY; i++)
            c->mem[a + i] = data[i];
        if (c->kind == MANTA && reg >= 0x20 && (reg & 0x0F) == 0)
            c->mem[a] = (c->mem[a] & 0x7F) | connected;
    }
    settle(c, reg);
}

/* ---- the devices' starting registers ---- */

static void init_hydro(struct channel *c)
{
    static const uint8_t curve_rpm[10] = { 0x58, 0x02, 0xB0, 0x04, 0x08, 0x07, 0x60, 0x09, 0xB8, 0x0B };
    static const uint8_t curve_temp[10] = { 0x00, 0x19, 0x00, 0x1E, 0x00, 0x23, 0x00, 0x28, 0x00, 0x2D };
    static const uint8_t modes[3] = { 0x82, 0x88, 0x84 };          /* PWM, Quiet, RPM; all connected */
    c->kind = HYDRO;
    put(c, 0, 0x00, "\x3C", 1);
    put_word(c, 0, 0x01, 0x2103);                                   /* version 2.1.3 */
    put(c, 0, 0x05, "\x01", 1);                                     /* LEDs */
    put(c, 0, 0x0D, "\x01", 1);                                     /* temperatures */
    put(c, 0, 0x11, "\x03", 1);                                     /* fans, the last a pump */
    put_word(c, 0, 0x0E, 0x1F80);                                   /* 31.5 degrees */
    for (int f = 0; f < 3; f++) {
        put(c, f, 0x12, &modes[f], 1);
        put(c, f, 0x13, "\x66", 1);                                 /* pwm 102 = 40 % */
        put_word(c, f, 0x14, 1200 + 100 * f);
        put_word(c, f, 0x16, 900 + 100 * f);
        put_word(c, f, 0x17, 2000 + 100 * f);
        put(c, f, 0x19, curve_rpm, 10);
        put(c, f, 0x1A, curve_temp, 10);
        c->cells[0][0x10][0] = (uint8_t)f;
        settle(c, 0x12);
    }
    put(c, 0, 0x0B, "\x10\x20\x30\x40\x50\x60\x70\x80\x90\xA0\xB0\xC0", 12);
    put(c, 0, 0x09, "\x00\x1E\x00\x28\x00\x32", 6);                /* 30, 40, 50 degrees */
    put(c, 0, 0x0A, "\x00\x00\xFF\x00\xFF\x00\xFF\x00\x00", 9);
    c->cells[0][0x10][0] = 0;
    settle(c, 0x06);
}

static void init_manta(struct channel *c)
{
    c->kind = MANTA;
    c->mem[0] = 0x38;
    mem_word(c, 2, 0x1101);
    for (int t = 0; t < 4; t++)
        mem_word(c, 2 * (0x07 + t), 0x1E00 + 0x100 * t);            /* 30, 31, 32, 33 degrees */
    for (int f = 0; f < 5; f++) {
        mem_word(c, 2 * (0x0B + f), f < 2 ? 1000 + 100 * f : 0);    /* rpm */
        mem_word(c, 2 * (0x10 + f), f < 2 ? 2400 : 0);              /* max rpm */
    }
    mem_word(c, 2 * 0x20, 0x82);                                    /* fan 1: PWM, source 0, connected */
    mem_word(c, 2 * 0x21, 0x80);                                    /* pwm 128 */
    mem_word(c, 2 * 0x30, 0x88);                                    /* fan 2: Quiet, source 0, connected */
    mem_word(c, 2 * 0x31, 0x40);
    for (int f = 0; f < 2; f++)
        for (int j = 0; j < 5; j++) {
            mem_word(c, 2 * (0x23 + 0x10 * f + j), 600 + 300 * j);
            mem_word(c, 2 * (0x28 + 0x10 * f + j), (25 + 5 * j) << 8);
        }
}

static void init_conga(struct channel *c)
{
    c->kind = CONGA;
    c->mem[0] = 0x39;
    mem_word(c, 1, 0x1002);
    for (int k = 0; k < 2; k++) {
        int a = 0x20 * k;
        c->mem[0x10 + a] = 0x04;                                    /* static, speed 4 */
        for (int i = 0; i < 3; i++) {
            mem_word(c, 0x11 + a + 5 * i, (30 + 10 * i) << 8);
            memcpy(&c->mem[0x13 + a + 5 * i], i == 0 ? "\x00\x00\xFF" : i == 1 ? "\x00\xFF\x00" : "\xFF\x00\x00", 3);
        }
        for (int i = 0; i < 4; i++)
            memset(&c->mem[0x20 + a + 4 * i], 0x11 * (i + 1 + 4 * k), 3);
    }
    settle(c, 0x10);
}

static void init_pmbus(struct channel *c)
{
    static const double volts[3] = { 12.1, 5.0, 3.3 }, amps[3] = { 20.5, 4.0, 2.5 };
    c->kind = PMBUS;
    put(c, 0, 0x9A, "SIMPSU", 6);
    put_word(c, 0, 0x88, linear11(230.0));
    put_word(c, 0, 0x89, linear11(1.5));
    put_word(c, 0, 0x97, linear11(345.0));
    put_word(c, 0, 0xEE, linear11(310.0));
    put_word(c, 0, 0x8E, linear11(40.0));
    put_word(c, 0, 0x90, linear11(600.0));
    for (int p = 0; p < 3; p++) {
        put_word(c, p, 0x8B, linear11(volts[p]));
        put_word(c, p, 0x8C, linear11(amps[p]));
        put_word(c, p, 0x96, linear11(volts[p] * amps[p]));
    }
    for (int r = 0; r < 10; r++) {
        put_word(c, r, 0xE8, linear11(1.0 + r));
        put_word(c, r, 0xE9, linear11(12.0 * (1.0 + r)));
        put_word(c, r, 0xEA, linear11(40.0));
        put_word(c, r, 0xEB, 0xFFFF);                               /* OCP off */
    }
}

static void init_afp(struct channel *c)
{
    c->kind = AFP;
    /* record 0: present, master, 41 degrees, load 50/100, activity 30/100 */
    memcpy(&c->mem[0x00], "\x01\x01\x29\x00\x32\x00\x64\x00\x00\x00\x1E\x00\x64\x00\x00\x00", 16);
    /* record 1: present, not master, no temperature, load 25/100 */
    memcpy(&c->mem[0x10], "\x01\x00\xFE\x00\x19\x00\x64\x00\x00\x00\x00\x00\x00\x00\x00\x00", 16);
}

static void init(void)
{
    if (ready)
        return;
    bridge0.vid = 0x1B1C;
    bridge0.pid = 0x0C02;
    bridge0.path = "usbclink-stand-in:0";
    bridge0.version = "1.0.0";
    bridge0.dial = 0xD300;                                          /* about 49.4 % of the dial's range */
    pthread_mutex_init(&bridge0.lock, NULL);
    init_hydro(&bridge0.ch[0]);
    init_manta(&bridge0.ch[1]);
    init_conga(&bridge0.ch[2]);
    init_pmbus(&bridge0.ch[3]);
    init_afp(&bridge0.ch[4]);
    ready = 1;
}

/* ---- packets ---- */

static uint8_t channel_type(enum kind k)
{
    switch (k) {
    case HYDRO: case MANTA: case CONGA: return 0x05;
    case PMBUS: return 0x01;
    case AFP: return 0x03;
    default: return 0xFF;
    }
}

/* Management read: channel types at 14..., the dial word big-endian at 28. */
static void management(struct bridge *b, uint8_t *buf)
{
    memset(buf, 0, REPORT);
    for (int i = 0; i < CHANNELS; i++)
        buf[14 + i] = channel_type(b->ch[i].kind);
    buf[28] = (uint8_t)(b->dial >> 8);
    buf[29] = (uint8_t)b->dial;
}

/* Commands [index][hdr][reg][len][data], applied in order; replies [index][status][data], then 0. */
static void commands(struct bridge *b, uint8_t *buf)
{
    uint8_t in[REPORT], out[REPORT];
    int i = 0, o = 0;
    memcpy(in, buf, REPORT);
    memset(out, 0, REPORT);
    while (i < REPORT - 1 && in[i] != 0) {
        uint8_t index = in[i++], hdr = in[i++];
        int size = hdr & 0x0E, read = hdr & 1, len = 0;
        struct channel *c = &b->ch[(hdr >> 4) % CHANNELS];
        if (size < 0x06 || size > 0x0A || c->kind == EMPTY) {
            out[o++] = index;
            out[o++] = 0x10 | (hdr & 0x0F);                        /* no acknowledge */
            break;
        }
        uint8_t reg = in[i++];
        if (size == 0x0A)
            len = in[i++];
        else
            len = size == 0x06 ? 1 : 2;
        int need = read ? 2 + (size == 0x0A) + len : 2;
        if (len > CELL || o + need > REPORT - 1 || (!read && i + len > REPORT))
            break;
        out[o++] = index;
        out[o++] = hdr & 0x0F;
        if (read) {
            if (size == 0x0A)
                out[o++] = (uint8_t)len;
            read_reg(c, reg, &out[o], len);
            o += len;
        } else {
            write_reg(c, reg, &in[i], len);
            i += len;
        }
    }
    memcpy(buf, out, REPORT);
}

/* ---- the library's exports ---- */

uint32_t hid_open(uint16_t vid, uint16_t pid)
{
    pthread_mutex_lock(&list_lock);
    init();
    if (vid == bridge0.vid && pid == bridge0.pid && !bridge0.listed) {
        bridge0.listed = 1;
        list[listed++] = &bridge0;
    }
    pthread_mutex_unlock(&list_lock);
    return 0;
}

uint32_t hid_count(void) { return listed; }
void *hid_first(void) { return listed ? list[0] : NULL; }

void *hid_next(void *h)
{
    for (uint32_t i = 0; i + 1 < listed; i++)
        if (list[i] == h)
            return list[i + 1];
    return NULL;
}

const char *hid_path(void *h) { return ((struct bridge *)h)->path; }
const char *hid_version(void *h) { return ((struct bridge *)h)->version; }
uint16_t hid_pid(void *h) { return ((struct bridge *)h)->pid; }
uint16_t hid_vid(void *h) { return ((struct bridge *)h)->vid; }
uint32_t hid_size(void) { return REPORT; }
int hid_isopen(void *h) { return h != NULL; }
int open_hid(void *h) { return h != NULL; }
void hid_close(void *h) { (void)h; }

uint32_t hid_send_recv(void *h, uint8_t *buf, uint32_t timeout, uint32_t *debug_step)
{
    struct bridge *b = h;
    (void)timeout;
    if (debug_step)
        *debug_step = 0;
    if (b == NULL || buf == NULL)
        return 1;
    pthread_mutex_lock(&b->lock);
    if (buf[0] == 0x01 && buf[1] == 0x0F)
        management(b, buf);
    else if (buf[0] == 0xFE && buf[1] == 0x5A)
        memset(buf, 0, REPORT);
    else
        commands(b, buf);
    pthread_mutex_unlock(&b->lock);
    return 0;
}
