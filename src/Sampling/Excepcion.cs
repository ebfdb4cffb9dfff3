using System.Text.Json;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Sampling;

/// <summary>Regla deslizada de mantenimiento: ni perfil ni alerta durante ella.</summary>
public sealed class Excepcion
{
    public string Id { get; set; } = "";
    /// <summary>"*" = todos los equipos; si no, huella concreta.</summary>
    public string Huella { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Nota { get; set; } = "";
    /// <summary>
    /// Defaults to the creation moment, so a rule built without a start date applies from now on.
    /// </summary>
    public DateTimeOffset Desde { get; set; } = DateTimeOffset.Now;
}
