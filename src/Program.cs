using System.IO;
using System.Windows.Forms;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Host;
using Vigia.Agent.Chat;
using Vigia.Agent.Memoria;
using Vigia.Agent.Interfaz;
using Vigia.Agent.Native;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Vigia.Agent.Web;

namespace Vigia.Agent;

// Vigía mide en segundo plano y, cuando se le llama, dibuja.
//
// Por defecto el panel es la propia interfaz: se abre en una ventana con el
// navegador del sistema (WebView2) y parece una aplicación de escritorio.
// Si WebView2 no está o no hay pantalla, abre el navegador de verdad.
internal static class Program
{
    const string Relevo = "--relevo";
    const string SinVentana = "--no-window";
    const string ModoNavegador = "--navegador";
    const string InterfazWeb = "--web";

    // Ventana con el panel. Vigia.exe [--modo chat|amenazas] abre la
    // aplicación en su propia ventana, sin barras ni pestañas: se le puede clavar a
    // la barra de tareas y arrancar con Windows.
    const string ModoInicial = "--modo";

    // Vigia.exe --bloqueado <ruta> responde, en el ordenador en que está, quién
    // mantiene ese archivo o carpeta abiertos.
    const string QuienBloquea = "--bloqueado";

    // Los proyectos que están trabajando ahora, con su consumo. Lo mismo se ve
    // en el panel, bajo «Actividad»; esto es para contarlo desde un terminal.
    const string Proyectos = "--proyectos";

    // Qué ocupa el disco, buscado en los sitios que sí se tocan: los que regeneran
    // solos y los que ya nadie abre.
    const string Disco = "--disco";

    // Velocidad real del enlace: latencia, pérdida y, sobre todo, subida. Es la
    // magnitud que hay que llevarse a la oficina antes de decir que «va lento».
    const string Velocidad = "--velocidad";

    // Lentitud del equipo: qué la causa y qué hacer.
    const string Lento = "--lento";

    // Seguridad: auditoría del equipo y corrección con marcha atrás. --seguridad
    // lista lo que encuentra; --corregir aplica una y --deshacer la vuelve atrás.
    // Sin --si todo es una simulación que dice qué tocaría.
    const string Seguridad = "--seguridad";
    const string Corregir = "--corregir";

    // Incidente: exporta un informe del equipo a un archivo que se abre con doble
    // clic y se imprime a PDF desde el navegador.
    const string PedirInforme = "--informe";
    const string Deshacer = "--deshacer";
    const string Confirmar = "--si";

    // Qué ha cambiado en el equipo desde la última vez: un antes y un después de
    // lo que hay ahora mismo.
    const string QueCambio = "--cambios";

    // El motor como servicio de Windows: mide y responde al panel aunque no
    // haya nadie en la sesión. Lo arranca el Administrador de control de
    // servicios, no un clic.
    internal const string ModoServicio = "--servicio";
    const string RegistrarServicio = "--instalar-servicio";
    const string QuitarServicio = "--desinstalar-servicio";

    // STA: el WebView2 exige un hilo en apartamento de un solo hilo.
    // Main devuelve el código de salida del proceso.
    [STAThread]
    static int Main(string[] args)
    {
        // Both handlers only write to errores.log; they do not stop the process from ending on a
        // fatal exception, they just leave a trace of it.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => RegistrarFallo(e.ExceptionObject as Exception, "dominio");
        Application.ThreadException += (_, e) => RegistrarFallo(e.Exception, "interfaz");

        // Los comandos de terminal se atienden sin abrir nada.
        var bloqueado = LeerValor(args, QuienBloquea);
        // Terminal commands are checked before the single-instance mutex, so they run even while
        // the tray monitor is open and never show the "already running" box.
        if (!string.IsNullOrEmpty(bloqueado))
            return ImprimirBloqueos(bloqueado);

        if (Array.Exists(args, a => a.Equals(Proyectos, StringComparison.OrdinalIgnoreCase)))
            return ImprimirProyectos();

        if (Array.Exists(args, a => a.Equals(Disco, StringComparison.OrdinalIgnoreCase)))
            return ImprimirDisco(LeerValor(args, Disco));

        if (Array.Exists(args, a => a.Equals(Velocidad, StringComparison.OrdinalIgnoreCase)))
            return MedirRed();

        if (Array.Exists(args, a => a.Equals(Lento, StringComparison.OrdinalIgnoreCase)))
            return DiagnosticarLentitud();

        if (Array.Exists(args, a => a.Equals(QueCambio, StringComparison.OrdinalIgnoreCase)))
            return ImprimirCambios();

        if (Array.Exists(args, a => a.Equals(Seguridad, StringComparison.OrdinalIgnoreCase)))
            return ImprimirSeguridad();

        if (Array.Exists(args, a => a.Equals(PedirInforme, StringComparison.OrdinalIgnoreCase)))
            return GenerarInforme(LeerValor(args, PedirInforme));

        // The order of these checks decides precedence when several flags are given: the first
        // match wins and the rest are ignored, so --seguridad --corregir x only lists.
        var aCorregir = LeerValor(args, Corregir);
        // An empty or missing value after --corregir falls through to the next checks instead of
        // failing, so "--corregir" alone ends up starting the normal app.
        if (!string.IsNullOrEmpty(aCorregir))
            return AplicarCorreccion(aCorregir, Array.Exists(args, a => a.Equals(Confirmar, StringComparison.OrdinalIgnoreCase)));

        // Unlike --corregir, --deshacer with no id still enters here; DeshacerCambios then treats
        // a missing id as "every recorded change".
        if (Array.Exists(args, a => a.Equals(Deshacer, StringComparison.OrdinalIgnoreCase)))
            return DeshacerCambios(LeerValor(args, Deshacer), Array.Exists(args, a => a.Equals(Confirmar, StringComparison.OrdinalIgnoreCase)));

        // Vigia.exe --instalar-servicio la deja midiendo siempre, arrancada
        // por el propio Windows; --desinstalar-servicio la quita.
        if (Array.Exists(args, a => a.Equals(RegistrarServicio, StringComparison.OrdinalIgnoreCase)))
            return InstalarServicio();
        if (Array.Exists(args, a => a.Equals(QuitarServicio, StringComparison.OrdinalIgnoreCase)))
            return InstalacionServicio.Desinstalar();

        if (Array.Exists(args, a => a.Equals(ModoServicio, StringComparison.OrdinalIgnoreCase)))
            return EjecutarComoServicio();

        // --relevo viene de la copia que cambia el ejecutable y se abre sola:
        // debe esperar a que la anterior termine de escribir su historial y sus
        // ajustes antes de empezar a escribir los suyos.
        bool relevo = Array.Exists(args, a => a.Equals(Relevo, StringComparison.OrdinalIgnoreCase));

        // Mutex con nombre en el espacio de la sesión: una sola instancia.
        using var mutex = new Mutex(false, @"Local\Vigia.Monitor");
        bool poseidor;
        try
        {
            // With --relevo the previous copy may still hold the mutex while it finishes writing,
            // so this waits up to 20 seconds; a normal start tries once and gives up immediately,
            // which is what shows the "already running" message.
            poseidor = mutex.WaitOne(relevo ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // El anterior proceso murió sin liberar el mutex. Lo tomamos nosotros.
            poseidor = true;
        }

        if (!poseidor)
        {
            // Arranque normal con la otra instancia viva: aviso y a la calle.
            MessageBox.Show(
                "Vigía ya se está ejecutando. Búscalo en el área de notificación, junto al reloj.",
                "Vigía", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        try
        {
            return Ejecutar(args);
        }
        finally
        {
            // ReleaseMutex throws if this thread does not own the mutex; the empty catch keeps
            // that from replacing the exit code returned by Ejecutar.
            try { mutex.ReleaseMutex(); } catch { /* ya liberado implícitamente */ }
        }
    }

    static int Ejecutar(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var settings = SettingsStore.Load();
        using var history = new HistoryStore(SettingsStore.HistoryPath);
        // El inventario es propiedad del proceso: una sola conexión para todo el motor.
        using var inventario = new Inventario(SettingsStore.InventarioPath);

        using var collector = new Collector(settings, history) { Inventario = inventario };
        using var actualizaciones = new ServicioActualizacion(settings);
        var auditor = new AuditorSeguridad(collector);
        collector.Seguridad = auditor;

        // Memoria semántica: indexa los hallazgos de cada auditoría y los cambios
        // recientes del inventario.
        var memoria = new MemoriaSemantica(settings, collector.Docker);
        RegistroMemoria.Actual = memoria;
        memoria.PrepararEnSegundoPlano();
        // The indexing runs on its own task so an audit's Terminada handler returns at once; its
        // exceptions are left on a discarded task and do not reach the motor.
        auditor.Terminada += auditoria => _ = Task.Run(() =>
            memoria.IndexarAsync(auditoria.Hallazgos.Select(h => new Apunte(
                $"{h.Titulo}. {h.Detalle} Riesgo: {h.Riesgo ?? "—"} Remedio: {h.Remedio}",
                "seguridad", auditoria.Marca, h.Id))));
        _ = Task.Run(async () =>
        {
            // The 45-second delay lets the collector and panel start before the inventory is read
            // for the chat memory; any failure is swallowed inside the task.
            await Task.Delay(TimeSpan.FromSeconds(45));   // deja empezar al proceso
            try
            {
                // At most 300 changes from the last 30 days are indexed, each keyed as Clase:Clave
                // so the same change gets the same id.
                var cambios = inventario.Recientes(TimeSpan.FromDays(30), 300);
                await memoria.IndexarAsync(cambios.Select(c => new Apunte(
                    c.Categoria + ": " + c.Descripcion + (c.Antes is null ? "" : " (antes: " + c.Antes + ")"),
                    "cambios", c.Cuando, c.Clase + ":" + c.Clave)));
            }
            catch (Exception) { /* la memoria del chat es un añadido; que no falle el motor */ }
        });

        var web = new WebHost(collector) { Actualizaciones = actualizaciones, Seguridad = auditor };
        try
        {
            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            // The web host must be up before collector.Start and before panel.url is written,
            // because both the file and the window need web.PanelUrl.
            web.StartAsync(wwwroot).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo abrir el servidor local del panel:\n" + ex.Message,
                "Vigía", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // The collector only starts after the server opened; if StartAsync fails the process
        // returns 1 without ever sampling.
        collector.Start();

        // Comprobación de actualizaciones en segundo plano: arranca unos segundos
        // después del panel y se repite cada pocas horas durante toda la vida del proceso.
        _ = Task.Run(() => ComprobarPeriodicamenteAsync(actualizaciones, settings));

        // Dónde escucha el panel, para quien quiera abrirlo. Se retira al salir.
        var archivoPanel = Path.Combine(SettingsStore.DataDirectory, "panel.url");
        try { File.WriteAllText(archivoPanel, web.PanelUrl); } catch { /* informativo */ }

        try
        {
            // Por defecto: la aplicación en su propia ventana. --no-window deja solo el
            // motor; --web abre el panel en una ventana y --navegador en el navegador.
            if (!Array.Exists(args, a => a.Equals(InterfazWeb, StringComparison.OrdinalIgnoreCase) ||
                                         a.Equals(ModoNavegador, StringComparison.OrdinalIgnoreCase)) &&
                !Array.Exists(args, a => a.Equals(SinVentana, StringComparison.OrdinalIgnoreCase)))
            {
                AbrirAplicacion(collector, args, actualizaciones);
            }
            else if (Array.Exists(args, a => a.Equals(SinVentana, StringComparison.OrdinalIgnoreCase)))
            {
                var ctx = new ApplicationContext();
                Elevacion.Salir = ctx.ExitThread;
                Application.Run(ctx);
            }
            else
            {
                var form = new MainForm(web.PanelUrl, settings.Tema) { ForzarNavegador = args.Any(a => a.Equals(ModoNavegador, StringComparison.OrdinalIgnoreCase)) };
                web.TemaCambiado += form.AplicarTema;
                // BeginInvoke throws once the form handle is gone; the empty catch makes a late
                // exit request a no-op.
                Elevacion.Salir = () => { try { form.BeginInvoke((Action)Application.Exit); } catch { } };
                Application.Run(form);
            }
            return 0;
        }
        finally
        {
            // Teardown order: the exit hook first, then memory, then the web server, then
            // panel.url, and settings last so a failure earlier still leaves the store saved only
            // if the earlier steps did not throw.
            Elevacion.Salir = null;
            memoria.Dispose();
            web.DisposeAsync().AsTask().GetAwaiter().GetResult();
            try { File.Delete(archivoPanel); } catch { /* se retira sola al salir */ }
            SettingsStore.Save(settings);
        }
    }

    // La aplicación WPF en su propio método: Mono no tiene WPF y un método que la nombra
    // no llega a compilarse, así que las demás ramas de Ejecutar no deben contenerla.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void AbrirAplicacion(Collector collector, string[] args, ServicioActualizacion actualizaciones)
    {
        var app = new Aplicacion(collector)
        {
            AlFallar = RegistrarFallo,
            Modo = LeerValor(args, ModoInicial),
            Actualizaciones = actualizaciones
        };
        // Elevacion.Salir is set per UI kind so a relaunch can close whichever loop is
        // running; it is cleared in finally so nothing calls into a disposed UI.
        Elevacion.Salir = () => app.Dispatcher.Invoke(app.Shutdown);
        app.Run();
    }

    static int InstalarServicio()
    {
        var codigo = InstalacionServicio.Instalar();
        if (codigo == 0)
            InstalacionServicio.ExplicarPanel();
        return codigo;
    }

    // El motor, sin nadie en la sesión: Windows lo arranca, mide y responde al panel
    // desde 127.0.0.1. El monitor de bandeja queda para cuando alguien abre la sesión.
    static int EjecutarComoServicio()
    {
        // `ServicioWindows` se deja fuera del `using`: después de la ejecución se lee
        // si en realidad lo arrancó el Administrador o venía de una consola.
        var servicio = new ServicioWindows(MedirHastaQueParen);
        try
        {
            ServicioWindows.Run(servicio);
        }
        catch (Exception ex)
        {
            RegistrarFallo(ex, "servicio");
            Vigia.Agent.Host.RegistroSucesos.Error(
                $"Vigía no pudo alojarse como servicio:\n\n{ex}", RegistroSucesos.IdFallo);
            return 1;
        }
        finally
        {
            servicio.Dispose();
        }

        if (servicio.Arrancado)
            return 0;

        // Console output needs Consola.Enganchar first; every terminal command calls it before
        // writing.
        Consola.Enganchar();
        Console.Error.WriteLine("--servicio solo funciona cuando lo lanza el Administrador de control de servicios de Windows.");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Para dejar Vigía midiendo sin sesión iniciada, en una consola de administrador:");
        Console.Error.WriteLine("    Vigia.exe --instalar-servicio");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Para el monitor de siempre en el área de notificación, ejecútalo sin opciones.");
        return 1;
    }

    // Mide, responde al panel y guarda el historial hasta que el Administrador pide
    // la parada. No hay ventana: el panel es web y habla por 127.0.0.1.
    static void MedirHastaQueParen(CancellationToken parada)
    {
        // Los ajustes se leen del disco como siempre: los mismos que usa la app.
        var settings = SettingsStore.Load();

        using var history = new HistoryStore(SettingsStore.HistoryPath);
        // Y el inventario de Windows e incidentes: el auditor de seguridad lo compara con el
        // estado anterior.
        using var inventario = new Inventario(SettingsStore.InventarioPath);
        using var collector = new Collector(settings, history) { Inventario = inventario };
        var auditor = new AuditorSeguridad(collector);
        collector.Seguridad = auditor;

        // En modo servicio no hay comprobación de actualizaciones.
        var web = new WebHost(collector) { Seguridad = auditor };
        try
        {
            web.StartAsync(Path.Combine(AppContext.BaseDirectory, "wwwroot")).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Un puerto ocupado no tumba la medición: se sigue registrando y se dice.
            RegistrarFallo(ex, "servicio/panel");
            Vigia.Agent.Host.RegistroSucesos.Aviso(
                "El panel local no pudo abrirse (" + ex.Message + "). Vigía sigue midiendo e historizando.", RegistroSucesos.IdAviso);
        }

        collector.Start();

        // Se publica dónde está el panel y con qué credencial, como hace la app de bandeja.
        //
        // Solo se publica si el panel abrió de verdad: de lo contrario el panel.url
        // seguiría apuntando a un puerto que no existe y despistaría al siguiente.
        var archivoPanel = Path.Combine(SettingsStore.DataDirectory, "panel.url");
        // Port 0 means StartAsync never bound a port; panel.url is written and deleted only in
        // that case, so a stale file from another instance is not removed.
        var panelAbierto = web.Port != 0;
        if (panelAbierto)
        {
            try { File.WriteAllText(archivoPanel, web.PanelUrl); } catch { /* informativo */ }
            Vigia.Agent.Host.RegistroSucesos.Informacion(
                $"Vigía está midiendo como servicio. El panel local escucha en 127.0.0.1:{web.Port}; " +
                $"la dirección con su credencial está en {archivoPanel}.", RegistroSucesos.IdArranque);
        }

        try
        {
            // Blocks the service thread until the Service Control Manager signals the stop token;
            // everything after runs during shutdown.
            parada.WaitHandle.WaitOne();
        }
        finally
        {
            web.DisposeAsync().AsTask().GetAwaiter().GetResult();
            if (panelAbierto)
            {
                try { File.Delete(archivoPanel); } catch { /* se retira sola al salir */ }
            }
            SettingsStore.Save(settings);
        }
    }

    // Vigia.exe --bloqueado <ruta>: quien guarda handles abiertos en esa carpeta o
    // ese archivo. `1` si lo había, `0` si no, `2` si no se pudo preguntar.
    static int ImprimirBloqueos(string ruta)
    {
        Consola.Enganchar();

        string objetivo;
        // GetFullPath resolves a relative path against the current directory and throws on invalid
        // characters, which is reported as exit code 2.
        try { objetivo = Path.GetFullPath(ruta); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Ruta no valida: " + ex.Message);
            return 2;
        }

        if (!File.Exists(objetivo) && !Directory.Exists(objetivo))
        {
            Console.Error.WriteLine("No existe: " + objetivo);
            return 2;
        }

        // Null from RestartManager.Quien means the query failed (code 2); an empty list means
        // nobody holds it (code 0).
        var bloqueos = RestartManager.Quien(objetivo);
        if (bloqueos == null)
        {
            Console.Error.WriteLine("Windows no dejo consultar quien bloquea ese archivo.");
            return 2;
        }

        if (bloqueos.Count == 0)
        {
            Console.WriteLine("Nadie tiene abierto " + objetivo);
            return 0;
        }

        Console.WriteLine(bloqueos.Count + " programa(s) mantienen abierto " + objetivo + ":");
        foreach (var b in bloqueos)
            Console.WriteLine($"  PID {b.Pid,-7} {b.Nombre,-32} {b.Tipo}");

        // Exit code 1 here means locks were found, not an error, so a script can test for a held
        // file.
        return 1;
    }

    static int ImprimirProyectos()
    {
        Consola.Enganchar();

        // Un muestreo de CPU necesita dos lecturas separadas en el tiempo: la
        // primera solo fija la base y la segunda saca el porcentaje real.
        var sampler = new ProcessSampler();
        // The first sample only sets the CPU baseline; with the 1-second gap the second gives
        // percentages over that second.
        sampler.Sample();
        Thread.Sleep(1000);
        var procesos = sampler.Sample();

        var proyectos = new ProyectoSampler();
        proyectos.Refrescar(procesos);

        if (proyectos.Proyectos.Count == 0)
        {
            Console.WriteLine("No hay procesos de desarrollo con un repositorio identificable.");
            return 0;
        }

        Console.WriteLine(proyectos.Proyectos.Count + " proyectos con procesos vivos:");
        Console.WriteLine();
        foreach (var p in proyectos.Proyectos)
        {
            Console.WriteLine($"  {p.Nombre,-28} {p.Procesos,3} proc  {p.CpuPct,5:0.0} %  {p.MemoriaTexto,10}");
            Console.WriteLine($"  {"",-28} {p.Ruta}");
            Console.WriteLine($"  {"",-28} {p.Herramientas}");
            Console.WriteLine();
        }

        if (proyectos.NoResueltos > 0)
            Console.WriteLine("(" + proyectos.NoResueltos + " procesos de desarrollo sin carpeta legible)");

        return 0;
    }

    // Contrasta la situación de ahora con la de la última vez y dice qué ha cambiado
    // en lo que cuelga del arranque, lo que escucha en la red y lo que arranca solo.
    // La foto se guarda: a la segunda ejecución ya hay contra qué comparar.
    static int ImprimirCambios()
    {
        Consola.Enganchar();

        using var inventario = new Inventario(SettingsStore.InventarioPath);

        var procesos = new ProcessSampler().Sample();
        // Ports are matched to processes by PID, so the port sample needs the process sample taken
        // just before.
        var puertos = new PortSampler().Sample(procesos.ToDictionary(p => p.Pid));
        var servicios = new ServiceSampler().Sample();
        var arranque = new StartupSampler().Sample(procesos);

        // Contrastar also stores the current snapshot, so the first run reports nothing and
        // records the baseline for the next.
        var desde = inventario.Desde();
        var cambios = inventario.Contrastar(puertos, servicios, arranque, DateTimeOffset.Now);

        if (cambios.Count == 0)
        {
            // Desde() is null only when there was no earlier snapshot, which separates "first
            // photo" from "nothing changed".
            Console.WriteLine(desde == null
                ? "Primera foto tomada. Vuelve a ejecutarlo para ver que ha cambiado."
                : "Nada ha cambiado desde la ultima comprobacion.");
            return 0;
        }

        Console.WriteLine(cambios.Count + " cambios:");
        foreach (var c in cambios)
        {
            Console.WriteLine($"  [{c.Categoria,-12}] {c.Clase,-9} {c.Descripcion}");
            if (!string.IsNullOrEmpty(c.Antes))
                Console.WriteLine($"                 antes: {c.Antes}");
        }

        // Con cambios sale con 1, no 0, para que un script pueda distinguir que ha
        // ocurrido algo.
        return 1;
    }

    // Lentitud del equipo: se observa unos segundos con el motor en marcha y se
    // imprime el veredicto del diagnóstico: causa, culpable, evidencia y qué hacer.
    static int DiagnosticarLentitud()
    {
        Consola.Enganchar();

        // Intervalo corto: basta con unas pocas muestras.
        var settings = SettingsStore.Load();
        // A 1.5-second interval keeps the wait short: up to 25 s for Listo plus up to 10 s for the
        // next sample.
        settings.Intervalo = "1.5 s";

        Veredicto v;
        using (var history = new HistoryStore(SettingsStore.HistoryPath))
        using (var collector = new Collector(settings, history))
        {
            Console.WriteLine("Observando unos segundos...");
            collector.Start();

            // El diagnóstico necesita dos lecturas para calcular la actividad: hasta la
            // primera no está listo. Cuando lo está se espera a la foto siguiente y se
            // toma el veredicto de ella.
            for (int i = 0; i < 250 && !collector.Diagnostico.Listo; i++)
                Thread.Sleep(100);

            var anterior = collector.Latest?.Marca;
            // Waits for a sample newer than the one seen when Listo became true, at most 100 × 100
            // ms = 10 s, so the verdict comes from a full reading.
            for (int i = 0; i < 100 && collector.Latest?.Marca == anterior; i++)
                Thread.Sleep(100);

            v = collector.Latest?.Lentitud;
            if (v == null)
            {
                Console.Error.WriteLine("No se pudo diagnosticar.");
                return 2;
            }

            Console.WriteLine();
            Console.WriteLine(v.Titulo);
            Console.WriteLine();
            Console.WriteLine("  " + v.Detalle);
            Console.WriteLine();
            if (!string.IsNullOrEmpty(v.Culpable))
                Console.WriteLine("  culpable : " + v.Culpable);
            Console.WriteLine("  medido   : " + v.Evidencia);
            if (!string.IsNullOrEmpty(v.Accion))
                Console.WriteLine("  que hacer: " + v.Accion);
            Console.WriteLine();

            // Un 2 solo si no pudo diagnosticar; 1 si encontró una causa, así un
            // script distingue que ha encontrado algo.
            return v.Causa != Culpa.Ninguna ? 1 : 0;
        }
    }

    // Velocidad real del enlace: latencia, pérdida y, sobre todo, subida.
    //
    // Lo que faltaba para fundamentar una queja ante el ISP sin perseguir una
    // intuición: la subida es la que suele impedir subir un paquete de firmas o un
    // correo con adjuntos grandes, y es la que peor se comprueba a ojo.
    static int MedirRed()
    {
        Consola.Enganchar();

        using var red = new RedSampler();

        // La calidad responde al enlace y al camino, no al canal de descarga.
        Console.WriteLine("Calidad del enlace:");
        // Quality is measured with 5 as the count argument before the throughput test, so the load
        // of the speed test does not skew latency and loss.
        var calidad = red.MedirCalidadAsync(RedSampler.DestinosSugeridos(), 5).GetAwaiter().GetResult();
        foreach (var c in calidad)
            Console.WriteLine($"  {c.Destino,-24} {c.Texto}");

        Console.WriteLine();
        Console.WriteLine("Midiendo velocidad...");
        var v = red.MedirVelocidadAsync(5).GetAwaiter().GetResult();
        if (v == null)
        {
            Console.Error.WriteLine("No se pudo medir. Comprueba la conexion.");
            return 2;
        }

        Console.WriteLine("  bajada   " + v.Bajada);
        Console.WriteLine("  subida   " + v.Subida);
        Console.WriteLine($"  latencia {v.Latencia} (jitter {v.JitterMs:0} ms, perdida {v.PerdidaPct:0} %)");
        return 0;
    }

    // Qué ocupa el disco. Con ruta: todo lo que cuelga de ella. Sin ella: los
    // sitios sugeridos —cachés del sistema, carpetas de descarga o de temporales—
    // y lo que pesa cada uno.
    //
    // No aparece porque ocupe mucho, aparece porque se puede recuperar y nadie lo
    // abre.
    static int ImprimirDisco(string raiz)
    {
        Consola.Enganchar();

        // A value starting with "--" is the next flag, not a path, so the suggested roots are used
        // instead.
        IReadOnlyList<string> raices = string.IsNullOrEmpty(raiz) || raiz.StartsWith("--")
            ? DiscoScanner.RaicesSugeridas()
            : [raiz];

        Console.WriteLine("Buscando en: " + string.Join(", ", raices));
        Console.WriteLine();

        // Only the first 25 results are printed, but the total and the count cover every result.
        var bultos = new DiscoScanner().Escanear(raices, 4);

        if (bultos.Count == 0)
        {
            Console.WriteLine("No se encontro nada grande y recuperable.");
            return 0;
        }

        long total = bultos.Sum(b => b.Bytes);
        foreach (var b in bultos.Take(25))
            Console.WriteLine($"  {b.Tamano,10}  {b.Clase,-14}  {b.Ruta}");

        Console.WriteLine();
        Console.WriteLine($"  {Legible.Humano(total),10}  en {bultos.Count} sitios");

        return 0;
    }

    // Seguridad del equipo: se audita, se listan los hallazgos y se sale con un
    // código que refleja la gravedad (2 crítica/alta, 1 revisar, 0 sin nada).
    // Solo lectura: esto no corrige nada, por eso no pide confirmación.
    static int ImprimirSeguridad()
    {
        Consola.Enganchar();

        var settings = SettingsStore.Load();
        using var history = new HistoryStore(SettingsStore.HistoryPath);
        using var collector = new Collector(settings, history);

        // Una foto del equipo y una auditoría que la lee.
        collector.Docker.RefrescarAsync().GetAwaiter().GetResult();
        collector.Start();
        // Waits at most 40 × 100 ms = 4 s for a first sample; the audit still runs if none
        // arrived.
        for (int i = 0; i < 40 && collector.Latest == null; i++) Thread.Sleep(100);

        var auditor = new AuditorSeguridad(collector);
        var auditoria = auditor.RevisarAsync().GetAwaiter().GetResult();

        Console.WriteLine();
        Console.WriteLine($"Auditoria de seguridad · {auditoria.Marca:yyyy-MM-dd HH:mm}");
        Console.WriteLine($"Catalogo: {auditor.Catalogo.Reglas.Count} reglas ({auditor.Catalogo.Origen})");
        Console.WriteLine($"Permisos: {(auditoria.Elevado ? "administrador" : "usuario estandar")}");
        Console.WriteLine();

        foreach (var grupo in auditoria.Hallazgos.GroupBy(h => h.Area))
        {
            Console.WriteLine("── " + grupo.Key + " ──");
            Console.WriteLine();

            foreach (var h in grupo)
            {
                Console.WriteLine($"  [{h.GravedadTexto,-8}] {h.Titulo}");
                Console.WriteLine("             " + h.Detalle);
                if (!string.IsNullOrEmpty(h.Riesgo))    Console.WriteLine("             Que puede pasar: " + h.Riesgo);
                if (!string.IsNullOrEmpty(h.Evidencia)) Console.WriteLine("             · " + h.Evidencia);
                Console.WriteLine("             → " + h.Remedio);

                if (h.Correccion is { } c)
                {
                    Console.WriteLine("             $ " + c.Comando.Replace("\n", "\n               "));
                    if (!string.IsNullOrEmpty(c.Advertencia)) Console.WriteLine("               (ojo: " + c.Advertencia + ")");
                }
                if (!string.IsNullOrEmpty(h.Referencia)) Console.WriteLine("             (" + h.Referencia + ")");
                Console.WriteLine();
            }
        }

        Console.WriteLine(auditoria.Resumen);
        foreach (var nota in auditoria.NoAplicables) Console.WriteLine("  no comprobado · " + nota);

        if (auditoria.Hallazgos.Count == 0) return 0;
        // Exit codes: 0 no findings, 1 findings without critical or high, 2 any critical or high.
        return auditoria.Criticas + auditoria.Altas > 0 ? 2 : 1;
    }

    // Incidente: foto del equipo + estado de la seguridad, exportado a un archivo
    // autónomo de esos que se abren con doble clic y se imprimen a PDF.
    static int GenerarInforme(string ruta)
    {
        Consola.Enganchar();
        // A value after --informe that is itself a flag means no path was given; null lets
        // Exportar choose the location.
        if (!string.IsNullOrWhiteSpace(ruta) && ruta.StartsWith("--")) ruta = null;

        var settings = SettingsStore.Load();
        settings.Intervalo = "1.5 s";   // intervalo corto: basta con unas pocas muestras

        using var history   = new HistoryStore(SettingsStore.HistoryPath);
        using var inventario = new Inventario(SettingsStore.InventarioPath);
        using var collector = new Collector(settings, history) { Inventario = inventario };

        Console.WriteLine("Recogiendo el estado del equipo…");
        collector.Docker.RefrescarAsync().GetAwaiter().GetResult();
        collector.Start();
        for (int i = 0; i < 250 && !collector.Diagnostico.Listo; i++) Thread.Sleep(100);

        // Se espera, como mucho diez segundos, a la foto siguiente.
        var anterior = collector.Latest?.Marca;
        for (int i = 0; i < 100 && collector.Latest?.Marca == anterior; i++) Thread.Sleep(100);

        // Without any sample there is nothing to report, so the export is not attempted.
        if (collector.Latest == null)
        {
            Console.Error.WriteLine("No se pudo tomar ninguna fotografia del equipo.");
            return 2;
        }

        // El informe incluye la seguridad: se audita igual que la app y el informe
        // lee la auditoría del motor.
        Console.WriteLine("Auditando la seguridad…");
        var auditor = new AuditorSeguridad(collector);
        // Exportar reads the audit from collector.Seguridad, so the auditor must be attached
        // before exporting even if its review throws.
        collector.Seguridad = auditor;    // el propio informe lo lee de aquí
        try { auditor.RevisarAsync().GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("No se pudo auditar la seguridad: " + ex.Message);
            Console.Error.WriteLine("El informe lo dira en vez de dejar esa seccion en blanco.");
        }

        Console.WriteLine();
        Console.WriteLine("El informe lleva el nombre del equipo y del usuario, los procesos en marcha, los puertos abiertos y los hallazgos de seguridad: es un buen mapa de este equipo, así que trátalo como tal al enviarlo.");
        Console.WriteLine();

        var salida = InformeIncidente.Exportar(collector, ruta);
        if (salida == null)
        {
            Console.Error.WriteLine("No se pudo escribir el informe.");
            return 2;
        }

        Console.WriteLine("Informe guardado en " + salida);
        Console.WriteLine("Se abre con doble clic en cualquier navegador y se imprime a PDF desde ahi.");
        return 0;
    }

    // Motor + auditor de los comandos de terminal: no abren ventana, así que la
    // corrección no puede reutilizar el auditor de la sesión de la UI.
    static (Collector motor, AuditorSeguridad auditor, IDisposable[] mientras) PrepararAuditoria()
    {
        var settings = SettingsStore.Load();
        // Nothing here is disposed: the caller owns collector and history through the returned
        // array and must dispose them, collector first.
        var history  = new HistoryStore(SettingsStore.HistoryPath);
        var collector = new Collector(settings, history);

        // Misma rutina que el resto de comandos sin ventana: una foto del equipo para
        // que la auditoría tenga de qué partir.
        collector.Docker.RefrescarAsync().GetAwaiter().GetResult();
        collector.Start();
        for (int i = 0; i < 40 && collector.Latest == null; i++) Thread.Sleep(100);

        return (collector, new AuditorSeguridad(collector), new IDisposable[] { collector, history });
    }

    static int AplicarCorreccion(string id, bool confirmado)
    {
        Consola.Enganchar();

        // Se audita otra vez y se aplica con la misma ejecución con la que se listó:
        // aplicar desde una lista guardada permitiría cambiar entre una cosa y otra.
        var (_, auditor, mientras) = PrepararAuditoria();
        try
        {
            var auditoria = auditor.RevisarAsync().GetAwaiter().GetResult();
            // Ids are compared ignoring case, so the user may type them in any case.
            var hallazgo = auditoria.Hallazgos.FirstOrDefault(h => h.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

            if (hallazgo == null)
            {
                Console.Error.WriteLine($"No hay ningun hallazgo con el id '{id}'.");
                Console.Error.WriteLine();
                Console.Error.WriteLine("Hallazgos con correccion disponible:");
                foreach (var h in auditoria.Hallazgos.Where(h => h.Correccion != null))
                    Console.Error.WriteLine($"  {h.Id,-28} {h.Titulo}");
                return 1;
            }

            var c = hallazgo.Correccion;
            if (c == null)
            {
                Console.Error.WriteLine($"'{id}' no tiene correccion automatica: {hallazgo.Remedio}");
                return 1;
            }

            Console.WriteLine();
            Console.WriteLine(hallazgo.Titulo);
            Console.WriteLine();
            Console.WriteLine("  " + c.Titulo + ": " + c.Descripcion);
            Console.WriteLine();
            Console.WriteLine("  Se ejecutaria esto:");
            foreach (var linea in c.Comando.Split('\n'))
                Console.WriteLine("    " + linea.TrimEnd());
            Console.WriteLine();
            Console.WriteLine($"  administrador : {(c.RequiereAdmin ? "si" : "no")}");
            Console.WriteLine($"  reinicio      : {(c.RequiereReinicio ? "si" : "no")}");
            Console.WriteLine($"  reversible    : " + (c.Reversible ? "si, con --deshacer" : "NO"));
            if (!string.IsNullOrEmpty(c.Advertencia)) Console.WriteLine("  ojo           : " + c.Advertencia);
            Console.WriteLine();

            // A fix that does not modify anything only shows its command, and returns 0 even with
            // --si.
            if (!c.Modifica)
            {
                Console.WriteLine("  Esta correccion no cambia nada por si sola: copia el comando de arriba.");
                return 0;
            }

            // Without --si nothing is applied; the detailed preview above is the whole output.
            if (!confirmado)
            {
                Console.WriteLine("  SIMULACION: no se ha tocado nada. Anade --si para aplicarlo de verdad.");
                return 0;
            }

            var r = new Corrector().AplicarAsync(hallazgo).GetAwaiter().GetResult();
            Console.WriteLine(r.Ok ? "  OK · " + r.Mensaje : "  FALLO · " + r.Mensaje);
            return r.Ok ? 0 : 2;
        }
        finally
        {
            foreach (var m in mientras) m.Dispose();
        }
    }

    static int DeshacerCambios(string id, bool confirmado)
    {
        Consola.Enganchar();

        var corrector = new Corrector();
        var historial = corrector.Historial();

        if (historial.Count == 0)
        {
            Console.WriteLine("Vigia no ha cambiado nada en este equipo.");
            return 0;
        }

        // --deshacer sin nada detrás no es un valor: sale el siguiente interruptor.
        if (id != null && id.StartsWith("--")) id = null;

        var filtrados = string.IsNullOrEmpty(id)
            ? historial.ToList()
            : historial.Where(h => h.HallazgoId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();

        if (filtrados.Count == 0)
        {
            Console.Error.WriteLine($"No hay ningun cambio anotado con el id '{id}'.");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine($"{filtrados.Count} cambio(s) hechos por Vigia:");
        Console.WriteLine();

        foreach (var h in filtrados.OrderByDescending(h => h.Cuando))
        {
            Console.WriteLine($"  {h.Cuando:yyyy-MM-dd HH:mm}  {h.HallazgoId}");
            Console.WriteLine("    " + h.Titulo);
            Console.WriteLine("    " + h.Ruta + (string.IsNullOrEmpty(h.Valor) ? "" : " \\ " + h.Valor));
            Console.WriteLine("    antes: " + (h.Anterior ?? "(no existia)") +
                              (string.IsNullOrEmpty(h.AnteriorTipo) ? "" : "  [" + h.AnteriorTipo + "]"));
            Console.WriteLine();
        }

        if (!confirmado)
        {
            Console.WriteLine("  SIMULACION: no se ha deshecho nada. Anade --si para deshacerlo.");
            return 0;
        }

        int bien = 0;
        // Undo runs newest first, as shown above, so a setting changed twice ends at its first
        // value; one failure does not stop the rest and makes the exit code 2.
        foreach (var h in filtrados.OrderByDescending(h => h.Cuando))
        {
            var r = corrector.DeshacerAsync(h).GetAwaiter().GetResult();
            Console.WriteLine(r.Ok ? "  OK · " + r.Mensaje : "  FALLO · " + r.Mensaje);
            if (r.Ok) bien++;
        }

        return bien == filtrados.Count ? 0 : 2;
    }

    static string LeerValor(string[] args, string bandera)
    {
        int i = Array.FindIndex(args, a => a.Equals(bandera, StringComparison.OrdinalIgnoreCase));
        // Returns null when the flag is absent or is the last argument; otherwise the next
        // argument, even if it is another flag.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    // El programa sale solo con la ventana cerrada y sin mensaje: un cierre en
    // silencio no deja ni rastro ni manera de repetirlo. Queda constancia
    // mínima del fallo en disco, donde avisar no se puede.
    internal static void RegistrarFallo(Exception? ex, string origen)
    {
        try
        {
            // CreateDirectory comes first because a crash may happen before the data directory
            // exists.
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            File.AppendAllText(Path.Combine(SettingsStore.DataDirectory, "errores.log"),
                $"{Environment.NewLine}=== {DateTimeOffset.Now:u} · {origen} ==={Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch { /* no poder registrarlo no debe tumbar el programa */ }
    }

    // Comprueba si hay una actualización o, si no se buscan, sincroniza el catálogo
    // de defensas. La primera vez unos segundos después de arrancar el panel —para
    // no competir con su primera medición— y luego cada seis horas.
    // Nunca instala nada: solo avisa. Si la red falla, se vuelve a intentar en el
    // siguiente ciclo.
    static async Task ComprobarPeriodicamenteAsync(ServicioActualizacion servicio, Vigia.Agent.Sampling.Settings ajustes)
    {
        // The first check waits 20 seconds so it does not compete with the panel's first
        // measurement; later ones every 6 hours.
        await Task.Delay(TimeSpan.FromSeconds(20));

        while (true)
        {
            // BuscarActualizaciones is read on every cycle, so changing the setting takes effect
            // at the next check without a restart.
            if (ajustes.BuscarActualizaciones)
            {
                try { await servicio.ComprobarAsync().ConfigureAwait(false); }
                catch { /* sin red o servidor caído: se reintenta en el próximo ciclo */ }
            }
            else
            {
                // Sin buscar actualizaciones, el catálogo se sigue sincronizando.
                try { await servicio.SincronizarCatalogoAsync().ConfigureAwait(false); }
                catch { /* el catálogo es un añadido: que no tumbe el ciclo */ }
            }

            await Task.Delay(TimeSpan.FromHours(6));
        }
    }
}
