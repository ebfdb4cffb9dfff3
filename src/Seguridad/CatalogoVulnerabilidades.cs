using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Vigia.Agent.Actualizacion;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Catálogo de versiones vulnerables que Vigía comprueba contra lo que está instalado. Puede
/// descargarse del canal firmado y, si no, viaja incrustado en el ejecutable.
/// </summary>
public sealed class CatalogoVulnerabilidades
{
    /// <summary>Tope de tiempo por evaluación: si una expresión regular se descontrola, se abandona.</summary>
    private static readonly TimeSpan TopeRegex = TimeSpan.FromMilliseconds(100);

    private const string RecursoIncrustado = "Vigia.Agent.Seguridad.catalogo.json";
    private const int EsquemaSoportado = 1;

    /// <summary>
    /// Case-insensitive names let the catalogue use either "reglas" or "Reglas" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<ReglaVulnerabilidad> Reglas { get; private init; } = Array.Empty<ReglaVulnerabilidad>();
    public DateTimeOffset Actualizado { get; private init; }

    /// <summary>De dónde han salido las reglas: qué catálogo está usándose.</summary>
    public string Origen { get; private init; } = "ninguno";

    /// <summary>Lo que hay que reseñar sobre el catálogo en la interfaz (una descarga fallida, etc.).</summary>
    public string? Aviso { get; private init; }

    // El aviso del último intento de descargar el catálogo.
    private static string? _avisoDescarga;
    private static readonly object CandadoDescarga = new();

    // Se incrementa cada vez que cambia el aviso de la descarga.
    private static long _revision;

    public static long Revision => Interlocked.Read(ref _revision);

    public static void RegistrarDescarga(string? aviso)
    {
        lock (CandadoDescarga)
        {
            // An identical notice returns early, so the revision only counts real changes and
            // callers polling it do not refresh for nothing.
            if (string.Equals(_avisoDescarga, aviso, StringComparison.Ordinal))
                return;
            _avisoDescarga = aviso;
        }
        // The counter is raised outside the lock, so a reader may briefly see the new notice
        // before the new revision; repeating the same notice never raises it.
        Interlocked.Increment(ref _revision);
    }

    private static string? AvisoDescarga
    {
        get { lock (CandadoDescarga) return _avisoDescarga; }
    }

    internal static int Esquema => EsquemaSoportado;

    /// <summary>Las mismas opciones con que se lee el catálogo, para quien lo descarga.</summary>
    internal static JsonSerializerOptions OpcionesCatalogo => Json;

    /// <summary>Null si un catálogo descargado se puede usar; si no, por qué se descarta.</summary>
    internal static string? DiagnosticarCarga(CatalogoJson catalogo)
        => catalogo.Esquema == EsquemaSoportado ? null
            : $"El catálogo descargado usa el formato {catalogo.Esquema} y esta versión de Vigía entiende el " +
              $"{EsquemaSoportado}: se conserva el anterior. Actualiza Vigía para poder usarlo.";

    /// <summary>
    /// El catálogo descargado (mismo envoltorio firmado y comprobación de firma que usa la
    /// actualización) o, si no hay uno válido, el que viaja incrustado en el ejecutable.
    /// </summary>
    public static CatalogoVulnerabilidades Cargar(string? rutaDescargado = null)
    {
        // The notice is read once at the start, so a download registered during loading shows up
        // only on the next load.
        var aviso = AvisoDescarga;

        if (rutaDescargado is { Length: > 0 } && File.Exists(rutaDescargado))
        {
            var (descargado, problema) = LeerFirmado(rutaDescargado);
            if (descargado != null)
                return Con(descargado, aviso);

            // No es válido, pero el aviso de la descarga también cuenta.
            aviso = Unir(aviso, problema);
        }

        // The embedded catalogue is used whenever no valid downloaded one is given, including when
        // no path is passed at all.
        var incrustado = LeerIncrustado();
        // Se suman el aviso de la descarga y el del propio catálogo.
        return Con(incrustado, Unir(aviso, incrustado.Aviso));
    }

    /// <summary>
    /// A copy is made only when the notice differs, because the properties are init-only; with a
    /// null notice the catalogue comes back untouched, keeping its own notice.
    /// </summary>
    private static CatalogoVulnerabilidades Con(CatalogoVulnerabilidades catalogo, string? aviso)
        => aviso == null || aviso == catalogo.Aviso
            ? catalogo
            : new CatalogoVulnerabilidades { Reglas = catalogo.Reglas, Actualizado = catalogo.Actualizado, Origen = catalogo.Origen, Aviso = aviso };

    /// <summary>
    /// Empty or null halves are dropped and two texts are joined with one space, so "A" and null
    /// give "A" and null and "" give null.
    /// </summary>
    private static string? Unir(string? primero, string? segundo)
        => string.IsNullOrEmpty(primero) ? (string.IsNullOrEmpty(segundo) ? null : segundo)
            : string.IsNullOrEmpty(segundo) ? primero
            : primero + " " + segundo;

    // null cuando el archivo no ha pasado la comprobación (sin firma, firma falsa o ilegible).
    private static (CatalogoVulnerabilidades? catalogo, string? problema) LeerFirmado(string ruta)
    {
        try
        {
            var sobre = JsonSerializer.Deserialize<Sobre>(File.ReadAllText(ruta), Json);
            if (sobre == null || string.IsNullOrWhiteSpace(sobre.Contenido))
                return (null, "Hay un catálogo descargado pero está vacío o no se puede leer: se está usando el catálogo incrustado en el ejecutable.");
            // The signature is checked over the raw content text before it is parsed, so nothing
            // from an unverified file is interpreted.
            if (!VerificadorFirma.EsAutentico(sobre.Contenido, sobre.Firma))
                return (null, "La firma del catálogo descargado NO es válida: alguien lo ha modificado después de publicarlo. Se ignora y se usa el catálogo incrustado en el ejecutable.");

            // The schema is read only after the signature passes, so the format notice is shown
            // only for authentic catalogues.
            var (json, problema, esquema) = Interpretar(sobre.Contenido);
            if (json == null)
                return (null, problema == ProblemaContenido.EsquemaDesconocido
                    ? $"El catálogo descargado usa el formato {esquema} y esta versión " +
                      $"de Vigía entiende el {EsquemaSoportado}: se ignora y se usa el incrustado. " +
                      "Actualiza Vigía para poder usarlo."
                    : "El catálogo descargado va firmado pero su contenido no se puede interpretar: se está usando el catálogo incrustado en el ejecutable.");

            var catalogo = new CatalogoVulnerabilidades
            {
                Reglas = json.Reglas ?? Array.Empty<ReglaVulnerabilidad>(),
                Actualizado = json.Actualizado,
                // El canal firmado no sabe ponerse nombre a sí mismo: lo pone quien lo consulta.
                Origen = OrigenCanal(json.Actualizado)
            };
            return (catalogo, null);
        }
        catch (Exception ex) { return (null, "El catálogo descargado no se pudo leer (" + ex.Message + "): se está usando el catálogo incrustado en el ejecutable."); }
    }

    // Separado de la lectura del archivo porque dice exactamente por qué un catálogo se ha
    // descartado: no se interpreta, es de otro esquema o es válido.
    internal static (CatalogoJson? catalogo, ProblemaContenido problema, int esquema) Interpretar(string contenido)
    {
        CatalogoJson? json;
        try { json = JsonSerializer.Deserialize<CatalogoJson>(contenido, Json); }
        catch { return (null, ProblemaContenido.NoSeInterpreta, 0); }

        if (json == null) return (null, ProblemaContenido.NoSeInterpreta, 0);
        // The schema number found is returned so the notice can name both the found and the
        // supported format.
        if (json.Esquema != EsquemaSoportado) return (null, ProblemaContenido.EsquemaDesconocido, json.Esquema);
        return (json, ProblemaContenido.Ninguno, json.Esquema);
    }

    private static string OrigenCanal(DateTimeOffset actualizado)
        => actualizado > DateTimeOffset.MinValue
            ? $"canal firmado, {actualizado.ToLocalTime():d MMM yyyy}"
            : "canal firmado";

    // El que viaja en el ejecutable: siempre disponible, aunque nunca se haya comprobado el canal.
    private static CatalogoVulnerabilidades LeerIncrustado()
    {
        try
        {
            using var flujo = Assembly.GetExecutingAssembly().GetManifestResourceStream(RecursoIncrustado);
            // A missing resource or unreadable stream gives an empty catalogue with no rules and
            // origin "ninguno", never an exception.
            if (flujo == null) return new CatalogoVulnerabilidades();
            var json = JsonSerializer.Deserialize<CatalogoJson>(flujo, Json);
            if (json == null) return new CatalogoVulnerabilidades();
            // El incrustado mira la única versión del esquema que sabe leer; uno de otra versión
            // no se computa como "ninguna vulnerabilidad" (eso sería afirmar mucho) sino como
            // que no se ha comprobado nada.
            if (json.Esquema != EsquemaSoportado)
                return new CatalogoVulnerabilidades
                {
                    Aviso = $"El catálogo incrustado usa el formato {json.Esquema} y esta versión " +
                            $"de Vigía entiende el {EsquemaSoportado}: no se comprobó ningún programa."
                };
            return new CatalogoVulnerabilidades
            {
                Reglas = json.Reglas ?? Array.Empty<ReglaVulnerabilidad>(),
                Actualizado = json.Actualizado,
                Origen = "incrustado en el ejecutable"
            };
        }
        catch { return new CatalogoVulnerabilidades(); }
    }

    /// <summary>
    /// Comparación por versiones numéricas pareadas ("128.4.2" ⇉ [128, 4, 2]): "128.2.9" es
    /// anterior a la corrección "129.0.1". Si alguna de las dos no empieza por un número, no se
    /// pueden ordenar y se devuelve null.
    /// </summary>
    public static int? Comparar(string izquierda, string derecha)
    {
        var a = Trocear(izquierda);
        var b = Trocear(derecha);
        if (a == null || b == null) return null;

        // Missing parts count as zero, so "129" and "129.0.0" compare equal, and "128.2.9" against
        // "129.0.1" stops at the first part with -1.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    // El prefijo numérico de la versión, punto a punto ("128.4.2 (build 1234)" → 128, 4, 2); si
    // no empieza por un número, no se puede ordenar.
    private static int[]? Trocear(string version)
    {
        // Only the leading digits and dots are taken, so "128.4.2 (build 1234)" yields 128, 4, 2,
        // while "v128" yields nothing.
        var inicio = Regex.Match(version.Trim(), @"^(\d+(?:\.\d+)*)");
        if (!inicio.Success) return null;
        var piezas = inicio.Groups[1].Value.Split('.');
        var numeros = new int[piezas.Length];
        for (var i = 0; i < piezas.Length; i++)
            if (!int.TryParse(piezas[i], out numeros[i])) return null;
        return numeros;
    }

    /// <summary>
    /// La primera regla que casa con el programa → (regla, si la versión instalada es anterior a
    /// la corrección del catálogo, si la versión se pudo comparar). Null si ninguna casa.
    /// </summary>
    public (ReglaVulnerabilidad regla, bool afectada, bool versionComparada)? Evaluar(Instalado programa)
    {
        // Rules are tried in catalogue order and the first match wins, so a broad pattern placed
        // early hides later, narrower ones.
        foreach (var regla in Reglas)
        {
            bool casa;
            try
            {
                // The rule name is a pattern matched case-insensitively anywhere in the program
                // name; a slow or malformed pattern skips only that rule instead of failing the
                // whole check.
                casa = Regex.IsMatch(programa.Nombre, regla.Nombre, RegexOptions.IgnoreCase, TopeRegex);
            }
            catch (RegexMatchTimeoutException) { continue; }
            catch (ArgumentException) { continue; }
            if (!casa) continue;

            // An empty publisher in the rule matches any publisher; otherwise the rule's text must
            // appear inside the installed publisher.
            if (!string.IsNullOrEmpty(regla.Editor) && !programa.Editor.Contains(regla.Editor, StringComparison.OrdinalIgnoreCase))
                continue;

            // Regla sin corrección conocida ("0"): a partir de ella siempre conviene la última.
            if (regla.AntesDe == "0")
                return (regla, true, true);

            // A rule whose fix version cannot be parsed also lands here, and is reported as
            // matched but not compared.
            var cmp = Comparar(programa.Version, regla.AntesDe);
            return cmp == null
                ? (regla, false, false)            // versión ilegible: se avisa sin afirmar
                : (regla, cmp.Value < 0, true);
        }
        return null;
    }
}
