using System.Diagnostics;

namespace Vigia.Agent.Host;

/// <summary>
/// Visor de eventos de Windows como registro de operaciones. Un servicio no tiene consola, así
/// que sin esto un fallo al arrancar o a mitad (Kestrel sin puerto, el bucle de medición
/// cayéndose…) no quedaría en ningún sitio donde mirar. Visor de eventos → Registros de
/// Windows → Aplicación, origen «Vigía».
///
/// El origen lo crea Alta, que necesita privilegios de administrador; el servicio solo escribe
/// en él. Toda la escritura va blindada: si faltara el origen, si el registro no admitiera
/// escritura o si el suceso fuera demasiado grande, Vigía sigue igual.
/// </summary>
internal static class RegistroSucesos
{
    internal const string Origen = "Vigía";
    private const string Registro = "Application";

    // IDs de evento (en el visor, columna «Id. de evento»): uno fijo por tipo de anotación.
    internal const int IdArranque = 1000;
    internal const int IdParada = 1001;
    internal const int IdAviso = 1100;
    internal const int IdFallo = 1200;
    internal const int IdInstalacion = 1300;

    /// <summary>
    /// Longer messages are cut to 20000 characters and marked "[…]", so one entry never goes past
    /// the per-event limit.
    /// </summary>
    private const int MaxCaracteres = 20000; // por debajo del máximo real de un suceso (~32 000 caracteres)

    /// <summary>
    /// Crea el origen si falta (instalación y actualización). Si no hay permisos para crearlo
    /// devuelve false con el motivo; el servicio tolera la escritura sin origen.
    /// </summary>
    internal static bool Alta(out string? motivo)
    {
        motivo = null;
        try
        {
            // SourceExists can itself throw without admin rights, because it searches every log;
            // the catch turns that into false with the reason.
            if (EventLog.SourceExists(Origen)) return true;
            EventLog.CreateEventSource(new EventSourceCreationData(Origen, Registro));
            return true;
        }
        catch (Exception ex)
        {
            motivo = ex.Message;
            return false;
        }
    }

    /// <summary>Retira el origen al desinstalar (que el visor de eventos no se quede con un origen huérfano).</summary>
    internal static void Baja()
    {
        // Both the check and the delete need elevation, so on failure the source is left in place.
        try { if (EventLog.SourceExists(Origen)) EventLog.DeleteEventSource(Origen); }
        catch { /* sin permisos: no merece abortar la desinstalación */ }
    }

    /// <summary>
    /// Information defaults to IdArranque; stop messages have to pass IdParada explicitly.
    /// </summary>
    internal static void Informacion(string mensaje, int id = IdArranque)
        => Escribir(mensaje, EventLogEntryType.Information, id);

    internal static void Aviso(string mensaje, int id = IdAviso)
        => Escribir(mensaje, EventLogEntryType.Warning, id);

    internal static void Error(string mensaje, int id = IdFallo)
        => Escribir(mensaje, EventLogEntryType.Error, id);

    private static void Escribir(string mensaje, EventLogEntryType tipo, int id)
    {
        try
        {
            // Cutting at a fixed index can split a surrogate pair at the boundary.
            if (mensaje.Length > MaxCaracteres) mensaje = mensaje[..MaxCaracteres] + "\n[…]";
            EventLog.WriteEntry(Origen, mensaje, tipo, id);
        }
        catch { /* nunca abortar lo que se esté haciendo por no poder anotarlo */ }
    }
}
