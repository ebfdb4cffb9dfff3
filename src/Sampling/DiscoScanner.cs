using System.Collections.Concurrent;
using System.IO;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Localiza los bultos de disco que se recrean solos, y cuánto pesa cada uno.
/// </summary>
public sealed class DiscoScanner
{
    /// <summary>
    /// Qué carpetas se consideran recreables, y qué fichero tiene que estar
    /// al lado para que tenga sentido tocarlas.
    ///
    /// Exigir el testigo evita falsos positivos: una carpeta que se llama
    /// «dist» o «build» puede ser de cualquier cosa. Con él, la carpeta solo
    /// cuenta si está junto a un proyecto que la escribe.
    /// </summary>
    private static readonly (string Nombre, string Que, string Efecto, string[] Testigos)[] Buscadas =
    [
        ("node_modules", "dependencias", "Se recrea con npm/pnpm install.", ["package.json"]),
        (".next", "compilación", "Se recrea al compilar.", ["package.json"]),
        ("dist", "compilación", "Se recrea al compilar.", ["package.json", "*.csproj", "pyproject.toml"]),
        ("build", "compilación", "Se recrea al compilar.", ["package.json", "pubspec.yaml", "CMakeLists.txt", "build.gradle", "pom.xml"]),
        ("target", "compilación", "Se recrea al compilar.", ["Cargo.toml", "pom.xml"]),
        ("bin",    "compilación", "Se recrea al compilar.", ["*.csproj", "*.fsproj", "*.vbproj"]),
        ("obj",    "compilación", "Se recrea al compilar.", ["*.csproj", "*.fsproj", "*.vbproj"]),
        (".venv",  "dependencias", "Se recrea con el gestor de entornos.", []),
        ("__pycache__", "caché", "Se recrea sola.", []),
        (".turbo", "caché", "Se recrea sola.", []),
        (".cache", "caché", "Se recrea sola.", [])
    ];

    /// <summary>Carpetas que no se baja a mirar nunca: sistema, instaladores, papelera.</summary>
    private static readonly string[] Excluidas =
    [
        "$Recycle.Bin", "System Volume Information", "Windows", "Program Files",
        "Program Files (x86)", "ProgramData", "$WinREAgent", "Recovery"
    ];

    /// <summary>
    /// Cada cuántas carpetas miradas se avisa del progreso. Tienen que ser
    /// pocas líneas, no una por carpeta.
    /// </summary>
    private const int PasoAviso = 25;

    /// <summary>
    /// Cuántas carpetas se han mirado en el último escaneo. Es lo que permite
    /// decir «explorando… llevo 12.000» en vez de un simple «explorando…»,
    /// que no prueba nada.
    /// </summary>
    public int Explorados { get; private set; }

    /// <summary>
    /// Repasa las raíces y devuelve los bultos encontrados, del más pesado al
    /// más ligero.
    /// </summary>
    /// <param name="raices">Dónde empezar a buscar.</param>
    /// <param name="profundidad">Cuántos niveles bajar. Lo que hay más abajo no aporta y cuesta.</param>
    public IReadOnlyList<Bulto> Escanear(IEnumerable<string> raices, int profundidad = 4,
        CancellationToken token = default, IProgress<int>? progreso = null)
    {
        var salida = new ConcurrentBag<Bulto>();
        // The count restarts on every scan, so progress reports and the final figure belong to
        // this call only.
        Explorados = 0;

        // Las raíces se recorren de una en una; entre raíz y raíz se puede cancelar.
        foreach (var raiz in raices)
        {
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(raiz))
                Recorrer(raiz, 0, profundidad, salida, token, progreso);
        }

        // The WSL disks are appended before sorting, so they are ordered by size together with the
        // folders.
        var bultos = salida.ToList();

        // Los discos de WSL no se buscan carpeta a carpeta: son ficheros sueltos
        // que no responden a las claves de compilación, y se localizan aparte.
        foreach (var disco in Vigia.Agent.Native.DiscoVirtual.Localizar())
            bultos.Add(new Bulto(
                disco.Ruta,
                Path.GetFileName(disco.Ruta),
                disco.Bytes,
                "disco virtual",
                "Es el disco de una máquina virtual de WSL. No encoge solo aunque borres cosas dentro."));

        return [.. bultos.OrderByDescending(b => b.Bytes)];
    }

    /// <summary>
    /// Recorre una carpeta. Cuando encuentra un bulto no baja a mirarlo: su
    /// contenido no importa, y bajar sería el trabajo que se estaba quitando.
    /// </summary>
    private void Recorrer(string carpeta, int nivel, int tope, ConcurrentBag<Bulto> salida,
        CancellationToken token, IProgress<int>? progreso)
    {
        token.ThrowIfCancellationRequested();
        // Depth is checked after the call, so levels 0 through tope are enumerated. With the
        // default 4, that is the root plus four levels below it.
        if (nivel > tope) return;

        string[] subcarpetas;
        try { subcarpetas = Directory.GetDirectories(carpeta); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return; }

        // Se cuenta cada carpeta cuyo contenido se ha podido enumerar.
        Explorados++;
        if (progreso is not null && Explorados % PasoAviso == 0)
            progreso.Report(Explorados);

        foreach (var sub in subcarpetas)
        {
            token.ThrowIfCancellationRequested();

            var nombre = Path.GetFileName(sub);
            // Exclusions match by name at any depth, not only at a root, so a nested "Windows"
            // folder is skipped too.
            if (Excluidas.Contains(nombre, StringComparer.OrdinalIgnoreCase)) continue;

            var buscada = Buscadas.FirstOrDefault(b =>
                string.Equals(b.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

            // When no entry matches, FirstOrDefault returns the default tuple, whose Nombre is
            // null. That null is what marks "not a sought folder".
            if (buscada.Nombre != null && HayTestigo(carpeta, buscada.Testigos))
            {
                // El testigo está en la carpeta padre; el bulto se mide entero.
                var bytes = Sumar(sub, token);
                // 50L * 1024 * 1024 is 52,428,800 bytes. A matching folder below that is neither
                // listed nor descended into.
                if (bytes < 50L * 1024 * 1024) continue;   // menos de 50 MB, no compensan listarlo

                salida.Add(new Bulto(sub, nombre, bytes, buscada.Que, buscada.Efecto));
                continue;   // ya no se baja dentro
            }

            // Only folders that are neither excluded nor accepted as a bulto are descended into.
            Recorrer(sub, nivel + 1, tope, salida, token, progreso);
        }
    }

    /// <summary>
    /// Si falta el testigo, la carpeta no cuenta: el nombre solo no prueba
    /// nada. Un testigo admite `*` al principio; si es así, vale cualquier
    /// fichero que encaje con el patrón en la carpeta padre.
    /// </summary>
    private static bool HayTestigo(string padre, string[] testigos)
    {
        // An empty witness list means the name alone is enough, as with .venv or __pycache__.
        if (testigos.Length == 0) return true;
        foreach (var t in testigos)
        {
            try
            {
                // A witness starting with * is passed as a search pattern, so "*.csproj" accepts
                // any project file in the parent folder. Other witnesses must exist under that
                // exact name.
                if (t.StartsWith('*')
                    ? Directory.EnumerateFiles(padre, t).Any()
                    : File.Exists(Path.Combine(padre, t)))
                    return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* se prueba el siguiente */ }
        }
        // Reached only when no witness was found and every check either failed or threw.
        return false;
    }

    /// <summary>
    /// Suma los bytes de una carpeta entera. Iterativo, no recursivo: en un
    /// árbol profundo la recursión puede agotar la pila.
    /// </summary>
    private static long Sumar(string carpeta, CancellationToken token)
    {
        long total = 0;
        var pila = new Stack<string>();
        pila.Push(carpeta);

        while (pila.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var lugar = pila.Pop();

            try
            {
                var info = new DirectoryInfo(lugar);
                // Linked directories and junctions are neither counted nor followed. This keeps a
                // link from counting its target twice or looping back into its own tree. If the
                // starting folder is itself a link, the result is 0.
                if (info.LinkTarget != null) continue;

                foreach (var f in info.EnumerateFiles())
                {
                    // Linked files are also left out of the total.
                    try { if (f.LinkTarget == null) total += f.Length; }
                    catch (IOException) { /* archivo bloqueado: se ignora */ }
                }
                // Subfolders go on the stack instead of being recursed into. Any that cannot be
                // enumerated only lose their own share of the total.
                foreach (var d in info.EnumerateDirectories())
                    pila.Push(d.FullName);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException) { /* no detiene */ }
        }
        return total;
    }

    /// <summary>
    /// Dónde mirar en esta máquina: el perfil del usuario y cada disco fijo
    /// listo, salvo el del sistema.
    /// </summary>
    public static IReadOnlyList<string> RaicesSugeridas()
    {
        var lista = new List<string>();
        lista.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        foreach (var unidad in DriveInfo.GetDrives())
        {
            if (unidad.DriveType != DriveType.Fixed || !unidad.IsReady) continue;
            // Name is a root such as "C:\"; without its backslash it is the system drive letter. The
            // user profile added above usually sits on that skipped drive.
            if (string.Equals(unidad.Name.TrimEnd('\\'), Collector.SystemDriveLetter, StringComparison.OrdinalIgnoreCase)) continue;
            lista.Add(unidad.RootDirectory.FullName);
        }
        return lista;
    }
}
