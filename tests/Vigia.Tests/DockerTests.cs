/*
 * Tests DockerSampler and the Docker audit against a Docker engine stub that listens on the named
 * pipe path and reads its containers and images from a JSON file. Motor writes that JSON to a
 * temporary directory and starts the stub, and ChatTests reuses it. The tests cover listing
 * containers, stopping and starting them, reading logs and cleaning up images. They also check a
 * published-port alert and critical findings for a privileged container, and the behaviour when no
 * engine exists.
 */
using System.Net;
using System.Net.Sockets;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class DockerTests
{
    /// <summary>
    /// On Unix, .NET maps the pipe named docker_engine to this file in the temp directory, so
    /// deleting the file makes the engine unreachable.
    /// </summary>
    private static readonly string Tuberia = Path.Combine(Path.GetTempPath(), "CoreFxPipe_docker_engine");

    /// <summary>
    /// Returns the running stub process; the caller must kill it.
    /// </summary>
    public static System.Diagnostics.Process Motor(string json)
    {
        var estado = Path.Combine(Entorno.Temporal(), "docker.json");
        File.WriteAllText(estado, json);
        return Entorno.Stub("docker", Tuberia, estado);
    }

    [Fact]
    public async Task ElMuestreadorLeeParaArrancaRegistraYLimpia()
    {
        // One container runs with three log lines, the last on stderr, and one has exited. Image
        // i2's tag matches no container, which makes it the image that cleanup removes.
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

            // Containers are refreshed after each action, so each check sees the engine's new
            // state.
            Assert.True((await docker.PararAsync("a1")).Ok);
            await docker.RefrescarAsync();
            Assert.False(docker.Contenedores.Single(c => c.Nombre == "web").Corriendo);
            Assert.True((await docker.IniciarAsync("a1")).Ok);
            await docker.RefrescarAsync();
            Assert.True(docker.Contenedores.Single(c => c.Nombre == "web").Corriendo);

            // Trim and the CR removal make the comparison independent of line endings; the stderr
            // line is merged with the stdout lines.
            Assert.Equal("hola\nadiós\nfallo", (await docker.RegistroAsync("a1")).Trim().Replace("\r", ""));

            var limpieza = await docker.LimpiarAsync("imagenes");
            // Only i2 is freed, so Liberados equals its size of 4096.
            Assert.Equal(4096, limpieza.Liberados);
            Assert.DoesNotContain(docker.Imagenes, i => i.Id.Contains("i2"));
        }
        finally { motor.Kill(); }
    }

    [Fact]
    public async Task ElMotorAvisaDelPuertoPublicadoYLaAuditoriaDelContenedorPeligroso()
    {
        // The container is privileged, publishes 5432 on all addresses and mounts the Docker
        // socket; the audit rates both findings as critical.
        using var motor = Motor("""
            {"containers":[{"id":"d1","name":"db","image":"postgres:16","state":"running","privileged":true,
                            "ports":[{"ip":"0.0.0.0","private":5432,"public":5432,"type":"tcp"}],
                            "binds":["/var/run/docker.sock:/var/run/docker.sock"]}],
             "images":[{"id":"i1","tags":["postgres:16"]}]}
            """);
        // Lo que en Docker abre docker-proxy: la escucha del puerto publicado en el equipo.
        var proxy = new TcpListener(IPAddress.Any, 5432);
        // A listener on 5432 makes the port appear open, and the Collector links it to the db
        // container.
        proxy.Start();
        try
        {
            using var history = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
            using var collector = new Collector(new Settings(), history);
            // La primera foto puede llegar antes que la primera lectura de Docker: se espera a la que ya la tiene.
            MotorTests.Foto(collector, s => s.Alertas.Any(a => a.Id == "puerto:5432/TCP" && a.Detalle.Contains("Lo publica el contenedor db (postgres:16).")));

            var (hallazgos, _) = await new AuditorDocker(collector.Docker).RevisarAsync();
            Assert.Contains(hallazgos, h => h.Id == "docker:privilegiado:db" && h.Gravedad == Gravedad.Critica);
            Assert.Contains(hallazgos, h => h.Id == "docker:socket:db" && h.Gravedad == Gravedad.Critica);
        }
        finally { proxy.Stop(); motor.Kill(); }
    }

    [Fact]
    public async Task SinMotorDockerNoEstaDisponibleYNadaFalla()
    {
        // The pipe file is removed before the sampler is created, so no engine can be found.
        File.Delete(Tuberia);
        using var docker = new DockerSampler();
        await docker.RefrescarAsync();
        Assert.False(docker.Disponible);
        Assert.Empty(docker.Contenedores);
        // Cleanup without an engine reports failure instead of throwing.
        Assert.False((await docker.LimpiarAsync("imagenes")).Ok);
    }
}
