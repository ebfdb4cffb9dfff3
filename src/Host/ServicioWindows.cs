using Vigia.Agent.Actualizacion;
using System.ServiceProcess;

namespace Vigia.Agent.Host;

/// <summary>
/// Vigía como servicio de Windows: arranca con el equipo, sin sesión iniciada, y corre el
/// mismo trabajo que recibe del programa (el bucle de medición y sus piezas); lo único que
/// cambia es que aquí no hay consola que cerrar.
/// </summary>
internal sealed class ServicioWindows : ServiceBase
{
    internal const string Nombre = "Vigia";
    internal const string NombreVisible = "Vigía · Monitor de sistema";
    internal const string Descripcion = "Mide CPU, memoria, procesos, puertos y red sin necesidad de que haya una sesión iniciada, guarda el historial y audita la configuración de seguridad del equipo. Sirve el panel en 127.0.0.1 con una credencial que cambia en cada arranque.";

    private readonly Action<CancellationToken> _trabajo;
    private readonly CancellationTokenSource _parada = new();
    private readonly ManualResetEventSlim _terminado = new(false);

    internal bool Arrancado { get; private set; }

    internal ServicioWindows(Action<CancellationToken> trabajo)
    {
        _trabajo = trabajo;
        ServiceName = Nombre;
        CanStop = true;
        CanShutdown = true;
        CanPauseAndContinue = false;
        AutoLog = false; // sin entradas del tipo «Vigia entró en el estado…» que ensucian el visor
    }

    protected override void OnStart(string[] args)
    {
        // Arrancado is set before anything else, so the caller can tell the SCM started the
        // process even if logging fails.
        Arrancado = true;
        RegistroSucesos.Informacion("Vigía arranca como servicio (versión " + ServicioActualizacion.VersionActual + ").");
        // El bucle corre en un hilo propio: OnStart debe volver enseguida, y el hilo no es de
        // fondo para que un Stop a deshora no mate la escritura del historial (el apagado va
        // con _parada cancelado y espera _terminado).
        new Thread(Trabajar) { Name = "Vigia.Servicio", IsBackground = false }.Start();
    }

    private void Trabajar()
    {
        Exception? caida = null;
        // Cancellation is not treated as a failure, so a normal stop writes no error and keeps
        // ExitCode unchanged.
        try { _trabajo(_parada.Token); }
        catch (OperationCanceledException) { /* parada pedida por el SCM */ }
        catch (Exception ex) { caida = ex; }
        // _terminado is set before the error is reported, so a Detener waiting on it is not held
        // up by the logging.
        _terminado.Set();
        if (caida is null) return;

        // El fallo queda anotado por el programa y, con la traza completa, en el visor de eventos.
        Program.RegistrarFallo(caida, "servicio");
        RegistroSucesos.Error($"Vigía se detiene porque el bucle de medición falló:\n\n{caida}");
        // A non-zero ExitCode set before Stop() makes the SCM record the stop as a failure, which
        // can trigger the recovery actions.
        ExitCode = 1064; // ERROR_EXCEPTION_IN_SERVICE
        try { Stop(); } catch { }
    }

    protected override void OnStop() => Detener("lo pidió el Administrador de servicios");

    protected override void OnShutdown() => Detener("Windows se está apagando");

    private void Detener(string motivo)
    {
        // 20 s is asked for to cover the 15 s wait below plus logging; it is ignored if the SCM
        // refuses it.
        try { RequestAdditionalTime(20000); } catch { } // margen extra sobre el tiempo base del SCM para el apagado
        RegistroSucesos.Informacion($"Vigía se detiene: {motivo}.", RegistroSucesos.IdParada);
        _parada.Cancel();
        // Se cancela el bucle y se le espera como mucho 15 s; si no termina a tiempo, queda un
        // aviso en el visor de eventos.
        if (!_terminado.Wait(TimeSpan.FromSeconds(15)))
            RegistroSucesos.Aviso("La medición no terminó de cerrarse en 15 s; el proceso sale de todos modos. Si el historial aparece incompleto, mira errores.log en la carpeta de datos del servicio.");
    }

    protected override void Dispose(bool disposing)
    {
        // The handles are disposed only once the worker has signalled, since a still-running loop
        // may use the token or the event; otherwise they are left to finalisation.
        if (disposing && _terminado.IsSet) { _parada.Dispose(); _terminado.Dispose(); }
        base.Dispose(disposing);
    }
}
