namespace Vigia.Agent.Seguridad;

/// <summary>
/// Fachada de los auditores de seguridad. `RevisarAsync` devuelve la lista de
/// hallazgos ya ordenada de mayor a menor gravedad.
///
/// Lo que no se puede comprobar se declara en `NoAplicables`, no se da por
/// seguro en silencio.
/// </summary>
public sealed class AuditorSeguridad
{
    private readonly Vigia.Agent.Sampling.Collector _collector;
    private readonly string _rutaCatalogo;
    private CatalogoVulnerabilidades _catalogo;
    private long _revisionCatalogo;
    // Huella del fichero del catálogo (existe, fecha, tamaño): si el fichero cambia, se
    // recarga aunque no cambie la revisión. La revisión sube por los cambios conocidos;
    // el sello cubre el resto, como un editor externo.
    private (bool, DateTime, long) _selloCatalogo;
    private readonly object _candadoCatalogo = new();

    public AuditorSeguridad(Vigia.Agent.Sampling.Collector collector)
    {
        _collector = collector;
        _rutaCatalogo = Path.Combine(Vigia.Agent.Storage.SettingsStore.DataDirectory, "catalogo-seguridad.json");
        _catalogo = CargarCatalogo();
    }

    /// <summary>
    /// El catálogo se lee del disco una sola vez y se reutiliza mientras el
    /// fichero no cambie. El acceso se serializa para que varios hilos no lo
    /// carguen ni lo lean a la vez.
    /// </summary>
    public CatalogoVulnerabilidades Catalogo
    {
        get
        {
            lock (_candadoCatalogo)
            {
                // Either a revision bump or a change in existence, write time or size of the file
                // forces a reload; otherwise the cached catalogue is returned unchanged.
                if (_revisionCatalogo != CatalogoVulnerabilidades.Revision || _selloCatalogo != SelloCatalogo())
                    _catalogo = CargarCatalogo();
                return _catalogo;
            }
        }
    }

    private CatalogoVulnerabilidades CargarCatalogo()
    {
        // The revision and file stamp are taken before the file is read, so a change made during
        // the load differs from the stored stamp and forces another load on the next access.
        _revisionCatalogo = CatalogoVulnerabilidades.Revision;
        _selloCatalogo = SelloCatalogo();
        return CatalogoVulnerabilidades.Cargar(_rutaCatalogo);
    }

    /// <summary>Huella del fichero del catálogo; si no se puede leer, la del que había.</summary>
    private (bool, DateTime, long) SelloCatalogo()
    {
        try
        {
            var info = new FileInfo(_rutaCatalogo);
            return info.Exists ? (true, info.LastWriteTimeUtc, info.Length) : (false, DateTime.MinValue, 0L);
        }
        catch { return _selloCatalogo; }
    }

    /// <summary>La última revisión terminada. Vale `null` hasta la primera.</summary>
    public Auditoria? Ultima { get; private set; }

    /// <summary>Programas del inventario que la última revisión no pudo comparar con el catálogo.</summary>
    public int SoftwareNoEvaluable { get; private set; }

    /// <summary>Programas que tenía el equipo en la última revisión.</summary>
    public int SoftwareInventariado { get; private set; }

    /// <summary>
    /// Aviso: la última revisión ha terminado.
    /// </summary>
    public event Action<Auditoria>? Terminada;

    public async Task<Auditoria> RevisarAsync(CancellationToken token = default)
    {
        var hallazgos = new List<Hallazgo>();
        var noAplicables = new List<string>();
        var comprobaciones = 0;
        // The catalogue is captured once so the whole review uses a single snapshot even if the
        // file changes midway.
        var catalogo = Catalogo;

        // El auditor de Windows consulta el registro y el cortafuegos, que pueden
        // tardar los primeros segundos, así que va en un hilo aparte.
        var windows = await Task.Run(() => new AuditorWindows().Revisar(token), token);
        hallazgos.AddRange(windows.Hallazgos);
        comprobaciones += windows.Comprobadas;
        noAplicables.AddRange(windows.NoAplicables);

        // El software compara lo instalado con el catálogo. Si el catálogo está vacío
        // conviene decirlo en una línea, por si el listado está vacío y sin explicación.
        var auditorSoftware = new AuditorSoftware(catalogo);
        var sw = await Task.Run(() => auditorSoftware.Revisar(token), token);
        hallazgos.AddRange(sw.Hallazgos);
        comprobaciones += sw.Comprobaciones;
        // These counters are overwritten on every review, so they always describe the latest run
        // only, even if it was cancelled later.
        SoftwareNoEvaluable = auditorSoftware.NoEvaluables;
        SoftwareInventariado = auditorSoftware.Inventariados;
        if (catalogo.Aviso is { Length: > 0 })
            noAplicables.Add("Catálogo de vulnerabilidades: " + catalogo.Aviso);
        if (catalogo.Reglas.Count == 0)
            noAplicables.Add("Vulnerabilidades de software: no hay catálogo cargado");
        else if (auditorSoftware.NoEvaluables > 0)
            noAplicables.Add(
                $"{auditorSoftware.NoEvaluables} programa(s) del catálogo con una versión que no se " +
                "puede comparar: no se evaluaron");

        var red = new AuditorRed(_collector);
        var redRes = await Task.Run(() => red.Revisar(token), token);
        hallazgos.AddRange(redRes.Hallazgos);
        comprobaciones += redRes.Comprobaciones;
        // Ports are still checked with no sample, but the gap is declared so an empty port result
        // is not read as a clean machine.
        if (_collector.Latest is null)
            noAplicables.Add("Puertos alcanzables desde la red: aún no hay ninguna muestra tomada");

        // Docker aporta los hallazgos por contenedor. Si Docker no está en marcha, se
        // declara y los demás bloques siguen calculándose: un fallo de Docker no tumba
        // la auditoría.
        if (_collector.Docker.Disponible)
        {
            try
            {
                var dockerRes = await Task.Run(() => new AuditorDocker(_collector.Docker).RevisarAsync(token), token);
                hallazgos.AddRange(dockerRes.Hallazgos);
                comprobaciones += dockerRes.Comprobaciones;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                noAplicables.Add("Contenedores: la revisión falló (" + ex.Message + ")");
            }
        }
        else
        {
            noAplicables.Add("Contenedores: Docker no está en marcha o no está instalado");
        }

        // Ordering by severity first relies on the enum order of Gravedad placing the most serious
        // value lowest; area and title make the order stable between runs.
        var ordenados = hallazgos
            .OrderBy(h => h.Gravedad)
            .ThenBy(h => h.Area)
            .ThenBy(h => h.Titulo);

        var auditoria = new Auditoria(
            DateTimeOffset.Now,
            new List<Hallazgo>(ordenados),
            comprobaciones,
            noAplicables,
            Vigia.Agent.Sampling.StaticInfo.IsElevated());

        // Ultima is set only when all blocks finished; a cancelled or failing review leaves the
        // previous result in place.
        Ultima = auditoria;
        // A subscriber's exception is ignored so it cannot turn a completed review into a failure
        // for the caller.
        try { Terminada?.Invoke(auditoria); } catch { }
        return auditoria;
    }
}
