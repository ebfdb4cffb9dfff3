namespace Vigia.Agent.Host;

/// <summary>Resultado de pedir reiniciar con privilegios de administrador, con el mensaje como explicacion.</summary>
public sealed record ResultadoElevacion(bool Ok, string Mensaje, bool DebeCerrar);
