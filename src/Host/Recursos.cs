using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Vigia.Agent.Host;

/// <summary>
/// Icono Win32 de la ventana nativa y de la bandeja. El .ico viaja incrustado en el EXE; si
/// faltara no se rompe el arranque (una ventana sin icono no impide medir).
/// </summary>
internal static class Recursos
{
    private const string Ruta = "Vigia.Agent.Recursos.vigia.ico";

    /// <summary>
    /// Lazy loads the resource once; a missing or unreadable .ico leaves null cached, not an
    /// exception.
    /// </summary>
    private static readonly Lazy<Icon?> Base = new(() =>
    {
        try
        {
            using Stream? flujo = Assembly.GetExecutingAssembly().GetManifestResourceStream(Ruta);
            return flujo is null ? null : new Icon(flujo);
        }
        catch { return null; }
    });

    /// <summary>Icono grande de la barra de título y del cambiador de ventanas.</summary>
    public static Icon Ventana => EnTamano(SystemInformation.IconSize);

    /// <summary>Icono chico del área de notificación.</summary>
    public static Icon Bandeja => EnTamano(SystemInformation.SmallIconSize);

    /// <summary>
    /// Extrae del .ico la imagen del tamaño pedido; si no se puede, devuelve el icono tal cual.
    /// </summary>
    private static Icon EnTamano(Size tamano)
    {
        Icon? baseIcon = Base.Value;
        if (baseIcon is null) return SystemIcons.Application; // último recurso para no quedarse sin icono
        // Icon(Icon, Size) picks the nearest image in the .ico; each call returns a new instance.
        try { return new Icon(baseIcon, tamano); }
        catch { return baseIcon; }
    }
}
