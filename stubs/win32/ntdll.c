/* Stand-in for ntdll.dll: per-processor times, and a process's PEB (current folder and command line) with its memory reads and handle close, from /proc. */
#include "comun.h"

#define STATUS_INVALID_INFO_CLASS 0xC0000003
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004
#define STATUS_ACCESS_DENIED 0xC0000022
#define STATUS_PARTIAL_COPY 0x8000000D
#define MAX_CADENA 32767 /* UNICODE_STRING lengths are 16-bit byte counts */

typedef struct { int64_t idle, kernel, user, dpc, interrupt; uint32_t interruptCount; } SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION;
typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } UNICODE_STRING;
typedef struct {
    DWORD MaximumLength, Length, Flags, DebugFlags;
    void *ConsoleHandle;
    DWORD ConsoleFlags;
    void *StandardInput, *StandardOutput, *StandardError;
    UNICODE_STRING CurrentDirectory;
    void *CurrentDirectoryHandle;
    UNICODE_STRING DllPath, ImagePathName, CommandLine;
} RTL_USER_PROCESS_PARAMETERS;
typedef struct { uint8_t Reserved1[4]; void *Reserved3[3]; RTL_USER_PROCESS_PARAMETERS *ProcessParameters; } PEB;
typedef struct { intptr_t ExitStatus; PEB *PebBaseAddress; uintptr_t AffinityMask; intptr_t BasePriority, UniqueProcessId, InheritedFromUniqueProcessId; } PROCESS_BASIC_INFORMATION;

int NtQuerySystemInformation(int clase, void *info, uint32_t largo, uint32_t *devuelto)
{
    if (clase != 8) return STATUS_INVALID_INFO_CLASS; /* SystemProcessorPerformanceInformation */
    SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION t[1024] = { 0 };
    FILE *f = fopen("/proc/stat", "r");
    char l[512];
    uint32_t n = 0;
    u64 o, k, u;
    while (f && fgets(l, sizeof l, f) && !strncmp(l, "cpu", 3))
        if (l[3] != ' ' && n < 1024 && tiempos(l, &o, &k, &u))
            t[n].idle = o, t[n].kernel = k, t[n++].user = u;
    if (f) fclose(f);
    if (devuelto) *devuelto = n * sizeof *t;
    if (largo < n * sizeof *t) return STATUS_INFO_LENGTH_MISMATCH;
    memcpy(info, t, n * sizeof *t);
    return 0;
}

/* A process's PEB, its parameters and their strings in one block, readable until NtClose of its handle. */
typedef struct imagen { struct imagen *sig; void *h; PEB peb; RTL_USER_PROCESS_PARAMETERS par; WCHAR texto[2 * (MAX_CADENA + 1)]; } imagen;
static imagen *imagenes;
static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;

static UNICODE_STRING cadena(const char *s, WCHAR *d)
{
    int n = a_utf16(s, d, MAX_CADENA);
    return (UNICODE_STRING){ n * 2, (n + 1) * 2, d };
}

int NtQueryInformationProcess(void *h, int clase, PROCESS_BASIC_INFORMATION *pbi, uint32_t largo, uint32_t *devuelto)
{
    if (clase != 0) return STATUS_INVALID_INFO_CLASS; /* ProcessBasicInformation */
    if (devuelto) *devuelto = sizeof *pbi;
    if (largo != sizeof *pbi) return STATUS_INFO_LENGTH_MISMATCH;
    static char args[MAX_CADENA + 1], linea[2 * MAX_CADENA];
    char ruta[32], carpeta[4096];
    proc_stat st;
    snprintf(ruta, sizeof ruta, "/proc/%u/cwd", PID(h));
    ssize_t nc = readlink(ruta, carpeta, sizeof carpeta - 2);
    snprintf(ruta, sizeof ruta, "/proc/%u/cmdline", PID(h));
    pthread_mutex_lock(&cerrojo);
    int na = leer(ruta, args, sizeof args);
    if (nc <= 0 || na < 0 || !leer_stat(PID(h), &st)) return pthread_mutex_unlock(&cerrojo), STATUS_ACCESS_DENIED;
    /* Windows keeps the current folder with its trailing separator. */
    if (carpeta[nc - 1] != '/') carpeta[nc++] = '/';
    carpeta[nc] = 0;
    /* The arguments joined into one command line, quoting those with blanks. */
    size_t m = 0;
    linea[0] = 0;
    for (char *a = args; a < args + na && m < MAX_CADENA; a += strlen(a) + 1)
        m += snprintf(linea + m, sizeof linea - m, !*a || strpbrk(a, " \t") ? "%s\"%s\"" : "%s%s", m ? " " : "", a);
    imagen *im = calloc(1, sizeof *im);
    im->h = h;
    im->par.MaximumLength = im->par.Length = sizeof im->par;
    im->par.CurrentDirectory = cadena(carpeta, im->texto);
    im->par.CommandLine = cadena(linea, im->texto + MAX_CADENA + 1);
    im->peb.ProcessParameters = &im->par;
    im->sig = imagenes, imagenes = im;
    pthread_mutex_unlock(&cerrojo);
    *pbi = (PROCESS_BASIC_INFORMATION){ 0x103 /* STILL_ACTIVE */, &im->peb, 0, 0, PID(h), st.ppid };
    return 0;
}

int NtReadVirtualMemory(void *h, const char *base, void *buf, size_t n, size_t *leidos)
{
    int r = STATUS_PARTIAL_COPY;
    pthread_mutex_lock(&cerrojo);
    for (imagen *im = imagenes; im && r; im = im->sig)
        if (im->h == h && base >= (char *)&im->peb && base + n <= (char *)(im + 1))
            memcpy(buf, base, n), r = 0;
    pthread_mutex_unlock(&cerrojo);
    if (leidos) *leidos = r ? 0 : n;
    return r;
}

int NtClose(void *h)
{
    pthread_mutex_lock(&cerrojo);
    for (imagen **p = &imagenes; *p;)
        if ((*p)->h == h) {
            imagen *im = *p;
            *p = im->sig;
            free(im);
        } else
            p = &(*p)->sig;
    pthread_mutex_unlock(&cerrojo);
    return PID(h) ? 0 : 0xC0000008; /* STATUS_INVALID_HANDLE */
}
