using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;

namespace Vigia.Agent.Sampling;

public sealed class Settings
{
    // Excepciones: la lista se publica entera con Volatile; nunca se modifica en sitio.
    private List<Excepcion> _excepciones = new();
    public List<Excepcion> Excepciones
    {
        get => Volatile.Read(ref _excepciones);
        // Assigning null stores an empty list, so the getter never returns null.
        set => Volatile.Write(ref _excepciones, value ?? new());
    }

    /// <summary>
    /// The Id comparison is ordinal and case-sensitive. The first match wins.
    /// </summary>
    public Excepcion? ExcepcionDe(string id)
        => Excepciones.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    /// <summary>Añade una excepción y retira la anterior con el mismo Id.
    /// Reasigna la lista entera (publicación atómica por Volatile, no TOCAR la lista en sitio).</summary>
    public void Silenciar(Excepcion excepcion)
    {
        // Copy first so that readers still holding the previous list never see it change. Removing
        // by Id before adding keeps at most one exception per Id.
        var lista = new List<Excepcion>(Excepciones);
        lista.RemoveAll(e => string.Equals(e.Id, excepcion.Id, StringComparison.Ordinal));
        lista.Add(excepcion);
        Excepciones = lista;
    }

    /// <summary>Quita la excepción con ese Id. Devuelve false si ya no estaba silenciada.</summary>
    public bool Reactivar(string id)
    {
        var lista = new List<Excepcion>(Excepciones);
        // If nothing was removed, the stored list is not replaced and the caller gets false.
        if (lista.RemoveAll(e => string.Equals(e.Id, id, StringComparison.Ordinal)) == 0) return false;
        Excepciones = lista;
        return true;
    }

    // -------- Avisos --------
    public bool AvisosActivos { get; set; }
    public string AvisoGravedad { get; set; } = "Crítica";
    public bool AvisoAlCesar { get; set; }
    public bool AvisoWebhookActivo { get; set; }
    public string AvisoWebhookUrl { get; set; } = "";
    public string AvisoWebhookFormato { get; set; } = "auto";

    // Correo por SMTP.
    public bool AvisoCorreoActivo { get; set; }
    public string AvisoSmtpServidor { get; set; } = "";
    public int AvisoSmtpPuerto { get; set; } = 587;
    public bool AvisoSmtpTls { get; set; } = true;
    public string AvisoSmtpUsuario { get; set; } = "";
    public string AvisoSmtpClaveProtegida { get; set; } = "";
    public string AvisoSmtpDe { get; set; } = "";
    public string AvisoSmtpPara { get; set; } = "";

    // -------- Router --------
    public bool RouterActivo { get; set; }
    public string RouterHost { get; set; } = "";
    public int RouterPuerto { get; set; } = 8728;
    public bool RouterTls { get; set; }
    public string RouterUsuario { get; set; } = "";
    public string RouterClaveProtegida { get; set; } = "";
    public string RouterHuella { get; set; } = ""; // SHA-256 del certificado aceptado a mano; vacío = el que Windows verifique

    // -------- Chat (modelo local) --------
    public bool ChatActivo { get; set; }
    public string ChatOllamaUrl { get; set; } = "http://127.0.0.1:11434";
    public string ChatModelo { get; set; } = "";                  // vacío = sin modelo
    public int ChatContexto { get; set; } = 8192;
    public double ChatTemperatura { get; set; } = 0.2;

    // -------- Memoria --------
    public bool MemoriaActiva { get; set; }
    public string MemoriaModeloEmbeddings { get; set; } = "nomic-embed-text";
    public int MemoriaPuerto { get; set; } = 6333;

    // -------- Red: a qué se mide el enlace y la velocidad --------
    public string RedReferencia { get; set; } = "1.1.1.1";
    public string RedPuntoMedida { get; set; } = "https://speed.cloudflare.com";

    [JsonIgnore]
    public int IntervaloMs {
        get {
            // Any label not listed here, including an empty one, falls back to 1500 ms. This value
            // is derived from Intervalo, so it is never serialized.
            return Intervalo switch
            {
                "1.5 s" => 1500,
                "5 s" => 5000,
                "30 s" => 30000,
                "5 min" => 300000,
                _ => 1500,
            };
        }
    }

    public int UmbralCpu { get; set; } = 85;
    public int UmbralRam { get; set; } = 90;
    public int UmbralDisco { get; set; } = 88;
    public int UmbralTemp { get; set; } = 80;

    public string Intervalo { get; set; } = "1.5 s";
    public int RetencionDias { get; set; } = 30;
    public string Tema { get; set; } = "oscuro";
    public bool NotifEscritorio { get; set; } = true;

    // Canal de actualizaciones del agente.
    public string CanalActualizaciones { get; set; } = "";
    public bool BuscarActualizaciones { get; set; } = true;
}

/// <summary>
/// Pico de CPU/GPU entre dos lecturas: muestrea el tiempo de inactividad de la CPU (GetSystemTimes)
/// y la GPU cada 250 ms por su cuenta y se queda con el MAXIMO del periodo.
/// </summary>
public sealed class PicoSampler : IDisposable
{
    private const int CadenciaMs = 250;
    private readonly System.Func<double?> _leerGpu;
    private readonly System.Threading.Tasks.Task _bucle;
    private readonly System.Threading.CancellationTokenSource _cancel = new();
    private readonly object _gate = new();
    private ulong _prevIdle;
    private ulong _prevKernel;
    private ulong _prevUser;
    private bool _cebado;
    /// <summary>
    /// -1 means no valid probe in the period, since real readings are never negative.
    /// </summary>
    private double _picoCpu = -1;
    private double _picoGpu = -1;

    public PicoSampler(System.Func<double?> leerGpu)
    {
        _leerGpu = leerGpu;
        _bucle = System.Threading.Tasks.Task.Run(() => BucleAsync(_cancel.Token));
    }

    /// <summary>Devuelve el pico de CPU/GPU acumulado desde la última llamada y lo reinicia.
    /// null si no hubo ningún sondeo válido en el periodo.</summary>
    public (double? cpu, double? gpu) Tomar()
    {
        lock (_gate)
        {
            // Read and reset under the same lock, so a peak sampled between the two steps is not
            // lost.
            double? cpu = _picoCpu >= 0 ? _picoCpu : null;
            double? gpu = _picoGpu >= 0 ? _picoGpu : null;
            _picoCpu = -1;
            _picoGpu = -1;
            return (cpu, gpu);
        }
    }

    private async System.Threading.Tasks.Task BucleAsync(System.Threading.CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                double? cpu = LeerCpu();
                double? gpu = _leerGpu();
                lock (_gate)
                {
                    // Only the larger value is kept. A probe that returns null leaves the peak as
                    // it was.
                    if (cpu is { } c && c > _picoCpu) _picoCpu = c;
                    if (gpu is { } g && g > _picoGpu) _picoGpu = g;
                }
            }
            catch (System.Exception) { /* un sondeo perdido no tumba el bucle */ }
            // Cancellation during the wait is the normal way out of the loop.
            try { await System.Threading.Tasks.Task.Delay(CadenciaMs, token); }
            catch (System.OperationCanceledException) { break; }
        }
    }

    /// <summary>CPU como (kernel+usuario) − inactivo: el kernel CUENTA al tiempo inactivo, nunca aparte.</summary>
    private double? LeerCpu()
    {
        if (!Vigia.Agent.Native.Kernel32.GetSystemTimes(out var idle, out var kernel, out var user))
            return null;
        ulong i = idle.Ticks, k = kernel.Ticks, u = user.Ticks;
        double? pct = null;
        if (_cebado)
        {
            // The first call after start only stores the counters and returns null. Later calls
            // work on the difference from the previous call.
            ulong di = i - _prevIdle;
            // Kernel time already includes idle time, so dt is the total elapsed CPU time. For
            // example, di=300 and dt=1000 give 70%.
            ulong dt = (k - _prevKernel) + (u - _prevUser);
            if (dt > 0)
                pct = System.Math.Clamp((1.0 - (double)di / dt) * 100.0, 0.0, 100.0);
        }
        // These fields are written without the lock because only the loop calls LeerCpu.
        _prevIdle = i; _prevKernel = k; _prevUser = u; _cebado = true;
        return pct;
    }

    public void Dispose()
    {
        _cancel.Cancel();
        // Wait at most one second for the loop to finish. Any exception is ignored so that the
        // token is still disposed.
        try { _bucle.Wait(System.TimeSpan.FromSeconds(1)); } catch { }
        _cancel.Dispose();
    }
}
