using System.ComponentModel;
using System.Diagnostics;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Host;

/// <summary>
/// Lanza el MISMO ejecutable con verbo «runas» para obtener privilegios de
/// administrador.
/// </summary>
public static class Elevacion
{
    /// <summary>
    /// Win32 error raised when the user declines the elevation prompt.
    /// </summary>
    private const int CanceladoPorElUsuario = 1223;

    /// <summary>Acción de salida de la aplicación, fijada por quien la aloja.</summary>
    public static Action? Salir { get; set; }

    public static ResultadoElevacion Relanzar()
    {
        // Already elevated: nothing is launched, and the caller is told not to exit.
        if (StaticInfo.IsElevated())
            return new ResultadoElevacion(false, "Vigía ya se está ejecutando como administrador.", false);

        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return new ResultadoElevacion(false, "No se pudo determinar la ruta del programa.", false);

        try
        {
            // The runas verb works only through the shell, so UseShellExecute must be true.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--relevo",
            });
            // The third value tells the caller to quit this instance, now that the elevated copy
            // has started.
            return new ResultadoElevacion(true, "Reiniciando Vigía como administrador…", true);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == CanceladoPorElUsuario)
        {
            // El usuario canceló el aviso de UAC: seguimos como estándar.
            return new ResultadoElevacion(false, "Se canceló la solicitud de permisos. Vigía sigue como usuario estándar.", false);
        }
        catch (Exception ex)
        {
            return new ResultadoElevacion(false, "No se pudo reiniciar con privilegios: " + ex.Message, false);
        }
    }
}
