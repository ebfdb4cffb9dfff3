using System.Threading.Channels;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Avisos;

/// <summary>
/// Detección de cambios en los avisos de cada ciclo de muestreo y su envío por webhook o correo.
///
/// • Detectar cambios de estado es comparar el conjunto de avisos de dos ciclos seguidos.
/// • Durante <see cref="Gracia"/> tras el arranque no se anuncia nada.
/// • Un mismo aviso no se anuncia de nuevo antes de <see cref="Reposo"/>. La hora de su último
///   anuncio se guarda en `_ultimoAviso` (véase <see cref="Revisar"/>).
/// • El envío sale por un canal acotado que atiende un único obrero.
/// </summary>
public sealed class Notificador : IDisposable
{
    /// <summary>Pendientes acotados: si el canal está lleno, el mensaje se descarta.</summary>
    private const int Cola = 16;

    /// <summary>
    /// Margen tras el arranque en el que no se anuncia nada.
    /// </summary>
    private static readonly TimeSpan Gracia = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Como mucho se anuncia un mismo aviso una vez en este margen. Se cuenta por tiempo, desde
    /// la hora de su último anuncio en `_ultimoAviso`.
    /// </summary>
    private static readonly TimeSpan Reposo = TimeSpan.FromMinutes(15);

    private readonly Settings _ajustes;
    private readonly MachineInfo _maquina;
    /// <summary>
    /// TryWrite on a full bounded channel returns false instead of waiting, so Encolar counts the
    /// message as discarded.
    /// </summary>
    private readonly Channel<Mensaje> _cola = System.Threading.Channels.Channel.CreateBounded<Mensaje>(
        new BoundedChannelOptions(Cola) { FullMode = BoundedChannelFullMode.Wait });

    private readonly CancellationTokenSource _cancel = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Hora de arranque: hasta pasada la gracia no se anuncia lo que ya estaba vivo.</summary>
    private readonly DateTimeOffset _arranque = DateTimeOffset.Now;

    /// <summary>id → la muestra del aviso con la que sigue vivo (su texto sirve al cesar).</summary>
    private readonly Dictionary<string, AlertSample> _vivas = new();

    /// <summary>
    /// Los avisos anunciados: solo esos merecen un aviso de cese.
    /// </summary>
    private readonly HashSet<string> _anunciadas = new();

    /// <summary>
    /// Última vez que se anunció un aviso con este id. <see cref="Limpiar"/> poda, con más de
    /// 64 entradas, las que llevan más de <see cref="Reposo"/> sin anunciarse y no están vivas.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _ultimoAviso = new();

    /// <summary>
    /// 0 means no worker is running and 1 means one has been started; Interlocked keeps it to a
    /// single worker.
    /// </summary>
    private int _obreroArrancado;

    /// <summary>Resultado del último envío y cuándo.</summary>
    public string? UltimoResultado { get; private set; }

    public DateTimeOffset? UltimoEnvio { get; private set; }
    public int Descartados { get; private set; }

    public Notificador(Settings ajustes, MachineInfo maquina)
    {
        _ajustes = ajustes;
        _maquina = maquina;
    }

    /// <summary>¿Hay por dónde mandar algo?</summary>
    public bool HayDestino =>
        (_ajustes.AvisoWebhookActivo && !string.IsNullOrWhiteSpace(_ajustes.AvisoWebhookUrl))
        || (_ajustes.AvisoCorreoActivo && !string.IsNullOrWhiteSpace(_ajustes.AvisoSmtpServidor));

    /// <summary>
    /// Se llama al terminar un ciclo de muestreo. Detecta cambios y encola los que pasan el filtro.
    /// Un fallo de la detección se ignora.
    /// </summary>
    public void AlMuestrear(Snapshot s)
    {
        try
        {
            Revisar(s);
        }
        catch (Exception)
        {
        }
    }

    private void Revisar(Snapshot s)
    {
        // Without an active route nothing is tracked, so alerts seen during that time count as new
        // once a route is configured.
        if (!_ajustes.AvisosActivos || !HayDestino) return;
        var ahora = s.Marca;

        // Recién arrancado no se anuncia lo que ya estaba vivo.
        if (ahora - _arranque < Gracia) return;

        // De los avisos del ciclo solo miramos los que alcanzan la gravedad configurada.
        var min = Mensaje.Rango(_ajustes.AvisoGravedad);
        // A lower rank means more severe, so this keeps alerts at or above the configured
        // severity.
        var visibles = s.Alertas.Where(a => Mensaje.Rango(a.Severidad) <= min).ToList();
        // Built from every alert, not just the visible ones, so an alert that only drops below the
        // threshold is not reported as ceased.
        var presentes = s.Alertas.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);

        // Avisos nuevos (o con otro episodio): se anuncian si no salieron hace menos del reposo.
        var entra = new List<AlertSample>();
        foreach (var a in visibles)
        {
            // Same id with the same Desde is the same episode already seen; a new Desde counts as
            // a new appearance.
            if (_vivas.TryGetValue(a.Id, out var previa) && previa.Desde == a.Desde) { continue; }
            _vivas[a.Id] = a;

            // Within the rest period the alert is tracked as live but not announced, so its later
            // end produces no cease notice.
            if (_ultimoAviso.TryGetValue(a.Id, out var ultimo) && ahora - ultimo < Reposo) continue;

            // The timestamp is written only when the alert is announced, so the 15 minutes count
            // from the last actual announcement.
            _ultimoAviso[a.Id] = ahora;
            _anunciadas.Add(a.Id);
            entra.Add(a);
        }

        // Avisos que ya no están: cesaron. Se anuncian con la muestra vieja, y solo si en su día
        // se anunció su aparición.
        var cesa = new List<AlertSample>();
        // ToList takes a copy of the keys because entries are removed from _vivas inside the loop.
        foreach (var id in _vivas.Keys.Where(k => !presentes.Contains(k)).ToList())
        {
            var previa = _vivas[id];
            _vivas.Remove(id);
            // Remove returns true only for announced ids, which also clears them for the next
            // episode.
            if (_anunciadas.Remove(id)) cesa.Add(previa);
        }

        if (entra.Count > 0) Encolar(Mensaje.DeAlertas(_maquina, entra, true, ahora));

        if (cesa.Count > 0 && _ajustes.AvisoAlCesar) Encolar(Mensaje.DeAlertas(_maquina, cesa, false, ahora));

        Limpiar(ahora);
    }

    private void Limpiar(DateTimeOffset ahora)
    {
        // Solo se poda cuando el registro pasa del umbral; los ids vivos se conservan.
        if (_ultimoAviso.Count < 64) return;

        // Keeps live ids and recent entries; with 64 or more entries, only those idle for longer
        // than Reposo are pruned.
        foreach (var id in _ultimoAviso.Where(p => ahora - p.Value > Reposo && !_vivas.ContainsKey(p.Key)).Select(p => p.Key).ToList())
            _ultimoAviso.Remove(id);
    }

    private void Encolar(Mensaje mensaje)
    {
        // When the queue is full the message is dropped and counted in Descartados rather than
        // blocking the sampling cycle.
        if (!_cola.Writer.TryWrite(mensaje)) { Descartados++; return; }
        // Un solo obrero: si ya corre, recogerá este y los que estén.
        if (Interlocked.Exchange(ref _obreroArrancado, 1) == 0)
            _ = Task.Run(() => BucleAsync(_cancel.Token));
    }

    private async Task BucleAsync(CancellationToken token)
    {
        try
        {
            while (await _cola.Reader.WaitToReadAsync(token))
                while (_cola.Reader.TryRead(out var mensaje))
                    await RepartirAsync(mensaje, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // After an unexpected failure the flag is reset so the next Encolar starts a new
            // worker; queued messages stay in the channel.
            Interlocked.Exchange(ref _obreroArrancado, 0);
        }
    }

    private async Task<IReadOnlyList<Resultado>> RepartirAsync(Mensaje mensaje, CancellationToken token)
    {
        var resultados = new List<Resultado>();
        if (_ajustes.AvisoWebhookActivo && !string.IsNullOrWhiteSpace(_ajustes.AvisoWebhookUrl))
            resultados.Add(await CanalWebhook.EnviarAsync(_http, _ajustes.AvisoWebhookUrl.Trim(), _ajustes.AvisoWebhookFormato, mensaje, token));
        // Unlike the webhook, mail is attempted whenever it is enabled, even if no server is
        // configured.
        if (_ajustes.AvisoCorreoActivo)
            resultados.Add(await CanalCorreo.EnviarAsync(_ajustes, mensaje, token));
        if (resultados.Count == 0) resultados.Add(new Resultado("Avisos", false, "no hay ninguna vía activada."));
        Anotar(resultados);
        return resultados;
    }

    /// <summary>Un mensaje sintético por las vías configuradas (el botón «Probar envío» de la página).</summary>
    public async Task<IReadOnlyList<Resultado>> ProbarAsync(CancellationToken token = default)
    {
        var mensaje = Mensaje.Prueba(_maquina);
        var resultados = new List<Resultado>();
        try
        {
            // The test ignores the enable switches and uses every route that has a value filled
            // in.
            if (!string.IsNullOrWhiteSpace(_ajustes.AvisoWebhookUrl))
                resultados.Add(await CanalWebhook.EnviarAsync(_http, _ajustes.AvisoWebhookUrl.Trim(), _ajustes.AvisoWebhookFormato, mensaje, token));
            if (!string.IsNullOrWhiteSpace(_ajustes.AvisoSmtpServidor))
                resultados.Add(await CanalCorreo.EnviarAsync(_ajustes, mensaje, token));
        }
        catch (Exception ex)
        {
            // One failure stops the remaining route, and the exception text becomes the single
            // result.
            resultados.Add(new Resultado("Avisos", false, ex.GetType().Name + ": " + ex.Message));
        }
        if (resultados.Count == 0)
            resultados.Add(new Resultado("Avisos", false, "no hay nada que probar: escribe una URL de webhook o un servidor de correo."));

        Anotar(resultados);
        return resultados;
    }

    private void Anotar(IReadOnlyList<Resultado> resultados)
    {
        UltimoEnvio = DateTimeOffset.Now;
        UltimoResultado = string.Join(" · ", resultados.Select(r => r.ToString()));
    }

    public void Dispose()
    {
        // Cancelling first wakes the worker out of WaitToReadAsync; completing the writer then
        // rejects new messages.
        _cancel.Cancel();
        _cola.Writer.TryComplete();
        _http.Dispose();
    }
}
