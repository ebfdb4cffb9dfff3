using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Actualizacion;

// Vigía se actualiza solo: manifiesto firmado, instalador MSI descargado con
// progreso, verificado y lanzado con msiexec.
public sealed class ServicioActualizacion : IDisposable
{
    // Tamaños que caben holgados y que cortan de raíz por encima.
    private const int MaxBytesManifiesto = 64 * 1024;
    /// <summary>
    /// 400 MiB is the upper bound a manifest may declare; Evaluar rejects any TamanoBytes above it,
    /// and the download then stops as soon as the received bytes pass the declared size.
    /// </summary>
    private const long MaxBytesInstalador = 400L * 1024 * 1024;
    private const int MaxBytesCatalogo = 512 * 1024;
    // Objeto hermano del manifiesto, bajo el canal configurado.
    private const string ObjetoCatalogo = "catalogo-seguridad.json";

    // El manifiesto y el catálogo son pequeños; el instalador merece margen.
    private static readonly TimeSpan PlazoManifiesto = TimeSpan.FromSeconds(15);
    /// <summary>
    /// This is one deadline for the whole installer transfer, headers included, not a gap between
    /// reads. At 10 minutes, a 400 MiB file needs roughly 0.67 MiB/s on average to finish.
    /// </summary>
    private static readonly TimeSpan PlazoInstalador = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PlazoCatalogo = TimeSpan.FromSeconds(15);

    // Pausa mínima entre descargas del catálogo, para no martillear el canal.
    private static readonly TimeSpan MinimoEntreCatalogos = TimeSpan.FromHours(1);

    // Cabecera OLE2 de los Compound Files, que todo .msi lleva delante. No basta con
    // mirar la extensión.
    private static readonly byte[] CabeceraMsi =
        [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Case-insensitive matching lets the JSON use camelCase or PascalCase for the same fields; the
    /// catalogue uses its own options instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly Settings _ajustes;

    // El estado lo publican varios hilos y lo leen varios. Se guarda con `_candado`.
    private EstadoActualizacion _estado;
    /// <summary>
    /// This is set only by Evaluar once a newer version passes every check, and cleared when the
    /// channel reports up to date. InstalarAsync refuses to run while it is null.
    /// </summary>
    private Manifiesto? _pendiente;

    // Solo un catálogo en marcha a la vez, y pausa entre pedidos para no martillear.
    private int _catalogoEnMarcha;
    /// <summary>
    /// One lock guards both _estado and _ultimoCatalogo.
    /// </summary>
    private readonly object _candado = new();
    private DateTimeOffset _ultimoCatalogo = DateTimeOffset.MinValue;

    public ServicioActualizacion(Settings ajustes)
    {
        _ajustes = ajustes;

        // Cada descarga lleva su propio plazo, así que el cliente no pone ninguno.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // VersionActual is read here, before _estado exists, so the User-Agent and the initial
        // state carry the same version.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Vigia/" + VersionActual);

        _estado = EstadoActualizacion.Inicial(VersionActual, CanalConfigurado);
    }

    // La versión de este ejecutable se lee del propio ensamblado.
    public static string VersionActual =>
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "0.0.0";

    // El canal es un ajuste normal; se consulta en el momento en vez de cachearlo al
    // arrancar, para que un cambio en los ajustes valga sin reiniciar nada.
    private string CanalConfigurado => (_ajustes.CanalActualizaciones ?? "").Trim();

    public EstadoActualizacion Estado
    {
        get
        {
            // The channel is reattached on every read, so a settings change shows up even in a
            // state published before it.
            lock (_candado)
                return _estado with { Canal = CanalConfigurado };
        }
    }

    public event Action<EstadoActualizacion>? Cambio;

    private void Publicar(EstadoActualizacion nuevo)
    {
        lock (_candado)
            _estado = nuevo;
        // Subscriber exceptions are swallowed so that a failing UI handler cannot abort a download
        // or an install. The event is raised outside the lock, so a handler may read Estado
        // without deadlocking.
        try { Cambio?.Invoke(nuevo with { Canal = CanalConfigurado }); } catch { }
    }

    // ---- COMPROBAR ----

    public async Task<EstadoActualizacion> ComprobarAsync(CancellationToken token = default)
    {
        var estado = await ComprobarCanalAsync(token);
        // The catalogue runs only after the channel check and never changes its result; only
        // cancellation escapes.
        try { await SincronizarCatalogoAsync(token); }
        catch (OperationCanceledException) { throw; }
        catch { /* el canal de actualizaciones ya ha hablado; falte o no el catálogo */ }
        return estado;
    }

    private async Task<EstadoActualizacion> ComprobarCanalAsync(CancellationToken token)
    {
        // Without an embedded key nothing could be verified, so the check stops here instead of
        // downloading unverifiable data.
        if (!VerificadorFirma.HayClave)
        {
            Publicar(Estado with
            {
                Estado = EstadoCanal.SinConfigurar,
                Detalle = "Este ejecutable se compilo sin clave publica, asi que no puede verificar ninguna actualizacion.",
            });
            return Estado;
        }

        var canal = CanalConfigurado;
        if (canal.Length == 0)
        {
            Publicar(Estado with
            {
                Estado = EstadoCanal.SinConfigurar,
                Detalle = "No hay canal de actualizaciones configurado.",
            });
            return Estado;
        }

        // Only absolute https URLs, or http to loopback, are accepted; a relative or malformed
        // setting ends in Error.
        if (!Uri.TryCreate(canal, UriKind.Absolute, out var uri) || !EsOrigenAceptable(uri))
            return Fallar("El canal tiene que ser una direccion https completa.");

        try
        {
            var texto = await DescargarTextoAsync(uri, MaxBytesManifiesto, PlazoManifiesto, token);
            // The envelope is only a carrier; nothing inside Contenido is trusted until the
            // signature check below passes.
            var sobre = JsonSerializer.Deserialize<Sobre>(texto, Json);
            if (sobre is null || string.IsNullOrWhiteSpace(sobre.Contenido))
                return Fallar("El canal respondio algo que no es un manifiesto.");

            // Se verifica lo que ha llegado, byte a byte, antes de leer ni un solo campo.
            if (!VerificadorFirma.EsAutentico(sobre.Contenido, sobre.Firma))
                return Fallar(
                    "La firma del manifiesto no es valida. No se ha descargado nada. " +
                    "Comprueba que se publico con la clave correcta (huella " + VerificadorFirma.HuellaClave() + ").");

            // Se deserializa el mismo texto que se ha verificado.
            var manifiesto = JsonSerializer.Deserialize<Manifiesto>(sobre.Contenido, Json);
            if (manifiesto is null)
                return Fallar("El manifiesto firmado no se pudo leer.");

            // Errors raised past this point are all turned into an Error state, apart from
            // cancellation, which propagates.
            return Evaluar(manifiesto);
        }
        catch (OperationCanceledException)
        {
            // A caller's cancellation is rethrown, while a timeout arrives as TimeoutException and
            // is shown as an error.
            throw;
        }
        catch (TimeoutException e)
        {
            return Fallar(e.Message);
        }
        catch (HttpRequestException e)
        {
            return Fallar("No se pudo contactar con el canal: " + e.Message);
        }
        catch (Exception e)
        {
            return Fallar("Fallo al comprobar actualizaciones: " + e.Message);
        }
    }

    private EstadoActualizacion Evaluar(Manifiesto m)
    {
        // The installed version is formatted as Major.Minor.Build, so "1.2.3" compares against a
        // manifest's "1.2.4" as a three-part Version. An unparsable manifest version fails before
        // anything else is read.
        if (!Version.TryParse(m.Version, out var disponible) ||
            !Version.TryParse(VersionActual, out var instalada))
            return Fallar("El manifiesto declara una version ilegible: '" + m.Version + "'.");

        // Con la misma versión o una anterior no hay nada que instalar.
        if (disponible <= instalada)
        {
            // Clearing the pending manifest keeps InstalarAsync from installing an offer that was
            // withdrawn or has since been installed.
            _pendiente = null;
            Publicar(Estado with
            {
                Estado = EstadoCanal.AlDia,
                VersionDisponible = null,
                Detalle = null,
                Notas = [],
                UltimaComprobacion = DateTimeOffset.Now,
                ProgresoPct = 0,
            });
            return Estado;
        }

        // The same origin rule as the channel applies to the installer URL, even though the
        // manifest is signed.
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var url) || !EsOrigenAceptable(url))
            return Fallar("El manifiesto apunta a una descarga que no es https.");

        if (m.TamanoBytes <= 0 || m.TamanoBytes > MaxBytesInstalador)
            return Fallar($"El manifiesto declara un tamano fuera de rango: {m.TamanoBytes} bytes.");

        // Only the length is checked here; 64 hex characters are 32 bytes of SHA-256. The
        // comparison later ignores letter case.
        if (string.IsNullOrWhiteSpace(m.Sha256) || m.Sha256.Length != 64)
            return Fallar("El manifiesto no trae un SHA-256 valido.");

        _pendiente = m;
        Publicar(Estado with
        {
            Estado = EstadoCanal.Disponible,
            VersionDisponible = m.Version,
            Detalle = null,
            Notas = m.Notas ?? [],
            UltimaComprobacion = DateTimeOffset.Now,
            ProgresoPct = 0,
        });
        return Estado;
    }

    // Todo tiene que bajar por https; se admite http solo hacia loopback, para poder
    // probar contra un servidor local.
    private static bool EsOrigenAceptable(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps ||
        (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback ||
         uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)));

    // ---- CATÁLOGO DE VULNERABILIDADES ----
    //
    // El catálogo va firmado igual que el manifiesto y se publica como objeto hermano
    // del manifiesto bajo el mismo canal. Los fallos se registran en el catálogo en vez
    // de propagarse; solo la cancelación llega al llamador.
    public async Task SincronizarCatalogoAsync(CancellationToken token = default)
    {
        // Sin clave no hay firma verificable; o sea, nada que descargar.
        if (!VerificadorFirma.HayClave) return;

        // A null URL means no usable channel, so the catalogue is skipped quietly.
        var url = UrlCatalogo(CanalConfigurado);
        if (url is null) return;
        // Claims the single slot atomically; a concurrent caller returns at once instead of
        // waiting.
        if (Interlocked.CompareExchange(ref _catalogoEnMarcha, 1, 0) != 0) return;
        try
        {
            // Se reserva el hueco antes de pedir: si falla, no toca reintentar en bucle.
            lock (_candado)
            {
                // The timestamp is taken before the request, so a failed download still waits a
                // full hour before it is retried.
                if (DateTimeOffset.UtcNow - _ultimoCatalogo < MinimoEntreCatalogos) return;
                _ultimoCatalogo = DateTimeOffset.UtcNow;
            }

            await TraerCatalogoAsync(url, token);
        }
        finally
        {
            // The slot is always released, including after an early return or an exception.
            Interlocked.Exchange(ref _catalogoEnMarcha, 0);
        }
    }

    private async Task TraerCatalogoAsync(Uri url, CancellationToken token)
    {
        try
        {
            var texto = await DescargarTextoAsync(url, MaxBytesCatalogo, PlazoCatalogo, token);
            var sobre = JsonSerializer.Deserialize<Sobre>(texto, Json);
            if (sobre is null || string.IsNullOrWhiteSpace(sobre.Contenido))
            { CatalogoVulnerabilidades.RegistrarDescarga("El objeto no trae el sobre de firma esperado."); return; }

            // A rejected signature leaves the stored catalogue untouched; only the reason is
            // recorded.
            if (!VerificadorFirma.EsAutentico(sobre.Contenido, sobre.Firma))
            { CatalogoVulnerabilidades.RegistrarDescarga(
                $"La firma no es válida (clave {VerificadorFirma.HuellaClave()}); se conserva el catálogo anterior."); return; }

            var catalogo = JsonSerializer.Deserialize<CatalogoJson>(
                sobre.Contenido, CatalogoVulnerabilidades.OpcionesCatalogo);
            if (catalogo is null) { CatalogoVulnerabilidades.RegistrarDescarga("El contenido firmado no se pudo leer."); return; }

            // A catalogue that parses but fails diagnosis is treated like an invalid one and is
            // not saved.
            var aviso = CatalogoVulnerabilidades.DiagnosticarCarga(catalogo);
            if (aviso is not null) { CatalogoVulnerabilidades.RegistrarDescarga(aviso); return; }

            // The envelope is stored exactly as received, so it can be verified again from
            // disk.
            Guardar(texto, catalogo);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // El catálogo anterior sigue en uso; la razón queda registrada.
            CatalogoVulnerabilidades.RegistrarDescarga(e.Message);
        }
    }

    // Se guarda el sobre tal cual. Si no ha cambiado no se reescribe; si ha cambiado,
    // se escribe un fichero hermano y se sustituye de un tirón.
    private static void Guardar(string sobreJson, CatalogoJson catalogo)
    {
        var destino = Path.Combine(SettingsStore.DataDirectory, ObjetoCatalogo);
        try
        {
            Directory.CreateDirectory(SettingsStore.DataDirectory);

            // Identical content is neither rewritten nor touched; the successful download is still
            // recorded by passing null.
            if (File.Exists(destino) && File.ReadAllText(destino) == sobreJson)
            { CatalogoVulnerabilidades.RegistrarDescarga(null); return; }

            var temporal = destino + ".nuevo";
            // UTF-8 without a BOM, so the bytes on disk match the ones that were signed.
            File.WriteAllText(temporal, sobreJson, new System.Text.UTF8Encoding(false));
            // Moving over the destination replaces the file in one step, so a reader never sees a
            // half-written catalogue.
            File.Move(temporal, destino, overwrite: true);
            CatalogoVulnerabilidades.RegistrarDescarga(null);
        }
        catch (Exception e)
        {
            CatalogoVulnerabilidades.RegistrarDescarga(
                $"Se descargó un catálogo de vulnerabilidades válido " +
                $"({catalogo.Actualizado.ToLocalTime():d MMM yyyy}) pero no se pudo guardar " +
                $"({e.Message}). Se sigue con el catálogo anterior.");
        }
    }

    // El catálogo es hermano del manifiesto: mismo camino, otro nombre de objeto.
    internal static Uri? UrlCatalogo(string canal)
    {
        if (canal.Length == 0) return null;
        if (!Uri.TryCreate(canal, UriKind.Absolute, out var uri) || !EsOrigenAceptable(uri))
            return null;

        var camino = uri.AbsolutePath;
        var barra = camino.LastIndexOf('/');
        if (barra < 0) return null;

        try
        {
            // Query and fragment are dropped so that the manifest's parameters do not leak into
            // the catalogue request.
            return new UriBuilder(uri)
            {
                Path = camino.Substring(0, barra + 1) + ObjetoCatalogo,
                Query = string.Empty,
                Fragment = string.Empty,
            }.Uri;
        }
        catch { return null; }
    }

    // ---- INSTALAR ----

    public async Task<(bool Ok, string Detalle)> InstalarAsync(CancellationToken token = default)
    {
        // Taking a local copy means that a concurrent check clearing _pendiente does not affect
        // this install.
        var m = _pendiente;
        if (m is null)
            return (false, "No hay ninguna actualizacion comprobada que instalar.");

        // El instalador se descarga a la carpeta de datos del programa.
        var carpeta = Path.Combine(SettingsStore.DataDirectory, "descargas");
        // The file name comes from the signed version, so each version has its own file.
        var destino = Path.Combine(carpeta, "Vigia-" + m.Version + ".msi");
        FileStream? bloqueo = null;

        try
        {
            Directory.CreateDirectory(carpeta);
            // Every other .msi in the folder is removed before the download; the target itself is
            // overwritten by FileMode.Create.
            LimpiarDescargasViejas(carpeta, destino);

            Publicar(Estado with
            {
                Estado = EstadoCanal.Descargando,
                ProgresoPct = 0,
                DescargadosBytes = 0,
                TotalBytes = m.TamanoBytes,
                VelocidadMbs = 0,
                Detalle = null,
            });

            // The manifest URL already passed EsOrigenAceptable in Evaluar, so it is parsed again
            // without re-checking.
            await DescargarArchivoAsync(new Uri(m.Url), destino, m.TamanoBytes, token);

            // El archivo queda abierto con `FileShare.Read` desde la comprobación hasta
            // el lanzamiento, para que nadie pueda cambiarlo entre medias.
            bloqueo = AbrirBloqueado(destino);
            // The hash is read through the same locked stream that msiexec will later open by
            // path, so what is launched is what was hashed.
            var sha = await Sha256DeFlujoAsync(bloqueo, token);
            if (!sha.Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The handle must be closed before TryBorrar, or the delete fails on the file's
                // own lock.
                bloqueo.Dispose();
                bloqueo = null;
                TryBorrar(destino);
                return FallarInstalacion("El instalador descargado no coincide con el SHA-256 del manifiesto. Se ha borrado.");
            }

            // Un MSI empieza siempre por la cabecera OLE2 de los Compound Files.
            if (!EsMsi(bloqueo))
            {
                bloqueo.Dispose();
                bloqueo = null;
                TryBorrar(destino);
                return FallarInstalacion("El archivo descargado no es un instalador MSI. Se ha borrado.");
            }

            // The state is Instalando only after both hash and header have matched.
            Publicar(Estado with { Estado = EstadoCanal.Instalando, ProgresoPct = 100 });

            var (iniciado, detalle) = Lanzar(destino, m.Version, bloqueo);
            // On success, ownership of the stream passes to VigilarInstalacionAsync; nulling it
            // stops finally from releasing the lock early.
            if (iniciado) bloqueo = null; // lo suelta VigilarInstalacionAsync al terminar msiexec

            return (iniciado, detalle);
        }
        catch (OperationCanceledException)
        {
            bloqueo?.Dispose();
            bloqueo = null;
            TryBorrar(destino);
            return FallarInstalacion("Descarga cancelada.");
        }
        catch (Exception e)
        {
            bloqueo?.Dispose();
            bloqueo = null;
            TryBorrar(destino);
            return FallarInstalacion("No se pudo instalar la actualizacion: " + e.Message);
        }
        finally
        {
            // En la rama de éxito el flujo es nulo: el candado se suelta cuando
            // termina el instalador (`VigilarInstalacionAsync`).
            bloqueo?.Dispose();
        }
    }

    private (bool Ok, string Detalle) Lanzar(string msi, string version, FileStream bloqueo)
    {
        try
        {
            // The path is wrapped in quotes because the data folder may contain spaces.
            // REINSTALLMODE=amus forces the files to be rewritten over the existing install.
            var proceso = Process.Start(new ProcessStartInfo("msiexec.exe")
            {
                Arguments = "/i \"" + msi + "\" /qb REINSTALLMODE=amus",

                // `runas` pide elevación; solo funciona con `UseShellExecute = true`.
                UseShellExecute = true,
                Verb = "runas",
            });

            if (proceso is null)
                return FallarInstalacion("Windows no pudo iniciar msiexec.");

            // The relaunch is scheduled before this process may be closed by the installer.
            ProgramarRelanzamiento(proceso.Id);
            // This call is deliberately not awaited; it owns both the process and the lock from
            // here on.
            VigilarInstalacionAsync(proceso, bloqueo);

            return (true, "Instalando la version " + version + ". Vigía se cerrara y volvera a abrirse solo.");
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Cancelar el consentimiento no es un fallo del instalador: la versión sigue
            // ahí y se puede reintentar cuando se quiera.
            Publicar(Estado with { Estado = EstadoCanal.Disponible, ProgresoPct = 0, Detalle = null });
            // Win32 error 1223 is the user declining the elevation prompt.
            return (false, "Se cancelo la solicitud de permisos. La actualizacion sigue disponible.");
        }
        catch (Exception e)
        {
            return FallarInstalacion("No se pudo iniciar el instalador: " + e.Message);
        }
    }

    // Espera a que termine msiexec, suelta el candado del MSI y publica el resultado.
    private async Task VigilarInstalacionAsync(Process msiexec, FileStream bloqueo)
    {
        try
        {
            // The process handle and the file lock are released together, only once msiexec exits.
            using var _ = msiexec;
            using var __ = bloqueo;

            await msiexec.WaitForExitAsync();

            switch (msiexec.ExitCode)
            {
                // On success nothing is published; this process is expected to be replaced by the
                // relaunched one.
                case 0 or 3010 or 1641:
                    return; // éxito, `3010` a la espera de un reinicio y `1641` ya reiniciando
                // Exit code 1602 is the user cancelling inside msiexec, so the offer is kept.
                case 1602:
                    Publicar(Estado with
                    {
                        Estado = EstadoCanal.Disponible,
                        ProgresoPct = 0,
                        Detalle = "Se canceló la instalación. La actualización sigue disponible.",
                    });
                    return;
                default:
                    Publicar(Estado with
                    {
                        Estado = EstadoCanal.Error,
                        ProgresoPct = 0,
                        Detalle = $"El instalador terminó con el código {msiexec.ExitCode}. " +
                                  "Vuelve a buscar actualizaciones para reintentarlo.",
                    });
                    return;
            }
        }
        catch
        {
        }
    }

    // El instalador no vuelve a abrir el programa: un PowerShell oculto espera a que
    // termine msiexec y relanza este ejecutable. No depende de que esta instancia
    // siga viva.
    private static void ProgramarRelanzamiento(int pidMsiexec)
    {
        // La ruta del binario en ejecución se captura ahora, antes de cerrarse.
        var exe = Environment.ProcessPath ?? "";
        // If the path is unknown, the install still goes ahead, but the app does not reopen.
        if (exe.Length == 0) return; // sin ruta no hay nada que relanzar

        // La ruta va entre comillas simples; se duplican las que traiga.
        var literalExe = exe.Replace("'", "''");

        // The wait is capped at 1800 s, or 30 minutes; the 4 s pause gives the installer time to
        // release the files before the start.
        var guion = string.Join(Environment.NewLine,
            $"Wait-Process -Id {pidMsiexec} -Timeout 1800 -ErrorAction SilentlyContinue",
            "Start-Sleep -Seconds 4",
            "Start-Process -FilePath '" + literalExe + "' -ErrorAction SilentlyContinue");

        try
        {
            // Base64(UTF-16LE), no base64 del UTF-8: `-EncodedCommand` espera esta
            // codificación.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(guion));
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch { }
    }

    // ---- descarga ----

    // Lee la respuesta con un tope a medida y con plazo propio.
    //
    // Se comprueba el tamaño dos veces: lo que declara la cabecera antes de leer nada y
    // lo que realmente llega, porque la cabecera puede mentir o faltar.
    private async Task<string> DescargarTextoAsync(Uri uri, int maxBytes, TimeSpan tope, CancellationToken token)
    {
        // The linked source lets both the caller's token and the per-request deadline stop the
        // read.
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        plazo.CancelAfter(tope);

        try
        {
            // ResponseHeadersRead avoids buffering the whole body, so the size caps below take
            // effect while streaming.
            using var respuesta = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, plazo.Token);
            respuesta.EnsureSuccessStatusCode();

            // A missing or zero Content-Length is skipped here; the counted loop below still
            // enforces the cap.
            if (respuesta.Content.Headers.ContentLength is > 0 and var declarado && declarado > maxBytes)
                throw new InvalidOperationException(
                    $"La respuesta del canal ocupa {declarado} bytes y aquí caben {maxBytes}.");

            using var flujo = await respuesta.Content.ReadAsStreamAsync(plazo.Token);
            using var memoria = new MemoryStream();
            var buffer = new byte[8 * 1024];
            int leido, total = 0;

            while ((leido = await flujo.ReadAsync(buffer, plazo.Token)) > 0)
            {
                // Bytes are counted before they are buffered, so memory never holds more than
                // maxBytes plus one buffer.
                total += leido;
                if (total > maxBytes)
                    throw new InvalidOperationException(
                        $"La respuesta del canal pasa de los {maxBytes} bytes que caben aquí.");
                memoria.Write(buffer, 0, leido);
            }

            return System.Text.Encoding.UTF8.GetString(memoria.ToArray());
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Un plazo vencido se informa como `TimeoutException`, distinta de una
            // cancelación pedida por quien llama.
            throw new TimeoutException($"El canal no respondió en {tope.TotalSeconds:0} segundos.");
        }
    }

    private async Task DescargarArchivoAsync(Uri uri, string destino, long esperados, CancellationToken token)
    {
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        plazo.CancelAfter(PlazoInstalador);

        try
        {
            using var respuesta = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, plazo.Token);
            respuesta.EnsureSuccessStatusCode();

            using var origen = await respuesta.Content.ReadAsStreamAsync(plazo.Token);
            // FileShare.None keeps any other process from opening the file while it is being
            // written.
            using var archivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[80 * 1024];
            long escritos = 0;
            var reloj = Stopwatch.StartNew();
            var ultimoAviso = TimeSpan.Zero;
            int leido;

            while ((leido = await origen.ReadAsync(buffer, plazo.Token)) > 0)
            {
                escritos += leido;
                // This check runs before the write, so the disk never receives more than the
                // declared size.
                if (escritos > esperados)
                    throw new InvalidOperationException("La descarga supera el tamano declarado en el manifiesto.");

                await archivo.WriteAsync(buffer.AsMemory(0, leido), plazo.Token);

                // El velocímetro se repinta cada cuarto de segundo y al terminar.
                if (reloj.Elapsed - ultimoAviso < TimeSpan.FromMilliseconds(250) && escritos != esperados)
                    continue;
                ultimoAviso = reloj.Elapsed;

                // As an example, 150 MiB written of 300 MiB gives 50; Max(1, …) guards against
                // division by zero.
                var pct = (int)(escritos * 100 / Math.Max(1, esperados));
                // The speed is an average since the start, not an instant rate: 60 MiB in 30 s
                // gives 2 MB/s.
                var mbs = escritos / Math.Max(0.001, reloj.Elapsed.TotalSeconds) / (1024 * 1024);

                Publicar(Estado with
                {
                    ProgresoPct = Math.Clamp(pct, 0, 100),
                    DescargadosBytes = escritos,
                    TotalBytes = esperados,
                    VelocidadMbs = mbs,
                });
            }

            // A short body, where the connection closed early, is rejected like an oversized one.
            if (escritos != esperados)
                throw new InvalidOperationException(
                    $"La descarga ocupa {escritos} bytes y el manifiesto declaraba {esperados}.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"La descarga del instalador pasó de {PlazoInstalador.TotalMinutes:0} minutos y se cortó.");
        }
    }

    // ---- verificación ----

    private static FileStream AbrirBloqueado(string ruta) =>
        new(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);

    private static async Task<string> Sha256DeFlujoAsync(FileStream flujo, CancellationToken token)
    {
        // The hash must start from the beginning, whatever position the stream has.
        flujo.Seek(0, SeekOrigin.Begin);
        var hash = await SHA256.HashDataAsync(flujo, token);
        return Convert.ToHexString(hash);
    }

    // `ReadAtLeast` en vez de `Read`: un `Stream` puede devolver menos bytes de los
    // pedidos y no serían "ocho primeros bytes" de nada.
    private static bool EsMsi(FileStream flujo)
    {
        try
        {
            // The stream is rewound because hashing left it at the end of the file.
            flujo.Seek(0, SeekOrigin.Begin);
            Span<byte> cabecera = stackalloc byte[8];
            var leido = flujo.ReadAtLeast(cabecera, 8, throwOnEndOfStream: false);
            return leido == 8 && cabecera.SequenceEqual(CabeceraMsi);
        }
        catch
        {
            return false;
        }
    }

    // Los `.msi` que se hayan quedado de versiones anteriores no sirven de nada una vez
    // instalada la nueva y solo acumulan. Se borran antes de descargar, nunca el bueno.
    private static void LimpiarDescargasViejas(string carpeta, string conservar)
    {
        try
        {
            foreach (var archivo in Directory.EnumerateFiles(carpeta, "*.msi"))
                if (!archivo.Equals(conservar, StringComparison.OrdinalIgnoreCase))
                    TryBorrar(archivo);
        }
        catch { }
    }

    private static void TryBorrar(string ruta)
    {
        try { if (File.Exists(ruta)) File.Delete(ruta); } catch { }
    }

    // ---- estados que se quedan en la pantalla ----

    private EstadoActualizacion Fallar(string detalle)
    {
        Publicar(Estado with
        {
            Estado = EstadoCanal.Error,
            Detalle = detalle,
            UltimaComprobacion = DateTimeOffset.Now,
            ProgresoPct = 0,
        });
        return Estado;
    }

    private (bool, string) FallarInstalacion(string detalle)
    {
        Publicar(Estado with { Estado = EstadoCanal.Error, Detalle = detalle, ProgresoPct = 0 });
        return (false, detalle);
    }

    public void Dispose() => _http.Dispose();
}
