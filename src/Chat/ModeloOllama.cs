using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Chat;

// Modelo instalado en Ollama: nombre, tamaño en disco, parámetros y cuantización.
public sealed record ModeloOllama(string Nombre, long Bytes, string Parametros, string Cuantizacion)
{
    // Tamaño en gigabytes.
    public double Gb => Bytes / (1024.0 * 1024 * 1024);

    // Resumen para elegir modelo: tamaño legible, parámetros y cuantización si se conocen.
    public string Ficha
    {
        get
        {
            var partes = new List<string> { Legible.Humano(Bytes) };
            // Empty values are skipped so the summary never shows an empty segment between
            // separators.
            if (Parametros.Length > 0) partes.Add(Parametros);
            if (Cuantizacion.Length > 0) partes.Add(Cuantizacion);
            return string.Join(" · ", partes);
        }
    }
}

// Un modelo residente en memoria. "Expira" es cuándo Ollama lo descargará si nadie vuelve a usarlo.
public sealed record ModeloCargado(string Nombre, long Bytes, long BytesVram, DateTimeOffset? Expira)
{
    /// <summary>
    /// Divides by 1024³, so 4294967296 bytes gives 4.0.
    /// </summary>
    public double Gb => Bytes / (1024.0 * 1024 * 1024);
    public double GbVram => BytesVram / (1024.0 * 1024 * 1024);
    /// <summary>
    /// Zero Bytes yields 0 rather than dividing by zero, and the clamp caps the share at 100 when
    /// VRAM exceeds the total. For example, 6 GiB in VRAM of 8 GiB gives 75.
    /// </summary>
    public int PorcentajeEnGpu => Bytes > 0 ? (int)Math.Round(Math.Clamp(BytesVram * 100.0 / Bytes, 0, 100)) : 0;

    // Un modelo cuyos pesos no caben enteros en la GPU: parte corre en RAM. Por debajo del 98 %
    // en VRAM se considera repartido, para no marcar diferencias mínimas.
    public bool Repartido => Bytes > 0 && BytesVram < Bytes * 0.98;
}
