using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class HistorialTests
{
    [Fact]
    public void ElHistorialPromediaElMinutoYDaElPerfilPorHora()
    {
        var ruta = Path.Combine(Path.GetTempPath(), "vigia-" + Guid.NewGuid().ToString("N"), "historial.db");
        using var store = new HistoryStore(ruta);
        var ayer = DateTimeOffset.Now.AddDays(-1);
        store.Add(ayer, 20, 50, 1, 30);
        store.Add(ayer.AddSeconds(1), 40, 70, 3, 30);
        var ahora = DateTimeOffset.Now;
        store.Add(ahora, 90, 10, 0, 30);

        var puntos = store.Query(TimeSpan.FromDays(2), 2000);
        Assert.Equal(30, puntos[0].Cpu);
        Assert.Equal(40, puntos[0].CpuMax);
        Assert.Equal(60, puntos[0].Ram);

        var hora = store.Perfil(Metrica.Cpu)[ayer.Hour];
        Assert.Equal(1, hora.Dias);
        Assert.Equal(30, hora.P50);
        Assert.Equal(ahora.Hour == ayer.Hour ? 90 : null, store.Perfil(Metrica.Cpu)[ahora.Hour].Hoy);
    }
}
