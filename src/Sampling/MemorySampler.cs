using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

// Memoria: GlobalMemoryStatusEx manda total/disponible; GetPerformanceInfo da
// los números para descomponer "en uso": en caché (SystemCache) y comprometida
// (Commit). Se calculan en GB binarios (2³⁰) y se devuelven tal cual.
public static class MemorySampler {
    private const double Gb = 1_073_741_824.0;

    public static MemorySample Sample() {
        Kernel32.MemoryStatusEx ms = Kernel32.GlobalMemoryStatus();
        Psapi.PerformanceInformation? pi = Psapi.GetPerformanceInfo();
        double total = ms.TotalPhys / Gb;
        double libre = ms.AvailPhys / Gb;
        // "In use" is everything not available, so it includes cache.
        double uso = total - libre;
        double cache = 0, commit = 0, commitLimit = 0;
        if (pi is { } p) {
            double ps = p.PageSize;
            // Performance counts are in pages; with 4096-byte pages, 262144 pages make 1 GB.
            cache = p.SystemCache * ps / Gb;
            commit = p.CommitTotal * ps / Gb;
            commitLimit = p.CommitLimit * ps / Gb;
        }
        // Se parte "en uso" en caché y el resto (SO / drivers / kernel); la
        // caché se acota a lo que está en uso para que la suma cuadre.
        double enCache = Math.Clamp(cache, 0, uso);
        double usoDelSo = Math.Max(0, uso - enCache);    // SO / drivers / kernel
        // Commit above physical use counts as reserved; when commit is smaller the value is 0,
        // never negative.
        double reservada = Math.Max(0, commit - uso);    // reservada sin cargar

        return new MemorySample(
            total > 0 ? uso / total * 100 : 0,
            total, usoDelSo, enCache, libre,
            commit, commitLimit, reservada);
    }
}
