/* Shared by the Win32 stand-ins: Win32 types, /proc readers and UTF-16 conversion. */
#include <dirent.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef unsigned long long u64;
typedef struct { DWORD lo, hi; } FILETIME;

/* A process handle carries its pid in the low 32 bits and a serial number above them. */
#define PID(h) ((uint32_t)(uintptr_t)(h))

static inline int leer(const char *ruta, char *b, int tam)
{
    FILE *f = fopen(ruta, "r");
    if (!f) return -1;
    int n = fread(b, 1, tam - 1, f);
    fclose(f);
    b[n] = 0;
    return n;
}

/* The value (kB) of a /proc/meminfo field; m holds the file after a leading '\n'. */
static inline u64 campo(const char *m, const char *nombre)
{
    char clave[64];
    snprintf(clave, sizeof clave, "\n%s:", nombre);
    const char *p = strstr(m, clave);
    return p ? strtoull(p + strlen(clave), NULL, 10) : 0;
}

static inline int leer_meminfo(char *m, int tam)
{
    m[0] = '\n';
    return leer("/proc/meminfo", m + 1, tam - 1);
}

/* A "cpu…" line of /proc/stat as Windows times (100 ns): idle, kernel (which includes idle), user. */
static inline int tiempos(const char *l, u64 *ocioso, u64 *nucleo, u64 *usuario)
{
    u64 us, ni, sy, id, io, irq, si, k = 10000000 / sysconf(_SC_CLK_TCK);
    if (sscanf(l, "%*s %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &si) != 7) return 0;
    *ocioso = (id + io) * k;
    *nucleo = (sy + irq + si) * k + *ocioso;
    *usuario = (us + ni) * k;
    return 1;
}

typedef struct { int pid, ppid, sesion, tty, hilos; u64 inicio; char comm[64]; } proc_stat;

static inline int leer_stat(int pid, proc_stat *s)
{
    char ruta[32], b[1024], *a, *z;
    snprintf(ruta, sizeof ruta, "/proc/%d/stat", pid);
    if (leer(ruta, b, sizeof b) < 0 || !(a = strchr(b, '(')) || !(z = strrchr(b, ')'))) return 0;
    snprintf(s->comm, sizeof s->comm, "%.*s", (int)(z - a - 1), a + 1);
    s->pid = pid;
    return sscanf(z + 2, "%*c %d %*d %d %d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %d %*d %llu",
                  &s->ppid, &s->sesion, &s->tty, &s->hilos, &s->inicio) == 5;
}

/* The pids in /proc (malloc'd; *n of them). */
static inline int *pids(int *n)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    int *p = NULL, cap = 0;
    *n = 0;
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid <= 0) continue;
        if (*n == cap) p = realloc(p, (cap = cap * 2 + 256) * sizeof *p);
        p[(*n)++] = pid;
    }
    if (d) closedir(d);
    return p;
}

/* Calls f with every open descriptor's target ("/path", "socket:[inode]"…), process by process. */
static inline void cada_fd(void (*f)(int pid, const char *destino, void *ctx), void *ctx)
{
    int n, *p = pids(&n);
    for (int i = 0; i < n; i++) {
        char ruta[300], destino[4096];
        snprintf(ruta, sizeof ruta, "/proc/%d/fd", p[i]);
        DIR *d = opendir(ruta);
        struct dirent *e;
        while (d && (e = readdir(d))) {
            snprintf(ruta, sizeof ruta, "/proc/%d/fd/%s", p[i], e->d_name);
            ssize_t k = readlink(ruta, destino, sizeof destino - 1);
            if (k > 0) destino[k] = 0, f(p[i], destino, ctx);
        }
        if (d) closedir(d);
    }
    free(p);
}

/* Converts n bytes between encodings; returns the bytes written (at most m). */
static inline size_t convertir(const char *a, const char *de, const void *in, size_t n, void *out, size_t m)
{
    iconv_t c = iconv_open(a, de);
    char *i = (char *)in, *o = out;
    size_t libre = m;
    iconv(c, &i, &n, &o, &libre);
    iconv_close(c);
    return m - libre;
}

/* UTF-8 to a NUL-terminated UTF-16 string of at most cap units; returns its length. */
static inline int a_utf16(const char *s, WCHAR *d, int cap)
{
    int n = convertir("UTF-16LE", "UTF-8", s, strlen(s), d, (cap - 1) * sizeof(WCHAR)) / sizeof(WCHAR);
    d[n] = 0;
    return n;
}
