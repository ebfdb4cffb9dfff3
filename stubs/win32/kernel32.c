/* Stand-in for kernel32.dll: the calls src/Native makes (CPU times, memory, process handles and I/O, Toolhelp), from /proc. */
#include "comun.h"

typedef struct { DWORD dwLength, dwMemoryLoad; u64 totalPhys, availPhys, totalPageFile, availPageFile, totalVirtual, availVirtual, availExtendedVirtual; } MEMORYSTATUSEX;
typedef struct { u64 readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes; } IO_COUNTERS;
typedef struct { DWORD dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID; DWORD th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase; DWORD dwFlags; WCHAR szExeFile[260]; } PROCESSENTRY32W;

int NtClose(void *h);
int NtReadVirtualMemory(void *h, const void *base, void *buf, size_t n, size_t *leidos);

static void filetime(FILETIME *f, u64 t)
{
    if (f) f->lo = (DWORD)t, f->hi = t >> 32;
}

BOOL GetSystemTimes(FILETIME *ocioso, FILETIME *nucleo, FILETIME *usuario)
{
    char b[512];
    u64 o, k, u;
    if (leer("/proc/stat", b, sizeof b) < 0 || !tiempos(b, &o, &k, &u)) return 0;
    filetime(ocioso, o), filetime(nucleo, k), filetime(usuario, u);
    return 1;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *s)
{
    char m[8192];
    if (s->dwLength != sizeof *s || leer_meminfo(m, sizeof m) < 0) return 0;
    u64 total = campo(m, "MemTotal") * 1024, libre = campo(m, "MemAvailable") * 1024;
    /* Windows' page file total is the commit limit: physical memory plus the page files (here, swap). */
    u64 limite = total + campo(m, "SwapTotal") * 1024, comprometida = campo(m, "Committed_AS") * 1024;
    *s = (MEMORYSTATUSEX){ sizeof *s, total ? (DWORD)(100 * (total - libre) / total) : 0, total, libre,
                           limite, limite > comprometida ? limite - comprometida : 0 };
    return 1;
}

void *OpenProcess(DWORD acceso, BOOL heredar, DWORD pid)
{
    static uint32_t serie;
    char ruta[32];
    snprintf(ruta, sizeof ruta, "/proc/%u", pid);
    if (!pid || access(ruta, F_OK)) return NULL;
    return (void *)((uintptr_t)__atomic_add_fetch(&serie, 1, __ATOMIC_RELAXED) << 32 | pid);
}

BOOL GetProcessIoCounters(void *h, IO_COUNTERS *c)
{
    char ruta[32], b[512];
    snprintf(ruta, sizeof ruta, "/proc/%u/io", PID(h));
    *c = (IO_COUNTERS){ 0 };
    return leer(ruta, b, sizeof b) > 0 && sscanf(b, "rchar: %llu wchar: %llu syscr: %llu syscw: %llu",
                                                 &c->readBytes, &c->writeBytes, &c->readOps, &c->writeOps) == 4;
}

BOOL ReadProcessMemory(void *h, const void *base, void *buf, size_t n, size_t *leidos)
{
    return NtReadVirtualMemory(h, base, buf, n, leidos) == 0;
}

/* Toolhelp snapshots: the process list taken at creation, walked by Process32FirstW/NextW. */
typedef struct instantanea { struct instantanea *sig; int n, i; PROCESSENTRY32W e[]; } instantanea;
static instantanea *vivas;
static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;

static instantanea **buscar(void *h)
{
    instantanea **p = &vivas;
    while (*p && *p != h) p = &(*p)->sig;
    return p;
}

void *CreateToolhelp32Snapshot(DWORD flags, DWORD pid)
{
    if (!(flags & 2)) return (void *)-1; /* only TH32CS_SNAPPROCESS */
    int n, *p = pids(&n);
    instantanea *s = calloc(1, sizeof *s + n * sizeof(PROCESSENTRY32W));
    for (int i = 0; i < n; i++) {
        proc_stat st;
        char exe[80];
        if (!leer_stat(p[i], &st)) continue;
        PROCESSENTRY32W *e = &s->e[s->n++];
        *e = (PROCESSENTRY32W){ sizeof *e, 0, st.pid, 0, 0, st.hilos, st.ppid };
        snprintf(exe, sizeof exe, "%s.exe", st.comm);
        a_utf16(exe, e->szExeFile, 260);
    }
    free(p);
    pthread_mutex_lock(&cerrojo);
    s->sig = vivas, vivas = s;
    pthread_mutex_unlock(&cerrojo);
    return s;
}

static BOOL entrada(void *h, PROCESSENTRY32W *e, int primera)
{
    pthread_mutex_lock(&cerrojo);
    instantanea *s = *buscar(h);
    BOOL hay = s && e->dwSize >= sizeof *e && (primera ? (s->i = 0) : s->i) < s->n;
    if (hay) *e = s->e[s->i++];
    pthread_mutex_unlock(&cerrojo);
    return hay;
}

BOOL Process32FirstW(void *h, PROCESSENTRY32W *e) { return entrada(h, e, 1); }
BOOL Process32NextW(void *h, PROCESSENTRY32W *e) { return entrada(h, e, 0); }

BOOL CloseHandle(void *h)
{
    pthread_mutex_lock(&cerrojo);
    instantanea **p = buscar(h), *s = *p;
    if (s) *p = s->sig;
    pthread_mutex_unlock(&cerrojo);
    if (s) return free(s), 1;
    return NtClose(h) == 0;
}

/* Vigia.exe runs here from a terminal that it already shares: there is no Windows console to attach to. */
BOOL AttachConsole(DWORD pid) { (void)pid; return 0; }
