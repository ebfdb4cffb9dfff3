using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Configuracion de los contenedores de Docker: lo que convierte un contenedor en una
/// via de entrada al anfitrion o deja a la vista lo que corre dentro.
///
/// Lo que se comprueba, por contenedor, con una lectura:
/// SOCKET DE DOCKER montado → Critico. Es control total del anfitrion por una via que
/// no es permiso de NTFS y no aparece en ningun arbol de grupos.
/// PRIVILEGIADO → Critico. Deshace todo lo demas.
/// PidMode host → Alto; NetworkMode host → Medio. Rompen el aislamiento entre el
/// contenedor y el equipo.
/// CAPACIDADES añadidas (SYS_ADMIN, SYS_PTRACE, NET_ADMIN…) → Medio, y Alto con SYS_ADMIN.
/// PUERTOS publicados en todas las interfaces → Medio, y Alto si alguno es de un servicio conocido.
/// SECRETOS en variables de entorno → Medio.
/// RAIZ DEL DISCO montada con escritura → Alto.
/// USUARIO root → Bajo: es higiene, pero en entornos con base de datos y pipelines
/// hay que nombrarlo.
/// Aparte, las imagenes en uso con mas de un año → Bajo.
/// </summary>
public sealed class AuditorDocker
{
    private readonly DockerSampler _docker;
    /// <summary>
    /// Set while scanning containers and read once by EmitirPublicacion to choose between High and
    /// Medium.
    /// </summary>
    private bool _publicaSensible;
    /// <summary>
    /// One entry per container with exposed ports. Quien holds the detail text, and Anfitrion and
    /// Contenedor hold the binding chosen for the fix.
    /// </summary>
    private readonly List<(string Nombre, string Quien, string Anfitrion, string Contenedor)> _publican = new();
    private readonly List<(string Nombre, string Claves)> _secretos = new();
    private readonly List<string> _root = new();

    public AuditorDocker(DockerSampler docker)
    {
        _docker = docker;
    }

    public async Task<(List<Hallazgo> Hallazgos, int Comprobaciones)> RevisarAsync(CancellationToken token = default)
    {
        var hallazgos = new List<Hallazgo>();
        var comprobaciones = 0;

        foreach (var contenedor in _docker.Contenedores)
        {
            string? crudo;
            crudo = await _docker.InspeccionarCrudoAsync(contenedor.Id, token).ConfigureAwait(false);
            // A container that cannot be inspected, or whose JSON does not parse, is skipped whole
            // and adds no checks.
            if (crudo is null) continue;

            InspeccionJson? insp;
            try { insp = JsonSerializer.Deserialize<InspeccionJson>(crudo, JsonInspeccion); }
            catch (JsonException) { continue; }
            if (insp is null) continue;

            // Docker reports names with a leading slash, so "/db" becomes "db". If the inspect
            // data has no name, the listing name is used.
            var nombre = (insp.Name ?? contenedor.Nombre).TrimStart('/');

            // Every check for a container runs on its own through Intentar. A check that throws is
            // left out of the count, and the rest still run.
            comprobaciones += Intentar(() => RevisarSocket(insp, nombre, hallazgos));
            comprobaciones += Intentar(() => RevisarPrivilegios(insp, nombre, hallazgos));
            comprobaciones += Intentar(() => RevisarAislamiento(insp, nombre, hallazgos));
            comprobaciones += Intentar(() => RevisarCapacidades(insp, nombre, hallazgos));
            comprobaciones += Intentar(() => RevisarPublicacion(insp, nombre, contenedor));
            comprobaciones += Intentar(() => RevisarSecretos(insp, nombre));
            comprobaciones += Intentar(() => RevisarUsuario(insp, nombre));
            comprobaciones += Intentar(() => RevisarMontajesEscribibles(insp, nombre, hallazgos));
        }

        comprobaciones += Intentar(() => RevisarImagenes(hallazgos));
        // The three Emitir calls must run after the loop, because they read the lists filled in
        // while each container was checked. Their result is discarded, so the grouped findings
        // never add to the number of checks.
        Intentar(() => EmitirPublicacion(hallazgos));
        Intentar(() => EmitirSecretos(hallazgos));
        Intentar(() => EmitirRoot(hallazgos));

        return (hallazgos, comprobaciones);
    }

    /// <summary>
    /// Wraps one check that adds its findings directly. It counts 1 on success and 0 on any
    /// exception, so a broken check on one container never stops the others. Cancellation is the
    /// one exception that still propagates.
    /// </summary>
    private static int Intentar(Action comprobacion)
    {
        try { comprobacion(); return 1; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return 0; }
    }

    /// <summary>
    /// Variant for checks that report their own count, such as RevisarImagenes. A failure counts 0
    /// and cancellation still propagates.
    /// </summary>
    private static int Intentar(Func<int> comprobacion)
    {
        try { return comprobacion(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return 0; }
    }

    // ---- socket -------------------------------------------------------------

    private static void RevisarSocket(InspeccionJson insp, string nombre, List<Hallazgo> salida)
    {
        foreach (var m in insp.Mounts ?? Array.Empty<MontajeJson>())
        {
            // El socket: docker.sock en los contenedores Linux, o el pipe en los que
            // corren sobre Docker Desktop. No importa si el montaje es de solo lectura:
            // el demonio atiende peticiones aunque el descriptor venga de un bind ro.
            var origen = m.Source ?? "";
            // The socket is matched by its path: a Unix source ending in docker.sock, or a source
            // containing the Windows named pipe. A read-only mount is still reported.
            var es_socket = origen.EndsWith("docker.sock", StringComparison.OrdinalIgnoreCase)
                         || origen.Contains(@"\pipe\docker_engine", StringComparison.OrdinalIgnoreCase);
            if (!es_socket) continue;

            salida.Add(new Hallazgo(
                $"docker:socket:{nombre}", Gravedad.Critica, "Docker",
                $"El contenedor «{nombre}» tiene el socket de Docker montado",
                "Cualquier código dentro del contenedor puede pedirle al demonio que arranque otro " +
                "contenedor privilegiado con el disco del equipo montado dentro. Es control total del " +
                "anfitrión, sin necesidad de escaparse de nada.",
                "Quita el montaje. Si el contenedor necesita hablar con Docker de verdad (un agente de " +
                $"CI, Portainer), ponle delante un proxy que solo deje pasar las rutas que use, o dale " +
                "acceso a un demonio sin privilegios.",
                $"{m.Source} → {m.Destination}{(m.RW ? " (lectura y escritura)" : " (solo lectura)")}",
                Referencia: "CWE-250"));
            // Only one finding per container, even if the socket is mounted more than once. The
            // finding id is keyed by container name, so a second entry would repeat it.
            return;
        }
    }

    // ---- privilegios --------------------------------------------------------

    private static void RevisarPrivilegios(InspeccionJson insp, string nombre, List<Hallazgo> salida)
    {
        // Comparing with true also covers a missing HostConfig, which leaves the value null.
        if (insp.HostConfig?.Privileged != true) return;

        salida.Add(new Hallazgo(
            $"docker:privilegiado:{nombre}", Gravedad.Critica, "Docker",
            $"El contenedor «{nombre}» corre en modo privilegiado",
            "Con --privileged el contenedor conserva todas las capacidades y ve los dispositivos del equipo. " +
            "Montar el disco del anfitrión desde dentro es un solo comando.",
            "Quítalo y añade solo las capacidades que necesite con --cap-add. Si hacía falta para acceder a " +
            "un dispositivo, pásalo con --device en su lugar.",
            "HostConfig.Privileged = true", Referencia: "CWE-250"));
    }

    // ---- aislamiento de red y pids ------------------------------------------

    private static void RevisarAislamiento(InspeccionJson insp, string nombre, List<Hallazgo> salida)
    {
        var hc = insp.HostConfig;
        if (hc is null) return;

        if (string.Equals(hc.PidMode, "host", StringComparison.OrdinalIgnoreCase))
            salida.Add(new Hallazgo(
                $"docker:pidhost:{nombre}", Gravedad.Alta, "Docker",
                $"El contenedor «{nombre}» comparte el espacio de procesos del equipo",
                "Con --pid=host el contenedor ve todos los procesos del anfitrión y, con la capacidad " +
                "adecuada, puede leerles la memoria. Los secretos que otro proceso tenga cargados quedan a su alcance.",
                "Quita --pid=host. Si era para depurar, hazlo puntualmente y no en la definición que se " +
                "levanta a diario.", "HostConfig.PidMode = host"));

        if (string.Equals(hc.NetworkMode, "host", StringComparison.OrdinalIgnoreCase))
            salida.Add(new Hallazgo(
                $"docker:nethost:{nombre}", Gravedad.Media, "Docker",
                $"El contenedor «{nombre}» usa la red del equipo directamente",
                "Con --net=host no hay traducción de puertos: todo lo que el contenedor abra queda " +
                "escuchando en las interfaces reales del equipo, incluida la de la oficina. Las reglas de " +
                "publicación de Docker no se aplican.",
                "Usa el modo puente y publica solo los puertos que hagan falta, atados a 127.0.0.1 cuando " +
                "el servicio sea de desarrollo.", "HostConfig.NetworkMode = host"));
    }

    // ---- capacidades --------------------------------------------------------

    private static void RevisarCapacidades(InspeccionJson insp, string nombre, List<Hallazgo> salida)
    {
        foreach (var cap in insp.HostConfig?.CapAdd ?? Array.Empty<string>())
        {
            // Docker accepts names with or without the prefix, so "CAP_SYS_ADMIN" and "sys_admin"
            // both become a key that the case-insensitive dictionary matches.
            var limpia = cap.Replace("CAP_", "", StringComparison.OrdinalIgnoreCase);
            if (!CapacidadesPeligrosas.TryGetValue(limpia, out var porque)) continue;

            salida.Add(new Hallazgo(
                $"docker:cap:{nombre}:{limpia.ToUpperInvariant()}",
                limpia.Equals("SYS_ADMIN", StringComparison.OrdinalIgnoreCase) ? Gravedad.Alta : Gravedad.Media,
                "Docker",
                $"El contenedor «{nombre}» añade la capacidad {limpia.ToUpperInvariant()}",
                $"Esa capacidad {porque}.",
                "Comprueba si de verdad se usa. Casi siempre se copió de un ejemplo de internet y el " +
                "contenedor arranca igual sin ella.", $"HostConfig.CapAdd = {limpia.ToUpperInvariant()}"));
        }
    }

    // ---- publicacion de puertos ---------------------------------------------

    /// <summary>
    /// Puertos publicados en todas las interfaces. Es la regla mas frecuente y de mas
    /// impacto en estos entornos: Postgres de desarrollo escuchando en 0.0.0.0 significa
    /// que cualquiera que este en la misma wifi ―la del hotel, la cafeteria― ve la base
    /// de datos.
    ///
    /// Lo que de verdad se quiere en equipos de desarrollo es que los puertos que no
    /// tienen que verse desde fuera queden atados a 127.0.0.1.
    /// </summary>
    private void RevisarPublicacion(InspeccionJson insp, string nombre, Contenedor contenedor)
    {
        var todasLasInterfaces = new List<(string Anfitrion, string Contenedor)>();
        foreach (var (puerto, enlaces) in insp.HostConfig?.PortBindings ?? new())
        {
            var lista = enlaces ?? Array.Empty<EnlacePuertoJson>();
            foreach (var enlace in lista)
            {
                // Vacio o la direccion que lo abarca todo. 127.0.0.1 es el caso sano.
                var ip = enlace?.Ip ?? "";
                if (ip.Length == 0 || ip is "0.0.0.0" or "::")
                    todasLasInterfaces.Add((enlace?.Puerto ?? "?", puerto));
            }
        }
        if (todasLasInterfaces.Count == 0) return;

        // Un puerto de servicio conocido publicado es el caso que importa aqui y no deberia
        // perderse aunque haya otros contenedores con publicaciones inocuas.
        if (todasLasInterfaces.Any(t => PuertoSensible(t.Anfitrion)))
            _publicaSensible = true;

        string Servicios()
        {
            var nombres = todasLasInterfaces
                .Select(t => int.TryParse(t.Anfitrion, out var p) ? PortSampler.ServiceName(p) : null)
                .Where(s => s is not null).Distinct();
            return string.Join(", ", nombres);
        }

        // Un registro por contenedor; EmitirPublicacion los reune en un solo hallazgo.
        var servicios = Servicios();
        var detalle = $"{nombre} ({contenedor.Imagen}): " +
                      string.Join(", ", todasLasInterfaces.Select(t => $"{t.Anfitrion} → {t.Contenedor}")) +
                      (servicios.Length > 0 ? $" ← {servicios}" : "");

        // Picks the binding used in the suggested fix. A known service port comes first, then any
        // numeric host port, then the first entry. The early return above guarantees the list is not
        // empty, so todasLasInterfaces[0] is always a valid fallback.
        var sensible = todasLasInterfaces.FirstOrDefault(t => PuertoSensible(t.Anfitrion),
                       todasLasInterfaces.FirstOrDefault(t => int.TryParse(t.Anfitrion, out _), todasLasInterfaces[0]));
        // Container-side keys come as port/protocol, so "5432/tcp" becomes "5432".
        static string SoloNumero(string puerto) => puerto.Split('/')[0];
        _publican.Add((nombre, detalle, sensible.Anfitrion, SoloNumero(sensible.Contenedor)));
    }

    /// <summary>
    /// Hallazgo de publicacion ya con el contexto para arreglarlo. Recrear el contenedor
    /// automaticamente es justo lo que no se va a hacer: se da el cambio para el compose.
    /// </summary>
    private void EmitirPublicacion(List<Hallazgo> salida)
    {
        if (_publican.Count == 0) return;
        // Uses the same rule as PuertoSensible: a numeric host port with a known service name is
        // preferred for the compose snippet. Otherwise the first container recorded is used.
        var pub = _publican.FirstOrDefault(p => int.TryParse(p.Anfitrion, out var x)
                  && PortSampler.ServiceName(x) is not null, _publican[0]);
        var puertoHost = pub.Anfitrion is { Length: > 0 } a && a != "?" ? a : "5432";
        var puertoContenedor = pub.Contenedor is { Length: > 0 } c && c != "?" ? c : puertoHost;

        salida.Add(new Hallazgo(
            "docker:publicado", _publicaSensible ? Gravedad.Alta : Gravedad.Media, "Docker",
            _publican.Count == 1
                ? $"El contenedor «{_publican[0].Nombre}» publica puertos en todas las interfaces"
                : $"{_publican.Count} contenedores publican puertos en todas las interfaces",
            "Escribir «-p 5432:5432» ata el puerto a 0.0.0.0, no a este equipo: el servicio queda " +
            "visible desde cualquier red a la que se conecte el portátil. " +
            (_publican.Any(p => PuertoSensible(p.Anfitrion)) ? "Alguno de esos puertos corresponde a una base de datos o a un servicio de administración." : "Comprueba si de verdad tienen que verse desde fuera."),
            "Ata los puertos al bucle local: «127.0.0.1:puerto:puerto» en el compose, o " +
            "«-p 127.0.0.1:puerto:puerto» en docker run. Hay que recrear el contenedor para que surta efecto.",
            string.Join("  ·  ", _publican.Select(p => p.Quien)),
            Riesgo: "Te conectas a la wifi de un sitio público y tu base de datos de desarrollo —con su " +
                     "contraseña de desarrollo, y a menudo con una copia de datos reales dentro— queda " +
                     "accesible para cualquiera que escanee la red. No hace falta vulnerar nada: está " +
                     "escuchando y aceptando conexiones.",
            Correccion: new Correccion(
                TipoCorreccion.Copiar,
                "Copiar la corrección",
                "Vigía no recrea contenedores: cambiar cómo se publica un puerto obliga a destruir y " +
                "volver a levantar, y eso decide sobre un servicio que puede estar en uso ahora " +
                "mismo. Este es el cambio que hay que hacer en el compose.",
                Comando: $"# docker-compose.yml — servicio «{pub.Nombre}», atar al bucle local:{Environment.NewLine}" +
                       $"ports:{Environment.NewLine}" +
                       $"  - \"127.0.0.1:{puertoHost}:{puertoContenedor}\"" +
                       $"   # antes: \"{puertoHost}:{puertoContenedor}\"{Environment.NewLine}" +
                       $"{Environment.NewLine}# después:  docker compose up -d --force-recreate",
                RequiereAdmin: false, RequiereReinicio: false,
                Advertencia: "Si algún otro equipo se conecta a ese servicio a propósito, dejará de poder hacerlo.",
                Registro: null, Permisos: null)));
    }

    // ---- secretos en el entorno ---------------------------------------------

    private void RevisarSecretos(InspeccionJson insp, string nombre)
    {
        var hallados = new List<string>();
        foreach (var entrada in insp.Config?.Env ?? Array.Empty<string>())
        {
            var igual = entrada.IndexOf('=');
            // Skips entries with no '=' (result -1), and entries that start with '=' (result 0),
            // which have no key.
            if (igual <= 0) continue;
            var clave = entrada[..igual];
            var valor = entrada[(igual + 1)..];
            // The match is a substring match on the key, so "DB_PASSWORD" and "GITHUB_TOKEN" both
            // count. Only the key names are kept; the values never leave this method.
            if (!PistasSecreto.Any(p => clave.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;
            // Values that are empty or obviously placeholders are not reported. The comparison is
            // done after trimming and lowercasing, so " ChangeMe " matches too.
            if (NoEsSecreto.Contains(valor.Trim().ToLowerInvariant())) continue;
            // References such as "${DB_PASS}" or "$(cat file)" are not the secret itself, so they
            // are skipped.
            if (valor.StartsWith("${") || valor.StartsWith("$(")) continue; // se resuelve del entorno
            hallados.Add(clave);
        }
        if (hallados.Count == 0) return;

        // Un hallazgo por contenedor daria ruido en cuanto hay varios Postgres; se
        // acumulan y se emiten unidos, igual que la publicacion de puertos y el root.
        _secretos.Add((nombre, string.Join(", ", hallados)));
    }

    private void EmitirSecretos(List<Hallazgo> salida)
    {
        if (_secretos.Count == 0) return;
        salida.Add(new Hallazgo(
            "docker:secretos", Gravedad.Media, "Docker",
            _secretos.Count == 1
                ? $"El contenedor «{_secretos[0].Nombre}» lleva secretos en variables de entorno"
                : $"{_secretos.Count} contenedores llevan secretos en variables de entorno",
            "El entorno de un contenedor lo lee cualquiera que pueda ejecutar «docker inspect», queda " +
            "en los registros del demonio y viaja en la definición del compose si está en el repositorio. " +
            "No es un almacén de secretos.",
            "Pásalos con «--env-file» fuera del control de versiones, o con los secretos de Docker " +
            "(«secrets:» en el compose), que se montan como fichero y no aparecen en la inspección.",
            string.Join("  ·  ", _secretos.Select(s => $"{s.Nombre}: {s.Claves}")) +
                "  (no se muestran los valores)",
            Referencia: "CWE-215",
            Riesgo: "Cualquier proceso de tu sesión que pueda hablar con Docker lee esas contraseñas " +
                     "con un solo comando. Si además el compose está en el repositorio, la contraseña " +
                     "está en el historial de git para siempre, aunque la cambies mañana.",
            Correccion: new Correccion(
                TipoCorreccion.Copiar, "Copiar la corrección",
                "El patrón para sacar los secretos del entorno sin cambiar cómo arranca el servicio.",
                Comando: "# docker-compose.yml" + Environment.NewLine + "services:" + Environment.NewLine +
                       "  db:" + Environment.NewLine + "    environment:" + Environment.NewLine +
                       "      POSTGRES_PASSWORD_FILE: /run/secrets/db_password" + Environment.NewLine +
                       "    secrets: [db_password]" + Environment.NewLine + "secrets:" + Environment.NewLine +
                       "  db_password:" + Environment.NewLine +
                       "    file: ./secrets/db_password.txt   # y esta ruta al .gitignore",
                RequiereAdmin: false, RequiereReinicio: false,
                Advertencia: "Si el secreto ya estuvo en un commit, cambiarlo de sitio no lo borra " +
                                  "del historial: hay que rotar la contraseña.")));
    }

    // ---- usuario ------------------------------------------------------------

    private void RevisarUsuario(InspeccionJson insp, string nombre)
    {
        var usuario = (insp.Config?.User ?? "").Trim();
        // An empty User means the image default, which is treated as root here, just like "0" and
        // "root".
        var raiz = usuario.Length == 0 || usuario is "0" or "root";
        if (!raiz) return;
        _root.Add(nombre);
    }

    private void EmitirRoot(List<Hallazgo> salida)
    {
        if (_root.Count == 0) return;
        salida.Add(new Hallazgo(
            "docker:root", Gravedad.Baja, "Docker",
            _root.Count == 1
                ? $"El contenedor «{_root[0]}» corre como root"
                : $"{_root.Count} contenedores corren como root",
            "Es el valor por defecto de Docker y por sí solo no compromete el equipo. Se lista como " +
            "higiene, no como fallo: convierte cualquier error de la aplicación en root dentro del " +
            "contenedor, que es el primer peldaño de cualquier escapada.",
            "Añade «USER» al Dockerfile o «user:» al compose. Muchas imágenes oficiales ya traen un " +
            "usuario sin privilegios preparado.",
            string.Join("  ·  ", _root),
            Referencia: null,
            Riesgo: "Por sí solo, ninguno: hace falta además un fallo en la aplicación y otro en el " +
                     "aislamiento del contenedor. Importa como multiplicador — cuando aparece una " +
                     "vulnerabilidad de escapada, la diferencia entre ser root dentro y no serlo suele " +
                     "ser la diferencia entre que funcione y que no.",
            Correccion: new Correccion(
                TipoCorreccion.Copiar, "Copiar la corrección",
                "El cambio en el compose. Hay que comprobar que la imagen trae ese usuario y que los " +
                "volúmenes le dejan escribir.",
                Comando: "# docker-compose.yml" + Environment.NewLine + "services:" + Environment.NewLine +
                       "  app:" + Environment.NewLine + "    user: \"1000:1000\"     # o el usuario que traiga la imagen",
                RequiereAdmin: false, RequiereReinicio: false,
                Advertencia: "Si el contenedor escribe en volúmenes cuyos permisos son de root, dejará de " +
                                  "poder hacerlo. Es el motivo habitual de que esto se quede sin arreglar."
            )));
    }

    // ---- montajes escribibles sobre el disco --------------------------------

    private static void RevisarMontajesEscribibles(InspeccionJson insp, string nombre, List<Hallazgo> salida)
    {
        foreach (var m in insp.Mounts ?? Array.Empty<MontajeJson>())
        {
            // Solo los empotrados del disco. Los volumenes nombrados son datos del propio
            // contenedor y no se deberian listar como puerta de entrada al anfitrion.
            if (!string.Equals(m.Type, "bind", StringComparison.OrdinalIgnoreCase)) continue;
            if (!m.RW) continue;
            var origen = m.Source ?? "";
            // The socket is already reported as Critical by RevisarSocket, so it is skipped here
            // to avoid listing it twice.
            if (origen.EndsWith("docker.sock", StringComparison.OrdinalIgnoreCase)) continue;

            // Exact forms of a whole-disk source: "/", "C:\" and the Docker Desktop path for drive
            // C. The two regexes below widen this to any drive letter.
            bool raiz = origen == "/" || origen == @"C:\" || origen == @"c:\" || origen == @"/host_mnt/c";
            // Unidades de Windows tal como las ve Docker Desktop
            if (!raiz && Regex.IsMatch(origen, @"^/host_mnt/[a-z]/?$", RegexOptions.IgnoreCase))
                raiz = true;
            // Letra de unidad sola, con o sin barra final
            if (!raiz && Regex.IsMatch(origen, @"^[A-Za-z]:[\\/]?$"))
                raiz = true;
            if (raiz)
            {
                salida.Add(new Hallazgo(
                    $"docker:raiz:{nombre}", Gravedad.Alta, "Docker",
                    $"El contenedor «{nombre}» tiene montada la raíz del disco con escritura",
                    "Desde dentro se puede escribir en cualquier sitio del equipo, incluidas las " +
                    "carpetas de arranque y las tareas programadas.",
                    "Monta solo la carpeta que necesite, y en solo lectura si con eso basta (añade " +
                    "«:ro»).", $"{m.Source} → {m.Destination} (escritura)"));
                // One finding per container is enough. A second whole-disk mount would repeat the
                // same id.
                break;
            }
        }
    }

    // ---- imagenes -----------------------------------------------------------

    private int RevisarImagenes(List<Hallazgo> salida)
    {
        // Solo las que están en uso: una imagen vieja sin ningún contenedor detrás no pone
        // a nadie en peligro hoy, y avisar por ella es ruido que enseña a ignorar el informe.
        var viejas = _docker.Imagenes
            .Where(i => i.EnUso && DateTimeOffset.Now - i.Creada > ImagenVieja)
            .OrderBy(i => i.Creada)
            .ToList();

        foreach (var img in viejas)
        {
            // Months are approximated as 30-day blocks and truncated. An image from 400 days ago
            // shows as 13 months.
            var meses = (int)((DateTimeOffset.Now - img.Creada).TotalDays / 30);
            salida.Add(new Hallazgo(
                $"docker:imagenvieja:{img.Etiqueta}", Gravedad.Baja, "Docker",
                $"La imagen «{img.Etiqueta}» se construyó hace {meses} meses",
                "Lleva los paquetes de su distribución congelados desde entonces, incluidos los que hayan " +
                "recibido parches de seguridad después.",
                $"«docker pull {img.Etiqueta}» y vuelve a levantar el contenedor. Si es una imagen propia, " +
                "reconstruye desde una base actualizada.",
                $"creada {img.Creada:yyyy-MM-dd} · {img.Uso}"));
        }
        // The check count is the number of images in use, whether or not they are old.
        return _docker.Imagenes.Count(i => i.EnUso);
    }

    // ---- datos --------------------------------------------------------------

    private static readonly string[] PistasSecreto =
    {
        "PASSWORD", "PASSWD", "SECRET", "TOKEN", "APIKEY", "API_KEY", "_KEY", "CREDENTIAL", "PRIVATE_KEY"
    };

    private static readonly string[] NoEsSecreto =
    {
        "", "changeme", "change_me", "example", "ejemplo", "placeholder", "null", "none", "false", "true"
    };

    private static readonly Dictionary<string, string> CapacidadesPeligrosas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SYS_ADMIN"] = "monta sistemas de ficheros y manipula cgroups: equivale casi a --privileged",
        ["SYS_PTRACE"] = "permite inspeccionar y alterar la memoria de otros procesos",
        ["SYS_MODULE"] = "permite cargar modulos del nucleo",
        ["DAC_READ_SEARCH"] = "permite saltarse los permisos de lectura de ficheros",
        ["NET_ADMIN"] = "controla la pila de red del anfitrion",
        ["SYS_BOOT"] = "permite reiniciar el anfitrion",
    };

    private static readonly TimeSpan ImagenVieja = TimeSpan.FromDays(365);

    /// <summary>
    /// Property names are matched without case, and numbers written as strings are accepted when
    /// read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonInspeccion = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Non-numeric values such as "?" or an empty string are never sensitive. A port is sensitive
    /// only when PortSampler knows a service name for it.
    /// </summary>
    internal static bool PuertoSensible(string anfitrion)
        => int.TryParse(anfitrion, out var puerto) && PortSampler.ServiceName(puerto) is not null;

    private sealed record InspeccionJson(
        string? Id, string? Name, ConfigJson? Config, HostConfigJson? HostConfig, MontajeJson[]? Mounts);

    private sealed record ConfigJson(string? User, string[]? Env, string? Image);

    private sealed record HostConfigJson(
        bool Privileged, string? NetworkMode, string? PidMode, string? IpcMode,
        string[]? CapAdd, string[]? SecurityOpt,
        Dictionary<string, EnlacePuertoJson[]?>? PortBindings, ReinicioJson? RestartPolicy);

    private sealed record ReinicioJson(string? Name);

    /// <summary>
    /// Docker names these fields HostIp and HostPort. The attributes map them to the shorter
    /// property names.
    /// </summary>
    private sealed record EnlacePuertoJson(
        [property: JsonPropertyName("HostIp")] string? Ip,
        [property: JsonPropertyName("HostPort")] string? Puerto);

    private sealed record MontajeJson(string? Type, string? Source, string? Destination, bool RW);
}
