using Microsoft.Web.WebView2.Core;
using System.Diagnostics;

namespace Vigia.Agent.Host;

/// <summary>
/// Comprobación del entorno de ejecución de WebView2, que es lo que dibuja el panel dentro de la
/// ventana nativa. En Windows 11 viene instalado con Edge; en Windows 10 puede faltar.
/// </summary>
internal static class WebView2Runtime
{
    // Bootstrapper estable de Microsoft: baja solo el runtime que falte
    // (developer.microsoft.com/microsoft-edge/webview2 → «Evergreen Bootstrapper»).
    public const string UrlInstalador = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>Versión instalada del runtime evergreen, o null si falta.</summary>
    public static string? VersionInstalada()
    {
        // This only checks for a runtime and never creates an environment, so it is cheap enough
        // to call before building the window.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { return null; }
        catch { return null; }
    }

    /// <summary>
    /// A null version from either catch counts as "not installed", so the form goes to browser
    /// mode.
    /// </summary>
    public static bool EstaInstalado() => VersionInstalada() is not null;

    /// <summary>Abre la página oficial del runtime; si no se puede, no hace nada.</summary>
    public static void AbrirDescarga()
    {
        // UseShellExecute is needed in .NET Core and later to open a URL with the default browser;
        // without it Start tries to run the string as a file.
        try { Process.Start(new ProcessStartInfo(UrlInstalador) { UseShellExecute = true }); }
        catch { /* sin navegador no hay nada más que hacer desde aquí */ }
    }
}
