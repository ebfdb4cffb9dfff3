using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace Vigia.Agent.Interfaz;

/// <summary>
/// Integración con el DWM de Windows: material Mica y barra de título
/// oscura acorde al tema elegido.
/// </summary>
internal static class Mica
{
    // Atributos de DWM (dwmapi.h).
    private const int UsarModoOscuro = 20;
    private const int TipoDeFondo = 38;
    private const int PreferenciaDeEsquinas = 33;

    // DWM_SYSTEMBACKDROP_TYPE.
    private const int FondoMica = 2;
    /// <summary>
    /// This value is used on builds without Mica, so no system backdrop is requested.
    /// </summary>
    private const int FondoNinguno = 1;

    // DWM_WINDOW_CORNER_PREFERENCE.
    private const int EsquinasRedondeadas = 2;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int atributo, ref int valor, int tamano);

    /// <summary>El tipo de fondo del sistema se pide a partir de la build 22621.</summary>
    private static bool HayMica => Environment.OSVersion.Version.Build >= 22621;

    /// <summary>
    /// Ventana lista para recibir Mica: fondo transparente tanto en la ventana
    /// como en la composición, para que el material se vea por debajo.
    /// </summary>
    public static void Preparar(Window ventana)
    {
        ventana.Background = Brushes.Transparent;
        // Before the window has a presentation source this check fails, and only the window brush
        // is set.
        if (PresentationSource.FromVisual(ventana) is HwndSource origen)
            origen.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
    }

    /// <summary>
    /// Barra de título oscura + Mica cuando el tema lo pide. Tiene que ser
    /// después de Window.Show: el HWND no existe antes.
    /// </summary>
    public static void Aplicar(Window ventana, bool oscuro)
    {
        var hwnd = new WindowInteropHelper(ventana).Handle;
        // Before Show the handle is zero, and the method returns without setting anything.
        if (hwnd == IntPtr.Zero) return;

        try
        {
            int oscura = oscuro ? 1 : 0;
            // The returned HRESULT is ignored, so an attribute a build does not support just has
            // no effect.
            DwmSetWindowAttribute(hwnd, UsarModoOscuro, ref oscura, sizeof(int));

            int esquinas = EsquinasRedondeadas;
            DwmSetWindowAttribute(hwnd, PreferenciaDeEsquinas, ref esquinas, sizeof(int));

            // Builds below 22621 receive FondoNinguno instead of Mica.
            int fondo = HayMica ? FondoMica : FondoNinguno;
            DwmSetWindowAttribute(hwnd, TipoDeFondo, ref fondo, sizeof(int));
        }
        catch
        {
            // Una ventana sin atributos de DWM se ve igual de bien.
        }
    }

    /// <summary>Preferencia del sistema, para elegir tema sin diálogo previo.</summary>
    public static bool SistemaEnOscuro()
    {
        try
        {
            using var llave = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an int 0 counts as dark. A missing key, a missing value or a non-int value all
            // mean light.
            return llave?.GetValue("AppsUseLightTheme") is int luz && luz == 0;
        }
        catch
        {
            // If the registry cannot be read, the dark palette is used.
            return true;
        }
    }
}
