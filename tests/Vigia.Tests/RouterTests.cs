/*
 * Tests the router probe against a local stub that serves a fixed JSON state together with login
 * credentials. The state covers identity, resources, interfaces with byte counters, addresses,
 * routes, DHCP leases, ARP entries and wireless registrations. Router writes that state to a temp
 * file and starts the stub on a free port, optionally with TLS. It returns matching settings, with
 * the password protected through Secreto. The tests check connection status, the merged device
 * list, rates from two reads a second apart, the Wi-Fi table, a wrong password and certificate
 * pinning.
 */
using System.Diagnostics;
using Vigia.Agent.Avisos;
using Vigia.Agent.Router;
using Vigia.Agent.Sampling;
using Xunit;

namespace Vigia.Tests;

public class RouterTests
{
    private const string Estado = """
    {
      "user": "lector", "password": "clave",
      "/system/identity": [{"name": "Casa"}],
      "/system/resource": [{"board-name": "hAP ac2", "version": "7.14.2 (stable)", "uptime": "3d4h5m6s", "cpu-load": 12,
                            "cpu-count": 4, "free-memory": 67108864, "total-memory": 268435456}],
      "/interface": [
        {"name": "ether1", "type": "ether", "running": true, "rx-byte": 1000000, "+rx-byte": 200000, "tx-byte": 500, "+tx-byte": 50000},
        {"name": "bridge", "type": "bridge", "running": true, "rx-byte": 0, "+rx-byte": 40000, "tx-byte": 0, "+tx-byte": 180000}],
      "/ip/address": [{"address": "192.168.88.1/24", "interface": "bridge"}],
      "/ip/route": [{"dst-address": "0.0.0.0/0", "immediate-gw": "100.64.0.1%ether1", "active": true}],
      "/ip/dhcp-server/lease": [
        {"address": "192.168.88.20", "mac-address": "3c:07:54:11:22:33", "host-name": "portatil", "dynamic": true, "expires-after": "9m"},
        {"address": "192.168.88.21", "mac-address": "DA:A1:19:44:55:66", "host-name": "movil", "dynamic": true},
        {"address": "192.168.88.30", "mac-address": "00:0E:58:77:88:99", "comment": "altavoz", "dynamic": false}],
      "/ip/arp": [
        {"address": "192.168.88.20", "mac-address": "3C:07:54:11:22:33", "interface": "bridge", "complete": true},
        {"address": "192.168.88.21", "mac-address": "DA:A1:19:44:55:66", "interface": "bridge", "complete": true},
        {"address": "192.168.88.2", "mac-address": "00:0C:42:AA:BB:CC", "interface": "bridge", "complete": true}],
      "/interface/wifi/registration-table": [
        {"interface": "wifi1", "mac-address": "3C:07:54:11:22:33", "signal": -50, "tx-rate": "866.7Mbps-80MHz/2S", "uptime": "2h3m"},
        {"interface": "wifi2", "mac-address": "DA:A1:19:44:55:66", "signal": -78, "tx-rate": "72.2Mbps-20MHz/1S", "uptime": "4m10s500ms"}]
    }
    """;

    private static (Process, Settings) Router(params string[] extra)
    {
        var json = Path.Combine(Entorno.Temporal(), "router.json");
        File.WriteAllText(json, Estado);
        int puerto = Entorno.PuertoLibre();
        // TLS is on only when extra stub arguments are passed, which here is always --tls.
        var s = new Settings { RouterActivo = true, RouterHost = "127.0.0.1", RouterPuerto = puerto, RouterUsuario = "lector",
            RouterClaveProtegida = Secreto.Proteger("clave")!, RouterTls = extra.Length > 0 };
        // The collection expression spreads the extra arguments after the port and the state file.
        return (Entorno.Stub(["router", puerto.ToString(), json, .. extra]), s);
    }

    [Fact]
    public async Task LaSondaLeeEquiposTasasYWifiDelRouter()
    {
        var (router, s) = Router();
        try
        {
            Assert.Equal(EstadoConexion.Correcto, (await SondaRouter.ProbarAsync(s, false)).Estado);

            var sonda = new SondaRouter(s);
            // The first read has no earlier counters, so it has no rates; the second read, a
            // second later, does.
            var (primera, _) = await sonda.LeerAsync(default);
            Assert.False(primera!.HayTasas);
            await Task.Delay(1000);
            var (foto, falta) = await sonda.LeerAsync(default);
            Assert.Null(falta);
            Assert.Equal("Casa", foto!.Estado.Identidad);
            Assert.Empty(foto.NoSePudo);
            // Lease and ARP rows are joined by MAC regardless of letter case. .2 appears only in
            // ARP, so it has no name. .30 is a static lease missing from ARP, so it is inactive.
            // .21 carries a locally administered MAC, reported as randomised.
            Assert.Equal(
                [("192.168.88.2", "sin nombre", "MikroTik", true), ("192.168.88.20", "portatil", "Apple", true),
                 ("192.168.88.21", "movil", "MAC aleatoria (privacidad)", true), ("192.168.88.30", "altavoz", "Sonos", false)],
                foto.Dispositivos!.Select(d => (d.Ip, d.Nombre, d.Fabricante, d.Activo)));

            var ether1 = foto.Interfaces!.Single(i => i.Nombre == "ether1");
            Assert.True(foto.HayTasas && ether1.EsSalidaAInternet);
            // The ranges allow for the gap between the reads not being exactly one second.
            Assert.InRange(ether1.RxBps!.Value, 180000, 220000);
            Assert.InRange(ether1.TxBps!.Value, 45000, 55000);
            Assert.Equal("192.168.88.1/24", foto.Interfaces!.Single(i => i.Nombre == "bridge").Direcciones);

            // De peor a mejor señal; «4m10s500ms» son 4 min y medio segundo, no 500 minutos.
            Assert.True(foto.HayRadio);
            Assert.Equal([("movil", -78, "4 min"), ("portatil", -50, "2 h 3 min")],
                foto.Wifi!.Select(c => (c.Nombre, c.SenalDbm!.Value, c.Conectado!)));

            // A different protected password makes the stub reject the login, and its error text
            // comes through in Mensaje.
            s.RouterClaveProtegida = Secreto.Proteger("otra")!;
            var mal = await SondaRouter.ProbarAsync(s, false);
            Assert.Equal(EstadoConexion.Rechazado, mal.Estado);
            Assert.Contains("invalid user name or password", mal.Mensaje);
        }
        finally { router.Kill(); }
    }

    [Fact]
    public async Task UnCertificadoAceptadoSeRecuerdaYOtroSeRechaza()
    {
        // Two TLS stubs on different ports, which the test expects to present different
        // certificates.
        var (router, s) = Router("--tls");
        var (otro, s2) = Router("--tls");
        try
        {
            var prueba = await SondaRouter.ProbarAsync(s, false);
            Assert.Equal(EstadoConexion.CertificadoNoVerificado, prueba.Estado);
            // The certificate fingerprint must be 64 characters long.
            Assert.Equal(64, prueba.Certificado!.Huella.Length);

            // Passing true accepts the presented certificate and stores its fingerprint in
            // RouterHuella on the same settings object.
            Assert.Equal(EstadoConexion.Correcto, (await SondaRouter.ProbarAsync(s, true)).Estado);
            Assert.Equal(prueba.Certificado.Huella, s.RouterHuella);
            var (foto, _) = await new SondaRouter(s).LeerAsync(default);
            // Even with the certificate accepted, the snapshot still carries a TLS warning.
            Assert.NotNull(foto!.AvisoTls);

            // El mismo ajuste ante otro router con otro certificado.
            s.RouterPuerto = s2.RouterPuerto;
            var distinto = await SondaRouter.ProbarAsync(s, false);
            Assert.Equal(EstadoConexion.CertificadoNoVerificado, distinto.Estado);
            Assert.NotEqual(s.RouterHuella, distinto.Certificado!.Huella);
            var (nada, falta) = await new SondaRouter(s).LeerAsync(default);
            Assert.Null(nada);
            Assert.Contains("no es el certificado que se aceptó antes", falta);
        }
        finally { router.Kill(); otro.Kill(); }
    }
}
