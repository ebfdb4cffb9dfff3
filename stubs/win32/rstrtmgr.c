/* Stand-in for rstrtmgr.dll (Restart Manager): which processes hold the registered files open, from the /proc/<pid>/fd links. */
#include "comun.h"
#include <time.h>

#define SESIONES 64
typedef struct { DWORD pid; FILETIME inicio; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCHAR strAppName[256], strServiceShortName[64];
    int ApplicationType;
    DWORD AppStatus, TSSessionId;
    BOOL bRestartable;
} RM_PROCESS_INFO;
typedef struct { int n; char **rutas; int *pids, encontrados; } sesion;

static sesion *sesiones[SESIONES];
static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;

DWORD RmStartSession(DWORD *h, DWORD flags, WCHAR *clave)
{
    char texto[33];
    pthread_mutex_lock(&cerrojo);
    for (*h = 0; *h < SESIONES && sesiones[*h]; ++*h);
    if (*h < SESIONES) sesiones[*h] = calloc(1, sizeof(sesion));
    pthread_mutex_unlock(&cerrojo);
    if (*h == SESIONES) return 353; /* ERROR_MAX_SESSIONS_REACHED */
    snprintf(texto, sizeof texto, "%08x%08x%08lx%08x", (unsigned)getpid(), *h, (unsigned long)time(NULL) & 0xffffffff, (unsigned)rand());
    a_utf16(texto, clave, sizeof texto);
    return 0;
}

DWORD RmEndSession(DWORD h)
{
    pthread_mutex_lock(&cerrojo);
    sesion *s = h < SESIONES ? sesiones[h] : NULL;
    if (s) sesiones[h] = NULL;
    pthread_mutex_unlock(&cerrojo);
    if (!s) return 6; /* ERROR_INVALID_HANDLE */
    while (s->n) free(s->rutas[--s->n]);
    free(s->rutas), free(s);
    return 0;
}

/* Only files are registered; applications and services given here are not tracked. */
DWORD RmRegisterResources(DWORD h, unsigned nArchivos, const WCHAR **archivos, unsigned nApps, void *apps, unsigned nServicios, const WCHAR **servicios)
{
    sesion *s = h < SESIONES ? sesiones[h] : NULL;
    if (!s) return 6;
    s->rutas = realloc(s->rutas, (s->n + nArchivos) * sizeof *s->rutas);
    for (unsigned i = 0; i < nArchivos; i++) {
        size_t n = 0;
        while (archivos[i][n]) n++;
        char *ruta = calloc(1, 4 * n + 1);
        convertir("UTF-8", "UTF-16LE", archivos[i], 2 * n, ruta, 4 * n);
        s->rutas[s->n++] = ruta;
    }
    return 0;
}

static void comparar(int pid, const char *destino, void *ctx)
{
    sesion *s = ctx;
    if (s->encontrados && s->pids[s->encontrados - 1] == pid) return;
    for (int i = 0; i < s->n; i++)
        if (!strcmp(destino, s->rutas[i])) {
            s->pids = realloc(s->pids, (s->encontrados + 1) * sizeof *s->pids);
            s->pids[s->encontrados++] = pid;
            return;
        }
}

static u64 arranque(void)
{
    FILE *f = fopen("/proc/stat", "r");
    char l[256];
    u64 b = 0;
    while (f && fgets(l, sizeof l, f) && sscanf(l, "btime %llu", &b) != 1);
    if (f) fclose(f);
    return b;
}

DWORD RmGetList(DWORD h, unsigned *necesarios, unsigned *cuantos, RM_PROCESS_INFO *info, DWORD *motivos)
{
    sesion *s = h < SESIONES ? sesiones[h] : NULL;
    if (!s || !necesarios || !cuantos) return s ? 87 : 6;
    s->encontrados = 0;
    cada_fd(comparar, s);
    *necesarios = s->encontrados;
    if (motivos) *motivos = 0; /* RmRebootReasonNone */
    if (*cuantos < *necesarios) return 234; /* ERROR_MORE_DATA */
    u64 hz = sysconf(_SC_CLK_TCK), desde1601 = (arranque() + 11644473600ULL) * 10000000;
    for (*cuantos = 0; *cuantos < *necesarios; ++*cuantos) {
        RM_PROCESS_INFO *p = &info[*cuantos];
        proc_stat st = { 0 };
        char nombre[80];
        leer_stat(s->pids[*cuantos], &st);
        u64 inicio = desde1601 + st.inicio * (10000000 / hz);
        *p = (RM_PROCESS_INFO){ { s->pids[*cuantos], { (DWORD)inicio, inicio >> 32 } } };
        snprintf(nombre, sizeof nombre, "%s.exe", st.comm);
        a_utf16(nombre, p->strAppName, 256);
        p->ApplicationType = st.tty ? 5 : 0; /* RmConsole with a terminal, else RmUnknownApp */
        p->AppStatus = 1;                    /* RmStatusRunning */
        p->TSSessionId = st.sesion;
    }
    return 0;
}
