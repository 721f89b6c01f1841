/*
 * Stand-in for the DorvoRix launch monitor and its native Bluetooth plugin ("plugin"), built into
 * libplugin.so. It exports only the functions SQGConnector calls and answers the protocol that
 * SQGConnector speaks. Callbacks come from the stand-in's own thread, as a real plugin's do.
 *
 *   DORVORIX_NAMES   comma-separated names to advertise while scanning (unset: "DorvoRix";
 *                    empty or ",": none)
 *   DORVORIX_SHOTS   file whose new lines become shots while armed:
 *                    speed hla vla spin axis side back path face attack loft
 *   DORVORIX_SERIAL  the device id read from 86602001-...
 *   DORVORIX_LOG     file that gets one line per command received
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <unistd.h>

typedef void (*scan_result_handler)(const uint16_t *addr, int addrLength, const uint16_t *name, int nameLength, int rssi);
typedef void (*state_handler)(int state);
typedef void (*value_handler)(const uint16_t *uuid, int uuidLength, const uint16_t *value, int valueLength);

#define PACKET_SIZE 16
#define MAX_EVENTS 64
static const char *k_notify_uuid = "86602102-6b7e-439a-bdd1-489a3213e9bb";
static const char *k_id_uuid = "86602001-6b7e-439a-bdd1-489a3213e9bb";

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t s_worker;
static int s_running, s_alive, s_scanning, s_connected, s_armed, s_scan_ticks;
static scan_result_handler s_on_scan;
static state_handler s_on_state;
static value_handler s_on_value;
static int16_t s_club[4];          /* club packet values of the last shot */
static char s_shots_path[1024];
static long s_shots_offset;

/* Queued callbacks: a connection state (state >= 0) or a notification packet (state < 0). */
static struct event { int state; uint8_t packet[PACKET_SIZE]; } s_events[MAX_EVENTS];
static int s_head, s_count;

static void push(int state, const uint8_t *packet)
{
    if (s_count == MAX_EVENTS)
        return;
    struct event *e = &s_events[(s_head + s_count++) % MAX_EVENTS];
    e->state = state;
    if (packet)
        memcpy(e->packet, packet, PACKET_SIZE);
}

static void push_packet(uint8_t type, uint8_t seq, const int16_t *values, int n)
{
    uint8_t packet[PACKET_SIZE] = { type, seq };
    for (int i = 0; i < n; i++) {
        packet[2 + 2 * i] = (uint8_t)(values[i] & 0xff);
        packet[3 + 2 * i] = (uint8_t)((uint16_t)values[i] >> 8);
    }
    push(-1, packet);
}

static int to_utf16(const char *s, uint16_t *out, int size)
{
    int n = 0;
    while (s[n] && n < size - 1) {
        out[n] = (uint8_t)s[n];
        n++;
    }
    out[n] = 0;
    return n;
}

static void from_utf16(const uint16_t *s, int length, char *out, int size)
{
    int n = 0;
    for (; n < length && n < size - 1; n++)
        out[n] = (char)s[n];
    out[n] = 0;
}

static void log_command(const char *format, int a, int b, int c)
{
    const char *path = getenv("DORVORIX_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    if (f) {
        fprintf(f, format, a, b, c);
        fputc('\n', f);
        fclose(f);
    }
}

/* Fills names with the advertised names; returns how many. */
static int advertised(char names[][64], int max)
{
    const char *list = getenv("DORVORIX_NAMES");
    if (!list)
        list = "DorvoRix";
    int n = 0;
    while (*list && n < max) {
        size_t len = strcspn(list, ",");
        snprintf(names[n], 64, "%.*s", (int)(len < 63 ? len : 63), list);
        if (*names[n])
            n++;
        list += len + (list[len] == ',');
    }
    return n;
}

static int16_t hundredths(float v) { return (int16_t)lroundf(v * 100.0f); }

/* Lines already in the shots file when it is first seen, at _open or later, are old shots. */
static void see_shots_file(const char *path)
{
    FILE *f = fopen(path, "r");
    snprintf(s_shots_path, sizeof s_shots_path, "%s", path);
    s_shots_offset = 0;
    if (f && fseek(f, 0, SEEK_END) == 0)
        s_shots_offset = ftell(f);
    if (f)
        fclose(f);
}

/* While armed, turns the next whole new line of DORVORIX_SHOTS into a shot; then disarms. */
static void poll_shots(void)
{
    const char *path = getenv("DORVORIX_SHOTS");
    if (!path || !*path)
        return;
    if (strcmp(path, s_shots_path) != 0)
        see_shots_file(path);
    FILE *f = fopen(path, "r");
    char line[512];
    if (!f)
        return;
    if (fseek(f, s_shots_offset, SEEK_SET) == 0 && fgets(line, sizeof line, f) && strchr(line, '\n')) {
        s_shots_offset += (long)strlen(line);
        float v[11] = { 0 };
        if (sscanf(line, "%f %f %f %f %f %f %f %f %f %f %f", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5],
                   &v[6], &v[7], &v[8], &v[9], &v[10]) > 0) {
            int16_t shot[7] = { hundredths(v[0]), hundredths(v[1]), hundredths(v[2]), (int16_t)lroundf(v[3]),
                                hundredths(v[4]), (int16_t)lroundf(v[5]), (int16_t)lroundf(v[6]) };
            for (int i = 0; i < 4; i++)
                s_club[i] = hundredths(v[7 + i]);
            push_packet(0x02, 0, shot, 7);
            s_armed = 0;
        }
    }
    fclose(f);
}

/* One tick: adverts while scanning, a shot while armed, then the queued callbacks. */
static void *tick(void *arg)
{
    (void)arg;
    uint16_t uuid[64], text[2 * (PACKET_SIZE + 1) + 1], addr[32], name[64];
    char names[16][64], hex[2 * (PACKET_SIZE + 1) + 1];
    pthread_mutex_lock(&s_lock);
    if (s_scanning && s_scan_ticks++ % 25 == 0) {
        int n = advertised(names, 16);
        for (int i = 0; i < n && s_on_scan; i++) {
            char a[32];
            snprintf(a, sizeof a, "00:00:00:00:00:%02X", i + 1);
            int al = to_utf16(a, addr, 32), nl = to_utf16(names[i], name, 64);
            scan_result_handler cb = s_on_scan;
            pthread_mutex_unlock(&s_lock);
            cb(addr, al, name, nl, -60);
            pthread_mutex_lock(&s_lock);
        }
    }
    if (s_connected && s_armed)
        poll_shots();
    while (s_count > 0) {
        struct event e = s_events[s_head];
        s_head = (s_head + 1) % MAX_EVENTS;
        s_count--;
        state_handler on_state = s_on_state;
        value_handler on_value = s_on_value;
        pthread_mutex_unlock(&s_lock);
        if (e.state >= 0 && on_state) {
            on_state(e.state);
        } else if (e.state < 0 && on_value) {
            sprintf(hex, "%02X", 17);
            for (int i = 0; i < PACKET_SIZE; i++)
                sprintf(hex + 2 + 2 * i, "%02X", e.packet[i]);
            int ul = to_utf16(k_notify_uuid, uuid, 64), vl = to_utf16(hex, text, sizeof text / 2);
            on_value(uuid, ul, text, vl);
        }
        pthread_mutex_lock(&s_lock);
    }
    pthread_mutex_unlock(&s_lock);
    return NULL;
}

/* Each tick runs on a short-lived thread, so no thread of ours stays attached to the runtime
   that the callbacks enter (Mono cannot stop such a thread when the program exits). */
static void *work(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&s_lock);
    while (s_running) {
        pthread_mutex_unlock(&s_lock);
        pthread_t t;
        if (pthread_create(&t, NULL, tick, NULL) == 0)
            pthread_join(t, NULL);
        usleep(20000);
        pthread_mutex_lock(&s_lock);
    }
    s_alive = 0;
    pthread_mutex_unlock(&s_lock);
    return NULL;
}

int _open(void)
{
    pthread_mutex_lock(&s_lock);
    s_scanning = s_connected = s_armed = 0;
    s_count = 0;
    s_running = 1;
    if (getenv("DORVORIX_SHOTS"))
        see_shots_file(getenv("DORVORIX_SHOTS"));
    int result = 0;
    if (!s_alive) {
        s_alive = 1;
        result = pthread_create(&s_worker, NULL, work, NULL);
        if (result == 0)
            pthread_detach(s_worker);
    }
    pthread_mutex_unlock(&s_lock);
    return result;
}

/* The worker ends by itself; it is not waited for, as it may be blocked in a callback. */
int _close(void)
{
    pthread_mutex_lock(&s_lock);
    s_running = 0;
    pthread_mutex_unlock(&s_lock);
    return 0;
}

#define SETTER(fn, type, var) \
    int fn(type handler) { pthread_mutex_lock(&s_lock); var = handler; pthread_mutex_unlock(&s_lock); return 0; }
SETTER(_setScanResultHandler, scan_result_handler, s_on_scan)
SETTER(_setConnectionStateChangedHandler, state_handler, s_on_state)
SETTER(_setCharacteristicValueChangedHandler, value_handler, s_on_value)

int _startScan(int enableFilter)
{
    (void)enableFilter;
    pthread_mutex_lock(&s_lock);
    s_scanning = 1;
    s_scan_ticks = 0;
    pthread_mutex_unlock(&s_lock);
    return 0;
}

int _stopScan(void)
{
    pthread_mutex_lock(&s_lock);
    s_scanning = 0;
    pthread_mutex_unlock(&s_lock);
    return 0;
}

int _connect(const uint16_t *addr, int addrLength)
{
    char wanted[64], names[16][64];
    from_utf16(addr, addrLength, wanted, sizeof wanted);
    pthread_mutex_lock(&s_lock);
    int n = advertised(names, 16), found = 0;
    for (int i = 0; i < n; i++)
        found |= strcmp(names[i], wanted) == 0;
    if (found) {
        push(1, NULL);
        push(2, NULL);
    } else {
        push(0, NULL);
    }
    s_connected = found;
    pthread_mutex_unlock(&s_lock);
    return found ? 0 : -1;
}

int _disconnect(void)
{
    pthread_mutex_lock(&s_lock);
    log_command("disconnect", 0, 0, 0);
    push(3, NULL);
    push(0, NULL);
    s_connected = s_armed = 0;
    pthread_mutex_unlock(&s_lock);
    return 0;
}

int _discoverServices(void)
{
    return 0;
}

/* A frame is 17 then the 8-byte command: [0] opcode, [1] sequence id, then its arguments. */
int _write(const uint16_t *uuid, int uuidLength, const uint8_t *value, int valueLength)
{
    (void)uuid;
    (void)uuidLength;
    if (valueLength < 9 || value[0] != 17)
        return -1;
    const uint8_t *cmd = value + 1;
    pthread_mutex_lock(&s_lock);
    if (!s_connected) {
        pthread_mutex_unlock(&s_lock);
        return -1;
    }
    switch (cmd[0]) {
    case 0x81: {
        s_armed = cmd[2] == 1;
        log_command("detect %d", cmd[2], 0, 0);
        int16_t ready[1] = { (int16_t)(s_armed | s_armed << 8) };
        push_packet(0x01, cmd[1], ready, 1);
        break;
    }
    case 0x82:
        log_command("club num=%d sel=%d handed=%d", cmd[2], cmd[3], cmd[4]);
        break;
    case 0x83: {
        log_command("status", 0, 0, 0);
        int16_t mode[1] = { s_armed ? 3 : 0 };
        push_packet(0x03, cmd[1], mode, 1);
        break;
    }
    case 0x87:
        log_command("getclub", 0, 0, 0);
        push_packet(0x07, cmd[1], s_club, 4);
        break;
    }
    pthread_mutex_unlock(&s_lock);
    return 0;
}

/* Two passes: with no buffer it answers the length, then it fills the buffer. */
int _read(const uint16_t *uuid, int uuidLength, uint8_t **value, int *valueLength)
{
    char wanted[64];
    from_utf16(uuid, uuidLength, wanted, sizeof wanted);
    const char *serial = getenv("DORVORIX_SERIAL");
    if (strcmp(wanted, k_id_uuid) != 0 || !serial || !s_connected)
        return 0;
    int n = (int)strlen(serial);
    if (value && *value)
        memcpy(*value, serial, (size_t)(n < *valueLength ? n : *valueLength));
    *valueLength = n;
    return n;
}
