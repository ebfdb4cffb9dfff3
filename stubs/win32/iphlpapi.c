/* Stand-in for iphlpapi.dll: GetExtendedTcpTable and GetExtendedUdpTable (the *_OWNER_PID tables) from /proc/net and the socket inodes in /proc/<pid>/fd. */
#include "comun.h"
#include <arpa/inet.h>

typedef struct { unsigned long inodo; DWORD pid; } dueno;
typedef struct { dueno *d; int n, cap; } duenos;

static void anotar(int pid, const char *destino, void *ctx)
{
    duenos *s = ctx;
    unsigned long inodo;
    if (sscanf(destino, "socket:[%lu]", &inodo) != 1) return;
    if (s->n == s->cap) s->d = realloc(s->d, (s->cap = s->cap * 2 + 64) * sizeof *s->d);
    s->d[s->n++] = (dueno){ inodo, pid };
}

/* Linux TCP states (1 ESTABLISHED … 12 NEW_SYN_RECV) as MIB_TCP_STATE values. */
static const DWORD estado_mib[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };
/* Row width and field offsets (local address, local port, remote address, remote port, state, pid) of
   MIB_TCPROW_OWNER_PID, MIB_TCP6ROW_OWNER_PID, MIB_UDPROW_OWNER_PID and MIB_UDP6ROW_OWNER_PID. */
static const int ancho[] = { 24, 56, 12, 28 };
static const int pos[][6] = { { 4, 8, 12, 16, 0, 20 }, { 0, 20, 24, 44, 48, 52 }, { 0, 4, -1, -1, -1, 8 }, { 0, 20, -1, -1, -1, 24 } };

static void poner(uint8_t *fila, int en, DWORD v)
{
    if (en >= 0) memcpy(fila + en, &v, 4);
}

/* An address as /proc/net prints it: 32-bit words in host order, which laid in memory give network order. */
static void direccion(uint8_t *fila, int en, const char *hex)
{
    for (int i = 0; en >= 0 && hex[8 * i]; i++) {
        char palabra[9] = { 0 };
        memcpy(palabra, hex + 8 * i, 8);
        poner(fila, en + 4 * i, strtoul(palabra, NULL, 16));
    }
}

static DWORD tabla(const char *archivo, int tipo, uint8_t *t, DWORD *tam)
{
    if (!tam) return 87; /* ERROR_INVALID_PARAMETER */
    duenos s = { 0 };
    cada_fd(anotar, &s);
    FILE *f = fopen(archivo, "r");
    char l[512], local[33], remota[33];
    unsigned lp, rp, st;
    unsigned long inodo;
    DWORD n = 0;
    uint8_t *filas = NULL;
    const int *p = pos[tipo];
    while (f && fgets(l, sizeof l, f))
        if (sscanf(l, "%*d: %32[0-9A-F]:%X %32[0-9A-F]:%X %X %*s %*s %*s %*d %*d %lu", local, &lp, remota, &rp, &st, &inodo) == 6) {
            filas = realloc(filas, (n + 1) * ancho[tipo]);
            uint8_t *fila = filas + n++ * ancho[tipo];
            memset(fila, 0, ancho[tipo]);
            DWORD pid = 0; /* a socket without inode (TIME_WAIT) has no owner, as on Windows */
            for (int i = 0; inodo && i < s.n; i++)
                if (s.d[i].inodo == inodo) pid = s.d[i].pid;
            direccion(fila, p[0], local), direccion(fila, p[2], remota);
            poner(fila, p[1], htons(lp)), poner(fila, p[3], htons(rp));
            poner(fila, p[4], st < 13 ? estado_mib[st] : 0), poner(fila, p[5], pid);
        }
    if (f) fclose(f);
    free(s.d);
    DWORD necesario = 4 + n * ancho[tipo], r = 0;
    if (!t || *tam < necesario)
        r = 122; /* ERROR_INSUFFICIENT_BUFFER */
    else
        memcpy(t, &n, 4), memcpy(t + 4, filas, n * ancho[tipo]);
    *tam = necesario;
    free(filas);
    return r;
}

/* bOrder is not honoured: rows come in the kernel's order. */
DWORD GetExtendedTcpTable(void *t, DWORD *tam, BOOL ordenar, DWORD familia, int clase, DWORD reservado)
{
    if (clase != 5 || (familia != 2 && familia != 23)) return 87; /* TCP_TABLE_OWNER_PID_ALL; AF_INET or AF_INET6 */
    return tabla(familia == 2 ? "/proc/net/tcp" : "/proc/net/tcp6", familia == 23, t, tam);
}

DWORD GetExtendedUdpTable(void *t, DWORD *tam, BOOL ordenar, DWORD familia, int clase, DWORD reservado)
{
    if (clase != 1 || (familia != 2 && familia != 23)) return 87; /* UDP_TABLE_OWNER_PID */
    return tabla(familia == 2 ? "/proc/net/udp" : "/proc/net/udp6", 2 + (familia == 23), t, tam);
}
