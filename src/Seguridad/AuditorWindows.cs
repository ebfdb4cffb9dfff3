/*
 * Audits the local Windows configuration without changing it. It returns a list of Hallazgo
 * findings, a count of checks run, and notes on checks that could not be made. Revisar runs a
 * fixed sequence of checks and then the additional ones in RevisarExtra. Each check is wrapped in
 * Intentar, so a failing check becomes a note and the rest still run, while cancellation still
 * propagates. Most checks read registry values through Leer and LeerDword or query WMI, and when a
 * value matches a risky setting they append one Hallazgo with evidence and a Correccion describing
 * a remediation. The permission checks share the SID set built once in the constructor, which
 * PuedoEscribirEn uses to decide whether the current account can write a file or folder.
 */
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;
namespace Vigia.Agent.Seguridad;

/// <summary>
/// Instance state is only the current identity and the SID set derived from it. The checks that
/// test file permissions are instance methods for that reason. The registry and WMI checks are
/// static and share nothing but the output lists passed to them.
/// </summary>
public sealed class AuditorWindows
{
    /// <summary>
    /// Rights that count as being able to plant or replace something: CreateFiles (the same flag as
    /// WriteData), AppendData, Delete, ChangePermissions and TakeOwnership. The last two count
    /// because a holder can grant itself the others. For folders, PuedoEscribirEn removes
    /// AppendData from this set.
    /// </summary>
    private const FileSystemRights DerechosDeEscritura = FileSystemRights.CreateFiles | FileSystemRights.AppendData
        | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// Identity of the process account, taken once when the instance is created. The constructor
    /// reads its Groups and User to build _misSids.
    /// </summary>
    private readonly WindowsIdentity _yo = WindowsIdentity.GetCurrent();
    /// <summary>
    /// SIDs whose access entries count as mine in PuedoEscribirEn: the user's own SID plus every
    /// group SID not in GruposAdministrativos. It is filled once in the constructor and only read
    /// afterwards.
    /// </summary>
    private readonly HashSet<SecurityIdentifier> _misSids;

    /// <summary>
    /// Turns GruposAdministrativos into SecurityIdentifier objects first, so the group filter below
    /// is a set lookup. The user SID is added after the loop and does not pass through that filter.
    /// </summary>
    public AuditorWindows()
    {
        var administrativos = new HashSet<SecurityIdentifier>();
        foreach (var id in GruposAdministrativos)
        {
            // A null domain SID is passed. Any well-known type that cannot be built that way
            // throws ArgumentException and is left out of the filter instead of aborting
            // construction.
            try { administrativos.Add(new SecurityIdentifier(id, null)); }
            catch (ArgumentException) { }
        }

        // Los grupos privilegiados a los que pertenezco no cuentan: lo que solo ellos pueden escribir ya lo
        // controla quien administra el equipo
        _misSids = new HashSet<SecurityIdentifier>();
        // If the exception is thrown, _misSids keeps whatever was added before it. With an empty
        // set, PuedoEscribirEn finds no matching entry and answers false for every path.
        try
        {
            // A null Groups collection becomes an empty one, leaving only the user SID. Example: a
            // member of Users and Administrators keeps the Users SID and drops the Administrators
            // one, so a folder that only Administrators can write produces no finding.
            foreach (var grupo in _yo.Groups ?? new IdentityReferenceCollection())
                if (grupo is SecurityIdentifier s && !administrativos.Contains(s)) _misSids.Add(s);

            // Mi propio SID no figura entre mis grupos: se añade aparte
            var yo = _yo.User;
            // A null User adds nothing. In that case the set holds only the filtered groups.
            if (yo is not null) _misSids.Add(yo);
        }
        // Mono no implementa Groups ni User: sin SIDs legibles, ningún permiso cuenta como mío
        catch (NotImplementedException) { }
    }

    /// <summary>Revisa la configuración de seguridad del equipo. Sólo lee — el arreglo es otra cosa.</summary>
    public (List<Hallazgo> Hallazgos, int Comprobadas, List<string> NoAplicables) Revisar(
        CancellationToken token = default)
    {
        // salida and noAplicables are shared by every check below. Checks append in the order they
        // run, so findings come out grouped by check in this order.
        var salida = new List<Hallazgo>();
        var noAplicables = new List<string>();
        // comprobadas adds up whatever each check returns. Some return the number of items
        // examined (services, PATH folders, adapters), others a fixed 1 or 2, and a failed check
        // contributes 0.
        var comprobadas = 0;

        // The two service checks get the token because they loop over every service key.
        // Cancelling makes ThrowIfCancellationRequested throw, and Intentar lets that exception
        // out, so the whole review stops instead of recording a note.
        comprobadas += Intentar("Rutas de servicio sin comillas", () => RevisarServiciosSinComillas(salida, token), noAplicables);
        comprobadas += Intentar("Permisos de los binarios de servicio", () => RevisarPermisosDeServicios(salida, token), noAplicables);
        comprobadas += Intentar("Carpetas del PATH escribibles", () => RevisarPathEscribible(salida), noAplicables);
        comprobadas += Intentar("Instalador con privilegios elevados", () => RevisarInstaladorElevado(salida), noAplicables);
        comprobadas += Intentar("Inicio de sesión automático", () => RevisarAutologon(salida), noAplicables);
        comprobadas += Intentar("WDigest", () => RevisarWDigest(salida), noAplicables);
        comprobadas += Intentar("SMBv1", () => RevisarSmb1(salida), noAplicables);
        comprobadas += Intentar("LLMNR", () => RevisarLlmnr(salida), noAplicables);
        comprobadas += Intentar("Escritorio remoto", () => RevisarRdp(salida), noAplicables);
        comprobadas += Intentar("Control de cuentas de usuario (UAC)", () => RevisarUac(salida), noAplicables);
        comprobadas += Intentar("Cortafuegos", () => RevisarCortafuegos(salida), noAplicables);
        comprobadas += Intentar("PowerShell 2.0", () => RevisarPowerShell2(salida), noAplicables);

        // The additional checks write their failures into the same noAplicables list. Their
        // findings are appended after all the findings above.
        var extra = RevisarExtra(noAplicables, token);
        salida.AddRange(extra.Hallazgos);
        comprobadas += extra.Comprobadas;

        // These three notes are added whenever the process is not elevated. No check in this class
        // covers those topics; the entries only tell the caller they were not performed.
        if (!Vigia.Agent.Sampling.StaticInfo.IsElevated())
        {
            noAplicables.Add("Inicios de sesión fallidos (registro de Seguridad): requiere administrador");
            noAplicables.Add("Estado de BitLocker: requiere administrador");
            noAplicables.Add("Directivas de contraseña locales: requiere administrador");
        }

        return (salida, comprobadas, noAplicables);
    }

    /// <summary>
    /// Runs one check and returns its count. Any exception other than OperationCanceledException
    /// becomes a line "name: la comprobación falló (message)" in noAplicables and a count of 0.
    /// Findings the check added before throwing stay in the shared output list.
    /// </summary>
    private static int Intentar(string nombre, Func<int> comprobacion, List<string> noAplicables)
    {
        try { return comprobacion(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            noAplicables.Add($"{nombre}: la comprobación falló ({ex.Message})");
            return 0;
        }
    }

    // ---------------------------------------------------------------- servicios

    /// <summary>ImagePath sin comillas con espacios: Windows prueba cada trozo y ejecuta lo primero que exista.</summary>
    private int RevisarServiciosSinComillas(List<Hallazgo> salida, CancellationToken token)
    {
        // Returns the number of services whose unquoted ImagePath passed the filters below, not
        // the number of findings. A missing or unreadable Services key counts as zero services
        // checked.
        using var servicios = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (servicios is null) return 0;

        var revisados = 0;
        foreach (var nombre in servicios.GetSubKeyNames())
        {
            token.ThrowIfCancellationRequested();
            using var clave = servicios.OpenSubKey(nombre);
            // Only string values are considered. A key without ImagePath, or one that cannot be
            // opened, is skipped.
            if (clave?.GetValue("ImagePath") is not string ruta) continue;
            ruta = ruta.Trim();

            // An already quoted path is not split by Windows, and an empty path has nothing to
            // run.
            if (string.IsNullOrEmpty(ruta) || ruta.StartsWith('"')) continue;
            // Controladores y servicios del propio sistema: nadie escribe en C:\Windows sin ser administrador
            var tipo = clave.GetValue("Type") is int t ? t : 0;
            // Service type values 1, 2 and 8 are driver types (kernel, file system and
            // recognizer). A missing or non-integer Type reads as 0 and the service is kept.
            if (tipo is 1 or 2 or 8) continue;
            // Paths in NT namespace form (\??\ prefix) or relative to \SystemRoot are skipped
            // along with the drivers.
            if (ruta.StartsWith(@"\??\") || ruta.StartsWith(@"\SystemRoot")) continue;

            // revisados counts every candidate reaching this point, even when no space or writable
            // folder turns up afterwards.
            revisados++;
            // Hay espacios sin entrecomillar → Windows prueba cada trozo y ejecuta lo primero que exista.
            // El binario es hasta el .exe; lo que viene detrás son argumentos y no cuentan como trozo.
            var fin = ruta.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Example: "C:\Program Files\App\svc.exe -k run" is cut to "C:\Program
            // Files\App\svc.exe". When ".exe" is absent, or found at index 0, the whole string is
            // used, arguments included.
            var binario = fin > 0 ? ruta[..(fin + 4)] : ruta;
            // Only spaces inside the executable path matter. "C:\Tools\svc.exe -k run" produces no
            // finding.
            if (!binario.Contains(' ')) continue;
            // No finding unless one of the folders Windows would try is writable by my SIDs.
            if (PrimerPuntoPlantable(binario) is not { } carpeta) continue;

            // Adds one finding per service, with the service name in its Id. Riesgo names the
            // executable Windows would try, built by EjecutableProbado from the text after the
            // writable folder. The remediation rewrites ImagePath as the quoted binary followed by
            // the original arguments from argumentosDe.
            salida.Add(new(
                Id: "win:sincomillas:" + nombre,
                Gravedad: Gravedad.Alta,
                Area: "Windows",
                Titulo: $"El servicio «{nombre}» tiene la ruta sin comillas y es explotable",
                Detalle: "Windows parte la ruta por los espacios y prueba cada trozo por orden. Como se puede escribir en uno de esos " +
                              "sitios, plantar ahí un ejecutable hace que el servicio lo arranque en el siguiente reinicio, con la cuenta del servicio.",
                Remedio: "Pon la ruta entre comillas. Si el servicio es de un programa instalado, avisa además a su fabricante: el instalador lo está haciendo mal.",
                Evidencia: $"ImagePath = {ruta}  ·  se puede escribir en {carpeta}",
                Referencia: "CWE-428",
                Riesgo: $"Guardas un ejecutable tuyo como «{Path.Combine(carpeta, EjecutableProbado(binario[carpeta.Length..]))}». En el siguiente arranque Windows lo " +
                        "ejecuta a él en vez de al servicio real, con la cuenta del servicio —normalmente SYSTEM, que es más que administrador—. " +
                        "No hace falta explotar nada: es cómo Windows resuelve las rutas con espacios.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: $"Poner la ruta entre comillas",
                    Descripcion: $"Reescribe ImagePath del servicio {nombre} entrecomillando la ruta del ejecutable, para que Windows deje de probar los trozos sueltos.",
                    Comando: "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + nombre +
                              "\" /v ImagePath /t REG_EXPAND_SZ /d \"\\\"" + binario + "\\\"" + argumentosDe(ruta, binario) + "\" /f",
                    RequiereAdmin: true, RequiereReinicio: false,
                    Advertencia: "El servicio seguirá arrancando igual; solo cambia cómo se interpreta la ruta.",
                    Registro: new("SYSTEM\\CurrentControlSet\\Services\\" + nombre, "ImagePath", null,
                                        "\"" + binario + "\"" + argumentosDe(ruta, binario), true))));
        }

        return revisados;
    }

    /// <summary>Nombre del ejecutable que Windows probaría con el primer trozo de la ruta (lo que sigue a la carpeta plantable).</summary>
    private static string EjecutableProbado(string binario)
    {
        // binario here is the part after the writable folder. Trace for "C:\Program Files\My
        // App\svc.exe" with folder "C:\Program Files": the remainder "\My App\svc.exe" is cut at
        // the first space to "\My", split on backslashes into "" and "My", and the last piece
        // gives "My.exe". With folder "C:\" the result is "Program.exe".
        var trozos = binario.Split(' ')[0].Split('\\');
        return trozos[^1] + ".exe";
    }

    /// <summary>Los argumentos que acompañan al ejecutable en el ImagePath; aquí, solo el resto.</summary>
    private static string argumentosDe(string imagePath, string binario)
    {
        // Finds binario inside the original ImagePath, ignoring case. It returns what follows with
        // trailing whitespace removed but the leading space kept, so the result can be appended
        // right after the closing quote. Example: "C:\Program Files\App\svc.exe -k run" gives " -k
        // run". If binario is not found, or only whitespace follows, the result is empty.
        var inicio = imagePath.IndexOf(binario, StringComparison.OrdinalIgnoreCase);
        if (inicio < 0) return "";
        var resto = imagePath[(inicio + binario.Length)..];
        return string.IsNullOrWhiteSpace(resto) ? "" : resto.TrimEnd();
    }

    /// <summary>Primera carpeta de la ruta en la que se puede escribir y en la que Windows probaría un trozo suelto.</summary>
    private string? PrimerPuntoPlantable(string binario)
    {
        // Walks the space-separated pieces, growing the candidate path one piece at a time and
        // testing the folder that contains it. Trace for "C:\Program Files\My App\svc.exe": the
        // pieces are "C:\Program", "Files\My" and "App\svc.exe", and the folders tested are "C:\"
        // then "C:\Program Files". The folder holding the real executable is not among them.
        var partes = binario.Split(' ');
        var ruta = partes[0];
        for (var i = 1; i < partes.Length; i++)
        {
            // A candidate with no directory part gives an empty folder, which is skipped rather
            // than tested as the current directory.
            var carpeta = Path.GetDirectoryName(ruta) ?? "";
            if (carpeta.Length > 0 && PuedoEscribirEn(carpeta)) return carpeta;
            ruta += " " + partes[i];
        }
        // null means no tried location is writable, and the caller then reports nothing for this
        // service.
        return null;
    }

    /// <summary>Ejecutable de servicio al que puedo escribir, o cuyo directorio es escribible → sustitución que da privilegios.</summary>
    private int RevisarPermisosDeServicios(List<Hallazgo> salida, CancellationToken token)
    {
        // Returns the number of distinct existing service executables examined.
        using var servicios = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (servicios is null) return 0;

        var revisados = 0;
        // Paths are compared ignoring case, so paths differing only in letter case count once.
        // Only the first service found using a binary can produce a finding for it.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var nombre in servicios.GetSubKeyNames())
        {
            token.ThrowIfCancellationRequested();
            using var clave = servicios.OpenSubKey(nombre);
            if (clave?.GetValue("ImagePath") is not string ruta) continue;
            var tipo = clave.GetValue("Type") is int t ? t : 0;   // los kernel y del sistema no se tocan
            if (tipo is 1 or 2 or 8) continue;

            // ExtraerBinario handles both the quoted and unquoted forms and expands variables such
            // as %SystemRoot%, so File.Exists receives a real path.
            var binario = ExtraerBinario(ruta);
            if (binario.Length == 0 || !vistos.Add(binario)) continue;   // varios servicios comparten el mismo .exe
            // Missing files are skipped and not counted.
            if (!File.Exists(binario)) continue;
            revisados++;

            // The file itself is tested with file semantics, where AppendData counts, and its
            // folder with folder semantics. Either being writable is enough for a finding.
            var escribo = PuedoEscribirEn(binario, esCarpeta: false);
            var carpeta = Path.GetDirectoryName(binario) ?? "";
            // An executable path with no directory part leaves carpeta empty, and then only the
            // file test decides.
            var escriboEnCarpeta = carpeta.Length > 0 && PuedoEscribirEn(carpeta);
            if (!escribo && !escriboEnCarpeta) continue;

            // Detalle and Evidencia say whether the file or the folder was writable. The
            // remediation command and Permisos always target the folder, recursively with /T.
            salida.Add(new(
                Id: "win:permisoservicio:" + nombre,
                Gravedad: Gravedad.Critica,
                Area: "Windows",
                Titulo: $"El binario del servicio «{nombre}» se puede sustituir sin ser administrador",
                Detalle: escribo
                    ? "Este usuario tiene permiso de escritura sobre el ejecutable del servicio. Cambiarlo y esperar al siguiente arranque da ejecución con la cuenta del servicio."
                    : "Este usuario puede crear ficheros en la carpeta del servicio, lo que permite colocar una DLL que el ejecutable cargue al arrancar.",
                Remedio: "Retira el permiso de escritura del grupo Usuarios. Suele ser un programa instalado fuera de Archivos de programa, en una carpeta que hereda permisos de la raíz del disco.",
                Evidencia: binario + "  ·  " + (escribo ? "fichero" : "carpeta") + " con escritura",
                Referencia: "CWE-732",
                Riesgo: "Sustituyes el ejecutable por otro y esperas al siguiente arranque del equipo. Windows lo ejecuta con la cuenta del servicio, casi siempre SYSTEM. No hay que engañar a nadie ni explotar ningún fallo: el sistema simplemente arranca lo que encuentra en esa ruta.",
                Correccion: new Correccion(TipoCorreccion.Permisos,
                    Titulo: "Quitar la escritura a Usuarios",
                    Descripcion: $"Retira el permiso de escritura del grupo Usuarios sobre {carpeta}, dejando solo a Administradores y SYSTEM.",
                    Comando: $"icacls \"{carpeta}\" /remove:g *S-1-5-32-545 /T /C",
                    RequiereAdmin: true, RequiereReinicio: false,
                    Advertencia: "Si el programa se actualiza solo escribiendo en su propia carpeta sin pedir permisos, dejará de poder hacerlo y habrá que actualizarlo a mano. Es reversible desde el historial.",
                    Permisos: new(carpeta, "*S-1-5-32-545"))));
        }

        return revisados;
    }

    /// <summary>
    /// PATH del equipo: una herramienta buscada por nombre la encuentra un desconocido antes que la de verdad.
    /// Dos casos:
    ///  · carpetas del perfil de un usuario (tipo C:\Users\x\bin) → secuestro entre cuentas
    ///  · carpetas que un usuario sin privilegios puede escribir (C:\tools, C:\db, la raíz) → secuestro para subir de nivel
    /// </summary>
    private int RevisarPathEscribible(List<Hallazgo> salida)
    {
        // Solo el PATH del EQUIPO, no el de usuario: en el de usuario son tus carpetas y nadie más usa tu consola
        var dirs = (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // puestos counts PATH entries that exist, writable or not, and is the check's return
        // value.
        var puestos = 0;
        // The two lists decide which of the two findings below is produced. A writable folder goes
        // into exactly one of them.
        var escribibles = new List<string>();          // carpetas donde puede ENTRAR CUALQUIERA → escalada
        var deUsuario = new List<string>();            // carpetas de perfil de usuario → secuestro entre cuentas

        // Las carpetas bajo C:\Users son del perfil de un usuario: las escribe su dueño, pero el PATH es del
        // equipo y lo heredan todos los que abran consola — incluida la cuenta de administración.
        var miPerfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The parent of the current profile folder is taken as the users root, e.g. C:\Users\x
        // gives C:\Users. If no parent can be derived, the literal C:\Users is used.
        var carpetaUsuarios = Path.GetDirectoryName(miPerfil) ?? @"C:\Users";

        foreach (var dir in dirs)
        {
            // Entries such as %SystemRoot%\system32 are expanded before testing. Only the expanded
            // form is kept, so evidence and commands show expanded paths.
            var expandida = Environment.ExpandEnvironmentVariables(dir);
            if (!Directory.Exists(expandida)) continue;   // una entrada inexistente no se puede secuestrar hoy
            puestos++;
            // Non-writable folders only add to puestos.
            if (!PuedoEscribirEn(expandida)) continue;
            // El PATH del EQUIPO lo hereda cualquier consola que se abra en la máquina, y el dueño de la
            // carpeta puede dejar ahí un ejecutable que ejecute otra cuenta.
            if (expandida.StartsWith(carpetaUsuarios, StringComparison.OrdinalIgnoreCase))
                deUsuario.Add(expandida);
            else
                escribibles.Add(expandida);
        }

        // One finding covers every writable folder outside the users root. The title switches
        // between singular and plural by count, there is one icacls line per folder, and the
        // Permisos target joins all paths with "|".
        if (escribibles.Count > 0)
        salida.Add(new(
            Id: "win:path-escribible",
            Gravedad: Gravedad.Alta,
            Area: "Windows",
            Titulo: escribibles.Count == 1
                ? "Hay una carpeta del PATH del equipo con permiso de escritura"
                : $"Hay {escribibles.Count} carpetas del PATH del equipo con permiso de escritura",
            Detalle: "Los programas que se invocan por nombre se buscan por orden en el PATH. Con permiso de " +
                          "escritura en una de esas carpetas se puede colocar un ejecutable con el nombre de una " +
                          "herramienta corriente y quedará interceptado lo que ejecuten los demás usuarios del " +
                          "equipo, administradores incluidos. Suele venir de descomprimir una herramienta en la " +
                          "raíz del disco: C:\\ deja crear carpetas al grupo Usuarios, y la carpeta nueva hereda ese permiso.",
            Remedio: "Quita el permiso de escritura del grupo Usuarios sobre esas carpetas, o mueve las " +
                     "herramientas a Archivos de programa, que no lo concede.",
            Evidencia: string.Join("  ·  ", escribibles),
            Referencia: "CWE-427",
            Riesgo: "Dejas ahí un fichero llamado como una herramienta que se usa a diario (git.exe, kubectl.exe, " +
                    "python.exe). Cuando cualquier otra cuenta del equipo la escriba en una consola, Windows " +
                    "recorre el PATH en orden y puede encontrar el tuyo primero. Si quien la escribe es un " +
                    "administrador, tu ejecutable corre con sus permisos.",
            Correccion: new Correccion(TipoCorreccion.Permisos,
                Titulo: "Quitar la escritura a Usuarios",
                Descripcion: $"Retira el permiso de escritura del grupo Usuarios sobre las {escribibles.Count} " +
                         "carpetas, dejándolas de solo lectura para quien no sea administrador.",
                Comando: string.Join(Environment.NewLine, escribibles.Select(r =>
                    $"icacls \"{r}\" /remove:g *S-1-5-32-545 /T /C")),
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Las herramientas que se actualizan solas escribiendo en su propia carpeta (nvm, " +
                           "algunos SDK) dejarán de poder hacerlo sin permisos. Revisa la lista antes: es " +
                           "reversible, pero mejor no tener que deshacerlo.",
                Permisos: new(string.Join('|', escribibles), "*S-1-5-32-545"))));

        // A separate finding for profile folders. Its Path-type remediation lists the entries to
        // remove as comment lines starting with "#" instead of a runnable command, and passes them
        // joined with "|".
        if (deUsuario.Count > 0)
        salida.Add(new(
            Id: "win:path-perfil",
            Gravedad: Gravedad.Alta,
            Area: "Windows",
            Titulo: deUsuario.Count == 1
                ? "El PATH del equipo incluye una carpeta del perfil de un usuario"
                : $"El PATH del equipo incluye {deUsuario.Count} carpetas del perfil de un usuario",
            Detalle: "Esas carpetas pertenecen a un usuario concreto, que puede escribir en ellas por " +
                          "definición, pero están en el PATH de TODO el equipo. Cualquier otra cuenta que " +
                          "abra una consola —incluida la de un administrador— las hereda, así que su dueño " +
                          "puede colocar ahí un ejecutable y que lo ejecute otro con más permisos. Es " +
                          "escalada entre cuentas, aunque no lo parezca porque «es mi carpeta».",
            Remedio: "Sácalas del PATH del equipo y ponlas en el del usuario que las necesita. Instaladores " +
                     "como npm o nvm a veces lo hacen mal.",
            Evidencia: string.Join("  ·  ", deUsuario),
            Referencia: "CWE-427",
            Riesgo: "El dueño del perfil deja un ejecutable ahí con el nombre de una herramienta corriente. " +
                    "Cuando un administrador abre una consola, esa carpeta está en su PATH porque es del " +
                    "equipo, y acaba ejecutando algo que escribió un usuario sin privilegios. La cuenta de " +
                    "origen no necesita ningún permiso especial: es su propia carpeta.",
            Correccion: new Correccion(TipoCorreccion.Path,
                Titulo: "Sacarlas del PATH del equipo",
                Descripcion: $"Quita las {deUsuario.Count} entradas del PATH del equipo. No borra ninguna " +
                         "carpeta ni toca el PATH del usuario, que es donde deberían estar.",
                Comando: "# Variables de entorno del sistema → Path → quitar:" + Environment.NewLine +
                          string.Join(Environment.NewLine, deUsuario.Select(r => "#   " + r)),
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Las herramientas de esas carpetas dejarán de encontrarse desde otras cuentas. Para " +
                           "el usuario dueño del perfil, añádelas a su PATH personal.",
                null, null, string.Join('|', deUsuario))));

        return puestos;
    }

    // ---------------------------------------------------------------- UAC, cortafuegos, motor

    /// <summary>
    /// AlwaysInstallElevated a 1 en la rama del EQUIPO (HKLM) y en la del USUARIO (HKCU): cualquier MSI se
    /// instala como SYSTEM. La directiva es legible sin consola de administrador.
    /// </summary>
    private static int RevisarInstaladorElevado(List<Hallazgo> salida)
    {
        // LeerDword returns null for a missing key or value, so only an explicit DWORD 1 counts in
        // each hive.
        var enEquipo = LeerDword(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Installer",
                                 "AlwaysInstallElevated") == 1;
        var enUsuario = LeerDword(Registry.CurrentUser, @"SOFTWARE\Policies\Microsoft\Windows\Installer",
                                  "AlwaysInstallElevated") == 1;

        // A finding needs both hives set to 1; either alone produces nothing. The remediation
        // resets only the HKLM value.
        if (enEquipo && enUsuario)
        {
            salida.Add(new(
                Id: "win:alwaysinstallelevated",
                Gravedad: Gravedad.Critica,
                Area: "Windows",
                Titulo: "Cualquier usuario puede instalar paquetes MSI como SYSTEM",
                Detalle: "La directiva AlwaysInstallElevated está activada en las dos ramas del registro. Con " +
                              "eso, un usuario sin privilegios solo tiene que preparar un MSI y ejecutarlo para " +
                              "obtener control total del equipo. No hay ningún paso intermedio.",
                Remedio: "Pon a 0 el valor en HKLM. Si viene de una directiva de grupo del dominio, hay que " +
                         "corregirla allí o la volverá a poner.",
                Evidencia: "HKLM y HKCU · AlwaysInstallElevated = 1",
                Referencia: "CWE-250",
                Riesgo: "Un usuario cualquiera prepara un paquete .msi con lo que quiera dentro, lo ejecuta con " +
                        "doble clic y Windows lo instala como SYSTEM sin preguntar nada. Es administrador total " +
                        "en un paso, sin explotar ningún fallo: es la directiva funcionando como está escrita.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: "Desactivar la instalación elevada",
                    Descripcion: "Pone AlwaysInstallElevated a 0 en la rama del equipo. Con eso el vector queda " +
                             "cerrado aunque el valor de HKCU siga puesto: hacen falta las dos ramas.",
                    Comando: @"reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\Installer"" /v AlwaysInstallElevated /t REG_DWORD /d 0 /f",
                    RequiereAdmin: true,
                    RequiereReinicio: false,
                    Advertencia: "Si alguien lo puso a propósito para que los usuarios pudieran instalar programas " +
                               "sin llamar a soporte, dejarán de poder hacerlo.",
                    Registro: new(@"SOFTWARE\Policies\Microsoft\Windows\Installer", "AlwaysInstallElevated", 0, null, false))));
        }

        // Always counts as one check, whether or not a finding was added.
        return 1;
    }

    // ---------------------------------------------------------------- secretos y protocolos

    /// <summary>
    /// Winlogon guarda DefaultPassword en claro cuando el equipo se inicia solo: lo lee cualquiera en el
    /// registro. Un valor vacío no cuenta.
    /// </summary>
    private static int RevisarAutologon(List<Hallazgo> salida)
    {
        // Only a non-empty string value is reported. The value itself never goes into the finding,
        // only its location.
        if (Leer(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword")
            is string pass && pass.Length > 0)
        {
            salida.Add(new(
                Id: "win:autologon",
                Gravedad: Gravedad.Alta,
                Area: "Windows",
                Titulo: "Hay una contraseña de inicio de sesión automático guardada en claro",
                Detalle: "El valor DefaultPassword del registro guarda la contraseña sin cifrar, y esa parte del " +
                              "registro la puede leer cualquier usuario del equipo.",
                Remedio: "Borra el valor. Si necesitas el inicio automático, configúralo con Autologon de " +
                         "Sysinternals, que guarda la contraseña cifrada en el almacén de secretos (LSA).",
                Evidencia: @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\DefaultPassword (presente, no se muestra)",
                Referencia: "CWE-256",
                Riesgo: "Cualquier cuenta del equipo lee esa clave sin permisos especiales y se lleva la contraseña " +
                        "tal cual. Si es la misma que se usa en otros sitios —que suele serlo— el problema deja de " +
                        "ser este equipo.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: "Borrar la contraseña guardada",
                    Descripcion: "Elimina el valor DefaultPassword del registro. No escribe una cadena vacía: la borra, " +
                             "que es lo único que la quita de verdad de ahí.",
                    Comando: @"reg delete ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"" /v DefaultPassword /f",
                    RequiereAdmin: true,
                    RequiereReinicio: false,
                    Advertencia: "Si el equipo iniciaba sesión solo al arrancar, dejará de hacerlo y pedirá la " +
                               "contraseña: asegúrate de saberla antes de aplicarlo. Y esto NO se puede deshacer — guardar el valor anterior significaría copiar la contraseña a " +
                               "otro fichero en claro, que es justo lo que se está arreglando.",
                    Registro: new(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword", null, null, false, true, true))));
        }

        // Counts as one check regardless of the outcome.
        return 1;
    }

    /// <summary>
    /// WDigest con UseLogonCredential=1 deja las contraseñas en claro en la memoria, y un volcado de LSASS
    /// las entrega.
    /// </summary>
    private static int RevisarWDigest(List<Hallazgo> salida)
    {
        // Any value other than DWORD 1, a missing one included, is treated as off and produces no
        // finding.
        if (LeerDword(Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential") == 1)
        {
            salida.Add(new(
                Id: "win:wdigest",
                Gravedad: Gravedad.Alta,
                Area: "Windows",
                Titulo: "Las contraseñas se guardan en claro en la memoria del sistema",
                Detalle: "WDigest está configurado para conservar las credenciales en texto plano dentro de " +
                              "LSASS. Windows lo desactivó por defecto hace años justamente porque es lo que hace " +
                              "que un volcado de memoria entregue las contraseñas directamente.",
                Remedio: "Pon UseLogonCredential a 0 en " +
                         @"HKLM\SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest, o borra el valor.",
                Evidencia: "UseLogonCredential = 1",
                Referencia: "CWE-522",
                Riesgo: "Quien consiga permisos de administrador un momento vuelca la memoria de LSASS y sale de ahí " +
                        "con las contraseñas en texto plano, no con hashes. La diferencia importa: un hash sirve en " +
                        "esta red, una contraseña sirve en el correo, en la VPN y en todo lo demás donde esté " +
                        "repetida.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: "Dejar de guardar contraseñas en claro",
                    Descripcion: "Pone UseLogonCredential a 0, que es el comportamiento por defecto de Windows desde hace años.",
                    Comando: @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest"" /v UseLogonCredential /t REG_DWORD /d 0 /f",
                    RequiereAdmin: true,
                    RequiereReinicio: true,
                    Advertencia: "Las sesiones ya iniciadas mantienen las credenciales en memoria hasta que se " +
                               "reinicie el equipo.",
                    Registro: new(
                        @"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 0, null, false))));
        }

        return 1;
    }

    /// <summary>El servidor SMB1 (srv) está habilitado y LanmanServer depende de él.</summary>
    private static bool Smb1ServidorInstalado()
    {
        // A missing Start, or 4, means the srv driver cannot start, so there is no SMB1 server to
        // report.
        if (LeerDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\srv", "Start") is null or 4)
            return false;

        // DependOnService is a multi-string value, which GetValue returns as string[]. Any other
        // type, or a missing value, counts as not dependent.
        if (Leer(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer", "DependOnService")
            is not string[] dependencias)
            return false;

        // True only if some dependency name equals "Srv" in any letter case.
        return dependencias.Any(d => d.Equals("Srv", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// SMBv1 es el protocolo que explotan EternalBlue/WannaCry. Solo se avisa si el servidor SMB1 está instalado.
    /// </summary>
    private static int RevisarSmb1(List<Hallazgo> salida)
    {
        // El disparador real es el SERVIDOR: es el que escucha en el 445 y el que explotan EternalBlue/WannaCry.
        var smb1 = LeerDword(Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1");

        // SMB1 = 0 lo apaga antes de arrancar el servidor, así que NO escucha: no hay exposición.
        if (smb1 == 0 || !Smb1ServidorInstalado()) return 1;

        // Reached when SMB1 is missing or any value other than 0, and the srv driver is enabled
        // with LanmanServer depending on it. Evidencia tells apart a missing value and an explicit
        // one.
        salida.Add(new(
            Id: "win:smb1",
            Gravedad: Gravedad.Alta,
            Area: "Windows",
            Titulo: "El protocolo SMBv1 sigue activado",
            Detalle: "Es la versión que explotaron EternalBlue y WannaCry. No tiene firma ni cifrado y está " +
                          "obsoleta desde 2014; Windows la desinstala por defecto desde la 1709.",
            Remedio: "Desactívalo. Solo hace falta para equipos o NAS anteriores a 2008.",
            Evidencia: smb1 is null
                ? "El servidor SMB1 (srv) está instalado y LanmanServer depende de él; LanmanServer\\Parameters\\SMB1 no está definido, que equivale a activado"
                : $"LanmanServer\\Parameters\\SMB1 = {smb1}",
            Referencia: "CVE-2017-0144",
            Riesgo: "Un equipo infectado en la misma red ataca el puerto 445 y ejecuta código sin que nadie abra " +
                    "nada ni haga clic en nada. Así se movió WannaCry por dentro de las organizaciones en 2017, y " +
                    "el protocolo sigue siendo el mismo.",
            Correccion: new Correccion(TipoCorreccion.Registro,
                Titulo: "Desactivar SMBv1",
                Descripcion: "Pone SMB1 a 0 en el servidor de archivos. Para quitar también el cliente hace falta " +
                         "desinstalar la característica de Windows; el comando de abajo hace las dos cosas.",
                Comando: "Disable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -NoRestart",
                RequiereAdmin: true,
                RequiereReinicio: true,
                Advertencia: "Si compartes archivos con un NAS o un equipo anterior a Windows 7, dejarán de verse. " +
                           "Compruébalo antes si tienes hardware viejo en la red.",
                Registro: new(
                    @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0, null, false))));

        return 1;
    }

    /// <summary>
    /// LLMNR: cuando el DNS no responde, el cliente pregunta a la red y cualquiera puede contestar "ese soy yo"
    /// y capturar la autenticación del cliente (ataque NTLM-relay).
    /// </summary>
    private static int RevisarLlmnr(List<Hallazgo> salida)
    {
        // Only this policy key is read, as a DWORD. A value stored as another type reads as
        // missing.
        var multidifusion = LeerDword(Registry.LocalMachine,
            @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast");   // REG_DWORD, 0 = off

        // A missing value or 1 produces a finding. Any other value, 0 included, produces none.
        if (multidifusion is null or 1)
        salida.Add(new(
            Id: "win:llmnr",
            Gravedad: Gravedad.Media,
            Area: "Windows",
            Titulo: "LLMNR está activo: la red local puede capturar credenciales",
            Detalle: "Cuando el DNS no resuelve un nombre, Windows lo pregunta a gritos a toda la red. Cualquiera puede " +
                          "contestar «ese soy yo» y quedarse con el hash de autenticación del equipo. Es el primer paso " +
                          "de casi todo ataque interno, y basta con estar en la misma wifi.",
            Remedio: "Pon EnableMulticast a 0. El DNS normal sigue funcionando igual: esto solo apaga el grito a la " +
                     "red cuando el DNS no sabe responder.",
            Evidencia: multidifusion is null ? "EnableMulticast no está definido (equivale a activado)" : $"EnableMulticast = {multidifusion}",
            Referencia: "CWE-290",
            Riesgo: "Escribes mal el nombre de un servidor, o abres un acceso directo que apunta a uno que ya no " +
                    "existe. Tu equipo pregunta a toda la red quién es. Alguien conectado a la misma wifi responde " +
                    "«yo», tu equipo le manda tus credenciales para autenticarse, y las reenvía a otro servidor " +
                    "haciéndose pasar por ti. Es el primer paso de casi todo ataque interno y no requiere ningún " +
                    "permiso previo.",
            Correccion: new Correccion(TipoCorreccion.Registro,
                Titulo: "Desactivar LLMNR",
                Descripcion: "Escribe EnableMulticast = 0 en la directiva del cliente DNS. La resolución por DNS no " +
                         "cambia; solo deja de usarse la multidifusión como último recurso.",
                Comando: "reg add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v EnableMulticast /t REG_DWORD /d 0 /f",
                RequiereAdmin: true,
                RequiereReinicio: false,
                Advertencia: "En redes domésticas pequeñas sin DNS propio, algunos equipos se localizan por nombre " +
                           "gracias a esto y dejarán de verse. Si te pasa, se deshace desde el historial.",
                Registro: new(
                    @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0, null))));

        return 1;
    }

    /// <summary>
    /// Escritorio remoto activado, y si lo está, si exige autenticación a nivel de red (NLA).
    /// </summary>
    private static int RevisarRdp(List<Hallazgo> salida)
    {
        // fDenyTSConnections decides whether remote desktop is considered at all.
        var denegado = LeerDword(Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        // Only an explicit DWORD 0 continues; a missing value is treated like a closed service.
        // Every path returns 2, for the two settings this check covers.
        if (denegado != 0) return 2;   // cerrado, nada que reportar

        // Sin NLA el sistema entrega la pantalla de inicio de sesión ANTES de autenticar
        var nla = LeerDword(Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
        // UserAuthentication 1 gives a low-severity reminder with no remediation. A missing or any
        // other value gives the high finding with a command that sets it to 1.
        if (nla == 1)
        {
            salida.Add(new(
                Id: "win:rdp", Gravedad: Gravedad.Baja, Area: "Windows",
                Titulo: "El escritorio remoto está activado",
                Detalle: "Está bien configurado (exige autenticación a nivel de red), así que esto es solo un " +
                              "recordatorio de superficie: es el puerto que más fuerza bruta recibe de internet.",
                Remedio: "Si no lo usas, desactívalo. Si lo usas, comprueba en la sección Puertos que el 3389 no " +
                         "esté escuchando en todas las interfaces y que llegue solo por VPN.",
                Evidencia: "fDenyTSConnections = 0 · NLA activo"));
        }
        else
        salida.Add(new(
            Id: "win:rdp-nla",
            Gravedad: Gravedad.Alta,
            Area: "Windows",
            Titulo: "El escritorio remoto acepta conexiones sin autenticar primero",
            Detalle: "Sin autenticación a nivel de red (NLA), cualquiera que llegue al puerto obtiene una " +
                          "sesión de escritorio antes de demostrar quién es. Eso expone la pantalla de inicio a la " +
                          "red y deja el servicio abierto a ataques previos al inicio de sesión.",
            Remedio: "Actívala. Los clientes de escritorio remoto la soportan desde Windows Vista, así que en la " +
                     "práctica no deja fuera a nadie.",
            Evidencia: "fDenyTSConnections = 0 y UserAuthentication ≠ 1",
            Referencia: "CWE-306",
            Riesgo: "Cualquiera que alcance el puerto 3389 llega a la pantalla de inicio de sesión sin haber " +
                    "demostrado quién es. Eso permite probar contraseñas en bucle y deja expuesta la parte del " +
                    "servicio que corre antes de autenticar, que es donde han aparecido los fallos graves de RDP.",
            Correccion: new Correccion(TipoCorreccion.Registro,
                Titulo: "Exigir autenticación de red (NLA)",
                Descripcion: "Pone UserAuthentication a 1: el cliente tendrá que autenticarse antes de que se cree la sesión de escritorio.",
                Comando: "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp\" /v UserAuthentication /t REG_DWORD /d 1 /f",
                RequiereAdmin: true,
                RequiereReinicio: false,
                Advertencia: "Clientes muy antiguos (anteriores a Windows Vista, o algunas apps de terceros) " +
                           "dejarán de poder conectarse.",
                Registro: new(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
                                    "UserAuthentication", 1, null))));

        return 2;
    }

    /// <summary>UAC apagado o en «no avisar nunca»: lo que ejecuta un administrador se eleva sin preguntar.</summary>
    private static int RevisarUac(List<Hallazgo> salida)
    {
        // EnableLUA is tested first and only an explicit 0 counts. When it is missing or any other
        // value, the consent setting is tested instead, so at most one UAC finding is added.
        if (LeerDword(Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") == 0)
        {
            salida.Add(new(
                Id: "win:uac-apagado",
                Gravedad: Gravedad.Critica,
                Area: "Windows",
                Titulo: "El control de cuentas de usuario (UAC) está desactivado",
                Detalle: "Sin UAC, todo lo que ejecuta un administrador corre elevado sin preguntar. Desaparece " +
                              "el último aviso antes de que algo se instale con permisos totales.",
                Remedio: "Pon EnableLUA a 1 y reinicia.",
                Evidencia: "EnableLUA = 0",
                Referencia: "CWE-250",
                Riesgo: "Todo lo que ejecute una cuenta de administrador corre con permisos totales sin preguntar. Un " +
                        "instalador descargado por error, una macro, un ejecutable adjunto: ninguno encuentra el aviso " +
                        "que normalmente da la oportunidad de decir que no.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: "Volver a activar UAC",
                    Descripcion: "Pone EnableLUA a 1. Es el valor de fábrica de Windows.",
                    Comando: @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v EnableLUA /t REG_DWORD /d 1 /f",
                    RequiereAdmin: true,
                    RequiereReinicio: true,
                    Advertencia: "Exige reiniciar para surtir efecto. Algunos programas antiguos que se instalaron " +
                               "con UAC apagado pueden empezar a pedir permisos al arrancar.",
                    Registro: new(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1, null, false))));
        }
        else if (LeerDword(Registry.LocalMachine,
                     @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") == 0)
        {
            // 0 = "Elevar sin preguntar". El control sigue activo pero sin avisar de nada.
            salida.Add(new(
                Id: "win:uac-sinaviso",
                Gravedad: Gravedad.Media,
                Area: "Windows",
                Titulo: "UAC está en «no avisar nunca»",
                Detalle: "El control sigue activo pero eleva sin preguntar, así que en la práctica no avisa de " +
                              "nada. Es la posición más baja del deslizador.",
                Remedio: "Sube el nivel, al menos a «Notificarme solo cuando una aplicación intente realizar cambios».",
                Evidencia: "ConsentPromptBehaviorAdmin = 0",
                Riesgo: "Cualquier programa que pida elevarse la consigue en silencio. El aviso de UAC es el " +
                        "único momento en que alguien puede darse cuenta de que algo que no esperaba está " +
                        "pidiendo permisos de administrador.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: "Volver a avisar al elevar",
                    Descripcion: "Pone ConsentPromptBehaviorAdmin a 5, que es el valor por defecto de Windows (avisar en el escritorio seguro).",
                    Comando: @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v ConsentPromptBehaviorAdmin /t REG_DWORD /d 5 /f",
                    RequiereAdmin: true,
                    RequiereReinicio: false,
                    Advertencia: "Volverán a aparecer los avisos de UAC al instalar o cambiar cosas del sistema.",
                    Registro: new(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin", 5, null, false))));
        }

        // Returns 2 for the two values involved, even when the second was never read.
        return 2;
    }

    /// <summary>EnableFirewall=0 por perfil; el arreglo repara SOLO el primer perfil afectado, no los demás.</summary>
    private static int RevisarCortafuegos(List<Hallazgo> salida)
    {
        // Registry subkey and display name per profile. The display names feed the title, the
        // evidence and the public-profile severity test.
        var perfiles = new (string Clave, string Nombre)[]
        {
            ("DomainProfile", "de dominio"), ("StandardProfile", "privado"), ("PublicProfile", "público"),
        };

        var apagados = new List<string>();
        // primero keeps the registry subkey of the first disabled profile in this array order
        // (domain, standard, public). The remediation re-enables only that one.
        string? primero = null;
        foreach (var (clave, nombre) in perfiles)
        {
            // Only an explicit 0 counts as disabled; a missing value does not.
            if (LeerDword(Registry.LocalMachine,
                    $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{clave}",
                    "EnableFirewall") == 0)
            {
                apagados.Add(nombre);
                primero ??= clave;
            }
        }

        // Trace: with domain and public disabled, apagados is "de dominio" and "público", severity
        // is Alta because "público" is present, and primero is "DomainProfile", so netsh gets
        // domainprofile. StandardProfile reaches privateprofile through the last branch of the
        // conditional.
        if (apagados.Count > 0)
            salida.Add(new(
                Id: "win:cortafuegos",
                Gravedad: apagados.Contains("público") ? Gravedad.Alta : Gravedad.Media,
                Area: "Windows",
                Titulo: $"El cortafuegos está apagado en el perfil {string.Join(" y ", apagados)}",
                Detalle: "Todo lo que escuche en el equipo queda accesible desde la red de ese perfil sin " +
                              "ningún filtro. En el perfil público —wifi de hotel, de aeropuerto, de cafetería— " +
                              "eso significa exponer los puertos a desconocidos.",
                Remedio: "Vuelve a activarlo. Si lo apagaste para que funcionara algo concreto, crea la regla para " +
                         "ese programa en vez de dejar el perfil entero abierto.",
                Evidencia: "EnableFirewall = 0 en: " + string.Join(", ", apagados),
                Referencia: "CWE-693",
                Riesgo: "Todo lo que esté escuchando en el equipo queda alcanzable desde esa red sin ningún filtro: " +
                        "bases de datos de desarrollo, servidores de pruebas, recursos compartidos. En el perfil " +
                        "público —la wifi de un hotel o una cafetería— eso significa ofrecérselo a desconocidos que " +
                        "están en la misma red.",
                Correccion: new Correccion(TipoCorreccion.Registro,
                    Titulo: $"Reactivar el perfil {apagados[0]}",
                    Descripcion: $"Pone EnableFirewall a 1 en el perfil {apagados[0]}." +
                             (apagados.Count > 1 ? $" Los otros {apagados.Count - 1} hay que activarlos aparte: son decisiones distintas." : ""),
                    Comando: $"netsh advfirewall set {(primero == "DomainProfile" ? "domainprofile" : primero == "PublicProfile" ? "publicprofile" : "privateprofile")} state on",
                    RequiereAdmin: true,
                    RequiereReinicio: false,
                    Advertencia: "Lo que dependiera de tener el cortafuegos apagado dejará de funcionar hasta que " +
                               "tenga su regla. Suele ser un servidor de desarrollo al que se accede desde otro equipo.",
                    Registro: new(
                        $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{primero}",
                        "EnableFirewall", 1, null))));

        // Counts all three profiles, whether or not any was disabled.
        return perfiles.Length;
    }

    /// <summary>
    /// PowerShell 2.0 no pasa por AMSI ni registra la mayoría de eventos: el paso clásico del "downgrade".
    /// </summary>
    private static int RevisarPowerShell2(List<Hallazgo> salida)
    {
        // Only the engine registered under the "1" key is read.
        using var clave = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
        // A version string starting with "2" produces a finding. A missing key or value, or any
        // other version, returns one check without a finding.
        if (clave?.GetValue("PowerShellVersion") is not string version || !version.StartsWith('2'))
            return 1;

        salida.Add(new(
            Id: "win:powershell2",
            Gravedad: Gravedad.Media,
            Area: "Windows",
            Titulo: "El motor de PowerShell 2.0 sigue instalado",
            Detalle: "PowerShell 2 no registra los bloques de script que ejecuta. Basta con «powershell " +
                          "-version 2» para saltarse el registro y las restricciones de las versiones modernas, " +
                          "aunque el equipo tenga PowerShell 5 o 7.",
            Remedio: "Desinstálalo. No lo necesita nada escrito en la última década.",
            Evidencia: $@"PowerShellEngine\PowerShellVersion = {version}",
            Riesgo: "Todo lo que ejecutes con «powershell -version 2» se salta el registro de bloques de " +
                    "script y las restricciones de lenguaje de las versiones modernas. Es la forma " +
                    "estándar de ejecutar cosas en un equipo sin dejar rastro en los registros que " +
                    "alguien miraría después.",
            Correccion: new Correccion(TipoCorreccion.Copiar,
                Titulo: "Copiar el comando",
                Descripcion: "Desinstalar una característica de Windows no es un cambio de registro y puede pedir " +
                         "reinicio, así que Vigía no lo hace por su cuenta: te deja el comando.",
                Comando: "Disable-WindowsOptionalFeature -Online -FeatureName MicrosoftWindowsPowerShellV2Root -NoRestart",
                RequiereAdmin: true, RequiereReinicio: true)));

        return 1;
    }

    /// <summary>
    /// Extracts the executable path from a command line. Quoted: the text between the first quote
    /// and the next. If the next quote is missing, or immediately follows the first, quotes are
    /// trimmed from the whole string instead, leaving arguments attached. Unquoted: cut after
    /// ".exe", as in RevisarServiciosSinComillas. Example: "\"C:\App\a.exe\" /x" gives
    /// C:\App\a.exe.
    /// </summary>
    private static string ExtraerBinario(string imagePath)
    {
        var s = imagePath.Trim();
        if (s.StartsWith('"'))
        {
            var fin = s.IndexOf('"', 1);
            s = fin > 1 ? s[1..fin] : s.Trim('"');
        }
        else
        {
            // Sin comillas, lo que sobra detrás del .exe son argumentos
            var fin = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (fin > 0) s = s[..(fin + 4)];
        }

        // Environment variables are expanded. If expansion throws, the unexpanded text is
        // returned, so the caller's check goes on with it.
        try { return Environment.ExpandEnvironmentVariables(s); }
        catch { return s; }
    }

    // ---------------------------------------------------------------- permisos

    /// <summary>
    /// ¿Puedo escribir ahí? Una entrada cuenta si cualquiera de mis SIDs eficaces aparece en ella con algún
    /// derecho de escritura, no solo si el SID es un grupo conocido.
    /// - Incluyo entradas heredadas: de ahí suelen venir los permisos de escritura.
    /// - Las entradas solo para lo de dentro (InheritOnly) no cuentan para la ruta misma.
    /// - En una carpeta, AppendData es crear subcarpetas: eso no deja plantar un fichero en ella.
    /// - Una entrada denegatoria para uno de mis SIDs gana aunque haya otra que conceda.
    /// No miro al propietario.
    /// </summary>
    private bool PuedoEscribirEn(string ruta, bool esCarpeta = true)
    {
        // Access denied, I/O errors, an unsupported platform or an invalid path all read as not
        // writable. Other exceptions reach the caller and, through Intentar, turn that whole check
        // into a note.
        try
        {
            // Explicit and inherited entries are both read, as SIDs, so they can be matched
            // directly against _misSids.
            AuthorizationRuleCollection reglas = esCarpeta
                ? new DirectoryInfo(ruta).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier))
                : new FileInfo(ruta).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            // Example: on a folder, an entry granting only AppendData (create subfolders) is
            // ignored. On a file, the same entry counts.
            var derechos = esCarpeta ? DerechosDeEscritura & ~FileSystemRights.AppendData : DerechosDeEscritura;

            var concedido = false;
            foreach (FileSystemAccessRule regla in reglas)
            {
                // Entries for identities outside _misSids never count, including Administrators
                // after the constructor's filter.
                if (regla.IdentityReference is not SecurityIdentifier who || !_misSids.Contains(who)) continue;
                // InheritOnly entries apply only to children, not to the path being tested.
                if ((regla.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                // Entries giving none of the write rights, e.g. read-and-execute only, are skipped
                // before the deny test. So a deny of read access does not cancel a write grant.
                if ((regla.FileSystemRights & derechos) == 0) continue;

                // A matching deny returns at once, even after an allow was already seen, because
                // the loop keeps scanning after allows.
                if (regla.AccessControlType == AccessControlType.Deny) return false;
                concedido = true;
            }
            // False when no entry of mine grants a write right. The owner is not considered.
            return concedido;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Grupos privilegiados (Administradores, SYSTEM y cuentas de servicio) que se quitan de mis SIDs, para no
    /// alarmar de una escritura que solo puede hacer quien ya administra el equipo.
    /// </summary>
    private static readonly WellKnownSidType[] GruposAdministrativos =
    [
        WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.BuiltinPowerUsersSid,
        WellKnownSidType.BuiltinBackupOperatorsSid, WellKnownSidType.BuiltinAccountOperatorsSid,
        WellKnownSidType.BuiltinSystemOperatorsSid, WellKnownSidType.LocalSystemSid,
        WellKnownSidType.LocalServiceSid, WellKnownSidType.NetworkServiceSid,
    ];

    // ---------------------------------------------------------------- registro

    private static object? Leer(RegistryKey raiz, string clave, string valor)
    {
        try
        {
            using var k = raiz.OpenSubKey(clave);
            // Any exception opening the key or reading the value yields null, the same as a
            // missing value, so callers cannot tell the two apart.
            return k?.GetValue(valor);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only REG_DWORD values, which GetValue returns as int, come through. A string "1" or a QWORD
    /// gives null.
    /// </summary>
    private static int? LeerDword(RegistryKey raiz, string clave, string valor)
        => Leer(raiz, clave, valor) is int n ? n : null;

    /// <summary>
    /// Comprobaciones adicionales: certificados, recursos compartidos, cuentas, parches, arranque y antivirus.
    /// </summary>
    public (List<Hallazgo> Hallazgos, int Comprobadas) RevisarExtra(
        List<string> noAplicables, CancellationToken token = default)
    {
        // Same pattern as Revisar but with its own output list, which Revisar merges after its own
        // findings. Being public, it can also be called on its own with a caller-provided
        // noAplicables list.
        var salida = new List<Hallazgo>();
        var comprobadas = 0;
        comprobadas += Intentar("Raíces de confianza instaladas", () => RevisarRaicesDeConfianza(salida), noAplicables);
        comprobadas += Intentar("Recursos compartidos", () => RevisarCompartidos(salida), noAplicables);
        comprobadas += Intentar("Firma de SMB", () => RevisarFirmaSmb(salida), noAplicables);
        comprobadas += Intentar("Protección de LSASS", () => RevisarProteccionLsa(salida), noAplicables);
        comprobadas += Intentar("Cuentas privilegiadas", () => RevisarCuentasPrivilegiadas(salida), noAplicables);
        comprobadas += Intentar("Cola de impresión", () => RevisarColaDeImpresion(salida), noAplicables);
        comprobadas += Intentar("NetBIOS sobre TCP/IP", () => RevisarNetBios(salida), noAplicables);
        comprobadas += Intentar("Antigüedad de los parches", () => RevisarParches(salida), noAplicables);
        comprobadas += Intentar("Carpetas de arranque escribibles", () => RevisarArranqueEscribible(salida, token), noAplicables);
        // RevisarDefender also writes to noAplicables itself for the WMI errors it handles. Any
        // other exception still goes through Intentar.
        comprobadas += Intentar("Estado del antivirus", () => RevisarDefender(salida, noAplicables), noAplicables);

        return (salida, comprobadas);
    }

    /// <summary>
    /// Entidades que llevan raíz propia en Windows y no son de terceros: las que NO hay que desconfiar.
    /// </summary>
    private static readonly string[] RaicesDeFabrica =
        ["Microsoft", "Thawte Timestamping CA", "NO LIABILITY ACCEPTED",
         "Symantec Enterprise Mobile Root for Microsoft", "VeriSign Time Stamping"];

    /// <summary>
    /// Raíces de confianza instaladas en el equipo: una puesta por una VPN, un antivirus o el instalador de un
    /// producto puede firmar certificados que este equipo dará por buenos. Se comparan contra una lista mínima
    /// de las que Windows lleva de serie y se avisa de lo que queda fuera.
    /// </summary>
    private static int RevisarRaicesDeConfianza(List<Hallazgo> salida)
    {
        // Reads installed thumbprints from the machine Root store's registry key. A missing key
        // gives a count of zero.
        using var raices = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\SystemCertificates\ROOT\Certificates");
        if (raices is null) return 0;

        // La lista dice CUÁLES están instaladas por thumbprint; el nombre sale del almacén
        var huellas = raices.GetSubKeyNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty key is a completed check with nothing to report.
        if (huellas.Count == 0) return 1;

        // The store is opened read-only. Its certificates give the names and dates that the
        // registry key does not.
        using var almacen = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        almacen.Open(OpenFlags.ReadOnly);

        var ajenos = new List<X509Certificate2>();
        // Keeps only store certificates whose thumbprint is in the registry list. Any whose simple
        // name or issuer contains one of the RaicesDeFabrica strings, case-insensitively, is
        // excluded.
        foreach (var cert in almacen.Certificates)
            if (huellas.Contains(cert.Thumbprint)
                && !RaicesDeFabrica.Any(f => NombreDe(cert).Contains(f, StringComparison.OrdinalIgnoreCase)
                                          || cert.Issuer.Contains(f, StringComparison.OrdinalIgnoreCase)))
                ajenos.Add(cert);

        // No third-party root left means no finding, and still one check counted.
        if (ajenos.Count == 0) return 1;

        // El patrón de un certificado generado en la propia máquina: validez de más de 50 años o el nombre
        // del EQUIPO como sujeto.
        var sospechosos = ajenos.Where(c =>
            c.NotAfter > DateTime.Now.AddYears(50)
            || NombreDe(c).Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)).ToList();

        // Severity rises to Media when at least one remaining root expires more than 50 years from
        // now, or has the machine name as its name. Detalle then names the first such certificate.
        var sev = sospechosos.Count > 0 ? Gravedad.Media : Gravedad.Baja;
        // Evidence lists every remaining root as "name (hasta year)", latest expiry first.
        var nombres = ajenos.OrderByDescending(c => c.NotAfter).Select(c => $"{NombreDe(c)} (hasta {c.NotAfter:yyyy})").ToList();

        salida.Add(new(
            Id: "win:raices",
            Gravedad: sev,
            Area: "Windows",
            Titulo: $"Hay {ajenos.Count} entidad(es) de terceros que pueden emitir certificados de confianza",
            Detalle: "Estas raíces están instaladas en este equipo, no vienen con Windows. Quien tenga la clave " +
                          "privada de cualquiera de ellas puede generar un certificado para cualquier web y este " +
                          "equipo lo dará por bueno sin avisar. Suelen instalarlas antivirus, VPN y herramientas de " +
                          "desarrollo que necesitan mirar dentro del tráfico cifrado." +
                          (sospechosos.Count > 0
                              ? $" Una de ellas ({NombreDe(sospechosos[0])}) tiene una validez o un nombre que no " +
                                "corresponde a una autoridad pública: es el patrón de un certificado generado en " +
                                "esta máquina para interceptar tráfico."
                              : ""),
            Remedio: "Repasa la lista y quita las que no reconozcas o ya no uses, desde certlm.msc → Entidades de " +
                     "certificación raíz de confianza. Si desinstalaste el programa que la puso, la raíz " +
                     "normalmente se queda.",
            Evidencia: string.Join("  ·  ", nombres),
            Referencia: "CWE-296",
            Riesgo: "Quien controle una de esas claves privadas puede ponerse en medio de tu conexión con el banco o " +
                    "con tu correo, presentar un certificado firmado por ella y tu navegador no dirá nada: el " +
                    "candado sale verde. Es el mismo mecanismo que usa un antivirus para inspeccionar HTTPS, y " +
                    "funciona igual de bien para otras cosas.",
            Correccion: new Correccion(TipoCorreccion.Abrir, "Abrir el almacén",
                "Abre el administrador de certificados del equipo para revisar la lista y quitar las que " +
                "sobren. Vigía no borra raíces por su cuenta: quitar la equivocada deja sin funcionar el " +
                "programa que la puso, y a veces es el antivirus.",
                Comando: "certlm.msc", RequiereAdmin: false, RequiereReinicio: false, null, null, null, "certlm.msc")));

        return 1;
    }

    private static string NombreDe(X509Certificate2 cert)
    {
        // Uses the certificate's simple name. When that is blank, it falls back to the first
        // comma-separated part of the Subject with any "CN=" and "E=" text removed.
        var cn = cert.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrWhiteSpace(cn) ? cert.Subject.Split(',')[0].Replace("CN=", "").Replace("E=", "").Trim() : cn;
    }

    /// <summary>
    /// Carpetas compartidas por SMB que no son las administrativas de Windows (C$, ADMIN$).
    /// </summary>
    private static int RevisarCompartidos(List<Hallazgo> salida)
    {
        // Each kept share is stored as name and path. Only plain disk shares reach the list.
        var compartidos = new List<(string Nombre, string Ruta)>();

        // Win32_Share.Type es uint32: bit 0x80000000 = especial (C$, ADMIN$), 0 = disco
        using var q = new System.Management.ManagementObjectSearcher(
            "SELECT Name, Path, Type FROM Win32_Share");
        // A WMI failure here is not caught locally and becomes a note through Intentar.
        foreach (System.Management.ManagementObject o in q.Get().Cast<System.Management.ManagementObject>())
        {
            // A missing Type reads as 0.
            var tipo = Convert.ToUInt32(o["Type"] ?? 0u);
            // Only Type exactly 0 passes. Special shares with the high bit set, and the other
            // share types such as printers or IPC, are all skipped.
            if ((tipo & 0x8000_0000) != 0 || tipo != 0) continue;

            var nombre = o["Name"]?.ToString() ?? "";
            var ruta = o["Path"]?.ToString() ?? "";
            // Shares with an empty name are dropped.
            if (nombre.Length > 0) compartidos.Add((nombre, ruta));
        }

        if (compartidos.Count == 0) return 1;

        // Compartir la raíz de una unidad sí es peligroso; el resto es superficie informativa
        var raiz = compartidos.Any(p => p.Ruta.Length <= 3 && p.Ruta.Contains(':'));
        // Severity is Alta when some share path is at most three characters and contains a colon,
        // e.g. "D:\". A path like "D:\Datos" keeps it at Media.
        salida.Add(new(
            Id: "win:compartidos",
            Gravedad: raiz ? Gravedad.Alta : Gravedad.Media,
            Area: "Windows",
            Titulo: compartidos.Count == 1
                ? $"Hay una carpeta compartida en la red: «{compartidos[0].Nombre}»"
                : $"Hay {compartidos.Count} carpetas compartidas en la red",
            Detalle: "Estas carpetas se ofrecen por SMB a la red a la que esté conectado el equipo. No son las " +
                          "administrativas que crea Windows: alguien las compartió a propósito. Los permisos del " +
                          "recurso y los de la carpeta se combinan, y es fácil que uno de los dos sea más abierto " +
                          "de lo que se recuerda." +
                          (raiz ? " Además, una de ellas comparte la raíz de una unidad entera." : ""),
            Remedio: "Repasa quién tiene acceso en Administración de equipos → Carpetas compartidas. Si el recurso " +
                     "ya no se usa, quítalo: lo que no se comparte no hay que vigilarlo.",
            Evidencia: string.Join("  ·  ", compartidos.Select(p => $"{p.Nombre} → {p.Ruta}")),
            Referencia: "CWE-732",
            Riesgo: "Cualquiera en la misma red —la oficina, la wifi de un local, una VPN mal segmentada— puede " +
                    "intentar montar el recurso. Si los permisos permiten a «Todos» leer, se lleva el contenido; " +
                    "si permiten escribir, puede dejar dentro un ejecutable con el nombre de algo que alguien vaya a abrir.",
            Correccion: new Correccion(TipoCorreccion.Abrir, "Abrir carpetas compartidas",
                "Abre Administración de equipos en la vista de carpetas compartidas, para revisar permisos y " +
                "sesiones abiertas. Vigía no deja de compartir nada por su cuenta: puede ser el recurso del que " +
                "depende otro equipo.",
                Comando: "fsmgmt.msc", RequiereAdmin: false, RequiereReinicio: false, null, null, null, "fsmgmt.msc")));

        return 1;
    }

    /// <summary>
    /// SMB sin firma deja reutilizar en un sitio una autenticación pensada para otro. Es lo que convierte el NTLM
    /// de LLMNR de un "lo vio una vez" en "entró en otro equipo siendo tú".
    /// </summary>
    private static int RevisarFirmaSmb(List<Hallazgo> salida)
    {
        // Read as a DWORD, so a value of another type counts as missing.
        var firma = LeerDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters",
                "RequireSecuritySignature");
        // Only an explicit 1 passes. A missing value and 0 both produce the finding, and Evidencia
        // says which.
        if (firma == 1) return 1;

        salida.Add(new(
            Id: "win:smbfirma",
            Gravedad: Gravedad.Media,
            Area: "Windows",
            Titulo: "SMB no exige firma: las credenciales capturadas se pueden reutilizar",
            Detalle: "La firma de SMB ata cada conexión a quien la inició. Sin ella, un intermediario que " +
                          "consiga una autenticación tuya puede reenviarla tal cual a otro equipo y entrar como " +
                          "tú, sin llegar a saber tu contraseña en ningún momento.",
            Remedio: "Pon RequireSecuritySignature a 1. Todos los Windows con soporte lo admiten; el coste es un " +
                     "poco de CPU por transferencia.",
            Evidencia: firma is null
                ? "RequireSecuritySignature no está definido (equivale a no exigirla)"
                : "RequireSecuritySignature = 0",
            Referencia: "CWE-290",
            Riesgo: "Se encadena con LLMNR y es lo que convierte «alguien vio pasar tu hash» en «alguien entró en " +
                    "otro equipo siendo tú». Con la firma activada, el hash capturado no sirve para conectarse a " +
                    "ningún sitio.",
            Correccion: new Correccion(TipoCorreccion.Registro,
                Titulo: "Exigir firma de SMB",
                Descripcion: "Pone RequireSecuritySignature a 1 en el servidor SMB de este equipo.",
                Comando: @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"" /v RequireSecuritySignature /t REG_DWORD /d 1 /f",
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Equipos o dispositivos muy antiguos que no sepan firmar dejarán de poder conectarse " +
                           "a los recursos compartidos de esta máquina.",
                Registro: new(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters",
                                    "RequireSecuritySignature", 1, null))));

        return 1;
    }

    /// <summary>
    /// NetBIOS sobre TCP/IP por adaptador: el mismo mecanismo que LLMNR pero anterior, y sigue activo por
    /// defecto aunque se apague LLMNR.
    /// </summary>
    private static int RevisarNetBios(List<Hallazgo> salida)
    {
        // One subkey per network interface. A missing parent key returns zero checked.
        using var interfaces = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces");
        if (interfaces is null) return 0;

        // activos counts adapters still resolving over NetBIOS; totales counts adapters with a
        // readable setting.
        int activos = 0, totales = 0;
        foreach (var nombre in interfaces.GetSubKeyNames())
        {
            using var k = interfaces.OpenSubKey(nombre);
            // Interfaces without an integer NetbiosOptions are skipped and not counted in totales.
            if (k?.GetValue("NetbiosOptions") is not int v) continue;
            totales++;
            // 0 and 1 count as active; any other value, including the 2 the remediation writes,
            // counts as disabled. Example: values 0, 2 and 1 give activos 2 of totales 3.
            if (v is 0 or 1) activos++;
        }

        // With none active, the number of interfaces examined is returned without a finding.
        if (activos == 0) return totales;

        salida.Add(new(
            Id: "win:netbios",
            Gravedad: Gravedad.Media,
            Area: "Windows",
            Titulo: $"NetBIOS sobre TCP/IP sigue activo en {activos} de {totales} adaptadores",
            Detalle: "Es el mecanismo de resolución de nombres anterior a LLMNR, y se aprovecha exactamente " +
                          "igual: cuando el DNS falla, el equipo pregunta a la red y acepta la primera respuesta. " +
                          "Desactivar solo LLMNR y dejar esto deja el camino abierto por el otro lado.",
            Remedio: "Desactívalo en cada adaptador: Propiedades de red → IPv4 → Opciones avanzadas → WINS → " +
                     "«Deshabilitar NetBIOS sobre TCP/IP».",
            Evidencia: $"NetbiosOptions distinto de 2 en {activos} interfaz(es)",
            Referencia: "CWE-290",
            Riesgo: "El mismo que LLMNR: alguien en la red contesta antes que nadie haciéndose pasar por el recurso " +
                    "que buscabas, y se queda con tu autenticación. Cerrar solo una de las dos puertas no sirve de nada.",
            Correccion: new Correccion(TipoCorreccion.Copiar,
                Titulo: "Copiar el comando",
                Descripcion: "Hay que aplicarlo adaptador por adaptador y el identificador de cada uno cambia " +
                         "entre equipos, así que Vigía no lo hace solo: este comando los recorre todos.",
                Comando: "Get-ChildItem 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces' | ForEach-Object { Set-ItemProperty $_.PSPath -Name NetbiosOptions -Value 2 }",
                RequiereAdmin: true, RequiereReinicio: true,
                Advertencia: "Equipos muy antiguos o algún NAS pueden dejar de localizarse por nombre. La " +
                           "resolución por DNS no cambia.")));

        return totales;
    }

    /// <summary>
    /// RunAsPPL en LSASS: impide un volcado de memoria abierto por un administrador.
    /// </summary>
    private static int RevisarProteccionLsa(List<Hallazgo> salida)
    {
        // RunAsPPL 1 or 2 passes. A missing value or any other value produces the finding, whose
        // evidence reads the value again to show it.
        if (LeerDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL") is 1 or 2)
            return 1;

        salida.Add(new(
            Id: "win:lsapp",
            Gravedad: Gravedad.Media,
            Area: "Windows",
            Titulo: "LSASS no está protegido contra volcados de memoria",
            Detalle: "LSASS es el proceso donde Windows guarda las credenciales de la sesión. Con la " +
                          "protección activada, ni siquiera un administrador puede abrirlo para leer su memoria " +
                          "sin cargar antes un controlador firmado, que es un obstáculo real.",
            Remedio: "Pon RunAsPPL a 1. Es compatible con cualquier Windows 10 u 11 razonablemente actualizado.",
            Evidencia: LeerDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL") is null
                ? "RunAsPPL no está definido"
                : $"RunAsPPL = {LeerDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL")}",
            Referencia: "CWE-522",
            Riesgo: "Es el paso siguiente a conseguir administrador en un equipo: volcar LSASS y salir con las " +
                    "credenciales de todos los que hayan iniciado sesión, incluidas cuentas de dominio. Así se " +
                    "salta un atacante de un equipo comprometido al resto de la red.",
            Correccion: new Correccion(TipoCorreccion.Registro,
                Titulo: "Proteger LSASS",
                Descripcion: "Pone RunAsPPL a 1 para que LSASS arranque como proceso protegido.",
                Comando: @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v RunAsPPL /t REG_DWORD /d 1 /f",
                RequiereAdmin: true, RequiereReinicio: true,
                Advertencia: "Algunos controladores antiguos o herramientas de accesibilidad que se enganchan a " +
                           "LSASS pueden dejar de cargar. Es reversible desde el historial.",
                Registro: new(@"SYSTEM\CurrentControlSet\Control\Lsa", "RunAsPPL", 1, null))));

        return 1;
    }

    /// <summary>
    /// El estado de Defender desde WMI (espacio de nombres Microsoft\Windows\Defender): si se apagó la
    /// protección en tiempo real o las firmas llevan días sin actualizarse, el malware conocido llega igual.
    /// </summary>
    private static int RevisarDefender(List<Hallazgo> salida, List<string> noAplicables)
    {
        // Returns 2 when Defender data was read, 0 when it was unavailable. The two handled
        // exception types become notes here instead of going through Intentar.
        try
        {
            using var q = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            // Only the first status instance is used.
            var estado = q.Get().Cast<System.Management.ManagementObject>().FirstOrDefault();
            if (estado is null) { noAplicables.Add("Estado del antivirus: Defender respondió sin datos, no se pudo saber si protege"); return 0; }

            // A missing property reads as false, which reports real-time protection as off.
            var tr = Convert.ToBoolean(estado["RealTimeProtectionEnabled"] ?? false);
            // A missing signature age reads as 0, i.e. up to date.
            var edad = Convert.ToInt32(estado["AntivirusSignatureAge"] ?? 0);

            // Real-time protection off takes precedence. Signature age is judged only when
            // protection is on, and only an age of 8 days or more is reported.
            if (!tr)
                salida.Add(new(
                    Id: "win:defender-tiemporeal", Gravedad: Gravedad.Alta, Area: "Windows",
                    Titulo: "La protección en tiempo real de Defender está desactivada",
                    Detalle: "Defender no está inspeccionando los archivos según se abren o se escriben. Puede " +
                                  "que lo haya desactivado otro antivirus al instalarse —lo cual es normal— o que " +
                                  "alguien lo apagara para que dejara de molestar.",
                    Remedio: "Si tienes otro antivirus, comprueba que está activo y al día. Si no, vuelve a " +
                             "activar la protección en tiempo real en Seguridad de Windows.",
                    Evidencia: "RealTimeProtectionEnabled = false",
                    Riesgo: "Lo que se descargue o se copie al equipo no se revisa en el momento. Un ejecutable " +
                            "malicioso se ejecuta sin encontrar ningún obstáculo.",
                    Correccion: new Correccion(TipoCorreccion.Abrir, "Abrir Seguridad de Windows",
                        "Abre el panel de protección antivirus. Vigía no reactiva Defender por su cuenta: si hay " +
                        "otro antivirus instalado, activarlo puede dejar los dos peleándose por los mismos " +
                        "archivos.", Comando: "windowsdefender://threat", RequiereAdmin: false, RequiereReinicio: false,
                        null, null, null, "windowsdefender://threat")));
            else if (edad > 7)
                salida.Add(new(
                    Id: "win:defender-firmas", Gravedad: Gravedad.Media, Area: "Windows",
                    Titulo: $"Las firmas de Defender tienen {edad} días",
                    Detalle: "Defender está activo pero no ha podido actualizar su base de detección. " +
                                  "Normalmente significa que el equipo lleva tiempo sin conectarse, o que la " +
                                  "actualización está fallando en silencio.",
                    Remedio: "Fuerza la actualización desde Seguridad de Windows, o con «Update-MpSignature» en " +
                             "PowerShell.",
                    Evidencia: $"AntivirusSignatureAge = {edad} días",
                    Riesgo: "Detecta lo de hace una semana pero no lo de esta. La mayor parte del malware que " +
                            "circula hoy es más nuevo que eso.",
                    Correccion: new Correccion(TipoCorreccion.Copiar, "Copiar el comando",
                        "Fuerza la descarga de firmas nuevas.", Comando: "Update-MpSignature",
                        RequiereAdmin: false, RequiereReinicio: false)));

            return 2;
        }
        catch (System.Management.ManagementException ex)
        {
            // InvalidNamespace means the Defender WMI namespace is not present. Any other WMI
            // error is reported with its trimmed message.
            noAplicables.Add(ex.ErrorCode == System.Management.ManagementStatus.InvalidNamespace
                ? "Estado del antivirus: Defender no está en este equipo (otro antivirus, o una edición de Windows sin la característica)"
                : $"Estado del antivirus: WMI no dejó leer los datos de Defender ({ex.Message.Trim()})");
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            noAplicables.Add("Estado del antivirus: Windows denegó el acceso a los datos de Defender");
            return 0;
        }
    }

    /// <summary>
    /// Spooler de impresión con inicio automático: lo quiere un equipo que imprime y NO uno que no. Es la
    /// superficie de PrintNightmare entera.
    /// </summary>
    private static int RevisarColaDeImpresion(List<Hallazgo> salida)
    {
        using var clave = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Spooler");
        // No key, or no integer Start value, counts as zero checks.
        if (clave?.GetValue("Start") is not int inicio) return 0;
        // Start 2 is automatic start; every other value returns one check without a finding.
        if (inicio != 2) return 1;   // manual o deshabilitado

        salida.Add(new(
            Id: "win:spooler",
            Gravedad: Gravedad.Baja,
            Area: "Windows",
            Titulo: "La cola de impresión arranca sola y corre como SYSTEM",
            Detalle: "El servicio de cola de impresión acepta trabajos y controladores, corre con los máximos " +
                          "privilegios y ha sido el origen de varias vulnerabilidades graves de ejecución remota. En " +
                          "un equipo que imprime hace falta; en un servidor o en una máquina de desarrollo normalmente no.",
            Remedio: "Si este equipo no imprime, desactívalo. Si imprime, déjalo y asegúrate de que los parches están al día.",
            Evidencia: "Spooler · inicio automático",
            Referencia: "CVE-2021-34527",
            Riesgo: "Con las variantes de PrintNightmare bastaba con alcanzar el servicio para ejecutar código como " +
                    "SYSTEM, en remoto, sin credenciales de administrador. Cada parche cerró una variante y apareció " +
                    "otra; el servicio apagado no tiene ese problema.",
            Correccion: new Correccion(TipoCorreccion.Copiar,
                Titulo: "Copiar el comando",
                Descripcion: "Detiene y deshabilita el servicio. Vigía no lo hace solo porque en un equipo que imprime " +
                         "a diario dejar de imprimir sin previo aviso es peor que el riesgo.",
                Comando: "Stop-Service Spooler -Force; Set-Service Spooler -StartupType Disabled",
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Este equipo dejará de poder imprimir, incluso a PDF.")));
        return 1;
    }

    /// <summary>
    /// Cuentas locales integradas habilitadas: el Administrador (RID 500) y el Invitado (RID 501).
    /// </summary>
    private static int RevisarCuentasPrivilegiadas(List<Hallazgo> salida)
    {
        var cuentas = new List<string>();
        // Only local accounts are queried. A WMI failure goes to Intentar.
        using var q = new System.Management.ManagementObjectSearcher(
            "SELECT Name, SID, Disabled, LocalAccount FROM Win32_UserAccount WHERE LocalAccount = True");
        foreach (System.Management.ManagementObject o in q.Get().Cast<System.Management.ManagementObject>())
        {
            var sid = o["SID"]?.ToString() ?? "";
            // A missing Disabled flag counts as disabled, so such an account is never reported.
            var deshabilitada = Convert.ToBoolean(o["Disabled"] ?? true);
            var nombre = o["Name"]?.ToString() ?? "";
            if (deshabilitada) continue;

            // Built-in accounts are recognised by the relative identifier at the end of the SID,
            // whatever they are called.
            if (sid.EndsWith("-500")) cuentas.Add($"Administrador integrado «{nombre}» habilitado");
            if (sid.EndsWith("-501")) cuentas.Add($"Invitado «{nombre}» habilitado");
        }

        // Returns 2 on every path, one for each account kind.
        if (cuentas.Count == 0) return 2;

        // When the guest account is enabled, the title, text and command address it, even if the
        // administrator account also appears in the evidence.
        var invitado = cuentas.Any(p => p.StartsWith("Invitado"));
        salida.Add(new(
            Id: "win:cuentas",
            Gravedad: invitado ? Gravedad.Alta : Gravedad.Media,
            Area: "Windows",
            Titulo: invitado
                ? "La cuenta Invitado está habilitada"
                : "La cuenta de Administrador integrada está habilitada",
            Detalle: invitado
                ? "La cuenta Invitado permite entrar sin contraseña y Windows la deja desactivada de fábrica " +
                  "precisamente por eso. Casi siempre se habilita para resolver un problema puntual de acceso a " +
                  "un recurso compartido y se olvida encendida."
                : "La cuenta Administrador integrada tiene un identificador conocido y fijo, así que es contra la " +
                  "que se prueban contraseñas primero. Además no queda claro en los registros quién la usó: todos " +
                  "los que la comparten aparecen igual.",
            Remedio: invitado
                ? "Deshabilítala:  net user Invitado /active:no"
                : "Deshabilítala y usa cuentas nominales con permisos de administrador.",
            Evidencia: string.Join(" · ", cuentas),
            Referencia: "CWE-1188",
            Riesgo: invitado
                ? "Cualquiera con acceso físico o de red al equipo puede iniciar sesión sin credenciales y ver todo " +
                  "lo que sea legible para «Todos»."
                : "Es el primer usuario contra el que se prueba fuerza bruta desde la red, y si entra no hay forma " +
                  "de saber por los registros quién fue.",
            Correccion: new Correccion(TipoCorreccion.Copiar,
                Titulo: "Copiar el comando",
                Descripcion: "Deshabilitar una cuenta es un cambio que puede dejar a alguien fuera del equipo, así que " +
                         "Vigía deja el comando en vez de ejecutarlo.",
                Comando: invitado
                    ? "Disable-LocalUser -SID (Get-LocalUser | Where-Object { $_.SID -like '*-501' }).SID"
                    : "Disable-LocalUser -SID (Get-LocalUser | Where-Object { $_.SID -like '*-500' }).SID",
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Asegúrate de tener otra cuenta con permisos de administrador que funcione antes de " +
                           "deshabilitar esta.")));

        return 2;
    }

    /// <summary>
    /// Fecha del último parche instalado según Win32_QuickFixEngineering; más de 45 días es un aviso.
    /// </summary>
    private static int RevisarParches(List<Hallazgo> salida)
    {
        // Keeps the latest InstalledOn date that parses. Entries that do not parse are skipped.
        DateTime? ultimo = null;
        using var q = new System.Management.ManagementObjectSearcher(
            "SELECT InstalledOn FROM Win32_QuickFixEngineering");
        foreach (System.Management.ManagementObject o in q.Get().Cast<System.Management.ManagementObject>())
        {
            // WMI da InstalledOn como mes/día/año sea cual sea el idioma del equipo
            if (!DateTime.TryParse(o["InstalledOn"]?.ToString() ?? "", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var fecha)) continue;
            if (ultimo is null || fecha > ultimo) ultimo = fecha;
        }

        // No parseable date at all means zero checks counted and no finding.
        if (ultimo is null) return 0;

        // Whole days since the latest patch, truncated. Example: 100 days is past 45, gives Media
        // (Alta only above 120), and the text says at least 100 / 30 = 3 batches.
        var dias = (int)(DateTime.Now - ultimo.Value).TotalDays;
        if (dias <= 45) return 1;

        salida.Add(new(
            Id: "win:parches",
            Gravedad: dias > 120 ? Gravedad.Alta : Gravedad.Media,
            Area: "Windows",
            Titulo: $"El último parche de Windows se instaló hace {dias} días",
            Detalle: "Microsoft publica correcciones de seguridad el segundo martes de cada mes. Este equipo " +
                          $"se ha saltado al menos {dias / 30} tanda(s), así que arrastra los fallos corregidos en " +
                          "ellas, incluidos los que ya se explotan de forma activa.",
            Remedio: "Comprueba Windows Update. Si dice estar al día, suele significar que el servicio está " +
                     "detenido o que una directiva lo tiene pausado.",
            Evidencia: $"Último parche: {ultimo:yyyy-MM-dd}",
            Riesgo: "Las vulnerabilidades corregidas se hacen públicas el mismo día del parche, con detalle " +
                    "suficiente para reproducirlas. Un equipo sin actualizar es vulnerable a fallos cuyo " +
                    "funcionamiento exacto está publicado.",
            Correccion: new Correccion(TipoCorreccion.Abrir, "Abrir Windows Update",
                "Abre la página de actualizaciones para ver si hay algo pendiente o algún error.",
                Comando: "ms-settings:windowsupdate", RequiereAdmin: false, RequiereReinicio: false,
                null, null, null, "ms-settings:windowsupdate")));

        return 1;
    }

    /// <summary>
    /// Programas de arranque del equipo (Run de HKLM, vistas de 64 y 32 bits) cuyo ejecutable puedo reescribir.
    /// </summary>
    private int RevisarArranqueEscribible(List<Hallazgo> salida, CancellationToken token)
    {
        // Machine Run keys, one per registry view, each with the subkey path read in that view.
        var claves = new (RegistryView Vista, string Ruta)[]
        {
            (RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryView.Registry32, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
        };

        var escribibles = new List<string>();
        var revisados = 0;
        // Both views feed the same list and the same counter.
        foreach (var (vista, ruta) in claves)
        {
            // Each entry opens the local machine hive in its own view before the subkey path is
            // applied. A missing Run key is skipped.
            using var raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
            using var run = raiz.OpenSubKey(ruta);
            if (run is null) continue;

            foreach (var nombre in run.GetValueNames())
            {
                token.ThrowIfCancellationRequested();
                // Each value of the key is one startup command. Non-string or empty values are
                // skipped.
                if (run.GetValue(nombre) is not string comando || comando.Length == 0) continue;

                var binario = ExtraerBinario(comando);
                // The command is reduced to its executable as for services. Missing files are not
                // counted.
                if (binario.Length == 0 || !File.Exists(binario)) continue;
                revisados++;
                // Only the executable file itself is tested, not its folder. Entries are stored as
                // "name → path".
                if (PuedoEscribirEn(binario, esCarpeta: false)) escribibles.Add(nombre + " → " + binario);
            }
        }

        // revisados counts executables found in both views together.
        if (escribibles.Count == 0) return revisados;

        // The remediation commands and Permisos get each path back by splitting the stored entry
        // on "→" and taking the second part, trimmed. The paths in Permisos are joined with "|".
        salida.Add(new(
            Id: "win:arranque",
            Gravedad: Gravedad.Alta,
            Area: "Windows",
            Titulo: escribibles.Count == 1
                ? "Un programa de arranque del equipo se puede sustituir sin ser administrador"
                : $"{escribibles.Count} programas de arranque del equipo se pueden sustituir sin ser administrador",
            Detalle: "Estos programas arrancan con la sesión de cualquier usuario del equipo, y este usuario " +
                          "puede reescribir su ejecutable. No hace falta tocar el registro: basta con cambiar el " +
                          "archivo al que ya apunta.",
            Remedio: "Retira el permiso de escritura del grupo Usuarios sobre esos ejecutables o sus carpetas.",
            Evidencia: string.Join("  ·  ", escribibles),
            Referencia: "CWE-732",
            Riesgo: "Sustituyes el ejecutable y esperas. La próxima vez que un administrador inicie sesión en este " +
                    "equipo, tu programa arranca con sus permisos, sin aviso de UAC porque no está pidiendo " +
                    "elevarse: ya lo arranca el sistema por él.",
            Correccion: new Correccion(TipoCorreccion.Permisos,
                Titulo: "Quitar la escritura a Usuarios",
                Descripcion: $"Retira el permiso de escritura del grupo Usuarios sobre {escribibles.Count} ejecutable(s).",
                Comando: string.Join(Environment.NewLine, escribibles.Select(v =>
                    "icacls \"" + v.Split('→')[1].Trim() + "\" /remove:g *S-1-5-32-545 /C")),
                RequiereAdmin: true, RequiereReinicio: false,
                Advertencia: "Si alguno se actualiza solo reescribiéndose, dejará de poder hacerlo sin permisos.",
                Permisos: new(string.Join('|', escribibles.Select(v => v.Split('→')[1].Trim())), "*S-1-5-32-545"))));

        return revisados;
    }

}
