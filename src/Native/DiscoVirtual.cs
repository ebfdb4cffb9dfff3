using Microsoft.Win32;

namespace Vigia.Agent.Native;

/// <summary>
/// Un disco virtual de WSL (ext4.vhdx) con su tamaño. Cada distribución registrada tiene bajo la
/// clave Lxss del usuario su carpeta (BasePath) y, si no es el de siempre, el nombre de su disco.
/// </summary>
public sealed record DiscoVirtual(string Ruta, long Bytes)
{
    public static List<DiscoVirtual> Localizar()
    {
        var discos = new List<DiscoVirtual>();
        try
        {
            using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
            foreach (var id in lxss?.GetSubKeyNames() ?? [])
            {
                using var distro = lxss!.OpenSubKey(id);
                if (distro?.GetValue("BasePath") is not string carpeta) continue;
                // BasePath puede venir con el prefijo de ruta larga «\\?\».
                var disco = new FileInfo(Path.Combine(carpeta.Replace(@"\\?\", ""),
                    distro.GetValue("VhdFileName") as string ?? "ext4.vhdx"));
                if (disco.Exists) discos.Add(new(disco.FullName, disco.Length));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { }
        return discos;
    }
}
