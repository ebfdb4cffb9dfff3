using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading.Tasks;
using System;
using System.Text.Json;

namespace Vigia.Agent.Sampling
{
    /// <summary>
    /// Pregunta a Docker Engine por los contenedores en marcha, por la tubería con nombre
    /// <c>docker_engine</c> que expone Docker Desktop en Windows.
    /// </summary>
    public sealed class DockerSampler : IDisposable
    {
        private const           string           Tuberia         = "docker_engine";
        /// <summary>
        /// Case-insensitive matching lets properties like Cpu_stats bind to cpu_stats. Numbers that
        /// arrive as JSON strings are accepted too.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling              = JsonNumberHandling.AllowReadingFromString
        };

        // Las estadísticas de Docker Engine van en snake_case: las propiedades llevan el guion bajo
        // para casar con esos nombres sin necesidad de atributos.
        /// <summary>Instantánea de estadísticas: <c>cpu_stats</c>, <c>precpu_stats</c> y <c>memory_stats</c>.</summary>
        private sealed record EstadisticasJson(CpuJson Cpu_stats, CpuJson Precpu_stats, MemoriaJson Memory_stats);

        /// <summary>Bloque de CPU (vigente y previo): contadores acumulados.</summary>
        private sealed record CpuJson(UsoCpuJson Cpu_usage, ulong System_cpu_usage, int Online_cpus);

        /// <summary>Uso total de CPU: nanosegundos acumulados desde arranque del contenedor.</summary>
        private sealed record UsoCpuJson(ulong Total_usage);

        /// <summary>
        /// Bloque de memoria. El uso incluye la caché
        /// (<c>inactive_file</c> en cgroup v2, <c>cache</c> en v1).
        /// </summary>
        private sealed record MemoriaJson(
            ulong Usage,
            ulong Limit,
            Dictionary<string, JsonElement>? Stats);

        /// <summary>
        /// Consumo actual de un contenedor: % de CPU sobre todos los núcleos (<c>null</c> en la primera
        /// medida, sin base para comparar), memoria efectiva en MB (total menos caché) y límite en MB
        /// (0 si no tiene). <c>null</c> si no se pudo leer.
        /// </summary>
        public async Task<ConsumoContenedor?> ConsumoAsync(
            string id, CancellationToken token = default)

        {
            try
            {
                using var plazo = ConPlazo(token, PlazoEstadisticas);
                var e = await _http.GetFromJsonAsync<EstadisticasJson>(
                    $"/v1.41/containers/{id}/stats?stream=false&one-shot=true",
                    Json, plazo.Token);
                // Without usage counters there is no reading to base a percentage on.
                if (e?.Cpu_stats?.Cpu_usage is null) return null;

                double? porcentaje = null;
                if (_cpuPrevio.TryGetValue(id, out var antes))
                {
                    // Both counters are cast to double before subtracting. A counter that went
                    // backwards, as after a container restart, then gives a negative difference
                    // instead of wrapping around as an unsigned value would, and the check below
                    // skips the percentage.
                    var diferenciaCpu = (double)e.Cpu_stats.Cpu_usage.Total_usage - antes.Contenedor;
                    var diferenciaSistema = (double)e.Cpu_stats.System_cpu_usage - antes.Sistema;
                    // System_cpu_usage counts time across every host core, so the ratio is scaled
                    // by the online core count. Example: 200,000,000 ns of container time over
                    // 4,000,000,000 ns of system time on 4 cores gives 0.05 × 4 × 100 = 20.0 %.
                    // Math.Max keeps a missing core count, read as 0, from zeroing the result.
                    if (diferenciaSistema > 0 && diferenciaCpu >= 0)
                        porcentaje = Math.Round(diferenciaCpu / diferenciaSistema
                                                * Math.Max(1, e.Cpu_stats.Online_cpus) * 100, 1);
                }
                // Stored on every successful reading, the first included, which is what gives the
                // next call its base. A failed read never reaches this line, so the previous base
                // stays.
                _cpuPrevio[id] = (e.Cpu_stats.Cpu_usage.Total_usage, e.Cpu_stats.System_cpu_usage);

                // Docker reporta el uso con la caché puesta: sin esta resta, un contenedor que solo
                // ha leído ficheros parece pesar más de lo que realmente pesa.
                var uso = e.Memory_stats?.Usage ?? 0;
                // inactive_file (cgroup v2) is tried before cache (v1). If neither is present,
                // nothing is subtracted.
                var cache = Contador(e.Memory_stats?.Stats, "inactive_file")
                            ?? Contador(e.Memory_stats?.Stats, "cache") ?? 0;
                // Compared before subtracting because both values are unsigned, and cache larger
                // than usage would otherwise wrap to a huge number. Example: 524,288,000 bytes
                // used with 104,857,600 of cache leaves 419,430,400, shown as 400 MB.
                var usada = uso > cache ? uso - cache : 0;
                const double Mega = 1024.0 * 1024.0;
                return new ConsumoContenedor(id,
                    porcentaje,
                    Math.Round(usada / Mega),
                    Math.Round((e.Memory_stats?.Limit ?? 0) / Mega));
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HttpRequestException
                                         or OperationCanceledException or JsonException)
            {
                // Any failure gives null and leaves _cpuPrevio untouched, so the next success
                // compares against the last good reading.
                return null;
            }
        }

        /// <summary>
        /// Contador de <c>memory_stats.stats</c>. Los campos son dispares entre cgroup v1, v2,
        /// WSL2 y versiones de Docker: se leen a mano y los huecos dan <c>null</c>,
        /// porque un <c>JsonException</c> aquí tiraría la muestra entera y dejaría el panel
        /// sin CPU ni RAM.
        /// </summary>
        private static ulong? Contador(
            Dictionary<string, JsonElement>? stats, string nombre) =>
            stats is not null && stats.TryGetValue(nombre, out var valor)
            && valor.ValueKind == JsonValueKind.Number && valor.TryGetUInt64(out var n) ? n : null;

        /// <summary>Olvida contadores de CPU de contenedores que ya no están.</summary>
        private void OlvidarConsumo(IEnumerable<string> vivos)
        {
            var vivosSet = new HashSet<string>(vivos, StringComparer.Ordinal);
            // Keys on a ConcurrentDictionary returns a snapshot, so removing entries while
            // iterating is allowed.
            foreach (var id in _cpuPrevio.Keys)
                if (!vivosSet.Contains(id))
                    _cpuPrevio.TryRemove(id, out _);
        }

        /// <summary>
        /// Liberados is the number of bytes freed, 0 on any failure.
        /// </summary>
        public sealed record Limpieza(bool Ok, string Mensaje, long Liberados);
        private sealed record PruneJson(long SpaceReclaimed);

        /// <summary>
        /// Borra lo que Docker no usa: "imagenes" todas las imágenes sin contenedor
        /// (<c>dangling=false</c>, no solo las colgantes), "cache" la caché de compilación y
        /// "volumenes" los volúmenes huérfanos. Va por la API del daemon (<c>POST /v1.41/…/prune</c>).
        /// Después refresca el inventario para que la tabla no se quede con filas de lo borrado.
        /// </summary>
        public async Task<Limpieza> LimpiarAsync(string tipo, CancellationToken token = default)
        {
            // dangling=false makes the prune remove every image no container uses, not only
            // untagged ones. The filter is JSON and has to be URL-escaped.
            var ruta = tipo switch
            {
                "imagenes" => "/v1.41/images/prune?filters=" + Uri.EscapeDataString("{\"dangling\":[\"false\"]}"),
                "cache"    => "/v1.41/build/prune",
                "volumenes"=> "/v1.41/volumes/prune",
                _           => ""
            };
            // An unknown type returns before any request is sent.
            if (ruta.Length == 0) return new Limpieza(false, "Tipo de limpieza desconocido.", 0);

            try
            {
                using var plazo = ConPlazo(token, PlazoLimpieza);
                var respuesta = await _http.PostAsync(ruta, null, plazo.Token);
                if (!respuesta.IsSuccessStatusCode)
                    return new Limpieza(false, $"Docker respondió {(int)respuesta.StatusCode}.", 0);

                var datos = await respuesta.Content.ReadFromJsonAsync<PruneJson>(Json, plazo.Token);
                var liberados = datos?.SpaceReclaimed ?? 0;
                // The inventory refresh gets the caller's token and sets its own deadline, so the
                // time the prune took does not eat into it.
                await RefrescarInventarioAsync(token);
                return new Limpieza(true,
                    liberados > 0 ? "Liberados " + Legible.Humano(liberados) + "."
                                  : "No había nada que borrar.", liberados);
            }
            catch (OperationCanceledException)
            {
                return new Limpieza(false, "La limpieza tardó demasiado y se dejó a medias.", 0);
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException)
            {
                return new Limpieza(false, "No se pudo limpiar: " + ex.Message, 0);
            }
        }

        public bool Disponible => _disponible;
        private volatile bool _disponible;

        /// <summary>Último momento correcto. Distingue «el panel nunca pudo» de «fue hace rato».</summary>
        private long _leidoTicks;
        public DateTime Leido
        {
            get
            {
                // Interlocked.Read keeps the 64-bit read whole in 32-bit processes.
                long ticks = Interlocked.Read(ref _leidoTicks);
                // 0 means no successful read yet. The value is returned in local time, unlike
                // InventarioLeido, which stays UTC.
                return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
            }
        }

        private static CancellationTokenSource ConPlazo(CancellationToken token, TimeSpan margen)
        {
            // Cancelled by the caller's token or when margen elapses, whichever comes first. The
            // caller must dispose the source.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(margen);
            return cts;
        }
        private System.Collections.Generic.IReadOnlyList<Contenedor> _contenedores =
            SinContenedores;

        private System.Collections.Generic.Dictionary<(int, string), Contenedor> _porPuerto = new();

        /// <summary>Contenedores en marcha con sus puertos.</summary>
        public System.Collections.Generic.IReadOnlyList<Contenedor> Contenedores => Volatile.Read(ref _contenedores);

        private static readonly System.Collections.Generic.IReadOnlyList<Contenedor> SinContenedores =
            System.Array.Empty<Contenedor>();

        /// <summary>Contador anterior de CPU por contenedor.</summary>
        private readonly ConcurrentDictionary<string, (ulong Contenedor, ulong Sistema)> _cpuPrevio = new();

        private readonly System.Net.Http.HttpClient _http;
        /// <summary>
        /// Serialises RefrescarAsync only. The inventory uses _candadoInventario, so each refresh
        /// waits only for its own kind.
        /// </summary>
        private readonly SemaphoreSlim _candado = new(1, 1);

        private sealed record ContenedorJson(string Id, string[] Names, string Image, string State, string Status, PuertoJson[] Ports);

        private sealed record PuertoJson(string IP, int PrivatePort, int PublicPort, string Type);

        public DockerSampler()
        {
            var gestor = new SocketsHttpHandler
            {
                ConnectCallback = async (_, token) =>
                {
                    var tuberia = new NamedPipeClientStream(
                        ".", Tuberia, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // The pipe connect gives up after two seconds or when the request token fires.
                    // The returned stream carries the whole HTTP exchange.
                    await tuberia.ConnectAsync(TimeSpan.FromSeconds(2), token);
                    return tuberia;
                }
            };

            _http = new System.Net.Http.HttpClient(gestor)
            {
                // El nombre del host no importa: la tubería ya va a ese equipo.
                BaseAddress = new Uri("http://localhost"),
                // Sin tope global: cada petición pone el suyo vía ConPlazo.
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Replaces the container list and the port index together. On any read failure both are
        /// emptied, and Disponible turns false.
        /// </summary>
        public async Task RefrescarAsync(CancellationToken token = default)
        {
            long pedido = DateTime.UtcNow.Ticks;
            try { await _candado.WaitAsync(token); }
            catch (OperationCanceledException) { return; }
            try
            {
                // pedido was taken before waiting for the lock. If another refresh asked Docker
                // after this call was made, its list is already at least as fresh, so this one
                // returns without asking Docker again. _leidoTicks holds when the read was asked,
                // not when it finished: a refresh that asked before an action does not count.
                if (Interlocked.Read(ref _leidoTicks) > pedido) return;   // otra lectura ya es más reciente
                long leyendo = DateTime.UtcNow.Ticks;
                using var plazo = ConPlazo(token, PlazoLista);
                var lista = await _http.GetFromJsonAsync<ContenedorJson[]>(
                    "/v1.41/containers/json?all=true", Json, plazo.Token);

                if (lista is null)
                {
                    Marcar(false);
                    return;
                }

                var contenedores = new System.Collections.Generic.List<Contenedor>(lista.Length);
                var porPuerto = new System.Collections.Generic.Dictionary<(int, string), Contenedor>();

                foreach (var c in lista)
                {
                    // A port with PublicPort 0 is exposed but not published, and is dropped. The
                    // same host port can be listed once per bound address, so entries are
                    // deduplicated by port and protocol, keeping the first address.
                    var puertos = (c.Ports ?? Array.Empty<PuertoJson>())
                        .Where(p => p.PublicPort > 0)
                        .Select(p => new PuertoPublicado(
                            p.PublicPort, p.PrivatePort, (p.Type ?? "tcp").ToUpperInvariant(), p.IP ?? ""))
                        .DistinctBy(p => (p.PuertoEquipo, p.Protocolo))
                        .ToList();

                    // Docker names begin with "/", which is trimmed. Only the first name is used.
                    var contenedor = new Contenedor(c.Id,
                        (c.Names.FirstOrDefault() ?? "").TrimStart('/'),
                        c.Image, c.Status, c.State, puertos);

                    contenedores.Add(contenedor);
                    // Keys are the host port plus the upper-cased protocol, matching what
                    // PorPuerto builds. If two containers claim the same key, the later one in the
                    // list wins.
                    foreach (var p in puertos) porPuerto[(p.PuertoEquipo, p.Protocolo)] = contenedor;
                }

                Volatile.Write(ref _contenedores, contenedores);
                Volatile.Write(ref _porPuerto, porPuerto);
                // Every id in the list counts as alive, stopped containers included, since the
                // list asks for all=true.
                OlvidarConsumo(contenedores.Select(c => c.Id));
                Interlocked.Exchange(ref _leidoTicks, leyendo);
                _disponible = true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HttpRequestException
                                          or UnauthorizedAccessException or OperationCanceledException
                                          or JsonException)
            {
                Marcar(false);
            }
            finally { _candado.Release(); }
        }

        private void Marcar(bool disponible)
        {
            if (!disponible)
            {
                // On failure the lists are emptied rather than kept, so a port lookup never
                // returns a container from a daemon that no longer answers. _leidoTicks is left
                // untouched, so Leido still shows the last success.
                Volatile.Write(ref _contenedores, SinContenedores);
                Volatile.Write(ref _porPuerto, new System.Collections.Generic.Dictionary<(int, string), Contenedor>());
            }
            _disponible = disponible;
        }

        /// <summary>
        /// Upper-cases the protocol because stored keys are upper-case, so "tcp" and "TCP" find the
        /// same container.
        /// </summary>
        public Contenedor? PorPuerto(int puerto, string protocolo) =>
            Volatile.Read(ref _porPuerto).GetValueOrDefault((puerto, protocolo.ToUpperInvariant()));

        public void Dispose()
        {
            _http.Dispose();
            _candado.Dispose();
            _candadoInventario.Dispose();
        }

        /// <summary>
        /// JSON crudo de <c>GET /containers/{id}/json</c>. Se devuelve tal cual venga: la ventana
        /// lo presenta <em>formateado</em>, sin tipar, porque interpretarlo costaría mapear muchos
        /// campos a un modelo que el panel no usa. <c>null</c> si no se puede o no hay.
        /// </summary>
        public async Task<string?> InspeccionarCrudoAsync(string id, CancellationToken token = default)
        {
            try
            {
                using var plazo = ConPlazo(token, PlazoLista);
                using var respuesta = await _http.GetAsync($"/v1.41/containers/{id}/json", plazo.Token);
                // The body is returned unchanged. A non-2xx answer gives null.
                return respuesta.IsSuccessStatusCode ? await respuesta.Content.ReadAsStringAsync(plazo.Token) : null;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HttpRequestException
                                          or UnauthorizedAccessException or OperationCanceledException)
            { return null; }
        }

        /// <summary>
        /// Imágenes descargadas: capas que el equipo guarda aunque no estén en marcha.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Imagen> Imagenes => Volatile.Read(ref _imagenes);
        private readonly SemaphoreSlim _candadoInventario = new(1, 1);
        private System.Collections.Generic.IReadOnlyList<Imagen> _imagenes =
            System.Array.Empty<Imagen>();

        /// <summary>Volúmenes declarados en el motor.</summary>
        public System.Collections.Generic.IReadOnlyList<Volumen> Volumenes => Volatile.Read(ref _volumenes);
        private System.Collections.Generic.IReadOnlyList<Volumen> _volumenes = System.Array.Empty<Volumen>();

        /// <summary>Redes creadas en el motor.</summary>
        public System.Collections.Generic.IReadOnlyList<Red> Redes => Volatile.Read(ref _redes);
        private System.Collections.Generic.IReadOnlyList<Red> _redes = System.Array.Empty<Red>();

        /// <summary>Espacio que se recupera sin tocar un contenedor en marcha: imágenes no usadas y caché.</summary>
        public long RecuperableSeguro => Ocupaciones
            .Where(o => o.Concepto is "Imágenes" or "Caché de compilación")
            .Sum(o => o.Recuperables);

        /// <summary>Espacio de los volúmenes que no tiene nada enganchado.</summary>
        public long RecuperableVolumenes =>
            Ocupaciones.FirstOrDefault(o => o.Concepto == "Volúmenes")?.Recuperables ?? 0;

        /// <summary>Ocupación por tipo, tal como la da el motor.</summary>
        public System.Collections.Generic.IReadOnlyList<Ocupacion> Ocupaciones => Volatile.Read(ref _ocupaciones);
        private System.Collections.Generic.IReadOnlyList<Ocupacion> _ocupaciones =
            System.Array.Empty<Ocupacion>();

        /// <summary>
        /// Cuándo se leyó el inventario por última vez correcta, en UTC. <c>MinValue</c> si no se pudo
        /// nunca, para distinguirlo de un inventario vacío.
        /// </summary>
        public DateTime InventarioLeido
        {
            get
            {
                long ticks = Interlocked.Read(ref _inventarioTicks);
                return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        private long _inventarioTicks;

        private sealed record ImagenJson(string Id, string[] RepoTags, long Size, long Created, int Containers);
        private sealed record VolumenJson(string Name, string Driver, string Mountpoint, string CreatedAt,
                                   UsoJson? UsageData);
        private sealed record UsoJson(long Size, int RefCount);
        private sealed record VolumenesJson(VolumenJson[] Volumes);
        private sealed record RedJson(string Id, string Name, string Driver, string Scope,
                               Dictionary<string, MiembroJson>? Containers);
        private sealed record MiembroJson(string Name);

        /// <summary>
        /// Respuesta de <c>/system/df</c>: tamaño de las capas, imágenes con su número de
        /// contenedores, contenedores, volúmenes con su uso y caché de compilación.
        /// </summary>
        private sealed record DfJson(
            long LayersSize,
            ImagenJson[]? Images,
            DfContenedorJson[]? Containers,
            VolumenJson[]? Volumes,
            CacheJson[]? BuildCache);
        private sealed record DfContenedorJson(string Id, string State, long SizeRw);
        private sealed record CacheJson(string Id, long Size, bool InUse, bool Shared);

        /// <summary>
        /// El inventario del equipo. Va en su propio candado para que la lista de contenedores
        /// no espere a un recuento de capas lento.
        /// </summary>
        public async Task RefrescarInventarioAsync(CancellationToken token = default)
        {
            long pedido = DateTime.UtcNow.Ticks;
            try { await _candadoInventario.WaitAsync(token); }
            catch (OperationCanceledException) { return; }
            try
            {
                // Same coalescing as in RefrescarAsync: a refresh that asked Docker after this
                // request was made makes this one unnecessary.
                if (Interlocked.Read(ref _inventarioTicks) > pedido) return;   // otra lectura ya es más reciente
                long leyendo = DateTime.UtcNow.Ticks;
            // El recuento de la caché y de las capas va primero:
            // es, con diferencia, la parte lenta del inventario.
            using var plazo = ConPlazo(token, PlazoInventario);
            // If df is null, nothing is replaced and _inventarioTicks keeps its old value.
            var df = await _http.GetFromJsonAsync<DfJson>("/v1.41/system/df", Json, plazo.Token);
            if (df is null) return;

            var ocupaciones = LeerOcupacion(df);

            // These three reads share the single 30-second deadline opened above, so time spent on
            // df counts against them.
            var imagenes = await _http.GetFromJsonAsync<ImagenJson[]>(
                "/v1.41/images/json", Json, plazo.Token);
            var volumenes = await _http.GetFromJsonAsync<VolumenesJson>(
                "/v1.41/volumes", Json, plazo.Token);
            var redes = await _http.GetFromJsonAsync<RedJson[]>(
                "/v1.41/networks", Json, plazo.Token);

            // Grouped before ToDictionary so a repeated id does not throw. The highest container
            // count seen for that id is kept.
            var usoPorImagen = (df.Images ?? Array.Empty<ImagenJson>())
                .GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.Max(i => i.Containers));

            // Images missing from df get a count of 0, and negative counts are clamped to 0.
            var listaImagenes = (imagenes ?? Array.Empty<ImagenJson>()).Select(i => new Imagen(
                Corto(i.Id),
                Etiquetar(i.RepoTags),
                i.Size,
                DateTimeOffset.FromUnixTimeSeconds(i.Created),
                Math.Max(0, usoPorImagen.GetValueOrDefault(i.Id))))
                .OrderByDescending(i => i.Bytes).ToList();

            var usoPorVolumen = (df.Volumes ?? Array.Empty<VolumenJson>())
                .Where(v => v.UsageData is not null)
                .ToDictionary(v => v.Name, v => v.UsageData);

            var listaVolumenes = (volumenes?.Volumes ?? Array.Empty<VolumenJson>()).Select(v =>
            {
                var uso = usoPorVolumen.GetValueOrDefault(v.Name);
                // A volume without usage data gets size -1 and 0 references. An unparsable
                // creation date becomes null.
                return new Volumen(v.Name, v.Driver, uso?.Size ?? -1, uso?.RefCount ?? 0,
                    DateTimeOffset.TryParse(v.CreatedAt, out var creado) ? creado : null,
                    v.Mountpoint ?? "");
            }).OrderByDescending(v => v.Bytes).ToList();

            var listaRedes = (redes ?? Array.Empty<RedJson>()).Select(r => new Red(
                    r.Id, r.Name, r.Driver, r.Scope,
                    (r.Containers ?? new Dictionary<string, MiembroJson>()).Values.Select(m => m.Name ?? "").Where(n => n.Length > 0)
                        .ToList()))
                .OrderByDescending(r => r.Contenedores.Count).ToList();

            // Reached only after all four reads succeed; any caught exception leaves the previous
            // inventory in place. The lists are written one by one, so a reader may briefly see
            // new and old lists together.
            Volatile.Write(ref _ocupaciones, ocupaciones);
            Volatile.Write(ref _imagenes, listaImagenes);
            Volatile.Write(ref _volumenes, listaVolumenes);
            Volatile.Write(ref _redes, listaRedes);
            Interlocked.Exchange(ref _inventarioTicks, leyendo);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HttpRequestException
                                          or UnauthorizedAccessException or OperationCanceledException
                                          or JsonException)
            {
                // se queda el último inventario bueno
            }
            finally { _candadoInventario.Release(); }
        }

        private static string Etiquetar(string[]? etiquetas)
        {
            return etiquetas is { Length: > 0 } && etiquetas[0] != "<none>:<none>"
                ? string.Join(", ", etiquetas) : "<sin etiqueta>";
        }

        private static List<Ocupacion> LeerOcupacion(DfJson df)
        {
            var imagenes = df.Images ?? Array.Empty<ImagenJson>();
            var contenedores = df.Containers ?? Array.Empty<DfContenedorJson>();
            var volumenes = df.Volumes ?? Array.Empty<VolumenJson>();
            var cache = df.BuildCache ?? Array.Empty<CacheJson>();

            // Reclaimable image space is LayersSize minus the sizes of images that some container
            // uses, clamped at 0 below. Example: 10 GB of layers with 3 GB in used images leaves 7
            // GB reclaimable.
            var usadoLayers = imagenes.Where(i => i.Containers > 0).Sum(i => i.Size);
            var usadoVolumenes = volumenes.Sum(v => v.UsageData?.Size ?? 0);
            // The filter ensures UsageData is present for every entry summed here.
            var volumenesAprovechados = volumenes.Where(v => (v.UsageData?.RefCount ?? 0) > 0)
                                                 .Sum(v => v.UsageData!.Size);
            var usadaCache = cache.Sum(c => c.Size);
            // Only cache entries that are neither in use nor shared count as reclaimable.
            var cacheInutil = cache.Where(c => !c.InUse && !c.Shared).Sum(c => c.Size);

            // The concept strings are matched exactly by RecuperableSeguro and
            // RecuperableVolumenes. Renaming one here makes those totals drop to 0.
            return
            [
                new Ocupacion("Imágenes", imagenes.Length,
                    imagenes.Count(i => i.Containers > 0), df.LayersSize, Math.Max(0, df.LayersSize - usadoLayers)),
                new Ocupacion("Caché de compilación", cache.Length,
                    cache.Count(c => c.InUse), usadaCache, cacheInutil),
                new Ocupacion("Volúmenes", volumenes.Length,
                    volumenes.Count(v => (v.UsageData?.RefCount ?? 0) > 0), usadoVolumenes,
                    Math.Max(0, usadoVolumenes - volumenesAprovechados)),
                new Ocupacion("Contenedores", contenedores.Length,
                    contenedores.Count(c => c.State == "running"),
                    contenedores.Sum(c => c.SizeRw), 0),
            ];
        }

        /// <summary>Id sin el prefijo <c>sha256:</c> y acortado, como lo muestra docker.</summary>
        private static string Corto(string id)
        {
            var sin = id.StartsWith("sha256:", StringComparison.Ordinal) ? id[7..] : id;
            // "sha256:" is 7 characters. What remains is cut to 12, the short form docker prints.
            return sin.Length > 12 ? sin[..12] : sin;
        }

        /// <summary>
        /// A 304 from start means the container was already running, and counts as success.
        /// </summary>
        public Task<Resultado> IniciarAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Post, $"/v1.41/containers/{id}/start", "Contenedor iniciado.", t,
                esperar: (id, "running"), especiales: (System.Net.HttpStatusCode.NotModified, "El contenedor ya estaba en marcha."));

        /// <summary>
        /// t=10 gives the container 10 seconds after the stop signal before Docker kills it.
        /// </summary>
        public Task<Resultado> PararAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Post, $"/v1.41/containers/{id}/stop?t=10", "Contenedor parado.", t,
                esperar: (id, "exited"), especiales: (System.Net.HttpStatusCode.NotModified, "El contenedor ya estaba parado."));

        public Task<Resultado> ReiniciarAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Post, $"/v1.41/containers/{id}/restart?t=10", "Contenedor reiniciado.", t,
                esperar: (id, "running"));

        public Task<Resultado> PausarAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Post, $"/v1.41/containers/{id}/pause", "Contenedor pausado.", t,
                esperar: (id, "paused"));

        public Task<Resultado> ReanudarAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Post, $"/v1.41/containers/{id}/unpause", "Contenedor reanudado.", t,
                esperar: (id, "running"));

        public sealed record Resultado(bool Ok, string Mensaje);

        /// <summary>
        /// Trae la imagen y calla hasta que Docker termina. <c>/images/create</c> contesta en NDJSON
        /// con una línea por paso de cada capa: se lee línea a línea a medida que entra, sin
        /// bufferizar la respuesta entera. Si algo va mal llega <c>{"error": "…"}</c> dentro
        /// del propio flujo — la respuesta HTTP sale 200 aunque luego falle.
        /// <paramref name="avance"/> recibe el <c>status</c> de cada línea tal cual lo manda Docker.
        /// </summary>
        public async Task<Resultado> DescargarImagenAsync(
            string imagen, IProgress<string>? avance = null, CancellationToken t = default)
        {
            var (nombre, etiqueta) = PartirEtiqueta(imagen);

            try
            {
                // A cancellation while the caller's token is untouched means this fifteen-minute
                // deadline ran out and is reported as too slow. A cancellation by the caller falls
                // through to the generic catch.
                using var plazo = ConPlazo(t, PlazoDescarga);
                string ruta = "/v1.41/images/create?fromImage=" + Uri.EscapeDataString(nombre)
                           + "&tag=" + Uri.EscapeDataString(etiqueta);
                using var peticion = new HttpRequestMessage(HttpMethod.Post, ruta);
                // ResponseHeadersRead returns as soon as the headers arrive, so progress lines are
                // read as Docker sends them instead of after the whole pull.
                using var respuesta = await _http.SendAsync(peticion,
                    HttpCompletionOption.ResponseHeadersRead, plazo.Token);

                if (!respuesta.IsSuccessStatusCode)
                    return new Resultado(false,
                        await ExplicarAsync(respuesta, plazo.Token));

                // El error llega dentro del flujo: HttpResponse sale 200 y el NDJSON trae el resto.
                string? error = null;
                using var flujo = await respuesta.Content.ReadAsStreamAsync(plazo.Token);
                using var lector = new StreamReader(flujo, System.Text.Encoding.UTF8);
                string? linea;
                while ((linea = await lector.ReadLineAsync(plazo.Token)) is not null)
                {
                    if (linea.Length == 0) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(linea);
                        var raiz = doc.RootElement;
                        if (raiz.ValueKind != JsonValueKind.Object) continue;
                        if (raiz.TryGetProperty("error", out var errorProp))
                        {
                            // A later error line overwrites an earlier one. Reading continues so
                            // the stream is drained to its end.
                            error = errorProp.GetString();
                            continue;
                        }
                        if (avance is not null && raiz.TryGetProperty("status", out var estado))
                        {
                            var texto = estado.GetString();
                            if (!string.IsNullOrEmpty(texto)) avance.Report(texto);
                        }
                    }
                    catch (JsonException) { /* línea mal formada: sigue */ }
                }
                return error is null
                    ? new Resultado(true, $"Imagen {imagen} descargada.")
                    : new Resultado(false, error);
            }
            catch (OperationCanceledException) when (!t.IsCancellationRequested)
            { return new Resultado(false, "La descarga de la imagen tardó demasiado."); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException)
            { return new Resultado(false, "No se pudo descargar la imagen: " + ex.Message); }
        }

        /// <summary>
        /// Crea el volumen si no existe. <c>POST /volumes/create</c> es idempotente: con el mismo
        /// nombre devuelve el que ya hay en vez de crear otro encima.
        /// </summary>
        public async Task<Resultado> AsegurarVolumenAsync(
            string nombre,
            IReadOnlyDictionary<string, string>? etiquetas = null,
            CancellationToken t = default)
        {
            try
            {
                using var plazo = ConPlazo(t, PlazoOperacion);
                // Labels are copied into a concrete dictionary, so an absent set goes as an empty
                // object.
                using var respuesta = await _http.PostAsJsonAsync(
                    "/v1.41/volumes/create",
                    new { Name = nombre, Labels = (etiquetas ?? new Dictionary<string, string>()).ToDictionary(e => e.Key, e => e.Value) },
                    Json, plazo.Token);
                return respuesta.IsSuccessStatusCode
                    ? new Resultado(true, "Volumen listo.")
                    : new Resultado(false, await ExplicarAsync(respuesta, plazo.Token));
            }
            catch (OperationCanceledException) when (!t.IsCancellationRequested)
            { return new Resultado(false, "Docker no respondió a tiempo al crear el volumen."); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException
                                          or OperationCanceledException)
            { return new Resultado(false, "No se pudo crear el volumen: " + ex.Message); }
        }

        /// <summary>Puerto que se publica: el del contenedor en el del equipo, por protocolo e IP.</summary>
        public sealed record Publicacion(int PuertoContenedor, int PuertoEquipo, string Protocolo = "tcp", string Ip = "127.0.0.1");

        /// <summary>Volumen con nombre montado en una ruta dentro del contenedor.</summary>
        public sealed record Montaje(string Volumen, string RutaDentro);

        /// <summary>Resultado de crear un contenedor: su id y los avisos de Docker.</summary>
        public sealed record Creacion(bool Ok, string Mensaje, string Id, IReadOnlyList<string> Avisos)
        {
            public static Creacion Fallo(string motivo) => new(false, motivo, "", Array.Empty<string>());
        }

        /// <summary>
        /// Crea —sin arrancar— un contenedor con lo que necesita: imagen, etiquetas, los puertos
        /// que se le publican y los volúmenes donde guarda su estado. No usa
        /// <c>HostConfig.PublishAllPorts</c>: solo se publican los puertos pedidos. La política de
        /// reinicio queda en <c>no</c>. Tras crearlo refresca la lista de contenedores.
        /// </summary>
        /// <param name="nombre">Nombre del contenedor.</param>
        /// <param name="imagen">Referencia de la imagen, con su etiqueta (<c>:latest</c>).</param>
        /// <param name="publicaciones">Puertos publicados hacia fuera, uno por puerto y protocolo.</param>
        /// <param name="montajes">Volúmenes por nombre, no rutas del anfitrión.</param>
        /// <param name="etiquetas">Para reconocerlo después.</param>
        public async Task<Creacion> CrearContenedorAsync(
            string nombre,
            string imagen,
            IReadOnlyList<Publicacion> publicaciones,
            IReadOnlyList<Montaje> montajes,
            IReadOnlyDictionary<string, string>? etiquetas = null,
            CancellationToken t = default)
        {
            var expuestos = new Dictionary<string, object>(StringComparer.Ordinal);
            var enlaces = new Dictionary<string, object[]>(StringComparer.Ordinal);
            foreach (var p in publicaciones)
            {
                // La clave de Docker es por puerto Y protocolo a la vez ("8085/udp"): el mismo
                // puerto puede publicarse por TCP y por UDP por separado.
                string clave = p.PuertoContenedor.ToString(CultureInfo.InvariantCulture) + "/" + p.Protocolo;
                // Docker expects an empty object as the value of each exposed port.
                expuestos[clave] = new { };
                // Assigning by key means a second publication with the same container port and
                // protocol replaces the first, so only one host binding per key is sent. HostPort
                // goes as a string, as the API takes it.
                enlaces[clave] = new object[]
                {
                    new { HostIp = p.Ip, HostPort = p.PuertoEquipo.ToString(CultureInfo.InvariantCulture) }
                };
            }

            // Json sets no naming policy, so the anonymous type's PascalCase names reach Docker
            // unchanged, which is the casing the Engine API uses.
            var cuerpo = new
            {
                Image  = imagen,
                Labels = (etiquetas ?? new Dictionary<string, string>()).ToDictionary(e => e.Key, e => e.Value),
                ExposedPorts = expuestos,
                HostConfig   = new
                {
                    PortBindings = enlaces,
                    Mounts = montajes
                        .Select(m => new { Type = "volume", Source = m.Volumen, Target = m.RutaDentro, ReadOnly = false })
                        .ToArray(),
                    RestartPolicy = new { Name = "no" }
                }
            };

            try
            {
                using var plazo = ConPlazo(t, PlazoOperacion);
                using var respuesta = await _http.PostAsJsonAsync(
                    "/v1.41/containers/create?name=" + Uri.EscapeDataString(nombre),
                    cuerpo, Json, plazo.Token);

                // A 409 on create means the name is already taken.
                if (respuesta.StatusCode == System.Net.HttpStatusCode.Conflict)
                    return Creacion.Fallo($"Ya existe un contenedor llamado «{nombre}».");
                if (!respuesta.IsSuccessStatusCode)
                    return Creacion.Fallo(await ExplicarAsync(respuesta, plazo.Token));

                var creado = await respuesta.Content.ReadFromJsonAsync<CrearJson>(Json, plazo.Token);
                // A 2xx without an id is treated as a failure, and the list is not refreshed.
                if (creado?.Id is not { Length: > 0 } id)
                    return Creacion.Fallo("Docker aceptó la creación pero no dijo qué creó.");

                // Refreshed so the new container shows up in Contenedores. The result is still
                // returned if that refresh fails, because RefrescarAsync catches its own errors.
                await RefrescarAsync(t);
                return new Creacion(true, "Contenedor creado.", id, creado.Warnings ?? Array.Empty<string>());
            }
            catch (OperationCanceledException) when (!t.IsCancellationRequested)
            { return Creacion.Fallo("Docker no respondió a tiempo al crear el contenedor."); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException
                                          or OperationCanceledException)
            { return Creacion.Fallo("No se pudo crear el contenedor: " + ex.Message); }
        }

        private sealed record CrearJson(string Id, string[]? Warnings);

        private static (string Nombre, string Etiqueta) PartirEtiqueta(string imagen)
        {
            // "org/imagen:etiqueta" — pero "registro:5000/imagen" también lleva dos puntos:
            // solo parte si los dos puntos están en el último segmento, después de la última barra.
            int desde = imagen.LastIndexOf('/');
            int pos   = imagen.LastIndexOf(':');
            // Example: in "registro:5000/imagen" the last colon comes before the last slash, so
            // the result is ("registro:5000/imagen", "latest"). "org/imagen:1.2" becomes
            // ("org/imagen", "1.2").
            return pos > desde
                ? (imagen[..pos], imagen[(pos + 1)..])
                : (imagen, "latest");
        }

        /// <summary>
        /// Últimas líneas del registro de un contenedor, <b>sin</b> sus marcas de tiempo.
        ///
        /// <para>El cuerpo sale del daemon <b>multiplexado</b>: cada tramo viene con una cabecera de
        /// 8 bytes (flujo y longitud), que se quita con <see cref="Desmultiplexar"/>.</para>
        /// </summary>
        public async Task<string> RegistroAsync(string id, int lineas = 300,
                                                CancellationToken t = default)
        {
            try
            {
                using var plazo = ConPlazo(t, PlazoRegistro);
                // ResponseContentRead buffers the whole body before returning.
                using var respuesta = await _http.GetAsync(
                    $"/v1.41/containers/{id}/logs?stdout=1&stderr=1&timestamps=0&tail={lineas}",
                    HttpCompletionOption.ResponseContentRead, plazo.Token);
                if (!respuesta.IsSuccessStatusCode)
                    return $"No se pudo leer el registro: Docker respondió {(int)respuesta.StatusCode}.";

                var datos = await respuesta.Content.ReadAsByteArrayAsync(plazo.Token);
                // An empty body is reported as text. This method returns a message on every path,
                // never null.
                return datos.Length == 0 ? "El contenedor no ha escrito nada." : Desmultiplexar(datos);
            }
            catch (OperationCanceledException) when (!t.IsCancellationRequested)
            { return "No se pudo leer el registro: Docker no respondió a tiempo."; }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException)
            { return "No se pudo leer el registro: " + ex.Message; }
        }

        /// <summary>
        /// Quita las cabeceras del multiplexado: cada tramo lleva 8 bytes de cabecera (el flujo en
        /// el primero —stdout = 1, stderr = 2—, tres ceros y la longitud en big-endian). Un
        /// contenedor con TTY manda texto plano sin cabecera: solo se desmultiplexa si el principio
        /// tiene esa forma, y se corta donde la longitud declarada no cabe en lo que queda.
        /// </summary>
        private static string Desmultiplexar(byte[] datos)
        {
            // Only the first 8 bytes are checked. Anything not shaped like a header is decoded
            // whole as UTF-8 text.
            bool marcoStdCopy = datos.Length >= 8
                && datos[0] is 1 or 2 && datos[1] == 0 && datos[2] == 0 && datos[3] == 0;
            if (!marcoStdCopy) return Encoding.UTF8.GetString(datos);

            var sb = new StringBuilder(datos.Length);
            int desde = 0;
            while (desde + 8 <= datos.Length)
            {
                // Bytes 4 to 7 of each header hold the frame length, big-endian. Example: the
                // header 01 00 00 00 00 00 00 05 marks a 5-byte stdout frame, so the next header
                // starts 13 bytes later.
                int longitud = (datos[desde + 4] << 24) | (datos[desde + 5] << 16)
                             | (datos[desde + 6] << 8)  |  datos[desde + 7];
                // A length with the top bit set shifts into a negative int. That, or a frame
                // longer than what remains, ends the loop, and only the whole frames before it are
                // kept.
                if (longitud < 0 || desde + 8 + longitud > datos.Length) break;
                // stdout and stderr frames are appended in arrival order, with nothing marking
                // which stream each came from.
                sb.Append(Encoding.UTF8.GetString(datos, desde + 8, longitud));
                desde += 8 + longitud;
            }
            return sb.ToString();
        }

        /// <summary>
        /// bool.ToString gives "True" or "False", which is lowercased for the query string. v=true
        /// also removes the container's anonymous volumes.
        /// </summary>
        public Task<Resultado> EliminarContenedorAsync(
            string id, bool forzar, bool conVolumenes, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Delete,
                $"/v1.41/containers/{id}?force={forzar.ToString().ToLowerInvariant()}&v={conVolumenes.ToString().ToLowerInvariant()}",
                "Contenedor eliminado.", t);

        public Task<Resultado> EliminarImagenAsync(string id, bool forzar, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Delete, $"/v1.41/images/{id}?force={forzar.ToString().ToLowerInvariant()}",
                "Imagen eliminada.", t);

        public Task<Resultado> EliminarVolumenAsync(string nombre, bool forzar, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Delete,
                $"/v1.41/volumes/{Uri.EscapeDataString(nombre)}?force={forzar.ToString().ToLowerInvariant()}",
                "Volumen eliminado.", t);

        public Task<Resultado> EliminarRedAsync(string id, CancellationToken t = default) =>
            EnviarAsync(HttpMethod.Delete, $"/v1.41/networks/{id}", "Red eliminada.", t);

        public async Task<Contenedor?> PorNombreAsync(string nombre, CancellationToken t = default)
        {
            // Refreshes first so a container created moments ago can be found. Names are compared
            // case-sensitively, after the leading slash was trimmed.
            await RefrescarAsync(t);
            return Contenedores.FirstOrDefault(c => string.Equals(c.Nombre, nombre, StringComparison.Ordinal));
        }

        /// <summary>
        /// Pregunta al motor si la imagen está en el equipo con <c>GET /images/{nombre}/json</c>:
        /// contesta 404 si no está, sin descargar nada.
        /// </summary>
        public async Task<bool> ExisteImagenAsync(string imagen, CancellationToken t = default)
        {
            try
            {
                using var plazo = ConPlazo(t, PlazoLista);
                using var respuesta = await _http.GetAsync(
                    $"/v1.41/images/{imagen}/json", plazo.Token);
                // Any failure, including a timeout, also gives false, so false means absent or not
                // known.
                return respuesta.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HttpRequestException
                                          or UnauthorizedAccessException or OperationCanceledException)
            {
                return false;
            }
        }

        private async Task<Resultado> EnviarAsync(HttpMethod metodo, string ruta, string exito,
            CancellationToken t,
            (string Id, string Estado)? esperar = null,
            params (System.Net.HttpStatusCode, string)[] especiales)
        {
            try
            {
                using var plazo = ConPlazo(t, PlazoOperacion);
                using var peticion = new HttpRequestMessage(metodo, ruta);
                using var respuesta = await _http.SendAsync(peticion, plazo.Token);

                // Checked before IsSuccessStatusCode because 304 Not Modified is outside the 2xx
                // range and would otherwise be reported as an error.
                foreach (var (codigo, mensaje) in especiales)
                    if (respuesta.StatusCode == codigo) return new Resultado(true, mensaje);

                // The wait for the target state shares the 60-second operation deadline. The
                // refresh after it uses the caller's token instead.
                if (respuesta.IsSuccessStatusCode)
                {
                    // Refrescar nada más volver puede adelantarse al propio motor
                    // y el panel mostraría el estado anterior: parecería que nada había
                    // funcionado y se reintentaría sin motivo.
                    if (esperar is { } esperado)
                        await EsperarEstadoAsync(esperado.Id, esperado.Estado, plazo.Token);
                    await RefrescarAsync(t);
                    return new Resultado(true, exito);
                }
                return new Resultado(false, await ExplicarAsync(respuesta, plazo.Token));
            }
            catch (OperationCanceledException) when (!t.IsCancellationRequested)
            { return new Resultado(false, "Docker no respondió a tiempo."); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException)
            { return new Resultado(false, "No se pudo hablar con Docker: " + ex.Message); }
        }

        /// <summary>
        /// Contesta cuando el estado ya es el pedido, o a los veinte segundos sin esperar más. Docker
        /// cierra la llamada de iniciar razonablemente pronto, pero «más o menos» no basta para
        /// leerlo en el instante siguiente.
        /// </summary>
        private async Task EsperarEstadoAsync(string id, string esperado, CancellationToken t)
        {
            var limite = TimeSpan.FromSeconds(20);
            var reloj  = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 300 ms until the state matches, twenty seconds pass, or the token fires.
            // Example: a start that settles in 1 s costs about four polls.
            while (reloj.Elapsed < limite && !t.IsCancellationRequested)
            {
                try
                {
                    var estado = await _http.GetFromJsonAsync<EstadoJson>(
                        $"/v1.41/containers/{id}/json", Json, t);
                    if (estado?.State?.Status == esperado) return;
                    await Task.Delay(300, t);
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException
                                              or JsonException or OperationCanceledException)
                {
                    // Any error ends the wait quietly; the caller refreshes anyway.
                    return;
                }
            }
        }

        private sealed record EstadoJson(EstadoInternoJson? State);

        private sealed record EstadoInternoJson(string? Status);

        private sealed record ErrorJson(string? Message);

        /// <summary>
        /// El motor manda el motivo en el cuerpo de *todas* las respuestas de error; sin esto, el
        /// panel enseñaba solo «404» o «409» y quien lee debía adivinar.
        /// </summary>
        private static async Task<string> ExplicarAsync(
            System.Net.Http.HttpResponseMessage respuesta, CancellationToken t)
        {
            try
            {
                var error = await respuesta.Content.ReadFromJsonAsync<ErrorJson>(Json, t);
                // An empty or missing message falls back to the status-code text below.
                if (error?.Message is { Length: > 0 } mensaje) return mensaje;
            }
            catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException
                                          or OperationCanceledException) { }
            return respuesta.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => "Ya no existe.",
                System.Net.HttpStatusCode.Conflict => "Está en uso: hay que parar o eliminar antes lo que depende de esto.",
                _                                  => $"Docker respondió {(int)respuesta.StatusCode}.",
            };
        }

        private static readonly TimeSpan PlazoLista         = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PlazoEstadisticas  = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PlazoInventario    = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan PlazoRegistro      = TimeSpan.FromSeconds(30);
        /// <summary>
        /// This deadline covers the request plus the wait for its target state.
        /// </summary>
        private static readonly TimeSpan PlazoOperacion     = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan PlazoLimpieza      = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Una imagen grande con poca banda pasa de los diez minutos: el plazo mide la descarga
        /// entera, no una operación corta.
        /// </summary>
        private static readonly TimeSpan PlazoDescarga      = TimeSpan.FromMinutes(15);
    }
}
