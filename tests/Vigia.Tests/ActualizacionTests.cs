/*
 * Checks that an agent built without a public key fetches nothing from the update channel and does
 * not trust a signed envelope already on disk. The test puts a manifest and a catalog in a
 * temporary directory and serves them through the "canal" stub. It points Settings at that stub,
 * runs the update check and the catalog sync, then kills the stub and expects its output to be
 * empty. Finally it writes the same unverifiable envelope into the data directory and expects
 * loading to fall back to the embedded catalog.
 */
using System.Text.Json;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class ActualizacionTests
{
    /// <summary>Un sobre como los del canal, con una firma que nadie puede verificar aquí (no hay clave).</summary>
    private static string Sobre(object contenido) =>
        JsonSerializer.Serialize(new Sobre(JsonSerializer.Serialize(contenido), Convert.ToBase64String(new byte[64])));

    [Fact]
    public async Task SinClaveLaComprobacionNoTocaElCanalYQuedaElCatalogoIncrustado()
    {
        // Creating the vigia subfolder and taking its parent gives a fresh directory whose layout
        // matches the /vigia/ path in the channel URL below.
        var dir = Directory.CreateDirectory(Path.Combine(Entorno.Temporal(), "vigia")).Parent!.FullName;
        // The manifest offers a version and a download on loopback port 9, yet the assertion below
        // expects VersionDisponible to stay null.
        File.WriteAllText(Path.Combine(dir, "vigia", "manifiesto.json"), Sobre(new Manifiesto(1, "99.0.0", DateTimeOffset.Now,
            "http://127.0.0.1:9/vigia.msi", 1024, new string('a', 64), ["nueva"])));
        var catalogo = Sobre(new { esquema = 1, actualizado = DateTimeOffset.Now, reglas = Array.Empty<object>() });
        File.WriteAllText(Path.Combine(dir, "vigia", "catalogo-seguridad.json"), catalogo);
        var puerto = Entorno.PuertoLibre();
        var canal = Entorno.Stub("canal", puerto.ToString(), dir);
        // Read in finally, after the stub is killed, so its whole output is captured even when an
        // assertion inside the try fails.
        string pedido;
        try
        {
            using var servicio = new ServicioActualizacion(new Settings { CanalActualizaciones = $"http://127.0.0.1:{puerto}/vigia/manifiesto.json" });
            var estado = await servicio.ComprobarAsync();
            Assert.Equal((EstadoCanal.SinConfigurar, (string?)null), (estado.Estado, estado.VersionDisponible));
            Assert.Equal("Este ejecutable se compilo sin clave publica, asi que no puede verificar ninguna actualizacion.", estado.Detalle);
            await servicio.SincronizarCatalogoAsync();
        }
        finally { canal.Kill(); canal.WaitForExit(); pedido = canal.StandardOutput.ReadToEnd(); }
        Assert.Equal("", pedido); // sin clave no se baja nada que no se pueda verificar

        // The sync must not have written the catalog to the data directory, because the envelope
        // could not be verified.
        var ruta = Path.Combine(SettingsStore.DataDirectory, "catalogo-seguridad.json");
        Assert.False(File.Exists(ruta));
        // Un sobre que no se puede verificar no se usa aunque esté en disco.
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        File.WriteAllText(ruta, catalogo);
        var cargado = CatalogoVulnerabilidades.Cargar(ruta);
        Assert.Equal("incrustado en el ejecutable", cargado.Origen);
        Assert.StartsWith("La firma del catálogo descargado NO es válida", cargado.Aviso);
        // Removed so that later tests reading the catalog from SettingsStore.DataDirectory start
        // without this file.
        File.Delete(ruta);
    }
}
