using Microsoft.Win32;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class SeguridadTests
{
    private const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
    private const string Smb = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";

    private static void Poner(string clave, string valor, object dato, RegistryValueKind tipo)
    {
        using var k = Registry.LocalMachine.CreateSubKey(clave);
        k.SetValue(valor, dato, tipo);
    }

    private static void Instalar(string id, string nombre, string version, string editor)
    {
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + id);
        k.SetValue("DisplayName", nombre);
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", editor);
    }

    [Fact]
    public void LaAuditoriaSaleDelRegistroYDelCatalogo()
    {
        Poner(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 1, RegistryValueKind.DWord);
        Poner(Lsa, "RunAsPPL", 1, RegistryValueKind.DWord);
        Instalar("WinRAR archiver", "WinRAR 6.22 (64-bit)", "6.22.0", "win.rar GmbH");
        Instalar("7-Zip", "7-Zip 24.09 (x64)", "24.09", "Igor Pavlov");

        var windows = new AuditorWindows().Revisar();
        var sw = new AuditorSoftware(CatalogoVulnerabilidades.Cargar()).Revisar();
        var ids = windows.Hallazgos.Concat(sw.Hallazgos).Select(h => h.Id).ToList();
        foreach (var n in windows.NoAplicables) Console.WriteLine(n);
        Console.WriteLine(string.Join(" ", ids));

        Assert.Contains("win:wdigest", ids);
        Assert.DoesNotContain("win:lsapp", ids);
        var winrar = Assert.Single(sw.Hallazgos);
        Assert.Equal(("sw:winrar-cve-2023-38831", Gravedad.Alta, "CVE-2023-38831"), (winrar.Id, winrar.Gravedad, winrar.Referencia));
    }

    [Fact]
    public async Task CorregirYDeshacerDevuelvenElValorYSuTipo()
    {
        Poner(Smb, "RequireSecuritySignature", 0, RegistryValueKind.DWord);
        Poner(Lsa, "RunAsPPL", @"%HOME%\ppl", RegistryValueKind.ExpandString);
        var hallazgos = new AuditorWindows().Revisar().Hallazgos;

        var corrector = new Corrector();
        foreach (var id in new[] { "win:smbfirma", "win:lsapp" })
            Assert.True((await corrector.AplicarAsync(hallazgos.Single(h => h.Id == id))).Ok);
        Assert.Equal((1, 1), (Leer(Smb, "RequireSecuritySignature").Dato, Leer(Lsa, "RunAsPPL").Dato));
        Assert.True(File.Exists(Path.Combine(SettingsStore.DataDirectory, "correcciones.json")));

        foreach (var hecha in corrector.Historial())
            Assert.True((await corrector.DeshacerAsync(hecha)).Ok);
        Assert.Equal((0, RegistryValueKind.DWord), Leer(Smb, "RequireSecuritySignature"));
        Assert.Equal((@"%HOME%\ppl", RegistryValueKind.ExpandString), Leer(Lsa, "RunAsPPL"));
        Assert.Empty(corrector.Historial());
    }

    private static (object? Dato, RegistryValueKind Tipo) Leer(string clave, string valor)
    {
        using var k = Registry.LocalMachine.OpenSubKey(clave)!;
        return (k.GetValue(valor, null, RegistryValueOptions.DoNotExpandEnvironmentNames), k.GetValueKind(valor));
    }
}
