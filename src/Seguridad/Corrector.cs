using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Aplica las correcciones preparadas por el motor. Todo lo que cambia se apunta
/// en un diario con el valor de partida, así que se puede deshacer. Antes de
/// tocar algo que ya existía se guarda su valor: sin eso, «corregir» sería una
/// forma de destruir configuración sin vuelta atrás.
/// </summary>
public sealed class Corrector
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // SID del grupo Usuarios.
    private const string SidUsuarios = "*S-1-5-32-545";

    private static string RutaDiario => Path.Combine(SettingsStore.DataDirectory, "correcciones.json");

    /// <summary>Tope del respaldo de permisos y de su cambio: guardar o cambiar cientos de miles de DACL lleva su tiempo, pero no puede ser infinito.</summary>
    private static readonly TimeSpan TopeRespaldo = TimeSpan.FromMinutes(4);

    /// <summary>Se añade al mensaje de un cambio hecho cuyo diario no se pudo escribir.</summary>
    private const string SinDiario = " No se pudo apuntar en el diario de cambios, así que esto no se puede deshacer.";

    public async Task<ResultadoCorreccion> AplicarAsync(Hallazgo hallazgo, CancellationToken token = default)
    {
        var correccion = hallazgo.Correccion;
        if (correccion is null)
            return new ResultadoCorreccion(false, "Este hallazgo no tiene corrección automática.");

        // The elevation check is done here so the user gets a message asking to restart elevated,
        // not a raw access error.
        if (correccion.RequiereAdmin && !Sampling.StaticInfo.IsElevated())
            return new ResultadoCorreccion(false,
                "Este cambio necesita permisos de administrador. Reinicia Vigía como administrador y vuelve a intentarlo.",
                PideElevacion: true);

        try
        {
            return correccion.Tipo switch
            {
                TipoCorreccion.Registro => AplicarRegistro(hallazgo, correccion),
                TipoCorreccion.Permisos => await AplicarPermisosAsync(hallazgo, correccion, token),
                TipoCorreccion.Path => AplicarPath(hallazgo, correccion),
                TipoCorreccion.Abrir => Abrir(correccion),
                TipoCorreccion.Copiar => new ResultadoCorreccion(true, "Copiado al portapapeles."),
                _ => new ResultadoCorreccion(false, "Tipo de corrección desconocido."),
            };
        }
        catch (UnauthorizedAccessException)
        {
            return new ResultadoCorreccion(false,
                "Windows denegó el cambio aunque Vigía va elevado. Puede que lo imponga una directiva de grupo del dominio.");
        }
        catch (Exception ex)
        {
            return new ResultadoCorreccion(false, $"No se pudo aplicar: {ex.Message}");
        }
    }

    private ResultadoCorreccion AplicarRegistro(Hallazgo hallazgo, Correccion c)
    {
        var cambio = c.Registro!;
        if (cambio is null)
            return new ResultadoCorreccion(false, "La corrección no dice qué valor cambiar.");

        using var clave = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cambio.Ruta, true)
            ?? throw new InvalidOperationException($"No se pudo abrir HKLM\\{cambio.Ruta}");

        // The previous value and its kind are read before writing. A null previous value means the
        // value did not exist, and undo then deletes it.
        var anterior = clave.GetValue(cambio.Valor, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        string? tipoAnterior = null;
        if (anterior is not null)
        {
            // If the kind cannot be read, tipoAnterior stays null and undo infers the kind from
            // the text.
            try { tipoAnterior = clave.GetValueKind(cambio.Valor).ToString(); } catch { }
        }

        if (cambio.Borrar)
        {
            clave.DeleteValue(cambio.Valor, throwOnMissingValue: false);
        }
        else if (cambio.Numero is int n)
        {
            clave.SetValue(cambio.Valor, n, RegistryValueKind.DWord);
        }
        else if (cambio.Texto is { } texto)
        {
            clave.SetValue(cambio.Valor, texto,
                cambio.Expandible ? RegistryValueKind.ExpandString : RegistryValueKind.String);
        }
        else
        {
            return new ResultadoCorreccion(false, "La corrección no dice qué valor escribir.");
        }

        // El valor anterior de un cambio sensible no se anota en el diario.
        var anotado = true;
        if (!cambio.Sensible)
        {
            // The journal stores the previous value as text. A DWord or QWord becomes its decimal
            // string, a multi-string its JSON list and a binary value its hex, which undo parses back.
            anotado = Anotar(new CorreccionAplicada(hallazgo.Id, c.Titulo, DateTimeOffset.Now, c.Tipo, c.Descripcion,
                anterior switch
                {
                    string[] lineas => JsonSerializer.Serialize(lineas),
                    byte[] bytes => Convert.ToHexString(bytes),
                    _ => anterior?.ToString(),
                }, $"HKLM\\{cambio.Ruta}", cambio.Valor, tipoAnterior));
        }

        var aviso = c.RequiereReinicio
            ? " El cambio surte efecto al reiniciar el equipo."
            : "";
        if (cambio.Sensible)
            aviso += " No queda copia del valor anterior, así que esto no se puede deshacer.";
        if (!anotado) aviso += SinDiario;

        return new ResultadoCorreccion(true, $"{c.Titulo}: hecho.{aviso}", PideReinicio: c.RequiereReinicio);
    }

    // Rutas sobre las que Vigía no va a aplicar ningún cambio de permisos.
    // Un «retirar Usuarios recursivo» sobre una de estas deja el equipo sin poder
    // arrancar o sin actualizaciones de las que depende Windows. La comprobación
    // solo evita los errores más evidentes.
    private static bool EsRutaProhibida(string ruta, out string motivo)
    {
        motivo = "";
        string completa;
        // The path is normalised and its trailing backslashes are removed so it compares equal to
        // the normalised protected folders. A path that cannot be parsed counts as forbidden
        // rather than allowed.
        try { completa = Path.GetFullPath(ruta).TrimEnd('\\'); }
        catch (Exception ex) { motivo = $"no se puede interpretar como ruta ({ex.Message})"; return true; }

        if (completa.Length == 0) { motivo = "está vacía"; return true; }

        var raiz = (Path.GetPathRoot(completa) ?? "").TrimEnd('\\');
        // After trimming, "C:\" becomes "C:", the same as its trimmed root, so any drive root is
        // caught here.
        if (string.Equals(completa, raiz, StringComparison.OrdinalIgnoreCase))
        { motivo = "es la raíz de una unidad"; return true; }

        // La ruta no puede ser una de estas ni contenerla: un recurse sobre ellas
        // toca el sistema por debajo y el equipo deja de arrancar limpio.
        foreach (var (carpeta, etiqueta) in CarpetasProtegidas())
        {
            // An empty string means the special folder could not be resolved. Without this skip,
            // every path would start with "" + "\\" comparisons that mean nothing.
            if (carpeta.Length == 0) continue;
            if (string.Equals(completa, carpeta, StringComparison.OrdinalIgnoreCase))
                { motivo = $"es {etiqueta}"; return true; }

            // This rejects a path that is a parent of a protected folder. For example, C:\Users
            // contains C:\Users\ana. The trailing "\\" stops C:\Prog from matching C:\Program
            // Files.
            if (carpeta.StartsWith(completa + "\\", StringComparison.OrdinalIgnoreCase))
                { motivo = $"contiene {etiqueta}"; return true; }
        }
        return false;
    }

    private static IEnumerable<(string Ruta, string Etiqueta)> CarpetasProtegidas()
    {
        yield return (CarpetaEspecial(Environment.SpecialFolder.Windows), "la carpeta de Windows");
        yield return (CarpetaEspecial(Environment.SpecialFolder.System), "System32");
        yield return (CarpetaEspecial(Environment.SpecialFolder.ProgramFiles), "Archivos de programa");
        yield return (CarpetaEspecial(Environment.SpecialFolder.ProgramFilesX86), "Archivos de programa (x86)");
        yield return (CarpetaEspecial(Environment.SpecialFolder.UserProfile), "el perfil de este usuario");
    }

    internal static string CarpetaEspecial(Environment.SpecialFolder cual)
    {
        try
        {
            var v = Environment.GetFolderPath(cual);
            // The folder is normalised the same way as EsRutaProhibida normalises paths, so the
            // two compare directly. An empty result or an exception both give "".
            return v.Length == 0 ? "" : Path.GetFullPath(v).TrimEnd('\\');
        }
        catch { return ""; }
    }

    private async Task<ResultadoCorreccion> AplicarPermisosAsync(Hallazgo hallazgo, Correccion c, CancellationToken token)
    {
        var cambio = c.Permisos!;
        if (cambio is null)
            return new ResultadoCorreccion(false, "La corrección no dice qué permiso retirar.");

        var rutas = cambio.Rutas
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // Antes de lo que sea: no se toca ninguna ruta peligrosa. El «retirar
        // recursivo» sobre %WINDIR%, System32 o la raíz de un disco deja el
        // equipo sin poder hacer nada.
        var prohibidas = new List<string>();
        foreach (var ruta in rutas)
            if (EsRutaProhibida(ruta, out var motivo)) prohibidas.Add($"{ruta} ({motivo})");
        if (prohibidas.Count > 0)
            return new ResultadoCorreccion(false,
                "Vigía no va a tocar los permisos de esa ruta: " + string.Join(" · ", prohibidas) +
                ". El cambio es recursivo, y sobre una carpeta del sistema o la raíz de un disco dejaría el equipo sin arrancar. " +
                "Si de verdad hace falta, hazlo a mano sobre la carpeta concreta del programa.");

        // Paths that no longer exist are ignored, not reported. The counts shown to the user are
        // relative to the existing paths.
        var existentes = rutas.Where(r => Directory.Exists(r) || File.Exists(r)).ToList();
        if (existentes.Count == 0)
            return new ResultadoCorreccion(false, "Ninguna de esas rutas existe ya.");

        // Se guarda la DACL de cada ruta ANTES de tocarla, y solo se acepta el
        // cambio si la copia quedó hecha. Sin copia no hay deshacer posible.
        // Si icacls no puede guardarla (p. ej. en recursos extremadamente
        // grandes), aquí nos abstenemos en lugar de cambiar a ciegas: el operador
        // puede retirar el permiso a mano sobre la subcarpeta concreta.
        var copias = new List<string>();
        var tocadas = new List<string>();
        var fallos = new List<string>();
        int hechas = 0, sinRespaldo = 0;
        foreach (var ruta in existentes)
        {
            // The ACL copy is taken before each change, per path. A path whose copy fails is
            // skipped and never changed.
            var antes = await GuardarAclAsync(ruta, token);
            if (antes is null)
            {
                sinRespaldo++;
                fallos.Add(Path.GetFileName(ruta) + ": no se pudo guardar copia de los permisos, no se tocó");
                continue;
            }

            // /T applies the change to everything under the path, and /C keeps going past files
            // that fail. This recursion is why the forbidden-path check runs first. It gets the
            // same tope as the copy, since it walks the same tree.
            var (ok, salida) = await EjecutarAsync("icacls",
                [ruta, "/remove:g", cambio.Principal, "/T", "/C"], token, tope: TopeRespaldo);
            // A path goes into the journal once its copy is made and icacls ran on it, even when
            // icacls failed or was killed: it may have changed part of the tree, and the copy is
            // what undoes that. Restoring a path that did not change leaves it as it is.
            tocadas.Add(ruta); copias.Add($"### {ruta}\n{antes}");
            if (ok) hechas++;
            else fallos.Add($"{Path.GetFileName(ruta)}: {salida.Split('\n')[0].Trim()}");
        }

        // Nothing is journaled when no path was touched, so undo never gets an entry with an
        // empty copy.
        var anotado = copias.Count > 0 && Anotar(new CorreccionAplicada(hallazgo.Id, c.Titulo, DateTimeOffset.Now, c.Tipo, c.Descripcion,
                string.Join("\n", copias), string.Join('|', tocadas), cambio.Principal, null));

        if (hechas == 0)
            return new ResultadoCorreccion(false, sinRespaldo == existentes.Count
                ? "No se pudo guardar copia de los permisos, así que no se cambió nada: sin copia no habría forma de volver atrás. Suele pasar con carpetas de muchos miles de ficheros; prueba sobre la subcarpeta concreta."
                : $"No se retiró el permiso de ninguna ruta. {string.Join(" · ", fallos)}");

        var resumen = hechas == existentes.Count
            ? $"Permiso de escritura retirado de {hechas} ruta(s). Se puede deshacer desde «Cambios hechos»."
            : $"Retirado de {hechas} de {existentes.Count}. No se pudo en: {string.Join(" · ", fallos)}";

        return new ResultadoCorreccion(true, resumen + (anotado ? "" : SinDiario));
    }

    private ResultadoCorreccion AplicarPath(Hallazgo hallazgo, Correccion c)
    {
        using var clave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", writable: true)
            ?? throw new InvalidOperationException("No se pudo abrir el entorno del equipo.");

        // DoNotExpandEnvironmentNames keeps %VAR% references literal, so the value written back
        // and the journal copy both keep them unexpanded.
        var actual = clave.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        if (actual.Length == 0)
            return new ResultadoCorreccion(false, "El PATH del equipo está vacío.");

        var objetivo = (c.Destino ?? "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (objetivo.Length == 0)
            return new ResultadoCorreccion(false, "La corrección no dice qué entrada quitar.");

        var entradas = actual.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each entry is expanded before comparing, so %ProgramFiles%\X matches a target given as
        // C:\Program Files\X. Trailing backslashes are ignored on both sides. Every entry that
        // matches is removed, including duplicates.
        var conservadas = entradas
            .Where(p => !objetivo.Any(o => string.Equals(
                Environment.ExpandEnvironmentVariables(p).TrimEnd('\\'),
                o.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var quitadas = entradas.Length - conservadas.Count;
        if (quitadas == 0)
            return new ResultadoCorreccion(false, "Esas entradas ya no están en el PATH del equipo.");

        // Only the kept entries are written back, in their original unexpanded form. Empty entries
        // and surrounding spaces from the old value are dropped.
        clave.SetValue("Path", string.Join(';', conservadas), RegistryValueKind.ExpandString);

        // The journal stores the full previous PATH, so undoing replaces the whole value rather
        // than putting back single entries.
        var anotado = Anotar(new CorreccionAplicada(hallazgo.Id, c.Titulo, DateTimeOffset.Now, c.Tipo, c.Descripcion,
            actual, @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "Path", null));

        return new ResultadoCorreccion(true,
            $"{quitadas} entrada(s) fuera del PATH del equipo. Las consolas ya abiertas conservan el PATH viejo hasta que se cierren." +
            (anotado ? "" : SinDiario));
    }

    private static ResultadoCorreccion Abrir(Correccion c)
    {
        if (c.Destino is not { Length: > 0 } destino)
            return new ResultadoCorreccion(false, "La corrección no dice qué abrir.");

        Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
        return new ResultadoCorreccion(true, "Abierto.");
    }

    // ---- Diario y deshacer ----

    public IReadOnlyList<CorreccionAplicada> Historial()
    {
        try
        {
            if (!File.Exists(RutaDiario))
                return Array.Empty<CorreccionAplicada>();
            return JsonSerializer.Deserialize<List<CorreccionAplicada>>(File.ReadAllText(RutaDiario), Json)
                ?? new List<CorreccionAplicada>();
        }
        catch { return Array.Empty<CorreccionAplicada>(); }
    }

    public async Task<ResultadoCorreccion> DeshacerAsync(CorreccionAplicada aplicada, CancellationToken token = default)
    {
        if (!Sampling.StaticInfo.IsElevated())
            return new ResultadoCorreccion(false, "Deshacer necesita permisos de administrador.", PideElevacion: true);

        try
        {
            switch (aplicada.Tipo)
            {
                case TipoCorreccion.Registro:
                {
                    var ruta = aplicada.Ruta.Replace(@"HKLM\", "", StringComparison.OrdinalIgnoreCase);
                    using var clave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ruta, writable: true);
                    if (clave is null) return new ResultadoCorreccion(false, "La clave ya no existe.");
                    // A null Anterior means the value did not exist before the change, so undo
                    // removes it.
                    if (aplicada.Anterior is null) clave.DeleteValue(aplicada.Valor, false);
                    else
                    {
                        // DWord, QWord, ExpandString, String, MultiString and Binary are restored
                        // with their own kind. Any other saved kind falls through to the inference below.
                        var tipo = aplicada.AnteriorTipo switch
                        {
                            "DWord" => RegistryValueKind.DWord,
                            "QWord" => RegistryValueKind.QWord,
                            "ExpandString" => RegistryValueKind.ExpandString,
                            "String" => RegistryValueKind.String,
                            "MultiString" => RegistryValueKind.MultiString,
                            "Binary" => RegistryValueKind.Binary,
                            // Sin tipo guardado: derivarlo del valor. Un número solo puede
                            // ser DWord; decirle «String» a un valor numérico fallaría.
                            _ => int.TryParse(aplicada.Anterior, out _) ? RegistryValueKind.DWord : RegistryValueKind.String,
                        };
                        if (tipo == RegistryValueKind.DWord)
                        {
                            // This fails only when the saved text is not a valid int, for example
                            // a DWord value above int.MaxValue stored as text.
                            if (!int.TryParse(aplicada.Anterior, out var n))
                                return new ResultadoCorreccion(false, "El valor anterior no se puede interpretar como número.");
                            clave.SetValue(aplicada.Valor, n, RegistryValueKind.DWord);
                        }
                        else clave.SetValue(aplicada.Valor, tipo switch
                        {
                            RegistryValueKind.QWord => long.Parse(aplicada.Anterior),
                            RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(aplicada.Anterior)!,
                            RegistryValueKind.Binary => Convert.FromHexString(aplicada.Anterior),
                            _ => (object)aplicada.Anterior,
                        }, tipo);
                    }
                    break;
                }
                case TipoCorreccion.Path:
                {
                    var ruta = aplicada.Ruta.Replace(@"HKLM\", "", StringComparison.OrdinalIgnoreCase);
                    using var clave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ruta, writable: true);
                    // A Path entry without its previous text cannot be restored, because the old
                    // PATH is rewritten in full.
                    if (clave is null || aplicada.Anterior is null)
                        return new ResultadoCorreccion(false, "No hay valor anterior guardado.");
                    clave.SetValue("Path", aplicada.Anterior, RegistryValueKind.ExpandString);
                    break;
                }
                case TipoCorreccion.Permisos:
                {
                    // Anterior is null only when the entry was written without a copy of the ACLs.
                    if (aplicada.Anterior is null)
                        return new ResultadoCorreccion(false,
                            $"No se guardó copia de los permisos, así que no se puede deshacer automáticamente. Devuelve a mano el permiso de escritura del grupo Usuarios sobre {aplicada.Ruta}.");

                    // La copia guarda la DACL de cada ruta por separado, sección
                    // «### ruta». Se vuelve ruta a ruta con la que corresponda.
                    var secciones = aplicada.Anterior.Split("### ", StringSplitOptions.RemoveEmptyEntries)
                        .Select(b =>
                        {
                            var salto = b.IndexOf('\n');
                            return salto < 0 ? (b.Trim(), "") : (b[..salto].Trim(), b[(salto + 1)..]);
                        })
                        .Where(b => b.Item2.Trim().Length > 0)
                        .ToList();
                    if (secciones.Count == 0)
                        return new ResultadoCorreccion(false, "La copia de permisos guardada está vacía.");

                    int restauradas = 0;
                    foreach (var (ruta, antes) in secciones)
                    {
                        // icacls /restore trabaja con ficheros, no con la entrada por pipes.
                        var temporal = Path.Combine(Path.GetTempPath(), $"vigia-acl-{Guid.NewGuid():N}.txt");
                        // icacls /save writes its file as UTF-16, so the section is written back
                        // with Encoding.Unicode, matching how GuardarAclAsync reads it.
                        await File.WriteAllTextAsync(temporal, antes, Encoding.Unicode, token);
                        // icacls /save records each entry by name relative to the folder that held
                        // the saved path, so /restore has to run from that parent folder. For
                        // example, C:\Apps\Tool is restored from C:\Apps.
                        var origen = Path.GetDirectoryName(ruta.TrimEnd('\\')) ?? ruta;
                        var (ok, _) = await EjecutarAsync("icacls", [origen, "/restore", temporal, "/C"], token);
                        try { File.Delete(temporal); } catch { }
                        if (ok) restauradas++;
                    }
                    // Con una sola ruta sin restaurar la entrada se queda en el diario con todas sus
                    // copias, para volver a intentarlo: restaurar otra vez las que ya volvieron las deja igual.
                    if (restauradas < secciones.Count)
                        return new ResultadoCorreccion(false, restauradas == 0
                            ? "icacls no pudo restaurar ninguno de los permisos."
                            : $"icacls restauró {restauradas} de {secciones.Count} rutas. El cambio sigue en «Cambios hechos» para volver a intentarlo.");
                    break;
                }
                default:
                    return new ResultadoCorreccion(false, "Esa corrección no cambió nada, no hay nada que deshacer.");
            }

            // The entry leaves the journal only after a restore counted as done. For permissions
            // this means every path was restored.
            Olvidar(aplicada);
            return new ResultadoCorreccion(true, $"Deshecho: {aplicada.Titulo}.");
        }
        catch (Exception ex)
        {
            return new ResultadoCorreccion(false, $"No se pudo deshacer: {ex.Message}");
        }
    }

    private bool Anotar(CorreccionAplicada entrada)
    {
        try
        {
            // Historial returns an empty list when the file is unreadable, so a corrupt journal
            // gets overwritten with only the new entry.
            var lista = Historial().ToList();
            // Una corrección repetida sobre el mismo sitio no se anota de nuevo: se conserva la primera entrada.
            if (!lista.Any(e => e.HallazgoId == entrada.HallazgoId && e.Ruta == entrada.Ruta))
                lista.Add(entrada);

            Directory.CreateDirectory(SettingsStore.DataDirectory);
            File.WriteAllText(RutaDiario, JsonSerializer.Serialize(lista, Json));
            return true;
        }
        catch
        {
            // Si no se puede escribir, la corrección ya está hecha pero no se podrá deshacer: quien llama lo avisa.
            return false;
        }
    }

    private void Olvidar(CorreccionAplicada entrada)
    {
        try
        {
            // This removes every entry with the same HallazgoId and Ruta, which by the rule in
            // Anotar is at most one.
            var lista = Historial()
                .Where(e => !(e.HallazgoId == entrada.HallazgoId && e.Ruta == entrada.Ruta))
                .ToList();
            File.WriteAllText(RutaDiario, JsonSerializer.Serialize(lista, Json));
        }
        catch { }
    }

    /// <summary>
    /// DACL de una ruta y su contenido, con la forma que espera «icacls /restore».
    /// Devuelve null si no se pudo leer: en ese caso no se aplica ningún cambio,
    /// porque un cambio sin posibilidad de deshacer no es una corrección, es un
    /// destrozo silencioso.
    /// </summary>
    private static async Task<string?> GuardarAclAsync(string ruta, CancellationToken token)
    {
        var temporal = Path.Combine(Path.GetTempPath(), $"vigia-acl-{Guid.NewGuid():N}.txt");
        try
        {
            // The tope is longer than the default 60 seconds because saving recursively can cover
            // very large trees.
            var (ok, _) = await EjecutarAsync("icacls", [ruta, "/save", temporal, "/T", "/C"], token,
                tope: TopeRespaldo);
            if (!ok || !File.Exists(temporal)) return null;
            var texto = await File.ReadAllTextAsync(temporal, System.Text.Encoding.Unicode, token);
            // A copy that is empty or only whitespace counts as failed, so the change is not
            // applied.
            return texto.Trim().Length == 0 ? null : texto;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The temporary file is always deleted, whether the save worked or not.
            try { File.Delete(temporal); } catch { }
        }
    }

    private static async Task<(bool Ok, string Salida)> EjecutarAsync(string programa, string[] args, CancellationToken token, TimeSpan? tope = null)
    {
        var info = new ProcessStartInfo(programa)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args) info.ArgumentList.Add(a);

        using var proc = Process.Start(info);
        if (proc is null) return (false, $"no se pudo iniciar {programa}");

        // Acotado: un icacls recursivo sobre muchos miles de ficheros no puede
        // bloquear Corregir. Si no termina en el tiempo asignado, se mata.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout is linked to the caller's token, so either a cancellation or the time limit
        // ends the wait.
        limite.CancelAfter(tope ?? TimeSpan.FromSeconds(60));
        // Both output streams are read concurrently, before waiting for exit, so a full pipe
        // cannot block the process.
        var salida = proc.StandardOutput.ReadToEndAsync(limite.Token);
        var error = proc.StandardError.ReadToEndAsync(limite.Token);
        try
        {
            await proc.WaitForExitAsync(limite.Token);
        }
        catch (OperationCanceledException)
        {
            // This kills the whole process tree on both timeout and caller cancellation. The
            // result is reported as no response in either case.
            try { proc.Kill(entireProcessTree: true); } catch { }
            return (false, $"{programa} no respondió");
        }

        var texto = await salida;
        var err = await error;
        // Success depends only on exit code 0. When stderr has text, it is returned in place of
        // stdout.
        return (proc.ExitCode == 0, string.IsNullOrWhiteSpace(err) ? texto : err);
    }
}
