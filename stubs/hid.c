/* STAND-IN, not part of the product: a small replacement for the Windows HID stack (setupapi.dll,
 * hid.dll, kernel32.dll) and for the four LED devices that LedDevice.cs drives, so that Mono can
 * run HidDevice here. Only the functions HidDevice calls are written. build.sh compiles it into one
 * library and links it as libsetupapi.so, libhid.so and libkernel32.so.
 *
 * YOPC_HID_DISPOSITIVI lists the devices plugged in (aura,gk30,quadcast,gladius; all four when unset);
 * "aura-muta" plugs in a board that answers nothing.
 * Each device keeps the LED state its commands set and prints it to stderr when it changes. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
#define ERROR_IO_PENDING 997
#define ERROR_OPERATION_ABORTED 995
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_FILE_NOT_FOUND 2
#define INVALID ((void *)(intptr_t)-1)

typedef struct { uintptr_t internal, internal_high; uint32_t offset, offset_high; void *evento; } OVERLAPPED;
typedef struct { uint32_t size; uint8_t guid[16]; uint32_t flags; uintptr_t reserved; } INTERFACE_DATA;
typedef struct { uint32_t size; uint16_t vid, pid, version; } ATTRIBUTES;
typedef struct { uint16_t usage, page, in_len, out_len, feat_len, resto[27]; } CAPS;

typedef struct {
    const char *nome, *percorso;
    uint16_t vid, pid, page, usage, in_len, out_len, feat_len;
    uint8_t coda[8][65]; int in_coda;        /* input reports waiting to be read */
    uint8_t led[16][3], modo[16];            /* aura: slots and effect per channel */
    uint8_t zona[3][4];                      /* gladius: brightness, r, g, b per zone; quadcast: 2 zones */
    int colore, livello;                     /* gk30 */
    char ultimo[512];
} Dispositivo;

static Dispositivo dispositivi[] = {
    { "aura", "\\\\?\\hid#vid_0b05&pid_19af#6&3a1b2c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x0B05, 0x19AF, 0xFF72, 0x00A1, 65, 65, 0 },
    { "gk30", "\\\\?\\hid#vid_0db0&pid_0b30&mi_01&col02#7&2b3c4d&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x0DB0, 0x0B30, 0xFF01, 0x0001, 0, 0, 8 },
    { "quadcast", "\\\\?\\hid#vid_03f0&pid_0f8b&mi_00#7&3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x03F0, 0x0F8B, 0xFF00, 0x0001, 0, 0, 65 },
    { "gladius", "\\\\?\\hid#vid_0b05&pid_197b&mi_00#7&4d5e6f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x0B05, 0x197B, 0xFF01, 0x0001, 65, 65, 0 },
};
#define NUMERO ((int)(sizeof dispositivi / sizeof dispositivi[0]))

typedef struct { int tipo; Dispositivo *d; OVERLAPPED *attesa; uint8_t *buffer; int size; int segnale; } Maniglia;

static int collegato(const Dispositivo *d)
{
    const char *e = getenv("YOPC_HID_DISPOSITIVI");
    return e == NULL || strstr(e, d->nome) != NULL;
}

static void mostra(Dispositivo *d)
{
    char s[512]; int n = 0, i;
    if (d == &dispositivi[0]) {
        n += snprintf(s + n, sizeof s - n, "effetti");
        for (i = 0; i < 3; i++) n += snprintf(s + n, sizeof s - n, " %d", d->modo[i]);
        n += snprintf(s + n, sizeof s - n, " led");
        for (i = 0; i < 10; i++) n += snprintf(s + n, sizeof s - n, " %02X%02X%02X", d->led[i][0], d->led[i][1], d->led[i][2]);
    } else if (d == &dispositivi[1]) {
        if (d->livello == 0) n += snprintf(s + n, sizeof s - n, "spenta");
        else n += snprintf(s + n, sizeof s - n, "colore %d livello %d", d->colore, d->livello);
    } else if (d == &dispositivi[2]) {
        n += snprintf(s + n, sizeof s - n, "sopra %02X%02X%02X sotto %02X%02X%02X", d->zona[0][1], d->zona[0][2], d->zona[0][3], d->zona[1][1], d->zona[1][2], d->zona[1][3]);
    } else {
        for (i = 0; i < 3; i++) n += snprintf(s + n, sizeof s - n, "%szona %d luce %d %02X%02X%02X", i ? ", " : "", i, d->zona[i][0], d->zona[i][1], d->zona[i][2], d->zona[i][3]);
    }
    if (strcmp(s, d->ultimo) != 0) { strcpy(d->ultimo, s); fprintf(stderr, "[stub hid] %s: %s\n", d->nome, s); }
}

static void accoda(Dispositivo *d, const uint8_t *r)
{
    if (d->in_coda < 8) memcpy(d->coda[d->in_coda++], r, 65);
}

/* Output reports: the Aura board and the Gladius mouse. */
static void ricevi(Dispositivo *d, const uint8_t *p)
{
    uint8_t r[65] = { 0 }; int k;
    const char *e = getenv("YOPC_HID_DISPOSITIVI");
    if (d == &dispositivi[0] && p[0] == 0xEC && !(e && strstr(e, "aura-muta"))) {
        r[0] = 0xEC;
        if (p[1] == 0x82) { r[1] = 0x02; memcpy(r + 2, "AULA3-STUB-0207", 15); accoda(d, r); }
        else if (p[1] == 0xB0) { r[1] = 0x30; r[4 + 0x02] = 2; r[4 + 0x1B] = 8; r[4 + 0x1D] = 1; accoda(d, r); }
        else if (p[1] == 0x35 && p[2] < 16) d->modo[p[2]] = p[5];
        else if (p[1] == 0x36) {
            int maschera = (p[2] << 8) | p[3];
            for (k = 0; k < 16; k++) if (maschera & (1 << k)) memcpy(d->led[k], p + 5 + 3 * k, 3);
        }
    } else if (d == &dispositivi[3] && p[1] == 0x51 && p[3] < 3) {
        d->zona[p[3]][0] = p[6]; memcpy(&d->zona[p[3]][1], p + 7, 3);
    }
    if (d == &dispositivi[3]) { r[0] = p[0]; r[1] = p[1]; r[2] = p[2]; accoda(d, r); }   /* the mouse acknowledges every command */
    mostra(d);
}

/* Feature reports: the GK30 keyboard and the QuadCast microphone. */
static BOOL caratteristica(Dispositivo *d, const uint8_t *p, int n)
{
    if (d->feat_len == 0 || n != d->feat_len) return 0;
    if (d == &dispositivi[1] && p[0] == 7) { d->colore = p[3]; d->livello = p[2] ? p[6] : 0; }
    else if (d == &dispositivi[2] && p[1] == 0x81) { memcpy(&d->zona[0][1], p + 2, 3); memcpy(&d->zona[1][1], p + 6, 3); }
    mostra(d);
    return 1;
}

/* ---- setupapi.dll ---- */
void *SetupDiGetClassDevsW(void *guid, void *enumeratore, void *finestra, uint32_t flags) { return calloc(1, 1); }

BOOL SetupDiEnumDeviceInterfaces(void *insieme, void *info, void *guid, uint32_t indice, INTERFACE_DATA *dati)
{
    int i, visti = 0;
    for (i = 0; i < NUMERO; i++)
        if (collegato(&dispositivi[i]) && visti++ == (int)indice) { memcpy(dati->guid, guid, 16); dati->flags = 1; dati->reserved = i + 1; return 1; }
    errno = ERROR_NO_MORE_ITEMS; return 0;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *insieme, INTERFACE_DATA *dati, uint8_t *dettaglio, uint32_t size, uint32_t *serve, void *info)
{
    const char *p = dispositivi[dati->reserved - 1].percorso; uint32_t n = strlen(p), i, bisogno = 4 + 2 * (n + 1);
    if (serve) *serve = bisogno;
    if (dettaglio == NULL || size < bisogno) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (i = 0; i <= n; i++) { WCHAR c = (uint8_t)p[i]; memcpy(dettaglio + 4 + 2 * i, &c, 2); }
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *insieme) { free(insieme); return 1; }

/* ---- kernel32.dll ---- */
void *CreateFileW(const WCHAR *nome, uint32_t accesso, uint32_t condivisione, void *sicurezza, uint32_t creazione, uint32_t flags, void *modello)
{
    char s[256]; int i;
    for (i = 0; i < 255 && nome[i]; i++) s[i] = (char)nome[i];
    s[i] = 0;
    for (i = 0; i < NUMERO; i++)
        if (collegato(&dispositivi[i]) && strcmp(s, dispositivi[i].percorso) == 0) {
            Maniglia *m = calloc(1, sizeof *m); m->d = &dispositivi[i]; return m;
        }
    errno = ERROR_FILE_NOT_FOUND; return INVALID;
}

void *CreateEventW(void *sicurezza, BOOL manuale, BOOL iniziale, const WCHAR *nome)
{
    Maniglia *m = calloc(1, sizeof *m); m->tipo = 1; m->segnale = iniziale; return m;
}

static void completa(Maniglia *m, OVERLAPPED *ov, uintptr_t n)
{
    ov->internal = 0; ov->internal_high = n;
    if (ov->evento) ((Maniglia *)ov->evento)->segnale = 1;
}

/* A pending read ends as soon as a report is queued. */
static void servi(Maniglia *m)
{
    Dispositivo *d = m->d;
    if (m->attesa == NULL || d->in_coda == 0) return;
    int n = m->size < 65 ? m->size : 65;
    memcpy(m->buffer, d->coda[0], n);
    memmove(d->coda[0], d->coda[1], 65 * (--d->in_coda));
    OVERLAPPED *ov = m->attesa; m->attesa = NULL;
    completa(m, ov, n);
}

BOOL ReadFile(Maniglia *m, uint8_t *buffer, uint32_t size, uint32_t *letti, OVERLAPPED *ov)
{
    if (ov->evento) ((Maniglia *)ov->evento)->segnale = 0;
    m->attesa = ov; m->buffer = buffer; m->size = size; ov->internal = 0x103;
    servi(m);
    if (m->attesa == NULL) return 1;
    errno = ERROR_IO_PENDING; return 0;
}

BOOL WriteFile(Maniglia *m, const uint8_t *buffer, uint32_t size, uint32_t *scritti, OVERLAPPED *ov)
{
    if (ov->evento) ((Maniglia *)ov->evento)->segnale = 0;
    if (m->d->out_len == 0 || size != m->d->out_len) { errno = 87; return 0; }
    ricevi(m->d, buffer);
    completa(m, ov, size);
    servi(m);
    return 1;
}

uint32_t WaitForSingleObject(Maniglia *evento, uint32_t ms)
{
    if (!evento->segnale) usleep(ms * 1000);
    return evento->segnale ? 0 : 0x102;
}

BOOL CancelIo(Maniglia *m)
{
    if (m->attesa) { m->attesa->internal = ERROR_OPERATION_ABORTED; m->attesa = NULL; }
    return 1;
}

BOOL GetOverlappedResult(Maniglia *m, OVERLAPPED *ov, uint32_t *n, BOOL aspetta)
{
    if (ov->internal != 0) { *n = 0; errno = ov->internal == 0x103 ? 996 : (int)ov->internal; return 0; }
    *n = (uint32_t)ov->internal_high; return 1;
}

BOOL CloseHandle(Maniglia *m) { if (m != NULL && m != INVALID) free(m); return 1; }

/* ---- hid.dll ---- */
void HidD_GetHidGuid(uint8_t *guid)
{
    static const uint8_t g[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, g, 16);
}

BOOL HidD_GetAttributes(Maniglia *m, ATTRIBUTES *a) { a->vid = m->d->vid; a->pid = m->d->pid; a->version = 0x0100; return 1; }
BOOL HidD_GetPreparsedData(Maniglia *m, void **dati) { *dati = m->d; return 1; }
BOOL HidD_FreePreparsedData(void *dati) { return 1; }

int HidP_GetCaps(Dispositivo *d, CAPS *c)
{
    memset(c, 0, sizeof *c);
    c->usage = d->usage; c->page = d->page; c->in_len = d->in_len; c->out_len = d->out_len; c->feat_len = d->feat_len;
    return 0x110000;
}

BOOL HidD_SetFeature(Maniglia *m, const uint8_t *report, uint32_t size) { return caratteristica(m->d, report, size); }
