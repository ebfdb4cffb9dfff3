using System.Runtime.InteropServices;

namespace Vigia.Agent.Host;

/// <summary>
/// Vigia.exe es de ventanas y Windows no le da consola. Para las órdenes de terminal se engancha
/// a la consola desde la que lo lanzaron, y la salida estándar vuelve a apuntar a ella.
/// </summary>
internal static class Consola
{
    private const int ProcesoPadre = -1;

    [DllImport(Native.Kernel32.Dll, SetLastError = true)]
    private static extern bool AttachConsole(int pid);

    public static void Enganchar()
    {
        // Sin consola que heredar (lanzado desde el Explorador) no hay a quién escribir.
        if (!AttachConsole(ProcesoPadre)) return;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }
}
