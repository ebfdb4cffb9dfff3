using System.Globalization;
using System.Linq;
using System.Text;
using Vigia.Agent.Memoria;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Chat;

/// <summary>
/// Decide QUÉ parte del almacén de datos se manda al modelo cada turno, cuánto pesa
/// y a qué sección del programa apunta. Con una ventana pequeña no cabe casi nada,
/// así que se elige con cuidado y se etiqueta qué falta.
///
/// Deliberadamente sin red ni IA: solo lee el <see cref="Collector"/> que el
/// service alimenta y la memoria semántica, que ya es local.
/// </summary>
public static class Armador
{
    /// <summary>
    /// Fracción de la ventana de contexto que se reserva para los datos del equipo.
    /// El resto se lo lleva la instrucción de sistema, el historial y la respuesta.
    /// </summary>
    public const double Fraccion = 0.35;

    /// <summary>Cuántos tokens caben de datos del equipo para una ventana dada.</summary>
    public static int Presupuesto(int ventana)
        => Math.Max(500, (int)(Math.Max(1024, ventana) * Fraccion));

    /// <summary>
    /// Estimación conservadora: 3,5 caracteres por token. Al código, a las rutas y
    /// al texto en castellano les toca en la parte alta de 3 a 4. Estimar a la baja
    /// haría que el prompt reventara la ventana; estimar de más solo deja fuera
    /// algunas filas.
    /// </summary>
    public static int Tokens(string texto) => texto.Length == 0 ? 0 : (int)Math.Ceiling(texto.Length / 3.5);

    /// <summary>La sección del programa que se ve para un <see cref="Foco"/>.</summary>
    public static string Seccion(Foco foco) => foco switch
    {
        Foco.Procesos => "Explorar",
        Foco.Puertos => "Explorar › Puertos",
        Foco.Red => "Red",
        Foco.Seguridad => "Seguridad",
        Foco.Docker => "Docker",
        Foco.Disco => "Disco",
        _ => "Ahora",
    };

    /// <summary>Nombre del foco para mostrarlo en el panel de pruebas del chat.</summary>
    public static string Etiqueta(Foco foco) => foco switch
    {
        Foco.Procesos => "Procesos",
        Foco.Puertos => "Puertos",
        Foco.Red => "Red",
        Foco.Seguridad => "Seguridad",
        Foco.Docker => "Docker",
        Foco.Disco => "Disco",
        _ => "Vistazo",
    };

    /// <summary>
    /// Arma el contexto del turno. No lanza excepciones por la memoria: cualquier
    /// pieza que falte (aún no hay captura, la memoria semántica no responde) se
    /// dice en el propio contexto y el chat sigue con lo que hay: nada inventa
    /// un dato que no tiene.
    /// </summary>
    public static async Task<ContextoChat> ArmarAsync(
        Collector collector, Foco foco, string pregunta,
        IMemoriaSemantica? memoria, int ventana, CancellationToken token)
    {
        // Latest is read once. Every block in this turn then describes the same capture, even if
        // the collector publishes a new one meanwhile.
        var snap = collector.Latest;
        var cifras = new List<Cifra>();
        var bloques = new List<Bloque>();

        bloques.Add(BloqueEquipo(collector, snap));

        if (snap is not null)
        {
            // Each builder adds its headline figures to cifras as a side effect. Cifras fills only
            // when there is a snapshot, so it stays empty before the first capture.
            bloques.Add(BloqueAhora(snap, cifras));
            bloques.Add(BloqueLentitud(snap, cifras));
            bloques.Add(BloqueAlertas(snap, cifras));
            bloques.Add(DeFoco(collector, snap, foco, cifras));
            // With the Procesos focus, BloqueProcesos already lists the top 14 by CPU, so this
            // block would repeat the same data.
            if (foco != Foco.Procesos)
                bloques.Add(BloqueConsumo(snap));
        }
        else
        {
            // Aún no hay captura: se dice así y no se inventa una fotografía.
            bloques.Add(new Bloque("SIN MEDIDAS TODAVÍA", new()
            {
                "Vigía aún no ha tomado la primera fotografía del equipo. No hay ninguna cifra que dar.",
            }));
        }

        // Memoria semántica: lo recordado por lo que se parece a esta pregunta.
        var usados = 0;
        string estado;
        if (memoria is null)
        {
            estado = "Sin memoria semántica conectada: el chat solo ve la instantánea de ahora.";
        }
        else if (!memoria.Disponible)
        {
            estado = "Memoria semántica no disponible: " + memoria.Estado;
        }
        else
        {
            try
            {
                // At most 4 memories are requested. Each one's text is cut to 260 characters by
                // Una, to keep this block from eating the budget.
                var hallados = await memoria.BuscarAsync(pregunta, 4, token);
                usados = hallados.Count;
                // An index that is up but finds nothing similar is reported separately from one
                // that is not connected.
                estado = usados == 0
                    ? $"Memoria semántica levantada, sin nada parecido a esta pregunta " +
                      $"({memoria.Recuerdos} recuerdos indexados · {memoria.Estado})"
                    : $"{usados} recuerdo(s) de {memoria.Recuerdos} indexados · {memoria.Estado}";
                if (usados > 0)
                {
                    bloques.Add(new Bloque("LO QUE VIGÍA RECUERDA", hallados
                        .Select(r => $"- [{r.Origen} · {r.Cuando:dd/MM/yyyy} · parecido {r.Relevancia:0.00}] {Una(r.Texto, 260)}")
                        .ToList()));
                }
            }
            catch (Exception ex)
            {
                // Any search failure, including cancellation through the token, ends up here. The
                // turn still goes ahead without memories, with the error message as its state.
                estado = "La memoria semántica falló al buscar: " + ex.Message;
            }
        }

        // The budget never drops below 500 tokens. For example, a 4096 window gives (int)(4096 ×
        // 0.35) = 1433 tokens. A window under 1024 is treated as 1024, which gives 358, so the 500
        // floor applies.
        var presupuesto = Presupuesto(ventana);
        // Componer receives the blocks in the order they were added, so under a tight budget the
        // later ones get dropped first: the machine block, then now, slowness, alerts and focus,
        // then consumption and memory. Reordering the Add calls above changes what survives.
        var (datos, noCabe, tokens) = Componer(bloques, presupuesto);
        return new ContextoChat(datos, cifras, tokens, presupuesto, noCabe, estado, usados);
    }

    /// <summary>
    /// Junta los bloques en orden y corta en la frontera de línea cuando se acaba el
    /// presupuesto. Corta por línea y no por carácter para no enviar medio proceso o
    /// media conexión. Lo que no cabe se etiqueta.
    /// </summary>
    private static (string datos, IReadOnlyList<string> noCabe, int tokens) Componer(List<Bloque> bloques, int presupuesto)
    {
        var sb = new StringBuilder();
        var noCabe = new List<string>();
        var tokens = 0;
        foreach (var bloque in bloques)
        {
            // This skips the empty block that DeFoco returns for the glance focus, as well as any
            // block with no lines, so no bare header is sent.
            if (bloque.Lineas.Count == 0)
                continue;

            var cabecera = "== " + bloque.Titulo + " ==";
            var costeCabecera = Tokens(cabecera) + 1;
            // A block whose header alone does not fit is skipped entirely, but the loop keeps
            // going, so a later block with a shorter title can still fit. Several blocks may
            // therefore be listed as skipped.
            if (tokens + costeCabecera > presupuesto)
            {
                noCabe.Add($"«{bloque.Titulo}» no cabía en el presupuesto y no se envió.");
                continue;
            }

            sb.AppendLine(cabecera);
            tokens += costeCabecera;

            var enviadas = 0;
            foreach (var linea in bloque.Lineas)
            {
                // The extra token per line pays for the newline that AppendLine adds. For example,
                // a 70-character line costs ceil(70 / 3.5) + 1 = 21 tokens.
                var coste = Tokens(linea) + 1;
                // Lines are never split. As soon as one line does not fit, the rest of the block
                // is dropped, even if a shorter line further down would have fitted.
                if (tokens + coste > presupuesto)
                    break;
                sb.AppendLine(linea);
                tokens += coste;
                enviadas++;
            }

            // When the header fits but none of the lines do, the header is still sent, and the
            // note reads "0 of N lines".
            if (enviadas < bloque.Lineas.Count)
                noCabe.Add($"«{bloque.Titulo}»: se enviaron {enviadas} de {bloque.Lineas.Count} líneas.");

            // The blank line between blocks is not counted against the budget. The final TrimEnd
            // removes the one after the last block.
            sb.AppendLine();
        }

        // The token count returned is the estimate charged against the budget, not a real token
        // count.
        return (sb.ToString().TrimEnd(), noCabe, tokens);
    }

    // --- Constructores de bloque: una línea por métrica -------------------------

    private static Bloque BloqueEquipo(Collector c, Snapshot? snap)
    {
        var m = c.Machine;
        var lineas = new List<string>
        {
            $"Equipo: {m.Nombre} · usuario {m.Usuario} · {m.SistemaOperativo}",
            $"Procesador: {m.CpuModelo} {m.CpuGhz} · {m.NucleosFisicos} núcleos físicos, {m.NucleosLogicos} lógicos",
            "Memoria instalada: " + N(m.RamTotalGb) + " GB",
            "Gráficos: " + m.GpuModelo + (Vram.TotalGb(snap) > 0.0
                ? " · " + N(Vram.TotalGb(snap)) + " GB de VRAM" : ""),
            "Vigía corre " + (m.Elevado
                ? "con permisos de administrador"
                : "sin permisos de administrador, así que hay cosas que no puede leer") + ".",
        };
        if (snap != null)
            lineas.Add("Encendido desde hace " + snap.TiempoEncendido + ".");
        return new Bloque("EL EQUIPO", lineas);
    }

    private static Bloque BloqueAhora(Snapshot s, List<Cifra> cifras)
    {
        var lineas = new List<string>
        {
            $"Medido a las {s.Marca:HH:mm:ss}.",
            $"CPU: {N(s.Cpu.Uso)} % · {s.Cpu.Procesos} procesos · {s.Cpu.Hilos} hilos",
            $"Memoria: {N(s.Memoria.UsoPct)} % · {N(s.Memoria.EnUsoGb)} GB en uso de {N(s.Memoria.TotalGb)} GB · {N(s.Memoria.DisponibleGb)} GB disponibles",
            $"Red: {N(s.Red.BajadaMbs)} MB/s de bajada y {N(s.Red.SubidaMbs)} MB/s de subida por «{s.Red.Adaptador}»",
        };
        cifras.Add(new Cifra("CPU", N(s.Cpu.Uso) + " %"));
        cifras.Add(new Cifra("Memoria", $"{N(s.Memoria.UsoPct)} % · {N(s.Memoria.EnUsoGb)}/{N(s.Memoria.TotalGb)} GB"));

        // A GPU is shown only if it is supported and there is a usage reading. A supported GPU
        // with no reading is reported as having no counters.
        if (s.Gpu.Soportado && s.Gpu.Uso is double gpu)
        {
            var vram = s.Gpu.MemoriaUsadaGb is double u
                ? " · VRAM " + N(u) + " GB" + (Vram.TotalGb(s) > 0.0 ? " de " + N(Vram.TotalGb(s)) + " GB" : "")
                : "";
            lineas.Add("Gráfica: " + N(gpu) + " %" + vram);
            // In the figure the " · " separator becomes a space, so that "VRAM … GB" sits on the
            // same short line as the percentage.
            cifras.Add(new Cifra("GPU", N(gpu) + " %" + vram.Replace(" · ", " ")));
        }
        else
        {
            lineas.Add("Gráfica: este equipo no publica contadores de GPU, así que no hay dato.");
        }

        // At most 4 disks are listed here. The Disco focus lists all of them in BloqueDisco.
        foreach (var d in s.Discos.Take(4))
        {
            // A disk with size 0 is shown as 0 % rather than dividing by zero.
            var pct = d.TotalGb > 0 ? d.UsadoGb / d.TotalGb * 100.0 : 0.0;
            lineas.Add($"Disco {d.Letra} ({d.Tipo}): {N(d.UsadoGb)} GB usados de {N(d.TotalGb)} GB " +
                       $"({N(pct)} %) · {N(d.IoMbs)} MB/s");
        }

        // Sensors with no reading are left out. When none has a value, neither the line nor the
        // figure is added.
        var caliente = s.Termico.Where(t => t.Valor.HasValue).OrderByDescending(t => t.Valor!.Value).FirstOrDefault();
        if (caliente is not null)
        {
            lineas.Add($"Sensor más caliente: {caliente.Etiqueta} a {N(caliente.Valor!.Value)} {caliente.Unidad}");
            cifras.Add(new Cifra("Temperatura", N(caliente.Valor!.Value) + " " + caliente.Unidad));
        }

        // Network traffic is only a figure when there is traffic in at least one direction. The
        // line in the block is always added.
        if (s.Red.BajadaMbs > 0 || s.Red.SubidaMbs > 0)
            cifras.Add(new Cifra("Red", $"↓ {N(s.Red.BajadaMbs)} ↑ {N(s.Red.SubidaMbs)} MB/s"));

        return new Bloque("MAGNITUDES AHORA MISMO", lineas);
    }

    private static Bloque BloqueLentitud(Snapshot s, List<Cifra> cifras)
    {
        var v = s.Lentitud;
        if (v is null)
            return new Bloque("DIAGNÓSTICO DE LENTITUD", new() { "Vigía aún no ha reunido muestras suficientes para opinar sobre si el equipo va lento." });

        var lineas = new List<string>
        {
            "Veredicto: " + v.Titulo,
            "Detalle: " + v.Detalle,
        };
        if (!string.IsNullOrEmpty(v.Culpable))
            lineas.Add("Quien lo sostiene: " + v.Culpable);
        if (v.Evidencia.Length > 0)
            lineas.Add("Evidencia medida: " + v.Evidencia);
        if (!string.IsNullOrEmpty(v.Accion))
            lineas.Add("Lo que Vigía propone: " + v.Accion);

        cifras.Add(new Cifra("Lentitud", v.Titulo));
        return new Bloque("DIAGNÓSTICO DE LENTITUD", lineas);
    }

    private static Bloque BloqueAlertas(Snapshot s, List<Cifra> cifras)
    {
        // The count is added even when it is 0, so the panel always shows the number of alerts.
        cifras.Add(new Cifra("Alertas activas", s.Alertas.Count.ToString(Es)));
        if (s.Alertas.Count == 0)
            return new Bloque("ALERTAS ACTIVAS", new() { "Ninguna. Nada está por encima de los umbrales configurados." });

        // Critical alerts come first, then medium ones, and any other value goes last. The order
        // is stable, so ties keep the order of s.Alertas. Only the first 8 are sent.
        var lineas = s.Alertas
            .OrderBy(a => a.Severidad == "Crítica" ? 0 : a.Severidad == "Media" ? 1 : 2)
            .Take(8)
            .Select(a => $"- [{a.Severidad}] {a.Titulo}: {Una(a.Detalle, 200)} (desde {a.Desde:HH:mm})")
            .ToList();
        if (s.Alertas.Count > 8)
            lineas.Add($"…y {s.Alertas.Count - 8} alerta(s) más, no incluidas.");
        return new Bloque("ALERTAS ACTIVAS", lineas);
    }

    private static Bloque BloqueConsumo(Snapshot s)
    {
        var porCpu = s.Procesos.OrderByDescending(p => p.CpuPct).Take(6)
            .Select(p => $"- {p.App} ({p.Exe}, PID {p.Pid}): CPU {N(p.CpuPct)} % · memoria {N(p.MemoriaMb)} MB")
            .ToList();
        var porMem = s.Procesos.OrderByDescending(p => p.MemoriaMb).Take(4)
            .Select(p => $"- {p.App} ({p.Exe}): {N(p.MemoriaMb)} MB")
            .ToList();
        // porCpu is reused as the list of lines, and the memory section is appended to it. A
        // process can appear in both lists.
        var lineas = porCpu;
        if (porMem.Count > 0)
        {
            lineas.Add("Por memoria:");
            lineas.AddRange(porMem);
        }
        return new Bloque("LO QUE MÁS CONSUME", lineas);
    }

    /// <summary>
    /// El trozo del almacén que pide el foco. Solo entra el que seleccionó la
    /// pregunta en vez de mandar todos los catálogos enteros en cada turno.
    /// </summary>
    private static Bloque DeFoco(Collector c, Snapshot s, Foco foco, List<Cifra> cifras)
        => foco switch
        {
            Foco.Procesos => BloqueProcesos(s),
            Foco.Puertos => BloquePuertos(s, cifras),
            Foco.Red => BloqueRed(c, s, cifras),
            Foco.Seguridad => BloqueSeguridad(c, cifras),
            Foco.Docker => BloqueDocker(c, cifras),
            Foco.Disco => BloqueDisco(s),
            _ => new Bloque("", new()),
        };

    private static Bloque BloqueProcesos(Snapshot s)
    {
        var lineas = s.Procesos.OrderByDescending(p => p.CpuPct).Take(14)
            .Select(p => $"- {p.App} · {p.Exe} · PID {p.Pid} · usuario {p.Usuario} · editor {p.Editor} · " +
                         $"CPU {N(p.CpuPct)} % · memoria {N(p.MemoriaMb)} MB · disco {N(p.DiscoMbs)} MB/s")
            .ToList();
        lineas.Insert(0, $"Hay {s.Procesos.Count} procesos; aquí van los 14 que más CPU usan.");
        return new Bloque("PROCESOS (SECCIÓN EXPLORAR)", lineas);
    }

    private static Bloque BloquePuertos(Snapshot s, List<Cifra> cifras)
    {
        // If nothing is listening, the whole table is shown so the block is not left empty.
        // Exposed ports go first, then ports in ascending order, up to 18.
        var escuchando = s.Puertos.Where(p => p.Estado.Contains("Escuch", StringComparison.OrdinalIgnoreCase)).ToList();
        var mostrar = (escuchando.Count > 0 ? escuchando : s.Puertos.ToList())
            .OrderByDescending(p => p.Expuesto).ThenBy(p => p.Puerto).Take(18).ToList();

        // Exposed ports are counted across the whole table, not just those listening, so this
        // number can be higher than the number listening.
        var expuestos = s.Puertos.Count(p => p.Expuesto);
        cifras.Add(new Cifra("Puertos a la escucha", $"{escuchando.Count} ({expuestos} expuestos)"));

        var lineas = new List<string> { $"{s.Puertos.Count} entradas en la tabla de puertos, " +
                                        $"{escuchando.Count} a la escucha, {expuestos} expuestos fuera de este equipo." };
        lineas.AddRange(mostrar.Select(p =>
            $"- {p.Puerto}/{p.Protocolo} · {p.Estado} · {p.App} ({p.Exe}, PID {p.Pid}) · " +
            $"local {p.DireccionLocal}" +
            (!string.IsNullOrEmpty(p.Servicio) ? " · servicio " + p.Servicio : "") +
            " · riesgo " + p.Riesgo + (p.RiesgoMotivo.Length > 0 ? " (" + Una(p.RiesgoMotivo, 120) + ")" : "") +
            (p.Expuesto ? " · EXPUESTO" : "")));
        return new Bloque("PUERTOS (SECCIÓN EXPLORAR › PUERTOS)", lineas);
    }

    private static Bloque BloqueRed(Collector c, Snapshot s, List<Cifra> cifras)
    {
        var lineas = new List<string>
        {
            "Adaptador: " + s.Red.Adaptador + " · IP " + s.Red.Ip,
            $"Caudal ahora: {N(s.Red.BajadaMbs)} MB/s de bajada, {N(s.Red.SubidaMbs)} MB/s de subida.",
        };

        // Calidad real: pérdida y latencia a destinos concretos.
        foreach (var q in c.Red.Calidad.Take(4))
            lineas.Add($"- Calidad hacia {q.Titulo} ({q.Destino}): {q.Texto}");

        var prueba = c.Red.UltimaPrueba;
        if (prueba is not null)
        {
            // La velocidad real del enlace, no el tráfico de Vigía.
            lineas.Add($"Última medida de velocidad: {prueba.Bajada} de bajada, {prueba.Subida} de subida, " +
                       $"latencia {prueba.Latencia}.");
            cifras.Add(new Cifra("Velocidad medida", prueba.Bajada + " ↓ · " + prueba.Subida + " ↑"));
        }
        else
        {
            lineas.Add("Nadie ha lanzado todavía una prueba de velocidad; el botón está en la sección Red.");
        }

        // Túneles de acceso remoto levantados: si hay uno, la IP que vale para
        // conectarse a este equipo no es solo la de la LAN.
        foreach (var t in c.Tuneles.Where(x => x.Arriba).Take(5))
            lineas.Add($"- Túnel levantado: {t.Producto} «{t.Nombre}» con IP {t.Ip}");

        if (s.Remoto.Hay)
        {
            lineas.Add($"Acceso remoto: SSH {(s.Remoto.SshEscuchando ? "escuchando" : "cerrado")}, " +
                       $"escritorio remoto {(s.Remoto.RdpEscuchando ? "escuchando" : "cerrado")}, {s.Remoto.Sesiones.Count} sesión(es) abierta(s).");
            foreach (var sesion in s.Remoto.Sesiones.Take(5))
                lineas.Add($"- Sesión {sesion.Protocolo} {(sesion.Entrante ? "entrante desde" : "saliente hacia")} {sesion.Con} · " +
                           $"proceso {sesion.Proceso} (PID {sesion.Pid})");
        }

        // Connections are grouped by application, and only the 8 with the most connections are
        // sent. The total counts all of them.
        var porApp = s.Conexiones.GroupBy(x => x.App).OrderByDescending(g => g.Count()).Take(8)
            .Select(g => $"- {g.Key}: {g.Count()} conexión(es)")
            .ToList();
        if (porApp.Count > 0)
        {
            lineas.Add($"Conexiones establecidas ({s.Conexiones.Count} en total), por aplicación:");
            lineas.AddRange(porApp);
        }
        return new Bloque("RED (SECCIÓN RED)", lineas);
    }

    private static Bloque BloqueSeguridad(Collector c, List<Cifra> cifras)
    {
        // Aquí no se arranca ninguna auditoría: se responde con lo que haya y se
        // dice claro cuándo no hay nada.
        var a = c.Seguridad?.Ultima;
        if (a is null)
            return new Bloque("SEGURIDAD (SECCIÓN SEGURIDAD)", new()
            {
                "Todavía no se ha pasado ninguna auditoría de seguridad en esta sesión. El botón «Revisar ahora» está en la sección Seguridad.",
            });

        cifras.Add(new Cifra("Hallazgos", a.Resumen));
        var lineas = new List<string>
        {
            $"Última revisión: {a.Marca:dd/MM/yyyy HH:mm} · {a.Resumen}",
            "Se pasó " + (a.Elevado ? "con" : "SIN") + " permisos de administrador.",
        };
        // Findings are sorted by Gravedad in ascending order, and the first 12 are kept. Which
        // ones are most serious depends on how that type orders.
        lineas.AddRange(a.Hallazgos.OrderBy(h => h.Gravedad).Take(12)
            .Select(h => $"- [{h.GravedadTexto}] {h.Area} · {h.Titulo}: {Una(h.Detalle, 200)} → arreglo: {Una(h.Remedio, 160)}"));
        if (a.Hallazgos.Count > 12)
            lineas.Add($"…y {a.Hallazgos.Count - 12} hallazgo(s) más, no incluidos.");
        if (a.NoAplicables.Count > 0)
            lineas.Add("No se pudo comprobar: " + string.Join("; ", a.NoAplicables.Take(5)));
        return new Bloque("SEGURIDAD (SECCIÓN SEGURIDAD)", lineas);
    }

    private static Bloque BloqueDocker(Collector c, List<Cifra> cifras)
    {
        if (!c.Docker.Disponible)
            return new Bloque("DOCKER (SECCIÓN DOCKER)", new()
            {
                "Docker no está accesible desde este equipo, así que no hay ningún dato de contenedores.",
            });

        var contenedores = c.Docker.Contenedores;
        var corriendo = contenedores.Count(x => x.Corriendo);
        cifras.Add(new Cifra("Contenedores", $"{corriendo} de {contenedores.Count} en marcha"));

        var lineas = new List<string> { $"{contenedores.Count} contenedor(es), {corriendo} en marcha." };
        // Running containers are listed first, up to 14. The count in the first line covers all of
        // them.
        lineas.AddRange(contenedores.OrderByDescending(x => x.Corriendo).Take(14)
            .Select(x => $"- {x.Nombre} · imagen {x.Imagen} · {x.Estado} · puertos {x.PuertosTexto}"));
        foreach (var o in c.Docker.Ocupaciones.Take(4))
            lineas.Add($"- Ocupación {o.Concepto}: {o.Tamano} en total, {o.Recuperable} recuperables " +
                       $"({o.Activos} activos de {o.Total})");
        return new Bloque("DOCKER (SECCIÓN DOCKER)", lineas);
    }

    private static Bloque BloqueDisco(Snapshot s)
    {
        var discos = s.Discos.Select(d =>
        {
            var pct = d.TotalGb > 0 ? d.UsadoGb / d.TotalGb * 100.0 : 0.0;
            return $"- {d.Letra} «{d.Etiqueta}» ({d.Tipo}): {N(d.UsadoGb)} GB de {N(d.TotalGb)} GB " +
                   $"({N(pct)} % ocupado, {N(d.TotalGb - d.UsadoGb)} GB libres) · {N(d.IoMbs)} MB/s";
        }).ToList();
        // Processes at 0.1 MB/s or less are left out, as background noise.
        var activos = s.Procesos.Where(p => p.DiscoMbs > 0.1).OrderByDescending(p => p.DiscoMbs)
            .Take(6).Select(p => $"- {p.App} ({p.Exe}, PID {p.Pid}): {N(p.DiscoMbs)} MB/s").ToList();
        // discos becomes the list of lines, and the section of active processes is appended to it.
        var lineas = discos;
        if (activos.Count > 0)
        {
            lineas.Add("Quien más mueve el disco ahora mismo:");
            lineas.AddRange(activos);
        }
        return new Bloque("DISCOS (SECCIÓN DISCO)", lineas);
    }

    // --- Helpers -----------------------------------------------------------------

    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// One decimal with a Spanish comma, for example 12.34 → "12,3". The model sees the same
    /// figures as the interface.
    /// </summary>
    private static string N(double v) => v.ToString("0.0", Es);

    /// <summary>Una línea: sin saltos que se coman la etiqueta del bloque.</summary>
    private static string Una(string texto, int maximo)
    {
        var s = texto.Replace("\r", " ").Replace("\n", " ").Trim();
        // This collapses runs of spaces left over after the line breaks are swapped out. The loop
        // repeats until no double space is left.
        while (s.Contains("  ", StringComparison.Ordinal))
            s = s.Replace("  ", " ", StringComparison.Ordinal);
        // The cut is measured in characters, and the ellipsis is added on top of the maximum. The
        // result is never split across two lines.
        return s.Length <= maximo ? s : s[..maximo] + "…";
    }

    private sealed record Bloque(string Titulo, List<string> Lineas);
}
