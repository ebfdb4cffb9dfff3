using System.Windows.Forms;

namespace Vigia.Agent;

/// <summary>Lo que .NET 6 genera para una aplicación WinForms; en .NET Framework se escribe a mano.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
