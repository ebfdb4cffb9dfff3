using Vigia.Agent.Memoria;

namespace Vigia.Agent.Chat;

/// <summary>
///  Qué memoria semántica está enchufada ahora mismo, para quien no la tenga a
///  mano. Puede no haber ninguna.
/// </summary>
public static class RegistroMemoria
{
    /// <summary>
    /// Volatile read and write let one thread swap the memory while others read it, and a reader
    /// never sees a stale cached value. Null means no memory is plugged in.
    /// </summary>
    private static IMemoriaSemantica? _actual;

    public static IMemoriaSemantica? Actual
    {
        get => Volatile.Read(ref _actual);
        set => Volatile.Write(ref _actual, value);
    }
}
