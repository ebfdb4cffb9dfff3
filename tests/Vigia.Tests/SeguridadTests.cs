/*
 * Seeds registry values, installed-program uninstall keys and listening ports, then runs a
 * security audit the way the program does and checks its findings. It also applies and undoes
 * corrections, confirming that each registry value returns with its original data and kind.
 * Auditar loads settings, opens the history path, refreshes Docker state and starts the collector.
 * It waits up to 30 s for a first snapshot and then asks the auditor for its review.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class SeguridadTests
{
    private const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
    private const string Smb = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    private const string Dns = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
    private const string Rdp = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

    private static void Poner(string clave, string valor, object dato, RegistryValueKind tipo)
    {
        using var k = Registry.LocalMachine.CreateSubKey(clave);
        k.SetValue(valor, dato, tipo);
    }

    private static void Instalar(string id, string nombre, string version, string editor)
    {
        // Writes an uninstall subkey named by id, with display name, version and publisher, as an
        // installed program appears there.
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + id);
        k.SetValue("DisplayName", nombre);
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", editor);
    }

    /// <summary>Como Program antes de auditar: una foto del equipo y el auditor que la lee.</summary>
    private static async Task<Auditoria> Auditar()
    {
        var ajustes = SettingsStore.Load();
        using var history = new HistoryStore(SettingsStore.HistoryPath);
        using var collector = new Collector(ajustes, history);
        await collector.Docker.RefrescarAsync();
        collector.Start();
        // If no snapshot arrives within 300 × 100 ms, the audit still runs.
        for (int i = 0; i < 300 && collector.Latest == null; i++) await Task.Delay(100);
        return await new AuditorSeguridad(collector).RevisarAsync();
    }

    [Fact]
    public async Task LaAuditoriaSaleDelRegistroDelCatalogoYDeLosPuertos()
    {
        Poner(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\WDigest", "UseLogonCredential", 1, RegistryValueKind.DWord);
        // RunAsPPL 1 turns LSASS protection on, so win:lsapp must be absent, while
        // UseLogonCredential 1 must raise win:wdigest.
        Poner(Lsa, "RunAsPPL", 1, RegistryValueKind.DWord);
        Instalar("WinRAR archiver", "WinRAR 6.22 (64-bit)", "6.22.0", "win.rar GmbH");
        Instalar("7-Zip", "7-Zip 24.09 (x64)", "24.09", "Igor Pavlov");
        // 5432 listens on all interfaces and 6379 only on loopback. The single network finding
        // must be for 5432, so the loopback-only port raises none.
        var postgres = new TcpListener(IPAddress.Any, 5432);
        var redis = new TcpListener(IPAddress.Loopback, 6379);
        postgres.Start();
        redis.Start();
        try
        {
            var auditoria = await Auditar();
            var ids = auditoria.Hallazgos.Select(h => h.Id).ToList();

            Assert.Contains("win:wdigest", ids);
            Assert.DoesNotContain("win:lsapp", ids);
            // Exactly one software finding is expected: the seeded archiver version maps to a
            // known CVE with High severity, and the other program maps to none.
            var sw = Assert.Single(auditoria.Hallazgos, h => h.Area == "Software");
            Assert.Equal(("sw:winrar-cve-2023-38831", Gravedad.Alta, "CVE-2023-38831"), (sw.Id, sw.Gravedad, sw.Referencia));
            var red = Assert.Single(auditoria.Hallazgos, h => h.Area == "Red");
            Assert.Equal(("red:5432/TCP", "CWE-668"), (red.Id, red.Referencia));
        }
        finally { postgres.Stop(); redis.Stop(); }
    }

    [Fact]
    public async Task CorregirYDeshacerDevuelvenElValorYSuTipo()
    {
        // Each seeded value has a different kind (DWord, ExpandString, MultiString, Binary), so
        // undo must restore the exact kind as well as the data.
        Poner(Smb, "RequireSecuritySignature", 0, RegistryValueKind.DWord);
        Poner(Lsa, "RunAsPPL", @"%HOME%\ppl", RegistryValueKind.ExpandString);
        Poner(Dns, "EnableMulticast", new[] { "uno", "dos" }, RegistryValueKind.MultiString);
        Poner(Rdp, "fDenyTSConnections", 0, RegistryValueKind.DWord);
        Poner(Rdp + @"\WinStations\RDP-Tcp", "UserAuthentication", new byte[] { 0, 1, 2 }, RegistryValueKind.Binary);
        var hallazgos = (await Auditar()).Hallazgos;

        var corrector = new Corrector();
        foreach (var id in new[] { "win:smbfirma", "win:lsapp", "win:llmnr", "win:rdp-nla" })
            Assert.True((await corrector.AplicarAsync(hallazgos.Single(h => h.Id == id))).Ok);
        // After correcting, SMB signing and LSA protection read 1, and the corrections log file
        // exists in the data folder.
        Assert.Equal((1, 1), (Leer(Smb, "RequireSecuritySignature").Dato, Leer(Lsa, "RunAsPPL").Dato));
        Assert.True(File.Exists(Path.Combine(SettingsStore.DataDirectory, "correcciones.json")));

        // Each entry in Historial is undone in turn; afterwards Historial must be empty.
        foreach (var hecha in corrector.Historial())
            Assert.True((await corrector.DeshacerAsync(hecha)).Ok);
        Assert.Equal((0, RegistryValueKind.DWord), Leer(Smb, "RequireSecuritySignature"));
        Assert.Equal((@"%HOME%\ppl", RegistryValueKind.ExpandString), Leer(Lsa, "RunAsPPL"));
        // The pattern match turns string[] or byte[] into text so the tuples can be compared; any
        // other shape gives default and fails.
        Assert.Equal(("uno|dos", RegistryValueKind.MultiString), Leer(Dns, "EnableMulticast") is (string[] l, var t) ? (string.Join("|", l), t) : default);
        Assert.Equal(("000102", RegistryValueKind.Binary), Leer(Rdp + @"\WinStations\RDP-Tcp", "UserAuthentication") is (byte[] b, var u) ? (Convert.ToHexString(b), u) : default);
        Assert.Empty(corrector.Historial());
    }

    private static (object? Dato, RegistryValueKind Tipo) Leer(string clave, string valor)
    {
        using var k = Registry.LocalMachine.OpenSubKey(clave)!;
        // DoNotExpandEnvironmentNames keeps %HOME% literal, so the ExpandString check compares the
        // stored text rather than its expansion.
        return (k.GetValue(valor, null, RegistryValueOptions.DoNotExpandEnvironmentNames), k.GetValueKind(valor));
    }
}
