namespace Vigia.Agent.Chat;

/// <summary>
/// Fallo del asistente local, con el estado que lo causó y un mensaje para la persona.
/// </summary>
public sealed class ErrorOllama : Exception
{
    /// <summary>
    /// Estado keeps the cause apart from the message text, so callers can branch on it without
    /// parsing the message.
    /// </summary>
    public ErrorOllama(EstadoOllama estado, string mensaje, Exception? causa = null) : base(mensaje, causa)
        => Estado = estado;

    public EstadoOllama Estado { get; }
}
