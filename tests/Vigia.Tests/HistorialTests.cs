/*
 * Checks the history store end to end on a fresh database file. Samples written with Add are read
 * back as per-minute averages and maxima through Query, and as an hourly profile through Perfil. A
 * network speed result, measured by RedSampler against a local stub endpoint, is stored with
 * AddRed and read back with QueryRed.
 */
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class HistorialTests
{
    [Fact]
    public void ElHistorialPromediaElMinutoYDaElPerfilPorHora()
    {
        // A new GUID folder on each run keeps the database unique, so points from earlier runs
        // never reach the query.
        var ruta = Path.Combine(Path.GetTempPath(), "vigia-" + Guid.NewGuid().ToString("N"), "historial.db");
        using var store = new HistoryStore(ruta);
        var ayer = DateTimeOffset.Now.AddDays(-1);
        ayer = ayer.AddSeconds(-ayer.Second); // los dos puntos de ayer, en el mismo minuto
        // Two samples one second apart in the same minute. The asserts expect CPU (20+40)/2 = 30,
        // CPU max 40 and RAM (50+70)/2 = 60 for that minute.
        store.Add(ayer, 20, 50, 1, 30);
        store.Add(ayer.AddSeconds(1), 40, 70, 3, 30);
        var ahora = DateTimeOffset.Now;
        store.Add(ahora, 90, 10, 0, 30);

        // A two-day window with a 2000-point cap covers both yesterday's minute and now. Index 0
        // holds yesterday's minute, so points come oldest first.
        var puntos = store.Query(TimeSpan.FromDays(2), 2000);
        Assert.Equal(30, puntos[0].Cpu);
        Assert.Equal(40, puntos[0].CpuMax);
        Assert.Equal(60, puntos[0].Ram);

        // With only one day of data, P50 for that hour is yesterday's single minute average, 30.
        var hora = store.Perfil(Metrica.Cpu)[ayer.Hour];
        Assert.Equal(1, hora.Dias);
        Assert.Equal(30, hora.P50);
        Assert.Equal(ahora.Hour == ayer.Hour ? 90 : null, store.Perfil(Metrica.Cpu)[ahora.Hour].Hoy);
    }

    [Fact]
    public async Task LaPruebaDeVelocidadDeLaPantallaRedQuedaEnElHistorial()
    {
        var puerto = Entorno.PuertoLibre();
        var ajustes = SettingsStore.Load();
        ajustes.RedReferencia = "127.0.0.1";
        ajustes.RedPuntoMedida = $"http://127.0.0.1:{puerto}";
        SettingsStore.Save(ajustes);
        var punto = Entorno.Stub("velocidad", puerto.ToString());
        try
        {
            using var red = new Vigia.Agent.Sampling.RedSampler();
            var r = await red.MedirAsync(2);
            Assert.Equal(Vigia.Agent.Sampling.EstadoMedida.Ok, r.Estado);
            using var store = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
            store.AddRed(r.Prueba!);
            var guardada = Assert.Single(store.QueryRed(TimeSpan.FromDays(30)));
            Assert.Equal((r.Prueba!.BajadaMbps, r.Prueba.SubidaMbps), (guardada.BajadaMbps, guardada.SubidaMbps));
            Assert.True(guardada.BajadaMbps > 10);
        }
        finally { punto.Kill(); }
    }
}
