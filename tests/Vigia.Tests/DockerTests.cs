using Vigia.Agent.Sampling;
using Xunit;

namespace Vigia.Tests;

public class DockerTests
{
    private static readonly string Tuberia = Path.Combine(Path.GetTempPath(), "CoreFxPipe_docker_engine");

    public static System.Diagnostics.Process Motor(string json)
    {
        var estado = Path.Combine(Entorno.Temporal(), "docker.json");
        File.WriteAllText(estado, json);
        return Entorno.Stub("docker", Tuberia, estado);
    }

    [Fact]
    public async Task ElMuestreadorLeeParaArrancaRegistraYLimpia()
    {
        using var motor = Motor("""
            {"containers":[{"id":"a1","name":"web","image":"nginx:1","state":"running","logs":["hola","adiós",{"stderr":"fallo"}]},
                           {"id":"b2","name":"viejo","image":"nginx:1","state":"exited"}],
             "images":[{"id":"i1","tags":["nginx:1"],"size":1000},{"id":"i2","tags":["suelta:1"],"size":4096}]}
            """);
        try
        {
            using var docker = new DockerSampler();
            await docker.RefrescarAsync();
            Assert.True(docker.Disponible);
            Assert.Equal(["viejo", "web"], docker.Contenedores.Select(c => c.Nombre).OrderBy(n => n));

            Assert.True((await docker.PararAsync("a1")).Ok);
            await docker.RefrescarAsync();
            Assert.False(docker.Contenedores.Single(c => c.Nombre == "web").Corriendo);
            Assert.True((await docker.IniciarAsync("a1")).Ok);
            await docker.RefrescarAsync();
            Assert.True(docker.Contenedores.Single(c => c.Nombre == "web").Corriendo);

            Assert.Equal("hola\nadiós\nfallo", (await docker.RegistroAsync("a1")).Trim().Replace("\r", ""));

            var limpieza = await docker.LimpiarAsync("imagenes");
            Assert.Equal(4096, limpieza.Liberados);
            Assert.DoesNotContain(docker.Imagenes, i => i.Id.Contains("i2"));
        }
        finally { motor.Kill(); }
    }

    [Fact]
    public async Task SinMotorDockerNoEstaDisponibleYNadaFalla()
    {
        File.Delete(Tuberia);
        using var docker = new DockerSampler();
        await docker.RefrescarAsync();
        Assert.False(docker.Disponible);
        Assert.Empty(docker.Contenedores);
        Assert.False((await docker.LimpiarAsync("imagenes")).Ok);
    }
}
