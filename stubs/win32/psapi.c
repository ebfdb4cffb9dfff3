/* Stand-in for psapi.dll: GetPerformanceInfo from /proc/meminfo, /proc/loadavg, /proc/sys/fs/file-nr and the pids in /proc. */
#include "comun.h"

typedef struct {
    DWORD cb;
    size_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
    DWORD HandleCount, ProcessCount, ThreadCount;
} PERFORMANCE_INFORMATION;

BOOL GetPerformanceInfo(PERFORMANCE_INFORMATION *p, DWORD cb)
{
    static size_t pico;
    char m[8192], carga[128], archivos[128];
    DWORD hilos;
    int procesos;
    if (cb < sizeof *p || leer_meminfo(m, sizeof m) < 0 || leer("/proc/loadavg", carga, sizeof carga) < 0 ||
        sscanf(carga, "%*s %*s %*s %*u/%u", &hilos) != 1 || leer("/proc/sys/fs/file-nr", archivos, sizeof archivos) < 0)
        return 0;
    free(pids(&procesos));
    size_t pagina = sysconf(_SC_PAGESIZE), kb = pagina / 1024, comprometida = campo(m, "Committed_AS") / kb;
    if (comprometida > pico) pico = comprometida;
    *p = (PERFORMANCE_INFORMATION){
        sizeof *p, comprometida,
        /* Windows' commit limit: physical memory plus the page files (here, swap). */
        (campo(m, "MemTotal") + campo(m, "SwapTotal")) / kb, pico,
        campo(m, "MemTotal") / kb, campo(m, "MemAvailable") / kb, (campo(m, "Buffers") + campo(m, "Cached")) / kb,
        (campo(m, "Slab") + campo(m, "KernelStack") + campo(m, "PageTables")) / kb,
        campo(m, "SReclaimable") / kb, (campo(m, "SUnreclaim") + campo(m, "KernelStack") + campo(m, "PageTables")) / kb,
        pagina, strtoul(archivos, NULL, 10), procesos, hilos };
    return 1;
}
