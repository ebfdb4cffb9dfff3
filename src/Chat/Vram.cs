using Vigia.Agent.Sampling;

namespace Vigia.Agent.Chat;

/// <summary>
///  Cuentas de VRAM en bruto, sin WPF ni Ollama.
///
///  Están aparte del panel de Ajustes porque tienen que poder testearse: el
///  aviso ordena entre «cabe», «justo» y «no cabe», y que se equivoque asusta
///  o deja cargar un modelo que Ollama va a arrastrar por CPU.
/// </summary>
public static class Vram
{
    /// <summary>1 024 tokens de ventana, a 1 GB de pesos, son ~20 MB de caché de atención.</summary>
    private const double GbPorMilTokensYGb = 0.02;
    /// <summary>
    /// Fixed margin in GB on top of weights and cache.
    /// </summary>
    private const double Sobrecarga = 0.5;

    /// <summary>
    ///  Memoria de la tarjeta medida en la máquina: Ollama no publica la
    ///  capacidad de la tarjeta por su API. Se lee una vez y vale para toda la
    ///  vida del programa.
    /// </summary>
    private static readonly Lazy<double> TotalMedido = new(Sampling.StaticInfo.ReadGpuMemoryGb);

    /// <summary>
    ///  VRAM de la tarjeta: la medida y, si no la hay, la deducida de la última
    ///  muestra. 0 si no se sabe.
    /// </summary>
    public static double TotalGb(Snapshot? s)
    {
        // The measured figure wins; the guess from the snapshot is used only when the reading gave
        // 0 or less.
        var declarada = TotalMedido.Value;
        if (declarada > 0) return declarada;

        // Deducido de la carga ya hecha: el porcentaje y los GB suben a la vez.
        var g = s?.Gpu;
        // A percentage of at least 1 keeps the division from blowing up. Example: 3 GB at 25 %
        // gives 12 GB.
        if (g is { MemoriaPct: > 1, MemoriaUsadaGb: > 0 })
            return g.MemoriaUsadaGb!.Value / (g.MemoriaPct!.Value / 100.0);

        return 0;
    }

    /// <summary>0 si la muestra no reporta memoria de GPU.</summary>
    public static double UsadaGb(Snapshot? s) => s?.Gpu.MemoriaUsadaGb ?? 0;

    /// <summary>
    ///  Memoria que hace falta con ese modelo y esa ventana: los pesos, la caché
    ///  de atención y un margen fijo. 0 si no se sabe lo que pesa el modelo.
    /// </summary>
    public static double NecesarioGb(double modeloGb, int ventana)
    {
        if (modeloGb <= 0) return 0;

        // La caché de atención crece con la ventana, y llena la tarjeta igual.
        var cacheGb = modeloGb * GbPorMilTokensYGb * (Math.Max(512, ventana) / 1024.0);
        return modeloGb + cacheGb + Sobrecarga;
    }

    public static AvisoVram Evaluar(ModeloOllama? modelo, int ventana, Snapshot? s, string gpuModelo)
    {
        var total = TotalGb(s);
        var usada = UsadaGb(s);
        // Free memory is clamped at 0 so a total estimated below the used amount never gives a
        // negative figure.
        var libre = Math.Max(0, total - usada);

        if (modelo == null)
            return new AvisoVram(Encaje.Desconocido, "Sin modelo elegido",
                "Elige uno de la lista para saber si entra en la tarjeta.", 0, total, libre);

        var necesario = NecesarioGb(modelo.Gb, ventana);

        // With no total known, "fits" cannot be claimed, so the answer is unknown but still shows
        // the estimate.
        if (total <= 0)
            return new AvisoVram(Encaje.Desconocido,
                $"Necesita ~{necesario:0.0} GB",
                "Vigía no puede leer la memoria de esta tarjeta, así que no puede decir si cabe. " +
                "Si va lento, prueba con un modelo más pequeño.",
                necesario, 0, 0);

        var gpu = gpuModelo.Length > 0 ? gpuModelo : "la tarjeta";

        // The order matters: comparing with the total before the free memory tells "never fits"
        // apart from "fits once the card is emptied".
        if (necesario > total)
            return new AvisoVram(Encaje.NoCabe,
                $"No cabe: ~{necesario:0.0} GB de {total:0.0} GB",
                $"«{modelo.Nombre}» pesa {modelo.Gb:0.0} GB y con una ventana de {ventana:#,0} tokens " +
                $"necesita unos {necesario:0.0} GB, más de los {total:0.0} GB de {gpu}. " +
                "Ollama lo repartirá entre la tarjeta y la CPU, y la respuesta irá bastante más despacio. " +
                "Bajar la ventana ayuda poco: lo que no entra son los pesos.",
                necesario, total, libre);

        if (necesario > libre)
            return new AvisoVram(Encaje.Justo,
                $"Justo: ~{necesario:0.0} GB y quedan {libre:0.0} GB libres",
                $"Cabría en {gpu} con ella vacía, pero ahora mismo hay {usada:0.0} GB ocupados por otros " +
                "programas. Ollama meterá lo que quepa y el resto irá por CPU. " +
                "Cerrar lo que esté usando la gráfica, o bajar la ventana de contexto, deja sitio.",
                necesario, total, libre);

        return new AvisoVram(Encaje.Cabe,
            $"Cabe: ~{necesario:0.0} GB de {total:0.0} GB",
            $"«{modelo.Nombre}» entra entero en {gpu} con una ventana de {ventana:#,0} tokens. " +
            $"Quedan {libre:0.0} GB libres ahora mismo.",
            necesario, total, libre);
    }

    public static string Real(ModeloCargado cargado)
    {
        if (!cargado.Repartido)
            return $"Cargado entero en la tarjeta · {cargado.GbVram:0.0} GB de VRAM.";

        return $"Cargado a medias: {cargado.PorcentajeEnGpu} % en la tarjeta " +
               $"({cargado.GbVram:0.0} GB de {cargado.Gb:0.0} GB) y el resto en CPU. " +
               "Por eso va despacio.";
    }
}
