namespace Vigia.Agent.Sampling;

/// <summary>
/// Sampleo de procesos con contexto de PROYECTO: por cada herramienta de desarrollo leo el
/// directorio de trabajo y la línea de comandos y lo subo a la raíz conocida (.git, .sln…),
/// para agrupar varias patas del mismo proyecto en uno solo.
///
/// El directorio de trabajo es el contexto más FIABLE: Vite, webpack o next reescriben el
/// título de su consola con cada recompilación, dejando de identificar el proyecto.
/// </summary>
public sealed class ProyectoSampler
{
    /// <summary>Herramientas cuya carpeta de trabajo informa del proyecto. Se mira aunque su
    /// ventana sea muda: un «node.exe» sin nombre también tiene carpeta de trabajo.</summary>
    private static readonly HashSet<string> Herramientas = new(StringComparer.OrdinalIgnoreCase)
    {
        "node.exe", "esbuild.exe", "tsc.exe", "vite.exe", "next.exe", "deno.exe", "bun.exe",
        "npm.exe", "pnpm.exe", "yarn.exe", "webpack.exe", "rollup.exe", "turbo.exe",
        "python.exe", "python3.exe", "pythonw.exe", "uv.exe",
        "dotnet.exe", "msbuild.exe", "java.exe", "javaw.exe", "gradle.exe",
        "go.exe", "cargo.exe", "rustc.exe",
        "php.exe", "ruby.exe",
        "git.exe",
        // Una orden de Wrangler, las pruebas, o un binario del propio sistema de pruebas
        // instalado por el proyecto.
        "wrangler.exe", "vitest.exe", "jest.exe", "playwright.exe", "workerd.exe",
        "tsx.exe", "nest.exe", "astro.exe", "remix.exe",
    };

    /// <summary>Marcadores CONCRETOS del nivel del proyecto.</summary>
    private static readonly string[] Marcadores =
    {
        ".git", "package.json", "pnpm-workspace.yaml", "Cargo.toml", "go.mod",
        "pyproject.toml", "requirements.txt", "pom.xml", "build.gradle",
    };

    private static readonly string[] MarcadoresConComodin = { "*.sln" };

    /// <summary>Nombres de carpeta demasiado genéricos: el nombre lo completa el padre, que es
    /// quien da el contexto: «frontend/backend» dice DE QUÉ, «backend» a secas no dice nada.</summary>
    private static readonly HashSet<string> Genericas = new(StringComparer.OrdinalIgnoreCase)
    {
        "backend", "frontend", "api", "web", "app", "apps", "src", "server", "client",
        "packages", "services", "core", "admin", "docs", "test", "tests", "tools",
    };

    /// <summary>
    /// Keys are full folder paths compared without case, and a null value means no root was found.
    /// </summary>
    private readonly Dictionary<string, string?> _raizPorCarpeta = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Proyectos agrupados por raíz, ordenados por la memoria que retienen.</summary>
    public IReadOnlyList<Proyecto> Proyectos { get; private set; } = Array.Empty<Proyecto>();

    /// <summary>Una por herramienta con contexto: su carpeta, su raíz y su línea de comandos.</summary>
    public IReadOnlyList<ProcesoUbicado> Ubicados { get; private set; } = Array.Empty<ProcesoUbicado>();

    private Dictionary<int, string> _proyectoPorPid = new();

    /// <summary>Proyecto de un proceso en la muestra más reciente, si la herramienta lo informó.</summary>
    public string? ProyectoDe(int pid) => _proyectoPorPid.GetValueOrDefault(pid);

    public DateTime Leido { get; private set; } = DateTime.MinValue;

    /// <summary>Herramientas sampleadas que han quedado sin contexto: no se pudo leer su
    /// carpeta de trabajo.</summary>
    public int NoResueltos { get; private set; }

    /// <summary>Lee el proyecto de cada herramienta del sistema. La raíz se cachea por carpeta.</summary>
    public void Refrescar(IReadOnlyList<ProcessSample> procesos)
    {
        var ubicados = new List<ProcesoUbicado>();
        var sinContexto = 0;

        foreach (var p in procesos)
        {
            if (!Herramientas.Contains(p.Exe)) continue;
            var param = Vigia.Agent.Native.ParametrosProceso.Leer(p.Pid);
            // A tool with no readable parameters or an empty working folder is counted in
            // NoResueltos and left out of every grouping.
            if (param is null || param.Directorio.Length == 0) { sinContexto++; continue; }
            ubicados.Add(new ProcesoUbicado(p.Pid, p.Exe,
                param.Directorio, RaizDe(param.Directorio), param.LineaComandos));
        }
        NoResueltos = sinContexto;
        Ubicados = ubicados;

        // Only located tools are indexed, so ProyectoDe returns null for every other pid and for
        // any tool whose root was not found.
        _proyectoPorPid = ubicados.Where(u => u.Proyecto != null)
            .ToDictionary(u => u.Pid, u => Nombrar(u.Proyecto!));

        // ToDictionary throws on a repeated Pid, so each pid must appear at most once per sample.
        var porPid = procesos.ToDictionary(p => p.Pid);
        Proyectos = ubicados
            .Where(u => u.Proyecto != null)
            .GroupBy(u => u.Proyecto!, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // A pid missing from the sample is dropped from the sums but still counts in
                // Patas.
                var miembros = g.Select(u => porPid.GetValueOrDefault(u.Pid))
                                .Where(m => m != null)
                                .ToList();
                return new Proyecto(
                    Nombre: Nombrar(g.Key),
                    Ruta: g.Key,
                    Herramientas: string.Join(", ", g.Select(u => u.Exe.Replace(".exe", ""))
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)),
                    Procesos: g.Count(),
                    CpuPct: Math.Round(miembros.Sum(m => m!.CpuPct), 1),
                    MemoriaMb: Math.Round(miembros.Sum(m => m!.MemoriaMb)));
            })
            .OrderByDescending(p => p.MemoriaMb)
            .ToList();
        // Time is in UTC and is set only after every property has been replaced.
        Leido = DateTime.UtcNow;
    }

    /// <summary>
    /// Nombre del proyecto: la carpeta será «frontend» o «backend», pero «frontend/backend»
    /// ya dice de qué. Una carpeta con nombre propio manda por sí sola.
    /// </summary>
    private static string Nombrar(string raiz)
    {
        var nombre = Path.GetFileName(raiz);
        // For a drive root such as "C:\" GetFileName is empty, so the full path serves as the
        // name.
        if (nombre.Length == 0) return raiz;          // raíz de disco: no tiene un nombre que escoger
        if (!Genericas.Contains(nombre)) return nombre;

        // For "C:\work\shop\frontend" this gives "shop/frontend". With no parent name, the generic
        // name stands alone.
        var padre = Path.GetFileName(Path.GetDirectoryName(raiz) ?? "");
        return padre is { Length: > 0 } ? $"{padre}/{nombre}" : nombre;
    }

    /// <summary>Sube desde la carpeta hasta la primera que lleva repositorio o solución.</summary>
    private string? RaizDe(string carpeta)
    {
        if (_raizPorCarpeta.TryGetValue(carpeta, out var cacheada)) return cacheada;

        string? raiz = null;
        var resuelta = false;
        var recorridas = new List<string>(12);
        try
        {
            var dir = new DirectoryInfo(carpeta);
            // At most 12 levels are climbed. If no root appears within them, the walk counts as
            // unresolved: only the starting folder gets cached, as null, and the folders walked
            // stay uncached.
            for (var i = 0; i < 12; i++)
            {
                // Parent is null past the drive root, so no marker exists anywhere above and every
                // folder walked gets a null root.
                if (dir is null)
                {
                    resuelta = true;
                    break;
                }
                // Un mismo repositorio se alcanza desde muchas carpetas distintas: si una
                // carpeta del camino ya está resuelta, su raíz vale también para esta.
                if (_raizPorCarpeta.TryGetValue(dir.FullName, out var abajo))
                {
                    raiz = abajo;
                    resuelta = true;
                    break;
                }
                recorridas.Add(dir.FullName);
                if (EsRaiz(dir))
                {
                    raiz = dir.FullName;
                    resuelta = true;
                    break;
                }
                dir = dir.Parent;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Un directorio que cambia de sitio o no se deja leer sólo atribuye peor
        }

        // Todas las carpetas recorridas comparten la misma raíz.
        if (resuelta)
            foreach (var r in recorridas) _raizPorCarpeta[r] = raiz;
        // A null root is cached as well, so a folder without markers is never walked again; a
        // marker created there later goes unseen while this instance lives.
        _raizPorCarpeta[carpeta] = raiz;     // null también cuenta: no intentarlo de nuevo cada minuto
        return raiz;
    }

    private static bool EsRaiz(DirectoryInfo carpeta)
    {
        foreach (var marcador in Marcadores)
        {
            // A marker that cannot be checked counts as absent, and the rest are still tried.
            try { if (Path.Exists(Path.Combine(carpeta.FullName, marcador))) return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        foreach (var patron in MarcadoresConComodin)
        {
            // Only the folder itself is searched, not subfolders. One .sln file is enough to mark
            // it as a root.
            try { if (carpeta.EnumerateFiles(patron).Any()) return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return false;
    }
}
