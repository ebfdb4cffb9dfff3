using System.Runtime.InteropServices;
using System.Text;

namespace Vigia.Agent.Native;

/// <summary>Quién tiene abierto un archivo o una carpeta, preguntado al Restart Manager.</summary>
public static class RestartManager
{
    public sealed record Bloqueo(int Pid, string Nombre, string Tipo);

    private const int ErrorMoreData = 234;
    /// <summary>Tope de archivos de una carpeta que se registran: una carpeta enorme no cuelga la consulta.</summary>
    private const int MaxArchivos = 5000;

    /// <summary>RM_PROCESS_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public int ProcessId;
        public Kernel32.FileTime StartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus, TsSessionId;
        public int Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sesion, int flags, StringBuilder clave);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sesion);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint sesion, uint nArchivos, string[] archivos,
        uint nAplicaciones, IntPtr aplicaciones, uint nServicios, string[]? servicios);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint sesion, out uint necesarios, ref uint cuantos,
        [In, Out] ProcessInfo[] procesos, out uint motivos);

    /// <summary>
    /// Los procesos que tienen abierta la ruta (de una carpeta, la carpeta y los archivos que hay
    /// dentro); vacía si nadie, null si no se pudo preguntar.
    /// </summary>
    public static List<Bloqueo>? Quien(string ruta)
    {
        string[] recursos;
        try
        {
            recursos = Directory.Exists(ruta)
                ? [ruta, .. Directory.EnumerateFiles(ruta, "*", SearchOption.AllDirectories).Take(MaxArchivos)]
                : [ruta];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

        if (RmStartSession(out var sesion, 0, new StringBuilder(33)) != 0) return null;
        try
        {
            if (RmRegisterResources(sesion, (uint)recursos.Length, recursos, 0, IntPtr.Zero, 0, null) != 0) return null;
            var lista = Array.Empty<ProcessInfo>();
            uint cuantos = 0;
            int r;
            // La lista puede crecer entre la pregunta por el tamaño y la lectura: se repite.
            while ((r = RmGetList(sesion, out var necesarios, ref cuantos, lista, out _)) == ErrorMoreData)
                lista = new ProcessInfo[cuantos = necesarios];
            if (r != 0) return null;
            return lista.Take((int)cuantos).Select(p => new Bloqueo(p.ProcessId, p.AppName, p.ApplicationType switch
            {
                1 => "ventana",
                2 => "otra ventana",
                3 => $"servicio {p.ServiceShortName}",
                4 => "Explorador",
                5 => "consola",
                1000 => "crítico",
                _ => "desconocido",
            })).ToList();
        }
        finally { RmEndSession(sesion); }
    }
}
