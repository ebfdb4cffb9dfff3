using System;
using System.Text.Json;

namespace Vigia.Agent.Seguridad;

/// <summary>Principal al que se le dan permisos. Concreto, no comodín.</summary>
public sealed record CambioPermisos(string Rutas, string Principal);

/// <summary>
/// Una solución concreta para un hallazgo. La ofrecemos sabiendo el equipo; el diagnóstico
/// en sí sigue viniendo de la nube.
/// </summary>
public sealed record Correccion(TipoCorreccion Tipo, string Titulo, string Descripcion, string? Comando,
    bool RequiereAdmin, bool RequiereReinicio = false, string? Advertencia = null,
    CambioRegistro? Registro = null, CambioPermisos? Permisos = null, string? Destino = null)
{
    /// <summary>Si se puede deshacer después, sin sorpresas.</summary>
    public bool Reversible => Tipo is TipoCorreccion.Permisos or TipoCorreccion.Asistente or TipoCorreccion.Path
                               || (Tipo == TipoCorreccion.Registro && Registro?.Sensible != true);

    /// <summary>Si cambia algo del equipo y no solo lo abre.</summary>
    public bool Modifica => Tipo is not TipoCorreccion.Copiar and not TipoCorreccion.Abrir;

    /// <summary>
    /// The default arm puts "Arreglar" on every kind except Copiar and Abrir, the same set for
    /// which Modifica is true, so that label appears only on fixes that change the machine. A new
    /// TipoCorreccion value falls into the default arm and is shown as "Arreglar" unless it gets
    /// its own case here.
    /// </summary>
    public string Etiqueta => Tipo switch
    {
        TipoCorreccion.Copiar => "Copiar",
        TipoCorreccion.Abrir  => "Abrir",
        _                     => "Arreglar",
    };
}

/// <summary>Resultado de aplicar una corrección.</summary>
/// <param name="PideElevacion">Hacen falta derechos de administrador y esta copia no los tiene.</param>
/// <param name="PideReinicio">El resultado no toma efecto hasta reiniciar el sistema.</param>
public sealed record ResultadoCorreccion(bool Ok, string Mensaje, bool PideElevacion = false, bool PideReinicio = false);

/// <summary>Registro de un arreglo aplicado aquí.</summary>
public sealed record CorreccionAplicada(string HallazgoId, string Titulo, DateTimeOffset Cuando,
    TipoCorreccion Tipo, string Descripcion, string Anterior, string Ruta,
    string? Valor = null, string? AnteriorTipo = null);
