/*
 * Tests the chat mode and the semantic memory against one stub process that answers as both Ollama
 * and Qdrant, and a Docker engine stub whose registry offers the Qdrant image. Servidores starts
 * both stubs and builds Settings that point at them; each test creates and disposes its own. The
 * first test repeats the chat flow: Armador builds a context from the Collector snapshot, the
 * focus and the memory, Instruccion turns it into the system message, and ClienteOllama streams
 * chunks that are joined until the final one. The other tests cover audit indexing by a background
 * Vigia.exe, memory behaviour as settings change, Ollama probing and errors, and startup without
 * the model or without Docker.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Vigia.Agent.Chat;
using Vigia.Agent.Memoria;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class ChatTests
{
    /// <summary>Ollama y Qdrant en un proceso, Docker en su tubería con la imagen de Qdrant por descargar.</summary>
    private sealed class Servidores : IDisposable
    {
        public readonly Settings Ajustes;
        private readonly Process _ollama, _docker;

        public Servidores()
        {
            // The Qdrant port goes to both the stub and MemoriaPuerto, so the memory reaches the
            // stub's Qdrant.
            int ollama = Entorno.PuertoLibre(), qdrant = Entorno.PuertoLibre();
            _ollama = Entorno.Stub("ollama", ollama.ToString(), qdrant.ToString());
            // The engine starts with no containers; the registry entry lists the Qdrant image with
            // a size.
            _docker = DockerTests.Motor("""{"registry":[{"tags":["qdrant/qdrant:v1.12.4"],"size":90000000}]}""");
            Ajustes = new Settings { ChatOllamaUrl = $"http://127.0.0.1:{ollama}", ChatModelo = "llama3.1", MemoriaActiva = true, MemoriaPuerto = qdrant };
        }

        /// <summary>
        /// Taken from the URL so tests can look for the Ollama stub's listening port in snapshots.
        /// </summary>
        public int PuertoOllama => new Uri(Ajustes.ChatOllamaUrl).Port;
        public void Dispose() { _ollama.Kill(); _docker.Kill(); }
    }

    /// <summary>
    /// Its text contains 3389, which the third question expects in the answer the memory supplies.
    /// </summary>
    private static readonly Apunte Escritorio = new("Escritorio remoto abierto a toda la red en el puerto 3389. Riesgo: alto Remedio: cerrar la regla del cortafuegos", "seguridad", DateTimeOffset.Now, "rdp");
    private static readonly Apunte[] Apuntes =
    [
        Escritorio,
        new("Programas: se instaló Google Chrome 120", "cambios", DateTimeOffset.Now, "prog:chrome"),
        new("Puertos: nginx empezó a escuchar en el 8080", "cambios", DateTimeOffset.Now, "puerto:8080"),
    ];

    [Fact]
    public async Task ElChatContestaConLasCifrasElFocoYLoQueRecuerda()
    {
        using var servidores = new Servidores();
        var ajustes = servidores.Ajustes;
        using var history = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
        using var collector = new Collector(ajustes, history);
        // Waits for a snapshot whose port list includes the Ollama stub, so the port question has
        // data to answer.
        var foto = MotorTests.Foto(collector, s => s.Puertos.Any(p => p.Puerto == servidores.PuertoOllama));
        using var memoria = new MemoriaSemantica(ajustes, collector.Docker);
        Assert.Equal(3, await memoria.IndexarAsync(Apuntes));
        using var cliente = new ClienteOllama { Url = ajustes.ChatOllamaUrl };

        // Lo que hace ModoChat.PreguntarAsync: contexto, instrucción y la respuesta según llega.
        async Task<(string Texto, TrozoChat Cierre, ContextoChat Contexto)> Preguntar(string pregunta)
        {
            var contexto = await Armador.ArmarAsync(collector, Foco.Puertos, pregunta, memoria, ajustes.ChatContexto, default);
            var mensajes = new List<MensajeChat> { new("system", Instruccion.Sistema(contexto, Foco.Puertos)), new("user", pregunta) };
            var opciones = new OpcionesChat(ajustes.ChatModelo, ajustes.ChatContexto, ajustes.ChatTemperatura, "5m");
            var texto = new StringBuilder();
            TrozoChat? cierre = null;
            await foreach (var trozo in cliente.ConversarAsync(opciones, mensajes, default))
            {
                texto.Append(trozo.Texto);
                // Only the chunk flagged Final is kept; the cierre! below expects the stream to
                // end with one.
                if (trozo.Final) cierre = trozo;
            }
            return (texto.ToString(), cierre!, contexto);
        }

        var (cifra, cierre, _) = await Preguntar("¿Cuántos GB de memoria hay en uso?");
        // The expected figure is TotalGb with one decimal and the Spanish decimal comma, so 15.6
        // must appear as "15,6 GB".
        Assert.Contains(foto.Memoria.TotalGb.ToString("0.0", CultureInfo.GetCultureInfo("es-ES")) + " GB", cifra);
        Assert.True(cierre.TokensEntrada > 0 && cierre.TokensSalida > 0);
        // The answer must list the port as "- port/", for example "- 41235/" when the stub listens
        // on 41235.
        Assert.Contains($"- {servidores.PuertoOllama}/", (await Preguntar($"¿Qué programa abre el puerto {servidores.PuertoOllama}?")).Texto);
        var (recuerdo, _, contexto) = await Preguntar("¿Por qué estaba abierto el escritorio remoto?");
        // All three indexed notes were put into the context for this question.
        Assert.Equal(3, contexto.RecuerdosUsados);
        Assert.Contains("3389", recuerdo);
    }

    [Fact]
    public async Task SinVentanaLaMemoriaIndexaLaAuditoriaLanzadaDesdeElPanel()
    {
        using var servidores = new Servidores();
        // RunAsPPL = 0 under the LSA key in the tests' HKLM sets up the LSASS finding that the
        // audit should store in memory.
        using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa"))
            k.SetValue("RunAsPPL", 0, Microsoft.Win32.RegistryValueKind.DWord);
        var home = Entorno.Temporal();
        var a = servidores.Ajustes;
        // These settings in that HOME turn memory on for the background Vigia.exe with the test's
        // Ollama URL and Qdrant port; Preparar keeps them because the file already exists.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Vigia"));
        File.WriteAllText(Path.Combine(home, ".local", "share", "Vigia", "ajustes.json"),
            $$"""{"memoriaActiva":true,"chatOllamaUrl":"{{a.ChatOllamaUrl}}","memoriaPuerto":{{a.MemoriaPuerto}}}""");
        var (vigia, panel) = Entorno.VigiaFondo(home, "--no-window");
        try
        {
            using var http = new System.Net.Http.HttpClient();
            // The panel page is loaded first. The audit is then started by posting to
            // api/seguridad under the same base address, cut at '?' so the query string is
            // dropped.
            await http.GetStringAsync(panel);
            (await http.PostAsync(panel[..panel.IndexOf('?')] + "api/seguridad", new System.Net.Http.StringContent(""))).EnsureSuccessStatusCode();

            using var docker = new DockerSampler();
            using var memoria = new MemoriaSemantica(a, docker);
            IReadOnlyList<Recuerdo> recuerdos = [];
            // Polls up to 60 times, 500 ms apart (about 30 s), until the memory is ready and a
            // search finds something; the delay runs in the increment clause after each try.
            for (int i = 0; i < 60 && recuerdos.Count == 0; i++, await Task.Delay(500))
                if (await memoria.PrepararAsync()) recuerdos = await memoria.BuscarAsync("¿Está LSASS protegido contra volcados de memoria?", 1, default);
            Assert.StartsWith("LSASS no está protegido contra volcados de memoria", recuerdos.Single().Texto);
            Assert.Equal("seguridad", recuerdos.Single().Origen);
        }
        finally { vigia.Kill(); }
    }

    [Fact]
    public async Task LaMemoriaRecuerdaLoMasParecidoSigueLosAjustesYBorrarTodoLaVacia()
    {
        using var servidores = new Servidores();
        using var docker = new DockerSampler();
        using var memoria = new MemoriaSemantica(servidores.Ajustes, docker);
        Assert.Equal(3, await memoria.IndexarAsync(Apuntes));
        var contenedor = await docker.PorNombreAsync(MemoriaSemantica.NombreContenedor);
        Assert.True(contenedor!.Corriendo);
        // Qdrant's container port 6333 must be published on the configured MemoriaPuerto.
        Assert.Contains(contenedor.Puertos, p => p.PuertoContenedor == 6333 && p.PuertoEquipo == servidores.Ajustes.MemoriaPuerto);
        Assert.Equal(Escritorio.Texto, (await memoria.BuscarAsync("¿Quién dejó abierto el escritorio remoto?", 1, default)).Single().Texto);

        // Ajustes: apagarla para el contenedor y guarda el volumen, también a media indexación; encenderla vuelve con lo que había.
        var indexado = memoria.IndexarAsync(Apuntes);
        // Switched off while the indexing task started above is still running, to check that
        // stopping works in the middle of indexing.
        servidores.Ajustes.MemoriaActiva = false;
        Assert.Contains("parado", await memoria.AplicarAjustesAsync());
        // Awaited only after the memory has been stopped; the test requires it to finish without
        // throwing.
        await indexado;
        Assert.False(memoria.Disponible);
        Assert.Empty(await memoria.BuscarAsync("escritorio remoto", 4, default));
        servidores.Ajustes.MemoriaActiva = true;
        // Turning it back on finds the same three notes, because stopping kept the volume.
        Assert.Equal("Memoria lista, con 3 recuerdos.", await memoria.AplicarAjustesAsync());
        // Otro modelo u otro puerto no se quedan con la colección ni el contenedor de antes.
        servidores.Ajustes.MemoriaModeloEmbeddings = "mxbai-embed-large";
        Assert.StartsWith("Falta el modelo de embeddings «mxbai-embed-large»", await memoria.AplicarAjustesAsync());
        servidores.Ajustes.MemoriaModeloEmbeddings = "nomic-embed-text";
        // A different port leaves the existing container out of step with the settings; putting
        // the old value back restores the three memories.
        servidores.Ajustes.MemoriaPuerto++;
        Assert.Contains("los ajustes esperan el", await memoria.AplicarAjustesAsync());
        servidores.Ajustes.MemoriaPuerto--;
        Assert.Equal("Memoria lista, con 3 recuerdos.", await memoria.AplicarAjustesAsync());
        // Con otro modelo ya en los Ajustes no se busca ni se indexa en la colección del anterior.
        using (var http = new System.Net.Http.HttpClient())
            (await http.PostAsync(servidores.Ajustes.ChatOllamaUrl + "/api/pull", new System.Net.Http.StringContent("""{"name":"all-minilm","stream":false}"""))).EnsureSuccessStatusCode();
        // The pull above makes all-minilm available. After the switch, the old collection is not
        // searched, and a new index holds only the one note.
        servidores.Ajustes.MemoriaModeloEmbeddings = "all-minilm";
        Assert.Empty(await memoria.BuscarAsync("¿Quién dejó abierto el escritorio remoto?", 4, default));
        Assert.Equal(1, await memoria.IndexarAsync([Escritorio]));
        Assert.Equal(1, memoria.Recuerdos);

        // El índice vivía en ese volumen. El Qdrant del stand-in no muere con él, así que se mira la memoria y Docker.
        Assert.StartsWith("Memoria vaciada", await memoria.BorrarTodoAsync());
        Assert.Empty(await memoria.BuscarAsync("¿Quién dejó abierto el escritorio remoto?", 4, default));
        Assert.Equal(0, memoria.Recuerdos);
        // The container is gone and, after the inventory is refreshed, so is the volume.
        Assert.Null(await docker.PorNombreAsync(MemoriaSemantica.NombreContenedor));
        await docker.RefrescarInventarioAsync();
        Assert.DoesNotContain(docker.Volumenes, v => v.Nombre == MemoriaSemantica.NombreVolumen);
    }

    [Fact]
    public async Task ElSondeoListaLosModelosYLosFallosSeDicenAsi()
    {
        using var servidores = new Servidores();
        using var cliente = new ClienteOllama { Url = servidores.Ajustes.ChatOllamaUrl };
        var sondeo = await cliente.SondearAsync(default);
        Assert.Equal(EstadoOllama.Listo, sondeo.Estado);
        Assert.Equal(["llama3.1:latest", "nomic-embed-text:latest"], sondeo.Modelos.Select(m => m.Nombre));

        // The loop sits inside the lambda, so an error raised while streaming is caught as well as
        // one raised by the call itself.
        var falta = await Assert.ThrowsAsync<ErrorOllama>(async () =>
        {
            await foreach (var _ in cliente.ConversarAsync(new("mistral", 4096, 0.2), [new("user", "hola")], default)) { }
        });
        Assert.Equal(EstadoOllama.ModeloNoExiste, falta.Estado);

        // Parar a media respuesta corta sin error y deja lo ya escrito.
        using var parar = new CancellationTokenSource();
        var trozos = 0;
        // Cancelling after the first chunk ends the loop without an exception, so exactly one
        // chunk is counted.
        await foreach (var _ in cliente.ConversarAsync(new("llama3.1", 4096, 0.2), [new("user", "hola, ¿qué tal va todo por aquí hoy?")], parar.Token))
            if (++trozos == 1) parar.Cancel();
        Assert.Equal(1, trozos);

        // A free port with nothing listening gives the NoResponde state instead of an exception.
        cliente.Url = "http://127.0.0.1:" + Entorno.PuertoLibre();
        Assert.Equal(EstadoOllama.NoResponde, (await cliente.SondearAsync(default)).Estado);
    }

    [Fact]
    public async Task SinModeloOSinDockerLaMemoriaNoArrancaYLoDice()
    {
        using var servidores = new Servidores();
        // This model is missing, so the memory cannot start until it is downloaded.
        servidores.Ajustes.MemoriaModeloEmbeddings = "mxbai-embed-large";
        using var docker = new DockerSampler();
        using var memoria = new MemoriaSemantica(servidores.Ajustes, docker);
        Assert.Equal(0, await memoria.IndexarAsync(Apuntes));
        Assert.True(memoria.FaltaModelo);
        Assert.Contains("ollama pull mxbai-embed-large", memoria.Estado);
        // Pulls the missing model, after which the memory becomes available.
        await memoria.DescargarModeloAsync();
        Assert.True(memoria.Disponible);

        // Deleting the pipe file leaves the new DockerSampler with no engine to reach.
        File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_docker_engine"));
        using var sinDocker = new MemoriaSemantica(servidores.Ajustes, new DockerSampler());
        Assert.Equal(0, await sinDocker.IndexarAsync(Apuntes));
        Assert.StartsWith("Docker no está disponible", sinDocker.Estado);
    }
}
