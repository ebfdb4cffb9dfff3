namespace Vigia.Agent.Sampling;

/// <summary>
/// Una sesión remota que el PC está atendiendo: quién está conectado y por qué
/// servicio. Distinto de las conexiones de salida de toda la vida: estas son
/// puertas abiertas, no el uso normal de la red.
/// </summary>
public sealed record SesionRemota(string Protocolo, bool Entrante, string Con,
    string Proceso, int Pid, DateTimeOffset? Desde);

/// <summary>
/// Visibilidad de las puertas de entrada del PC: SSH y RDP escuchando
/// y quién tiene sesión abierta. Todo el mundo puede tener una puerta abierta
/// por motivos legítimos — este aviso informa para que el usuario y el técnico
/// entiendan por qué se ve, no para alarmar.
/// </summary>
public sealed record AccesoRemoto(bool SshEscuchando, bool RdpEscuchando,
    IReadOnlyList<SesionRemota> Sesiones)
{
    /// <summary>
    /// Shared empty value for which Hay is false. Equality compares Sesiones by reference, so a
    /// copy built with another empty list is not equal to Vacio. Test Hay instead.
    /// </summary>
    public static readonly AccesoRemoto Vacio = new(false, false, Array.Empty<SesionRemota>());

    /// <summary>
    /// Hay algo que valga la pena mostrar: una puerta escuchando o una sesión
    /// abierta.
    /// </summary>
    public bool Hay => SshEscuchando || RdpEscuchando || Sesiones.Count > 0;
}
