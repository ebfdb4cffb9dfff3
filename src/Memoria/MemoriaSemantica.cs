using System.Security.Cryptography;
using System.Text;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Memoria;

/// <summary>
/// Memoria semántica de Vigía: un contenedor de Docker con Qdrant que guarda
/// recuerdos indexados con embeddings de Ollama (<c>nomic-embed-text</c> por
/// defecto).
///
/// ### Permiso
///
/// Solo actúa si la cuenta lo ha activado en los Ajustes. No se crea ningún
/// contenedor sin ese permiso. Si Docker no está disponible, la memoria se
/// queda desactivada sin romper nada.
///
/// ### Memoria de Vigía
///
/// El índice y los recuerdos viven en el contenedor; aquí solo se lleva la
/// conexión, los clientes y contadores. Cada lote vive solo mientras se
/// vectoriza y se manda a Qdrant, y nunca hay dos indexaciones a la vez
/// (semáforo).
///
/// ### Caída limpia
///
/// Docker no está, no responde, el puerto no coincide, u Ollama falta o no
/// tiene el modelo: el estado acaba explicándolo y <c>Disponible</c> queda en
/// falso, de modo que cada llamador aplica su plan B.
/// </summary>
public sealed class MemoriaSemantica : IMemoriaSemantica, IDisposable
{
    /// <summary>Nombre fijo del contenedor del equipo.</summary>
    public const string NombreContenedor = "vigia-memoria";
    /// <summary>Volumen de Docker donde vive el índice, para que sobreviva a las nuevas versiones del contenedor.</summary>
    public const string NombreVolumen = "vigia-memoria-datos";
    /// <summary>La imagen, fijada a una versión: sobre un contenedor del propio equipo no se quiere sorpresas traídas por la etiqueta <c>latest</c>.</summary>
    public const string ImagenQdrant = "qdrant/qdrant:v1.12.4";
    /// <summary>Dónde guarda Qdrant los datos dentro de la imagen, para poder montar el volumen encima.</summary>
    private const string RutaDatos = "/qdrant/storage";
    /// <summary>El puerto de Qdrant dentro del contenedor: es el suyo de siempre y no cambia nunca. <see cref="PuertoFuera"/> es el de fuera, el del host, y ese es el que se puede cambiar.</summary>
    private const int PuertoDentro = 6333;
    /// <summary>Frase para comprobar que el modelo es de embeddings de verdad y no de chat (entonces no devuelve vectores y se explica aparte).</summary>
    private const string Sonda = "sonda de dimensión";
    /// <summary>Recuerdos por envío a Ollama y a Qdrant, para que ninguna instantánea grande acabe entera en una petición.</summary>
    private const int Lote = 32;
    private const string ApagadaTexto = "La memoria semántica está desactivada. Se activa en Ajustes.";

    /// <summary>Etiquetas que marcan el volumen y el contenedor como de la memoria semántica.</summary>
    private static readonly Dictionary<string, string> Etiquetas = new(StringComparer.Ordinal)
    {
        ["pe.valrevo.vigia"] = "memoria-semantica",
    };

    private readonly Settings _ajustes;
    private readonly DockerSampler _docker;
    private ClienteQdrant? _qdrant;
    private ClienteEmbeddings? _ollama;
    private volatile bool _disponible;
    private volatile string _estado = ApagadaTexto;
    private volatile bool _faltaModelo;
    private volatile string _coleccion = "";
    private int _recuerdos;
    private readonly SemaphoreSlim _candado = new(1, 1);
    private readonly SemaphoreSlim _candadoIndexado = new(1, 1);

    /// <summary>
    /// <param name="ajustes">Qué se pide y dónde vive Ollama; los cambios se ven en caliente.</param>
    /// <param name="docker">Para levantar o parar el contenedor según el permiso.</param>
    /// </summary>
    public MemoriaSemantica(Settings ajustes, DockerSampler docker)
    {
        _ajustes = ajustes;
        _docker = docker;
        _estado = _ajustes.MemoriaActiva
            ? "La memoria semántica aún no ha arrancado."
            : ApagadaTexto;
    }

    /// <summary>Que se puede buscar ahora mismo: desactivada, caída o sin arrancar no lo está.</summary>
    public bool Disponible => _disponible;

    /// <summary>Frase lista para enseñar en los Ajustes; nunca queda vacía.</summary>
    public string Estado => _estado;

    /// <summary>Cuántos recuerdos hay indexados ahora mismo.</summary>
    public int Recuerdos => Volatile.Read(ref _recuerdos);

    /// <summary>Si Ollama responde pero no tiene el modelo de embeddings elegido: se distingue porque el arreglo no es levantar nada, sino una descarga.</summary>
    public bool FaltaModelo => _faltaModelo;

    /// <summary>La orden exacta para descargar el modelo, con el nombre tal como lo conoce Ollama.</summary>
    public string OrdenDescarga => "ollama pull " + Modelo;

    /// <summary>El tamaño aproximado de ese mismo modelo, para avisar antes de pedir la descarga.</summary>
    public string TamanoModelo => TamanoAproximado(Modelo);

    /// <summary>
    /// An empty or blank setting falls back to nomic-embed-text. This same name drives the
    /// collection name, the pull command and the size text.
    /// </summary>
    private string Modelo => string.IsNullOrWhiteSpace(_ajustes.MemoriaModeloEmbeddings)
        ? "nomic-embed-text"
        : _ajustes.MemoriaModeloEmbeddings.Trim();

    /// <summary>
    /// Deja la memoria lista si hace falta: permiso, contenedor, Qdrant respondiendo,
    /// Ollama con el modelo y la colección con su tamaño comprobado. Solo una
    /// preparación a la vez: quien llega mientras otra está en curso la espera
    /// y no levanta el contenedor dos veces.
    /// </summary>
    public async Task<bool> PrepararAsync(CancellationToken token = default)
    {
        if (!_ajustes.MemoriaActiva)
        {
            Anotar(ApagadaTexto, false);
            return false;
        }
        try
        {
            // If the wait is cancelled, the method returns false and leaves the state text
            // untouched.
            await _candado.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        try
        {
            // Once available, the method returns at once without touching Docker or Ollama again,
            // unless the model or the port changed in Ajustes since.
            if (_disponible && _coleccion == NombreColeccion(Modelo) && _qdrant?.Puerto == PuertoFuera)
            {
                return true;
            }
            // Mientras se esperaba el candado, puede que la cuenta la haya desactivado.
            if (!_ajustes.MemoriaActiva)
            {
                Anotar(ApagadaTexto, false);
                return false;
            }
            return await LevantarAsync(token).ConfigureAwait(false);
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>
    /// Lo mismo en segundo plano y sin esperar: para el arranque de la app, donde la memoria
    /// no es un requisito para que el cliente vea su panel.
    /// </summary>
    public void PrepararEnSegundoPlano(CancellationToken token = default)
    {
        // Nothing awaits this task. Any exception is turned into a state sentence, so it cannot
        // surface as an unobserved task fault.
        _ = Task.Run(async () =>
        {
            try
            {
                await PrepararAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Anotar("La memoria semántica no pudo arrancar: " + ex.Message, false);
            }
        }, token);
    }

    /// <summary>
    /// Lo que hay que hacer después de cambiar un ajuste: apagar si ya no se
    /// permite, levantar si sí. Devuelve la frase de estado final para la
    /// ventana de Ajustes.
    /// </summary>
    public async Task<string> AplicarAjustesAsync(CancellationToken token = default)
    {
        if (!_ajustes.MemoriaActiva)
        {
            // Turning the memory off goes through ApagarAsync, which stops the container but keeps
            // the volume.
            return await ApagarAsync(token).ConfigureAwait(false);
        }
        await PrepararAsync(token).ConfigureAwait(false);
        return Estado;
    }

    /// <summary>Hay que llamarlo con el candado puesto, como hace <see cref="PrepararAsync"/>.</summary>
    private async Task<bool> LevantarAsync(CancellationToken token)
    {
        var modelo = Modelo;
        var ollama = Ollama();
        // The result has three states. null means Ollama did not answer, false means it answered
        // but lacks the model, and true means the model is there. Only false sets FaltaModelo.
        var conModelo = await ollama.TieneModeloAsync(modelo, token).ConfigureAwait(false);
        if (conModelo is null)
        {
            // The flag is cleared so that an Ollama outage is not shown as a missing model left
            // over from an earlier attempt.
            _faltaModelo = false;
            Anotar("Ollama no responde en " + ollama.Url + ". La memoria semántica lo necesita para convertir texto en vectores.",
                false);
            return false;
        }
        if (conModelo == false)
        {
            _faltaModelo = true;
            Anotar($"Falta el modelo de embeddings «{modelo}». Ejecuta una vez en una consola: {OrdenDescarga} — son {TamanoModelo}. Vigía no lo descarga solo.",
                false);
            return false;
        }
        _faltaModelo = false;

        var fallo = await AsegurarContenedorAsync(token).ConfigureAwait(false);
        if (fallo is not null)
        {
            Anotar(fallo, false);
            return false;
        }

        var qdrant = Qdrant();
        // Justo tras crearlo, Qdrant todavía no ha abierto su API: se espera un poco.
        Anotar("Esperando a que la base vectorial termine de arrancar…", false);
        if (!await EsperarAsync(qdrant, token).ConfigureAwait(false))
        {
            Anotar($"El contenedor «{NombreContenedor}» está en marcha pero la base vectorial " +
                $"no responde en 127.0.0.1:{qdrant.Puerto}.", false);
            return false;
        }

        // Una vectorización de prueba comprueba que el nombre señala a un modelo
        // de embeddings y, de paso, da la dimensión de los vectores para crear la colección.
        var probada = await ollama.VectorizarAsync(new[] { Sonda }, modelo, token).ConfigureAwait(false);
        var vectores = probada.Vectores;
        if (vectores is null || vectores.Count == 0 || vectores[0].Length == 0)
        {
            Anotar($"El modelo «{modelo}» no devolvió vectores: {probada.Fallo ?? "respuesta vacía"}. " +
                $"¿Seguro que es un modelo de embeddings y no de chat?",
                false);
            return false;
        }
        // The probe vector's length fixes the collection's size. For example, a model returning
        // 768 floats gives a 768-dimension collection.
        int dimension = vectores[0].Length;
        var coleccion = NombreColeccion(modelo);

        var existente = await qdrant.DimensionAsync(coleccion, token).ConfigureAwait(false);
        // A null result means the collection does not exist yet; AsegurarColeccionAsync creates it
        // below. Only an existing collection of a different size stops the start-up.
        if (existente is not null && existente != dimension)
        {
            // No se mezclan vectores de distinto tamaño en una colección.
            Anotar($"La colección «{coleccion}» se creó con vectores de {existente} dimensiones y " +
                $"«{modelo}» ahora produce de {dimension}. Hay que vaciar la memoria para volver a indexar.", false);
            return false;
        }

        var error = await qdrant.AsegurarColeccionAsync(coleccion, dimension, token).ConfigureAwait(false);
        if (error is not null)
        {
            Anotar("No se pudo preparar la colección de recuerdos: " + error, false);
            return false;
        }

        // The collection is set before availability rises in Anotar. Any caller that sees
        // Disponible true also sees a non-empty collection name.
        _coleccion = coleccion;
        // A failed count is shown as 0 recuerdos rather than blocking availability.
        var cuantos = await qdrant.ContarAsync(coleccion, token).ConfigureAwait(false) ?? 0;
        Volatile.Write(ref _recuerdos, cuantos);
        Anotar(TextoListo(cuantos), true);
        return true;
    }

    /// <summary>
    /// Qdrant escucha dentro del contenedor en el puerto de siempre (6333) y se
    /// publica en el del <i>host</i>, que es el de los ajustes: son dos números
    /// distintos <i>a posta</i>, para poder mover el de fuera sin tocar nada
    /// dentro del contenedor.
    /// </summary>
    /// <returns>
    /// <c>null</c> si ya hay (o se ha creado y arrancado) un contenedor
    /// publicando el puerto indicado; si no, la frase que lo explica.
    /// </returns>
    private async Task<string?> AsegurarContenedorAsync(CancellationToken token)
    {
        await _docker.RefrescarAsync(token).ConfigureAwait(false);
        if (!_docker.Disponible)
        {
            return "Docker no está disponible, y la memoria semántica necesita levantar un contenedor con la base vectorial. " +
                   "Arranca Docker Desktop e inténtalo otra vez.";
        }
        var existente = await _docker.PorNombreAsync(NombreContenedor, token).ConfigureAwait(false);
        if (existente is null)
        {
            if (!await _docker.ExisteImagenAsync(ImagenQdrant, token).ConfigureAwait(false))
            {
                // Sin la imagen en local, se descarga antes de crear el contenedor.
                Anotar($"Descargando la imagen de la base vectorial ({ImagenQdrant})…", false);
                var descarga = await _docker
                    .DescargarImagenAsync(ImagenQdrant, new Progress<string>(paso => Anotar($"Descargando {ImagenQdrant}: {paso}", false)), token)
                    .ConfigureAwait(false);
                if (!descarga.Ok)
                {
                    return "No se pudo descargar la imagen de la base vectorial: " + descarga.Mensaje;
                }
            }
            Anotar("Creando el contenedor de la base vectorial…", false);
            var volumen = await _docker.AsegurarVolumenAsync(NombreVolumen, Etiquetas, token).ConfigureAwait(false);
            if (!volumen.Ok)
            {
                return "No se pudo preparar el volumen «" + NombreVolumen + "»: " + volumen.Mensaje;
            }
            var creado = await _docker.CrearContenedorAsync(
                    NombreContenedor,
                    ImagenQdrant,
                    new[] { new DockerSampler.Publicacion(PuertoDentro, PuertoFuera, "tcp", "127.0.0.1") },
                    new[] { new DockerSampler.Montaje(NombreVolumen, RutaDatos) },
                    Etiquetas,
                    token)
                .ConfigureAwait(false);
            if (!creado.Ok)
            {
                return $"No se pudo crear el contenedor «{NombreContenedor}»: " + creado.Mensaje;
            }
            Anotar("Arrancando el contenedor de la base vectorial…", false);
            // A newly created container is started by the Id returned from creation, not by
            // looking its name up again.
            var arranque = await _docker.IniciarAsync(creado.Id, token).ConfigureAwait(false);
            return arranque.Ok
                ? null
                : $"El contenedor «{NombreContenedor}» se creó pero no arrancó: " + arranque.Mensaje;
        }

        if (!existente.Corriendo)
        {
            Anotar("Arrancando el contenedor de la base vectorial…", false);
            var arranque = await _docker.IniciarAsync(existente.Id, token).ConfigureAwait(false);
            if (!arranque.Ok)
            {
                return $"El contenedor «{NombreContenedor}» no arrancó: " + arranque.Mensaje;
            }
        }

        // Corriendo sí, pero publicando en otro puerto del que los ajustes indican: el que sobra es el contenedor, no el ajuste.
        var refrescado = await _docker.PorNombreAsync(NombreContenedor, token).ConfigureAwait(false);
        // The container is re-read after a possible start, so the port mappings come from the
        // running container. Without a mapping for PuertoDentro, publicado is null and the check
        // passes.
        var publicado = refrescado?.Puertos.FirstOrDefault(p => p.PuertoContenedor == PuertoDentro);
        if (publicado is not null && publicado.PuertoEquipo != PuertoFuera)
        {
            return $"El contenedor «{NombreContenedor}» publica el puerto {publicado.PuertoEquipo} " +
                $"y los ajustes esperan el {PuertoFuera}. Cambia el ajuste, o vacía la memoria " +
                "para que Vigía vuelva a crearlo.";
        }
        return null;
    }

    /// <summary>El puerto de los ajustes si está en rango; si no, el de siempre de Qdrant.</summary>
    private int PuertoFuera =>
        _ajustes.MemoriaPuerto > 0 && _ajustes.MemoriaPuerto < 65536
            ? _ajustes.MemoriaPuerto
            : PuertoDentro;

    /// <summary>Espera hasta 45 s a que Qdrant abra su API dentro del contenedor.</summary>
    private static async Task<bool> EsperarAsync(ClienteQdrant qdrant, CancellationToken token)
    {
        // The database is polled every 500 ms for up to 45 s, which is at most about 90 tries,
        // fewer if each RespondeAsync takes time. Cancellation ends the wait with false.
        var limite = TimeSpan.FromSeconds(45);
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        while (reloj.Elapsed < limite && !token.IsCancellationRequested)
        {
            if (await qdrant.RespondeAsync(token).ConfigureAwait(false))
            {
                return true;
            }
            try
            {
                await Task.Delay(500, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return false;
    }

    /// <inheritdoc />
    /// <summary>
    /// Pide los vectores a Ollama por lotes y los mete en Qdrant con ids
    /// derivados del contenido: dos apuntes iguales no duplican nada. Si algo
    /// falla a mitad, lo ya escrito se queda.
    /// </summary>
    public async Task<int> IndexarAsync(IEnumerable<Apunte> apuntes, CancellationToken token = default)
    {
        // The input is enumerated only once, here. Invalid notes are dropped before anything else
        // happens.
        List<Apunte> validos = apuntes.Where(a => a.Valido).ToList();
        if (validos.Count == 0)
        {
            return 0;
        }
        // PrepararAsync returns at once while the memory is ready for the model and port in
        // Ajustes, and prepares it again when they changed. If it fails, nothing is indexed and 0
        // is returned.
        if (!await PrepararAsync(token).ConfigureAwait(false))
        {
            return 0;
        }
        // The clients, the model and the collection are taken once, as a snapshot. Ollama() or
        // Qdrant() may swap the fields on another thread, but this call keeps using the same pair
        // throughout. A collection made for another model than the snapshot's gets nothing.
        var ollama = Volatile.Read(ref _ollama);
        var qdrant = Volatile.Read(ref _qdrant);
        var modelo = Modelo;
        var coleccion = _coleccion;
        if (ollama is null || qdrant is null || coleccion != NombreColeccion(modelo))
        {
            return 0;
        }

        // Una sola indexación a la vez.
        try
        {
            // This semaphore is separate from _candado, so indexing never blocks ApagarAsync or
            // PrepararAsync for a whole run; it takes _candado only to write its state. If the
            // token is cancelled while waiting, the method returns 0 and writes nothing.
            await _candadoIndexado.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        try
        {
            // La identidad (no el índice de la lista) manda: el mismo recuerdo repetido se indexa una sola vez.
            var unicos = new Dictionary<string, Apunte>(StringComparer.Ordinal);
            foreach (var apunte in validos)
            {
                // Keyed by content identity, so the last equal Apunte overwrites earlier ones.
                // Five identical notes become one entry and one point.
                unicos[Identidad(apunte)] = apunte;
            }
            var pendientes = unicos.ToList();
            // The run's status is written under the shared lock and only while this collection is
            // still the memory's, so a shutdown or an emptying meanwhile is not undone.
            async Task AnotarSiSigueAsync(Action anotar)
            {
                await _candado.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (_coleccion == coleccion)
                    {
                        anotar();
                    }
                }
                finally
                {
                    _candado.Release();
                }
            }
            var hechos = 0;
            string? fallo = null;
            // Steps of Lote through the de-duplicated list. For example, 70 notes go out as
            // batches of 32, 32 and 6, and the last GetRange is trimmed by Math.Min.
            for (int i = 0; i < pendientes.Count; i += Lote)
            {
                var trozo = pendientes.GetRange(i, Math.Min(Lote, pendientes.Count - i));
                // The status is written with disponible true, so searches keep working while
                // indexing runs.
                await AnotarSiSigueAsync(() => Anotar($"Indexando {i + trozo.Count} de {pendientes.Count} recuerdos…", true))
                    .ConfigureAwait(false);
                var respuesta = await ollama.VectorizarAsync(trozo.Select(p => p.Value.Texto).ToList(), modelo, token)
                    .ConfigureAwait(false);
                // Qdrant pairs each vector with its note by position, so a batch whose vector
                // count differs from its note count is never written. Batches already sent stay in
                // Qdrant, and hechos counts only those.
                if (respuesta.Vectores is not { Count: var vectoresLote } || vectoresLote != trozo.Count)
                {
                    fallo = respuesta.Fallo ?? "Ollama devolvió un lote de vectores incompleto.";
                    break;
                }
                var puntos = trozo
                    .Select((par, j) => new Punto(par.Key, respuesta.Vectores[j], par.Value))
                    .ToList();
                var metido = await qdrant.IndexarAsync(coleccion, puntos, token).ConfigureAwait(false);
                if (metido is not null)
                {
                    fallo = metido;
                    break;
                }
                hechos += puntos.Count;
            }

            var total = await qdrant.ContarAsync(coleccion, token).ConfigureAwait(false);
            // When Qdrant gives no count, the old figure plus hechos is only an estimate. Ids that
            // already existed are upserted, not added, so they get counted twice in that estimate.
            var cuantos = total ?? Volatile.Read(ref _recuerdos) + hechos;
            await AnotarSiSigueAsync(() =>
            {
                Volatile.Write(ref _recuerdos, cuantos);
                Anotar(fallo is null
                        ? TextoListo(cuantos)
                        : $"El indexado se quedó a medias tras {hechos} de {pendientes.Count}: {fallo}",
                    true);
            }).ConfigureAwait(false);
            return hechos;
        }
        finally
        {
            _candadoIndexado.Release();
        }
    }

    /// <summary>
    /// UUID por contenido: un sha256 truncado a 128 bits en forma de UUID,
    /// que se usa como id de punto. Mismo contenido, mismo id: no hace falta
    /// nada más para evitar los duplicados.
    /// </summary>
    private static string Identidad(Apunte apunte)
    {
        // The "\0" separators keep the fields apart. Without them, Origen "ab" with Clave "c"
        // would hash the same as Origen "a" with Clave "bc".
        var entrada = apunte.Origen + "\0" + apunte.Clave + "\0" + apunte.Texto;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(entrada));
        // The Guid constructor reads its first eight bytes as little-endian fields, so the text is
        // not the first 32 hex digits of the hash in order. It is still deterministic, and that is
        // all the point id needs: the same input always gives the same id.
        return new Guid(hash.AsSpan(0, 16).ToArray()).ToString("D");
    }

    /// <inheritdoc />
    /// <summary>
    /// Los <paramref name="cuantos"/> más parecidos a la consulta (entre 1 y
    /// 50), con la puntuación acotada a 0–1. Si algo falla, no hay recuerdos.
    /// </summary>
    public async Task<IReadOnlyList<Recuerdo>> BuscarAsync(string consulta, int cuantos, CancellationToken token)
    {
        if (!_disponible || string.IsNullOrWhiteSpace(consulta))
        {
            return Array.Empty<Recuerdo>();
        }
        var ollama = Volatile.Read(ref _ollama);
        var qdrant = Volatile.Read(ref _qdrant);
        var modelo = Modelo;
        var coleccion = _coleccion;
        // A collection made for another model (the setting changed and is not applied yet) is not
        // searched: the query's vector would not match its vectors.
        if (ollama is null || qdrant is null || coleccion != NombreColeccion(modelo))
        {
            return Array.Empty<Recuerdo>();
        }
        try
        {
            var respuesta = await ollama.VectorizarAsync(new[] { consulta }, modelo, token).ConfigureAwait(false);
            if (respuesta.Vectores is not { Count: > 0 } vectores)
            {
                return Array.Empty<Recuerdo>();
            }
            // The requested count is clamped to 1–50. For example, 0 becomes 1 and 200 becomes 50.
            var aciertos = await qdrant.BuscarAsync(coleccion, vectores[0], Math.Clamp(cuantos, 1, 50), token)
                .ConfigureAwait(false);
            if (aciertos is null)
            {
                return Array.Empty<Recuerdo>();
            }
            return aciertos
                .Select(a => new Recuerdo(a.Texto, a.Origen, a.Cuando, Math.Clamp(a.Puntuacion, 0.0, 1.0)))
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       or System.Text.Json.JsonException or ObjectDisposedException
                                       or InvalidOperationException or OperationCanceledException)
        {
            // Una búsqueda que falla no importa: el llamador sigue sin memoria.
            return Array.Empty<Recuerdo>();
        }
    }

    /// <summary>
    /// Desactiva la memoria y para el contenedor, con el candado puesto para
    /// no pisar una preparación en marcha. El volumen con el índice se conserva.
    /// </summary>
    public async Task<string> ApagarAsync(CancellationToken token = default)
    {
        try
        {
            await _candado.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return "No se pudo apagar la memoria: la operación se canceló.";
        }
        try
        {
            Anotar(ApagadaTexto, false);
            // Emptying the collection name makes IndexarAsync and BuscarAsync return nothing, even
            // for a call that read the old clients.
            _coleccion = "";
            // This uses Docker's last refreshed availability; no new check is made here.
            if (!_docker.Disponible)
            {
                return $"Memoria desactivada. Docker no responde, así que el contenedor «{NombreContenedor}» " +
                    "no se pudo parar; se parará solo con Docker.";
            }
            var contenedor = await _docker.PorNombreAsync(NombreContenedor, token).ConfigureAwait(false);
            if (contenedor is null)
            {
                return "Memoria desactivada. No había ningún contenedor que parar.";
            }
            if (!contenedor.Corriendo)
            {
                return $"Memoria desactivada. El contenedor «{NombreContenedor}» ya estaba parado.";
            }
            var resultado = await _docker.PararAsync(contenedor.Id, token).ConfigureAwait(false);
            return resultado.Ok
                ? $"Memoria desactivada y contenedor «{NombreContenedor}» parado. " +
                    $"El índice se conserva en el volumen «{NombreVolumen}»."
                : "Memoria desactivada, pero el contenedor no se pudo parar: " + resultado.Mensaje;
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>
    /// Para el botón «borrar todos mis recuerdos»: elimina el contenedor y el
    /// volumen con el índice. No toca la imagen, que se borra aparte desde la
    /// sección de Docker, ni cambia el ajuste de activación.
    /// </summary>
    public async Task<string> BorrarTodoAsync(CancellationToken token = default)
    {
        try
        {
            await _candado.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return "No se pudo vaciar la memoria: la operación se canceló.";
        }
        try
        {
            Anotar(ApagadaTexto, false);
            _coleccion = "";
            // The counter is reset before Docker is touched, so the figure reads 0 even if the
            // deletion below fails.
            Volatile.Write(ref _recuerdos, 0);
            if (!_docker.Disponible)
            {
                return "Docker no responde, así que no se pudo borrar nada. " +
                       "Arranca Docker Desktop e inténtalo otra vez.";
            }
            var partes = new List<string>();
            var contenedor = await _docker.PorNombreAsync(NombreContenedor, token).ConfigureAwait(false);
            // Forzado en vez de parar antes: si sigue corriendo, Docker lo para y lo quita.
            if (contenedor is not null)
            {
                // Removal is forced (true), so a running container is stopped and removed in one
                // step.
                var quitado = await _docker.EliminarContenedorAsync(contenedor.Id, true, false, token).ConfigureAwait(false);
                partes.Add(quitado.Ok
                    ? $"contenedor «{NombreContenedor}» eliminado"
                    : "el contenedor no se pudo eliminar (" + quitado.Mensaje + ")");
            }
            else
            {
                // Mejor decirlo que dejar creer al cliente que se hizo algo.
                partes.Add("no había contenedor");
            }
            // The volume goes after the container, because Docker will not remove a volume that a
            // container still mounts.
            var volumen = await _docker.EliminarVolumenAsync(NombreVolumen, false, token).ConfigureAwait(false);
            partes.Add(volumen.Ok
                ? $"volumen «{NombreVolumen}» eliminado"
                : "el volumen no se pudo eliminar (" + volumen.Mensaje + ")");
            return "Memoria vaciada: " + string.Join("; ", partes) + ". " +
                   "La imagen " + ImagenQdrant + " sigue descargada; se borra desde la sección de Docker.";
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>
    /// Pide a Ollama que descargue el modelo de embeddings elegido, lo mismo
    /// que la orden por consola que el estado propone, y si lo consigue vuelve
    /// a preparar la memoria.
    /// </summary>
    public async Task<string> DescargarModeloAsync(CancellationToken token = default)
    {
        var modelo = Modelo;
        // Availability is lowered while the model downloads.
        Anotar($"Descargando el modelo de embeddings «{modelo}» ({TamanoModelo})…", disponible: false);
        var (ok, mensaje) = await Ollama().DescargarModeloAsync(modelo, token).ConfigureAwait(false);
        if (!ok)
        {
            Anotar("No se pudo descargar «" + modelo + "»: " + mensaje, disponible: false);
            return mensaje;
        }
        _faltaModelo = false;
        // The result of this preparation is not returned; the caller gets Ollama's download
        // message, and the outcome shows up in Estado.
        await PrepararAsync(token).ConfigureAwait(false);
        return mensaje;
    }

    /// <summary>
    /// Cambia la frase de estado y la disponibilidad juntas.
    /// </summary>
    private void Anotar(string estado, bool disponible)
    {
        // Al dejar de estar disponible, se baja primero, para que nadie busque contra lo que no hay.
        if (!disponible)
        {
            // Availability drops before the text changes, so a reader never sees Disponible true
            // alongside a failure sentence.
            _disponible = false;
        }
        _estado = estado;
        // La disponibilidad sube al final, ya con la frase nueva escrita.
        if (disponible)
        {
            // Availability rises only after the new text is written.
            _disponible = true;
        }
    }

    /// <summary>
    /// The 0 and 1 cases are separate so the sentence reads naturally for none and for one.
    /// </summary>
    private static string TextoListo(int cuantos) => cuantos switch
    {
        0 => "Memoria lista, todavía sin recuerdos: aparecerán según Vigía vaya viendo cosas.",
        1 => "Memoria lista, con 1 recuerdo.",
        _ => $"Memoria lista, con {cuantos} recuerdos.",
    };

    /// <summary>
    /// Colección de Qdrant derivada del modelo (<c>vigia_nomic_embed_text</c>):
    /// los vectores de cada modelo no tienen nada que ver entre sí, así que
    /// cada modelo guarda su índice aparte. Solo se usan letras y dígitos en
    /// minúscula y guiones bajos.
    /// </summary>
    private static string NombreColeccion(string modelo)
    {
        // The capacity is the model name's length plus the 6 characters of "vigia_".
        var limpio = new StringBuilder("vigia_", modelo.Length + 6);
        foreach (var letra in modelo)
        {
            // Anything that is not an ASCII letter or digit becomes '_'. For example,
            // "nomic-embed-text:v1.5" becomes vigia_nomic_embed_text_v1_5. "a-b" and "a.b" map to
            // the same collection.
            limpio.Append(char.IsAsciiLetterOrDigit(letra) ? char.ToLowerInvariant(letra) : '_');
        }
        return limpio.ToString();
    }

    /// <summary>
    /// Tamaño del modelo de embeddings mirando el nombre, sin bajar nada: la
    /// tablita cubre unos pocos modelos conocidos; para el resto se da una
    /// frase genérica.
    /// </summary>
    private static string TamanoAproximado(string modelo)
    {
        // The tag after ':' is ignored, so "nomic-embed-text:latest" and "nomic-embed-text" give
        // the same size text. Matching ignores case.
        var nombre = modelo.Split(':')[0].Trim().ToLowerInvariant();
        return nombre switch
        {
            "nomic-embed-text" => "unos 274 MB",
            "mxbai-embed-large" => "unos 670 MB",
            "all-minilm" => "unos 46 MB",
            "snowflake-arctic-embed" => "unos 670 MB",
            "bge-m3" => "algo más de 1 GB",
            _ => "un tamaño que Vigía no conoce, normalmente cientos de MB",
        };
    }

    private ClienteEmbeddings Ollama()
    {
        // A blank chat URL falls back to the local Ollama default. Embeddings use the same server
        // as chat.
        var url = string.IsNullOrWhiteSpace(_ajustes.ChatOllamaUrl)
            ? "http://127.0.0.1:11434"
            : _ajustes.ChatOllamaUrl.Trim();
        var actual = Volatile.Read(ref _ollama);
        // The client is reused while the URL is unchanged. A changed setting gets a new client on
        // the next call.
        if (actual is not null && actual.Url == url)
        {
            return actual;
        }
        var nuevo = new ClienteEmbeddings(url);
        Volatile.Write(ref _ollama, nuevo);
        return nuevo;
    }

    private ClienteQdrant Qdrant()
    {
        var puerto = PuertoFuera;
        var actual = Volatile.Read(ref _qdrant);
        // A new Qdrant client is built whenever the host port from the settings changes.
        if (actual is not null && actual.Puerto == puerto)
        {
            return actual;
        }
        var nuevo = new ClienteQdrant(puerto);
        Volatile.Write(ref _qdrant, nuevo);
        return nuevo;
    }

    public void Dispose()
    {
        // The HTTP clients are disposed before the semaphores. A client replaced earlier by
        // Ollama() or Qdrant() is not disposed here.
        _qdrant?.Dispose();
        _ollama?.Dispose();
        _candado.Dispose();
        _candadoIndexado.Dispose();
    }

}
