// Mensajes de aviso para el técnico y resultado del envío por cada vía.

using System;
using System.Linq;

namespace Vigia.Agent.Avisos;

/// <summary>Resultado de intentar un aviso por una vía.</summary>
public sealed record Resultado(
    string Via,                       // por qué vía se intentó
    bool Ok,                          // true: el aviso salió
    string Detalle)                   // qué pasó, en texto
{
    /// <summary>
    /// Ok is left out of the text; only the channel and the detail are shown.
    /// </summary>
    public override string ToString() => Via + ": " + Detalle;
}

/// <summary>
/// Mensaje de aviso para el técnico: una alerta o, si hay varias,
/// 1 mensaje agrupado con todas las alertas en vez de uno por cada.
/// Aquí va el texto plano.
/// </summary>
public sealed record Mensaje(
    string Equipo,                    // qué equipo (el nombre del PC)
    bool Nace,                        // true: alerta que nace; false: alerta resuelta
    string Severidad,                 // Crítica | Media | ... (la más grave del mensaje)
    string Titulo,                    // frase corta para el asunto
    string Cuerpo,                    // cuerpo en texto plano
    DateTimeOffset Marca,             // cuándo sucedió
    System.Collections.Generic.IReadOnlyList<Sampling.AlertSample> Alertas)  // las alertas del mensaje
{
    /// <summary>Líneas de alerta como máximo en el cuerpo.</summary>
    private const int MaxLineas = 8;

    /// <summary>Sacamos la severidad de texto a número (0 crítica, 1 media, 2 el resto).</summary>
    public static int Rango(string severidad) => severidad switch
    {
        "Crítica" => 0,
        "Media" => 1,
        _ => 2
    };

    /// <summary>Alerta o paquete de alertas que, o bien nacen, o bien se resuelven.</summary>
    public static Mensaje DeAlertas(Sampling.MachineInfo maquina,
                                    System.Collections.Generic.IReadOnlyList<Sampling.AlertSample> alertas,
                                    bool nace, DateTimeOffset marca)
    {
        // Ordenadas por severidad (la más grave arriba) y, a igual severidad, por antigüedad.
        System.Collections.Generic.List<Sampling.AlertSample> ordenadas =
            alertas.OrderBy(a => Rango(a.Severidad)).ThenBy(a => a.Desde).ToList();

        // La severidad del mensaje es la de la primera, la más grave.
        string severidad = ordenadas.Count > 0 ? ordenadas[0].Severidad : "Media";

        // An empty list takes the grouped branch and yields "0 alertas …" with severity "Media".
        string titulo = ordenadas.Count == 1
            ? (nace ? "Vigía · " + maquina.Nombre + " · " + ordenadas[0].Titulo : "Vigía · " + maquina.Nombre + " · resuelta: " + ordenadas[0].Titulo)
            : (nace ? $"Vigía · {maquina.Nombre} · {ordenadas.Count} alertas nuevas" : $"Vigía · {maquina.Nombre} · {ordenadas.Count} alertas resueltas");

        // Qué se ve en el equipo, y cuándo. 8 líneas; por más de eso "…y N más".
        var cuerpo = new System.Text.StringBuilder();
        cuerpo.Append(nace ? "Alertas nuevas en " : "Alertas resueltas en ")
            .Append(maquina.Nombre).Append(" (").Append(maquina.Usuario).Append("), ").Append(marca.ToString("dd/MM/yyyy HH:mm")).Append('.').Append('\n').Append('\n');
        foreach (Sampling.AlertSample a in ordenadas.Take(MaxLineas))
        {
            cuerpo.Append("• [").Append(a.Severidad).Append("] ").Append(a.Titulo).Append(" — ")
                .Append(a.Detalle).Append(' ').Append(nace ? "Empezó " + Hace(a.Desde, marca) + "." : "Duró " + Duracion(marca - a.Desde) + ".").Append('\n');
        }
        // With 11 alerts the body lists the first 8 by severity and ends with "…y 3 más.".
        if (ordenadas.Count > MaxLineas)
        {
            cuerpo.Append("…y ").Append(ordenadas.Count - MaxLineas).Append(" más.").Append('\n');
        }

        // The sorted list is stored, so Alertas keeps the body's order and Severidad matches
        // Alertas[0].
        return new Mensaje(maquina.Nombre, nace, severidad, titulo, cuerpo.ToString(), marca,
                           ordenadas);
    }

    /// <summary>Aviso de prueba ("Probar aviso").</summary>
    public static Mensaje Prueba(Sampling.MachineInfo maquina)
    {
        DateTimeOffset marca = DateTimeOffset.Now;
        string cuerpo = $"Aviso de prueba de Vigía.\n\n" +
                        $"Equipo: {maquina.Nombre} ({maquina.Usuario})\n" +
                        $"Sistema: {maquina.SistemaOperativo}\n" +
                        $"Enviado: {marca:dd/MM/yyyy HH:mm:ss}\n\n" +
                        $"Si lees esto, los avisos de alerta llegarán por esta misma vía.\n";
        // The test message counts as a new "Media" alert with no alerts attached, so it takes the
        // same path as a real new-alert message.
        return new Mensaje(maquina.Nombre, true, "Media",
                           "Vigía · " + maquina.Nombre + " · aviso de prueba",
                           cuerpo, marca, System.Array.Empty<Sampling.AlertSample>());
    }

    /// <summary>Texto relativo: "hace unos segundos", "hace 45 min", "hace 2 h 5 min (a las 10:30)".</summary>
    private static string Hace(DateTimeOffset desde, DateTimeOffset ahora)
    {
        TimeSpan dif = ahora - desde;
        // A start later than the reference time is clamped to zero, so the text never shows a
        // negative span.
        if (dif < TimeSpan.Zero) dif = TimeSpan.Zero;
        if (dif.TotalSeconds < 90) return "hace unos segundos";
        // Minutes are rounded, not truncated, so 90 s already reads "hace 2 min" and 59 min 40 s
        // reads "hace 60 min".
        if (dif.TotalMinutes < 60) return $"hace {dif.TotalMinutes:0} min";
        return $"hace {Duracion(dif)} (a las {desde:HH:mm})";
    }

    /// <summary>Texto corto para una duración: "menos de un minuto", "8 min", "2 h 5 min", "3 d 2 h".</summary>
    private static string Duracion(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalMinutes < 1) return "menos de un minuto";
        if (t.TotalMinutes < 60) return $"{t.TotalMinutes:0} min";
        // Hours and days are truncated while minutes come from the remainder: 125 min gives "2 h 5
        // min", 1 d 26 h 10 min gives "2 d 2 h".
        if (t.TotalHours < 24) return $"{(int)t.TotalHours} h {t.Minutes} min";
        return $"{(int)t.TotalDays} d {t.Hours} h";
    }
}
