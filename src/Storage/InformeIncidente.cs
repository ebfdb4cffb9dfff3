/*
 * Builds one self-contained HTML incident report from the collector's latest snapshot and from its
 * side services: network quality, Docker, the security audit, the inventory, history and settings.
 * Generar is the single builder. It appends every section to one StringBuilder in a fixed order,
 * and the section helpers only append. Exportar reuses those bytes and only decides where to write
 * them. Text from the machine goes through H, directly or via Dato and Chip, before it enters the
 * markup. Numbers are formatted in es-ES, except SVG coordinates, which use the invariant culture.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Storage;

/// <summary>
/// Informe de incidente: un HTML único, con el CSS dentro y sin nada que bajar, para
/// llevarse a otro sitio cuando la máquina se ha puesto lenta o ha pasado algo raro y
/// hay que contárselo a alguien.
/// </summary>
public static class InformeIncidente
{
    /// <summary>
    /// Every date and number shown in the report uses this culture, so decimals print with a comma
    /// and day and month names come out in Spanish, whatever the culture of the process.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");
    /// <summary>
    /// Passed to the history query together with PuntosHistorial, so the curves cover at most the
    /// last six hours.
    /// </summary>
    private static readonly TimeSpan VentanaHistorial = TimeSpan.FromHours(6);

    // Puntos de la curva del historial. El historial guarda un punto por minuto y seis
    // horas serían trescientos sesenta; setenta y dos bastan para dibujar la curva.
    private const int PuntosHistorial = 72;

    /// <summary>
    /// La advertencia del informe: lo que se manda es un mapa de la máquina y hay que
    /// tratarlo como tal.
    /// </summary>
    public const string Advertencia =
        "El informe lleva el nombre del equipo y del usuario, los procesos en marcha, los puertos " +
        "abiertos y los hallazgos de seguridad: es un buen mapa de este equipo, así que trátalo como tal al enviarlo.";

    // Curva SVG: una imagen de ancho y alto fijos, con el área gris al fondo
    // y dos trazos —el promedio, gordo, y el pico, fino detrás—.
    private const int AnchoCurva = 880;
    /// <summary>
    /// Keeps the same value as the 96px height the CSS gives to .curva svg; Puntos draws inside
    /// this height, between y=2 and y=94.
    /// </summary>
    private const int AltoCurva = 96;

    // Una sola hoja, en castellano directo. Los colores siguen la escala de gravedad
    // estándar, para que «Alta» sea naranja en todas partes. La impresión la ajusta el
    // @media print al final.
    private const string Estilos = """
    <style>
    * { box-sizing: border-box; }
    body {
      font-family: "Segoe UI Variable Text", "Segoe UI", system-ui, -apple-system, "Helvetica Neue", Arial, sans-serif;
      font-size: 14px; line-height: 1.55; color: #1b1e23; background: #ffffff;
      margin: 0 auto; padding: 32px 28px 64px; max-width: 960px;
    }
    h1 { font-size: 26px; margin: 0 0 4px; letter-spacing: -0.02em; }
    h2 { font-size: 19px; margin: 40px 0 6px; padding-bottom: 6px; border-bottom: 2px solid #1b1e23; }
    h3 { font-size: 15px; margin: 24px 0 6px; }
    h4 { font-size: 14px; margin: 0 0 6px; }
    p { margin: 8px 0; }
    code, pre { font-family: "Cascadia Mono", Consolas, "Courier New", monospace; font-size: 12.5px; }
    pre { white-space: pre-wrap; word-break: break-word; margin: 0 0 4px;
          background: #f4f5f7; border: 1px solid #e2e5ea; border-radius: 4px; padding: 8px 10px; }
    .lema { color: #5b6270; margin: 0 0 14px; }
    .aviso { background: #fff6e0; border: 1px solid #e8c980; border-left: 4px solid #d59a1f;
             border-radius: 4px; padding: 10px 14px; margin: 0 0 14px; }
    .indice { font-size: 12.5px; color: #5b6270; padding: 10px 0; border-top: 1px solid #e2e5ea;
              border-bottom: 1px solid #e2e5ea; }
    .indice a { color: #2f6feb; text-decoration: none; }
    .nota { font-size: 12.5px; color: #5b6270; }
    .vacio { background: #f4f5f7; border: 1px solid #e2e5ea; border-radius: 4px; padding: 10px 14px; color: #454b56; }
    .tenue { color: #6b7280; font-size: 12px; }
    table { width: 100%; border-collapse: collapse; margin: 10px 0 4px; }

    /* La tabla de puertos es la mas larga del informe —en un puesto de
       desarrollo pasan de sesenta filas— y sin anchos fijos el navegador
       estrujaba la columna del riesgo hasta partir "Escuchando en todas las
       interfaces de red" en cinco lineas: cada fila ocupaba ochenta pixeles
       y la tabla se comia el documento. Se reparte a mano, y el motivo va
       en la misma linea que el distintivo en vez de debajo. */
    table.puertos { table-layout: fixed; }
    table.puertos col.c-puerto     { width: 7%; }
    table.puertos col.c-proto      { width: 9%; }
    table.puertos col.c-servicio   { width: 11%; }
    table.puertos col.c-proceso    { width: 16%; }
    table.puertos col.c-local      { width: 16%; }
    table.puertos col.c-riesgo     { width: 29%; }
    table.puertos col.c-contenedor { width: 12%; }
    table.puertos td { vertical-align: top; overflow-wrap: break-word; }
    table.puertos .motivo { margin-left: 6px; }
    th, td { text-align: left; vertical-align: top; padding: 6px 10px; border-bottom: 1px solid #e8eaee; }
    thead th { font-size: 12px; text-transform: uppercase; letter-spacing: 0.04em; color: #5b6270;
               background: #f4f5f7; border-bottom: 1px solid #d8dce3; }
    tbody tr:nth-child(even) { background: #fafbfc; }
    .num { text-align: right; white-space: nowrap; }
    thead .num { text-align: right; }
    table.datos th { width: 220px; color: #5b6270; font-weight: 600; background: transparent; }
    .chip { display: inline-block; font-size: 11px; font-weight: 700; letter-spacing: 0.03em;
            padding: 1px 7px; border-radius: 9px; border: 1px solid; white-space: nowrap; }
    .c-critica { color: #8c1d18; background: #fdecea; border-color: #f0b4ae; }
    .c-alta    { color: #8a4b00; background: #fff2e0; border-color: #f0c894; }
    .c-media   { color: #6b5300; background: #fff9de; border-color: #e6d68a; }
    .c-baja    { color: #33506b; background: #eef4fb; border-color: #bcd0e6; }
    .marca { font-size: 11px; font-weight: 700; color: #8c1d18; }
    .barra { display: inline-block; width: 70px; height: 7px; background: #e2e5ea; border-radius: 4px;
             overflow: hidden; vertical-align: middle; margin-right: 6px; }
    .barra i { display: block; height: 100%; background: #2f6feb; }
    .veredicto { border: 1px solid #e2e5ea; border-left: 5px solid #6b7280; border-radius: 5px;
                 padding: 14px 18px; margin: 12px 0; background: #fafbfc; }
    .veredicto h3 { margin: 0 0 4px; font-size: 17px; }
    .veredicto.ok  { border-left-color: #1f8b4c; background: #f2fbf5; }
    .veredicto.mal { border-left-color: #c2410c; background: #fff7f2; }
    .hallazgo { border: 1px solid #e2e5ea; border-left: 5px solid #6b7280; border-radius: 5px;
                padding: 12px 16px; margin: 10px 0; }
    .h-critica { border-left-color: #b3261e; }
    .h-alta    { border-left-color: #c2410c; }
    .h-media   { border-left-color: #b48a00; }
    .h-baja    { border-left-color: #6b7280; }
    ul.suelta { margin: 8px 0; padding-left: 20px; }
    ul.suelta li { margin: 3px 0; }
    .curva { margin: 14px 0 18px; }
    .curva__cab { display: flex; justify-content: space-between; align-items: baseline; margin-bottom: 3px; }
    .curva svg { width: 100%; height: 96px; display: block; border: 1px solid #e2e5ea; border-radius: 4px; }
    .curva__pie { display: flex; justify-content: space-between; font-size: 11px; color: #6b7280; margin-top: 2px; }
    footer { margin-top: 48px; padding-top: 14px; border-top: 1px solid #e2e5ea;
             font-size: 12px; color: #6b7280; }
    @media print {
      body { padding: 0; max-width: none; font-size: 11.5px; }
      h2 { page-break-after: avoid; }
      tr, .hallazgo, .veredicto, .curva { page-break-inside: avoid; }
      .indice { display: none; }
      a { color: inherit; text-decoration: none; }
    }
    </style>
    """;

    /// <summary>
    /// Nombre sugerido para el fichero, con el equipo y la hora por delante para que
    /// varios informes del mismo equipo no se pisen y se vean de un vistazo.
    /// </summary>
    public static string NombreSugerido(Snapshot s)
    {
        // Any character that is not a letter or digit becomes a dash, so a machine name like "PC
        // 01/B" turns into "PC-01-B" and cannot add folders or separators to the file name.
        var equipo = Sanear(s.Maquina.Nombre);
        // The timestamp goes to the minute, so two reports of the same machine in the same minute
        // get the same name, and Exportar overwrites the first one.
        return $"vigia-incidente-{equipo}-{s.Marca:yyyyMMdd-HHmm}.html";
    }

    /// <summary>
    /// El informe como bytes HTML. Lo comparten el guardado en disco y la descarga del
    /// panel, así que el fichero que se baja y el que se guarda son byte a byte el mismo.
    /// Devuelve null si todavía no hay ninguna muestra que contar.
    /// </summary>
    public static byte[]? Generar(Collector collector)
    {
        // Everything in the report hangs off this one snapshot, so a collector that has not
        // sampled yet produces no report at all.
        var s = collector.Latest;
        if (s is null) return null;

        // Starts at 64 KB so that a typical report does not have to regrow the buffer many times
        // while the sections are appended.
        var sb = new StringBuilder(64 * 1024);
        // Cabecera opens the html, head and body elements and Pie closes them, so these two calls
        // must stay first and last. The calls in between follow the same order as the links in the
        // Portada index.
        Cabecera(sb, s);
        Portada(sb, s);
        Lentitud(sb, s);
        Alertas(sb, s);
        Estado(sb, collector, s);
        Consumo(sb, s);
        Puertos(sb, collector, s);
        Seguridad(sb, collector);
        Cambios(sb, collector);
        Historial(sb, collector);
        Ajustes(sb, collector);
        Pie(sb, s);

        // GetBytes never writes a byte-order mark; the page declares its encoding with the meta
        // charset line written in Cabecera.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Escribe el informe en HTML en la ruta indicada o, si no hay, en la carpeta de
    /// descargas. Devuelve la ruta escrita.
    /// </summary>
    public static string? Exportar(Collector collector, string? ruta = null)
    {
        // This snapshot is needed only for the file name. Generar reads Latest on its own to build
        // the content.
        var s = collector.Latest;
        if (s is null) return null;
        var bytes = Generar(collector);
        if (bytes is null) return null;

        // Any failure while resolving the path, creating the folder or writing the file ends in
        // the catch and returns null, so the caller only learns that nothing was written.
        try
        {
            // A non-empty path is made absolute against the current directory. Null or an empty
            // string falls back to the downloads folder plus the suggested name.
            var destino = ruta is { Length: > 0 } r
                ? Path.GetFullPath(r)
                : Path.Combine(Informe.CarpetaDeDescargas(), NombreSugerido(s));

            // If the given path is an existing folder, the report goes inside it under the
            // suggested name instead of failing against the directory.
            if (Directory.Exists(destino)) destino = Path.Combine(destino, NombreSugerido(s));
            var carpeta = Path.GetDirectoryName(destino);
            // Creates the missing parent folders. Nothing is created when the path has no
            // directory part.
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);

            // Writes over any file already at that path.
            File.WriteAllBytes(destino, bytes);
            return destino;
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // Secciones
    // ---------------------------------------------------------------

    private static void Cabecera(StringBuilder sb, Snapshot s)
    {
        // The charset declaration goes near the top of head so the browser reads the UTF-8 bytes
        // from Generar correctly before it reaches any accented text.
        sb.Append("<!DOCTYPE html>\n<html lang=\"es\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The machine name is escaped because it ends up inside the title element.
        sb.Append("<title>Vigía · incidente en ").Append(H(s.Maquina.Nombre)).Append(" · ")
          .Append(s.Marca.ToString("yyyy-MM-dd HH:mm", Es)).Append("</title>\n");
        // The whole stylesheet goes inline, so the file needs nothing from outside to render or
        // print.
        sb.Append(Estilos).Append('\n');
        sb.Append("</head>\n<body>\n");
    }

    private static void Portada(StringBuilder sb, Snapshot s)
    {
        var m = s.Maquina;
        sb.Append("<header>\n");
        sb.Append("<h1>Informe de incidente</h1>\n");
        // Uses the long es-ES date with the weekday and month name. The literal 'de' parts are
        // quoted so the formatter does not read them as format specifiers.
        sb.Append("<p class=\"lema\">").Append(H(m.Nombre)).Append(" · generado el ")
          .Append(H(s.Marca.ToString("dddd d 'de' MMMM 'de' yyyy, HH:mm:ss", Es))).Append(" (hora local del equipo)</p>\n");
        sb.Append("<p class=\"aviso\">").Append(H(Advertencia)).Append("</p>\n");
        // Each href must match the id of a section written later. The equipo section is not in the
        // index, and the print styles hide the index.
        sb.Append("<nav class=\"indice\"><b>En este informe:</b> ")
          .Append("<a href=\"#lentitud\">Por qué va lento</a> · ")
          .Append("<a href=\"#alertas\">Alertas activas</a> · ")
          .Append("<a href=\"#estado\">Estado ahora</a> · ")
          .Append("<a href=\"#consumo\">Lo que más consume</a> · ")
          .Append("<a href=\"#puertos\">Puertos escuchando</a> · ")
          .Append("<a href=\"#seguridad\">Seguridad</a> · ")
          .Append("<a href=\"#cambios\">Qué cambió</a> · ")
          .Append("<a href=\"#historial\">Últimas horas</a> · ")
          .Append("<a href=\"#ajustes\">Ajustes en vigor</a></nav>\n");
        sb.Append("</header>\n");

        // The datos class gives the first column a fixed width, so labels line up on every
        // key-value table built with Dato.
        sb.Append("<section id=\"equipo\"><h2>El equipo</h2>\n<table class=\"datos\">\n");
        Dato(sb, "Equipo", m.Nombre);
        Dato(sb, "Usuario de la sesión", m.Usuario);
        Dato(sb, "Sistema operativo", m.SistemaOperativo);
        // The four processor fields are joined into one string before Dato escapes it.
        Dato(sb, "Procesador", $"{m.CpuModelo} · {m.CpuGhz} · {m.NucleosFisicos} núcleos físicos, {m.NucleosLogicos} lógicos");
        Dato(sb, "Memoria instalada", m.RamTotalGb.ToString("0.0", Es) + " GB");
        Dato(sb, "Gráficos", m.GpuModelo);
        Dato(sb, "Placa base", m.Placa);
        Dato(sb, "Encendido desde hace", s.TiempoEncendido);
        // Reports whether the agent ran elevated, because a standard user cannot run some checks,
        // and that shapes how the later sections read.
        Dato(sb, "Permisos de Vigía", m.Elevado ? "Administrador" : "Usuario estándar (hay comprobaciones que no puede hacer)");
        Dato(sb, "Versión de Vigía", ServicioActualizacion.VersionActual);
        Dato(sb, "Informe generado", s.Marca.ToString("g", Es));
        sb.Append("</table>\n</section>\n");
    }

    private static void Lentitud(StringBuilder sb, Snapshot s)
    {
        sb.Append("<section id=\"lentitud\"><h2>Por qué va lento</h2>\n");
        var v = s.Lentitud;
        // With no diagnosis, the method closes the section itself before returning, so the
        // document stays balanced.
        if (v is null)
        {
            sb.Append("<p class=\"vacio\">No hay diagnóstico en esta fotografía. Suele significar que Vigía acababa de arrancar y todavía no tenía ventana de muestras suficiente para afirmar nada.</p>\n</section>\n");
            return;
        }

        // Only Culpa.Ninguna counts as the green verdict; any other cause gets the orange-bordered
        // mal style.
        var ok = v.Causa == Culpa.Ninguna;
        sb.Append("<div class=\"veredicto ").Append(ok ? "ok" : "mal").Append("\">\n");
        sb.Append("<h3>").Append(H(v.Titulo)).Append("</h3>\n");
        sb.Append("<p>").Append(H(v.Detalle)).Append("</p>\n");
        sb.Append("<table class=\"datos\">\n");
        // The culprit and action rows appear only when those strings are non-empty. The evidence
        // row is always written, even if empty.
        if (v.Culpable is { Length: > 0 }) Dato(sb, "Quién lo provoca", v.Culpable);
        Dato(sb, "Medido", v.Evidencia);
        if (v.Accion is { Length: > 0 }) Dato(sb, "Qué hacer", v.Accion);
        sb.Append("</table>\n</div>\n");
        sb.Append("<p class=\"nota\">El diagnóstico no se decide con una lectura suelta: la condición tiene que mantenerse en la mayoría de una ventana de quince segundos, para que un pico de disco de un programa abriéndose no se declare como lentitud.</p>\n");
        sb.Append("</section>\n");
    }

    private static void Alertas(StringBuilder sb, Snapshot s)
    {
        sb.Append("<section id=\"alertas\"><h2>Alertas activas</h2>\n");
        sb.Append("<p class=\"nota\">Una alerta es algo que está pasando <em>ahora</em> y que se apaga sola cuando la condición cesa. Los fallos de configuración van aparte, en Seguridad.</p>\n");

        // The empty case closes its own section and returns, like Lentitud.
        if (s.Alertas.Count == 0)
        {
            sb.Append("<p class=\"vacio\">Ninguna alerta activa en el momento de generar el informe.</p>\n</section>\n");
            return;
        }

        sb.Append("<table>\n<thead><tr><th>Gravedad</th><th>Qué pasa</th><th>Detalle</th><th>Desde</th></tr></thead>\n<tbody>\n");
        foreach (var a in s.Alertas)
        {
            // Chip picks the colour from the severity text, so a severity text it does not know
            // shows in the low-severity style.
            sb.Append("<tr><td>").Append(Chip(a.Severidad)).Append("</td>");
            sb.Append("<td>").Append(H(a.Titulo)).Append("</td>");
            sb.Append("<td>").Append(H(a.Detalle)).Append("</td>");
            // The elapsed time is measured against the snapshot time, not the clock at export. An
            // alert since 09:05 in a snapshot taken at 10:30 reads "hace 1 h 25 min".
            sb.Append("<td class=\"num\">").Append(H(a.Desde.ToString("HH:mm", Es))).Append("<br><span class=\"tenue\">hace ").Append(H(Hace(s.Marca - a.Desde))).Append("</span></td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n</section>\n");
    }

    private static void Estado(StringBuilder sb, Collector collector, Snapshot s)
    {
        sb.Append("<section id=\"estado\"><h2>Estado en el momento del informe</h2>\n");
        sb.Append("<table class=\"datos\">\n");

        // This block reads the frozen snapshot. The network-quality and speed-test data below come
        // from the live collector instead.
        Dato(sb, "CPU", $"{s.Cpu.Uso.ToString("0.0", Es)} % de uso · {s.Cpu.Procesos} procesos, {s.Cpu.Hilos} hilos, {s.Cpu.Handles} descriptores abiertos");
        Dato(sb, "Memoria", $"{s.Memoria.UsoPct.ToString("0.0", Es)} % · {s.Memoria.EnUsoGb.ToString("0.0", Es)} GB en uso de {s.Memoria.TotalGb.ToString("0.0", Es)} GB · {s.Memoria.DisponibleGb.ToString("0.0", Es)} GB disponibles");
        Dato(sb, "Memoria confirmada", $"{s.Memoria.ConfirmadaGb.ToString("0.0", Es)} GB de {s.Memoria.LimiteConfirmadoGb.ToString("0.0", Es)} GB · " +
                                       $"archivo de paginación en uso {s.Memoria.PaginacionUsadaGb.ToString("0.0", Es)} GB");
        // When GPU counters are supported, usage and video memory are each optional: a missing
        // usage prints "sin lectura todavía" and a missing memory figure just leaves its part out.
        Dato(sb, "Gráficos", s.Gpu.Soportado
            ? (s.Gpu.Uso is { } uso ? $"{uso.ToString("0", Es)} % de uso" : "sin lectura todavía") +
              (s.Gpu.MemoriaUsadaGb is { } gb ? $" · {gb.ToString("0.0", Es)} GB de memoria de vídeo en uso" : "")
            : "este equipo no publica contadores de GPU (hace falta controlador WDDM 2.0 o superior)");
        Dato(sb, "Red", $"{s.Red.Adaptador} · {s.Red.Ip} · bajada {s.Red.BajadaMbs.ToString("0.00", Es)} MB/s, subida {s.Red.SubidaMbs.ToString("0.00", Es)} MB/s");
        foreach (var t in s.Termico)
            Dato(sb, t.Etiqueta, t.Valor is { } v ? $"{v.ToString("0", Es)} {t.Unidad}" : "sin lectura" + (t.Nota is { Length: > 0 } n ? " · " + n : ""));

        sb.Append("</table>\n");

        // Calidad del enlace: la última que salió medida. La anterior a ésta queda en la
        // muestra anterior y emparejarlas en la misma tabla mezclaría dos momentos distintos,
        // que es exactamente la confusión que esta comprobación está pensada para evitar.
        var calidad = collector.Red.Calidad;
        // The quality table is written only when there is at least one measured target, so a
        // missing or empty list adds no heading.
        if (calidad is { Count: > 0 })
        {
            sb.Append("<h3>Calidad de la conexión</h3>\n");
            sb.Append("<table>\n<thead><tr><th>Destino</th><th>Latencia, jitter y pérdida</th></tr></thead>\n<tbody>\n");
            foreach (var c in calidad)
                sb.Append("<tr><td>").Append(H(c.Titulo)).Append(" <span class=\"tenue\">").Append(H(c.Destino)).Append("</span></td><td>").Append(H(c.Texto)).Append("</td></tr>\n");
            sb.Append("</tbody>\n</table>\n");
        }
        var prueba = collector.Red.UltimaPrueba;
        // The age of the speed test is measured against DateTimeOffset.Now, not against the
        // snapshot time used for the alerts.
        if (prueba is not null)
            sb.Append("<p class=\"nota\">Última prueba de velocidad (").Append(H(Hace(DateTimeOffset.Now - prueba.Marca)))
              .Append(" antes de este informe): bajada ").Append(H(prueba.Bajada)).Append(", subida ").Append(H(prueba.Subida)).Append(", latencia ").Append(H(prueba.Latencia)).Append(".</p>\n");

        sb.Append("<h3>Discos</h3>\n");
        sb.Append("<table>\n<thead><tr><th>Unidad</th><th>Etiqueta</th><th>Tipo</th><th class=\"num\">Usado</th><th class=\"num\">Total</th><th class=\"num\">Ocupación</th><th class=\"num\">E/S</th></tr></thead>\n<tbody>\n");
        foreach (var d in s.Discos)
        {
            // A drive that reports zero total size shows 0 % instead of dividing by zero. For
            // example, 120 GB used of 480 GB gives 25.
            var pct = d.TotalGb > 0 ? d.UsadoGb / d.TotalGb * 100.0 : 0;
            sb.Append("<tr><td>").Append(H(d.Letra)).Append("</td>");
            sb.Append("<td>").Append(H(d.Etiqueta)).Append("</td>");
            sb.Append("<td>").Append(H(d.Tipo)).Append("</td>");
            sb.Append("<td class=\"num\">").Append(d.UsadoGb.ToString("0.0", Es)).Append(" GB</td>");
            sb.Append("<td class=\"num\">").Append(d.TotalGb.ToString("0.0", Es)).Append(" GB</td>");
            sb.Append("<td class=\"num\">").Append(Barra(pct)).Append("</td>");
            sb.Append("<td class=\"num\">").Append(d.IoMbs.ToString("0.00", Es)).Append(" MB/s</td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n");

        // The list of what cannot be measured appears only when the snapshot carries notices, so a
        // fully measured machine shows no empty heading.
        if (s.Avisos.Count > 0)
        {
            sb.Append("<h3>Lo que en este equipo no se puede medir</h3>\n<ul class=\"suelta\">\n");
            foreach (var a in s.Avisos) sb.Append("<li>").Append(H(a.Texto)).Append("</li>\n");
            sb.Append("</ul>\n");
        }
        sb.Append("</section>\n");
    }

    private static void Consumo(StringBuilder sb, Snapshot s)
    {
        sb.Append("<section id=\"consumo\"><h2>Lo que más consume</h2>\n");

        // Se presenta agrupado por aplicación (las 15 que más CPU y luego memoria usan) y no
        // proceso a proceso: un navegador con cuarenta pestañas son cuarenta procesos a un 2 %, y
        // sumados es quien de verdad tiene el equipo ocupado.
        var top = s.Procesos
            .GroupBy(p => p.App)
            .Select(g => new
            {
                App = g.Key,
                Cpu = g.Sum(p => p.CpuPct),
                Memoria = g.Sum(p => p.MemoriaMb),
                Disco = g.Sum(p => p.DiscoMbs),
                Cuantos = g.Count(),
                Usuario = g.First().Usuario,
            })
            .OrderByDescending(x => x.Cpu).ThenByDescending(x => x.Memoria)
            .Take(15)
            .ToList();

        sb.Append("<p class=\"nota\">Agrupado por aplicación y no por proceso suelto: un navegador con cuarenta pestañas son cuarenta procesos al 2 %, y sumados son quien tiene el equipo ocupado. En total hay ")
          .Append(s.Procesos.Count).Append(" procesos en marcha.</p>\n");

        // The process count in the note above counts every process, not the groups, so it can be
        // far larger than the fifteen rows below.
        sb.Append("<table>\n<thead><tr><th>Aplicación</th><th class=\"num\">Procesos</th><th class=\"num\">CPU</th><th class=\"num\">Memoria</th><th class=\"num\">Disco</th><th>Usuario</th></tr></thead>\n<tbody>\n");
        foreach (var x in top)
        {
            sb.Append("<tr><td>").Append(H(x.App)).Append("</td>");
            sb.Append("<td class=\"num\">").Append(x.Cuantos).Append("</td>");
            sb.Append("<td class=\"num\">").Append(x.Cpu.ToString("0.0", Es)).Append(" %</td>");
            // Memory is in MB. From 1024 up it is shown in GB with one decimal, so 1536 MB prints
            // as "1,5 GB" and 900 MB prints as "900 MB".
            sb.Append("<td class=\"num\">").Append(x.Memoria >= 1024
                        ? (x.Memoria / 1024.0).ToString("0.0", Es) + " GB"
                        : x.Memoria.ToString("0", Es) + " MB").Append("</td>");
            sb.Append("<td class=\"num\">").Append(x.Disco.ToString("0.00", Es)).Append(" MB/s</td>");
            sb.Append("<td>").Append(H(x.Usuario)).Append("</td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n</section>\n");
    }

    private static void Puertos(StringBuilder sb, Collector collector, Snapshot s)
    {
        sb.Append("<section id=\"puertos\"><h2>Puertos escuchando</h2>\n");

        // Cada puerto viene ya agrupado; abajo se cuenta en cuántas interfaces se repite.
        var escuchando = s.Puertos.Where(p => p.Estado == "Escuchando").OrderBy(p => p.Puerto).ToList();
        if (escuchando.Count == 0)
        {
            sb.Append("<p class=\"vacio\">Ningún puerto en escucha, o Vigía no pudo leer la tabla de conexiones del sistema.</p>\n</section>\n");
        }
        else
        {
            // «expuesto» significa que escucha en todas las interfaces, no solo en la del bucle:
            // un puerto expuesto en un portátil se alcanza desde la red por la que esté conectado.
            sb.Append("<p class=\"nota\">Los puertos se agrupan por puerto, protocolo y proceso: la tabla del sistema devuelve una fila por interfaz de red y sin agrupar NetBIOS solo ya mete ocho filas idénticas. «Expuesto» significa que escucha en todas las interfaces y no solo en el bucle local, es decir, que se alcanza desde la red.</p>\n");
            // The colgroup classes must match the table.puertos col rules in Estilos, because with
            // table-layout fixed those widths decide the columns.
            sb.Append("<table class=\"puertos\">\n<colgroup><col class=\"c-puerto\"><col class=\"c-proto\"><col class=\"c-servicio\"><col class=\"c-proceso\"><col class=\"c-local\"><col class=\"c-riesgo\"><col class=\"c-contenedor\"></colgroup>\n<thead><tr><th class=\"num\">Puerto</th><th>Protocolo</th><th>Servicio</th><th>Quién lo mantiene</th><th>Dirección local</th><th>Riesgo</th><th>Contenedor</th></tr></thead>\n<tbody>\n");
            foreach (var p in escuchando)
            {
                // Looks up a container for each port by port number and protocol; when there is
                // none, the column shows a dash.
                var contenedor = collector.Docker.PorPuerto(p.Puerto, p.Protocolo);
                sb.Append("<tr><td class=\"num\"><b>").Append(p.Puerto).Append("</b>");
                // The interface count is shown only when the same grouped port appears on more
                // than one interface.
                if (p.Instancias > 1)
                    sb.Append("<br><span class=\"tenue\">").Append(p.Instancias).Append(" interfaces</span>");
                sb.Append("</td>");
                sb.Append("<td>").Append(H(p.Protocolo)).Append("</td>");
                sb.Append("<td>").Append(H(p.Servicio ?? "—")).Append("</td>");
                sb.Append("<td>").Append(H(p.App)).Append(" <span class=\"tenue\">PID ").Append(p.Pid).Append("</span></td>");
                // The exposed mark goes right after the local address, so the address and its
                // exposure read together.
                sb.Append("<td>").Append(H(p.DireccionLocal)).Append(p.Expuesto ? " <span class=\"marca\">expuesto</span>" : "").Append("</td>");
                // El distintivo y el motivo en la misma linea: el motivo es la explicacion
                // para el tecnico y a la derecha de la tabla solo servia para partirse
                // en cinco lineas y dejar la fila de ochenta pixeles de alto.
                sb.Append("<td>").Append(Chip(Riesgo(p.Riesgo)))
                  .Append("<span class=\"tenue motivo\">").Append(H(p.RiesgoMotivo)).Append("</span></td>");
                sb.Append("<td>").Append(contenedor is null ? "—" : H(contenedor.Nombre + " (" + contenedor.Imagen + ")")).Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }

        // The established connections table appears only when there are any. With no ports and no
        // connections the section holds just the empty notice.
        if (s.Conexiones.Count > 0)
        {
            sb.Append("<h3>Conexiones establecidas hacia fuera</h3>\n");
            sb.Append("<p class=\"nota\">Solo las que salen del equipo: un socket contra 127.0.0.1 no sale de aquí y listarlo como conexión remota engaña.</p>\n");
            sb.Append("<table>\n<thead><tr><th>Aplicación</th><th class=\"num\">PID</th><th>Destino</th></tr></thead>\n<tbody>\n");
            foreach (var c in s.Conexiones)
            {
                sb.Append("<tr><td>").Append(H(c.App)).Append("</td>");
                sb.Append("<td class=\"num\">").Append(c.Pid).Append("</td>");
                sb.Append("<td>").Append(H(c.Destino)).Append("</td></tr>\n");
            }
            sb.Append("</tbody>\n</table>\n");
        }
        sb.Append("</section>\n");
    }

    private static void Seguridad(StringBuilder sb, Collector collector)
    {
        sb.Append("<section id=\"seguridad\"><h2>Seguridad</h2>\n");

        // The null-conditional makes "no auditor" and "no audit yet" the same case: both print the
        // notice that nobody has looked.
        var au = collector.Seguridad?.Ultima;
        if (au is null)
        {
            sb.Append("<p class=\"vacio\">No se ha auditado la seguridad en esta sesión, así que este informe no dice nada sobre ella. " +
                      "No significa que el equipo esté bien: significa que nadie ha mirado. Se audita desde la sección Seguridad de Vigía, o con <code>Vigia.exe --seguridad</code>.</p>\n</section>\n");
            return;
        }

        sb.Append("<p class=\"nota\">Auditoría del ").Append(H(au.Marca.ToString("g", Es)))
          .Append(", ejecutada como ").Append(au.Elevado ? "administrador" : "usuario estándar")
          .Append(". ").Append(H(au.Resumen)).Append(".</p>\n");
        sb.Append("<p class=\"nota\">Un hallazgo de seguridad no es una alerta: lleva ahí meses y seguirá mañana, mientras que una alerta se apaga sola. Por eso van en secciones distintas.</p>\n");

        // The no-findings notice quotes how many checks ran, and the list of checks that could not
        // run still follows below it.
        if (au.Hallazgos.Count == 0)
            sb.Append("<p class=\"vacio\">Sin hallazgos en las ").Append(au.Comprobaciones).Append(" comprobaciones que sí se pudieron hacer.</p>\n");

        // GroupBy keeps the areas in the order their first finding appears in the audit list.
        foreach (var area in au.Hallazgos.GroupBy(x => x.Area))
        {
            sb.Append("<h3>").Append(H(area.Key)).Append("</h3>\n");
            // Within an area, findings are sorted by the value of the Gravedad enum. The badge
            // uses GravedadTexto, while the border colour comes from the enum through
            // ClaseGravedad.
            foreach (var h in area.OrderBy(x => x.Gravedad))
            {
                sb.Append("<div class=\"hallazgo ").Append(ClaseGravedad(h.Gravedad)).Append("\">\n");
                sb.Append("<h4>").Append(Chip(h.GravedadTexto)).Append(' ').Append(H(h.Titulo)).Append("</h4>\n");
                sb.Append("<p>").Append(H(h.Detalle)).Append("</p>\n");
                sb.Append("<table class=\"datos\">\n");
                if (h.Riesgo is { Length: > 0 }) Dato(sb, "Qué puede pasar", h.Riesgo);
                if (h.Evidencia is { Length: > 0 }) Dato(sb, "Evidencia", h.Evidencia);
                Dato(sb, "Cómo se arregla", h.Remedio);
                if (h.Correccion is { } corr)
                {
                    // This row is built by hand rather than with Dato, because it holds a pre
                    // block and spans that Dato would escape as text. The command itself still
                    // goes through H.
                    sb.Append("<tr><th>Comando</th><td><pre>").Append(H(corr.Comando)).Append("</pre>");
                    sb.Append("<span class=\"tenue\">Necesita administrador: ").Append(corr.RequiereAdmin ? "sí" : "no")
                      .Append(" · reinicio: ").Append(corr.RequiereReinicio ? "sí" : "no")
                      .Append(" · reversible: ").Append(corr.Reversible ? "sí" : "no").Append("</span>");
                    if (corr.Advertencia is { Length: > 0 })
                        sb.Append("<br><span class=\"tenue\">Ojo: ").Append(H(corr.Advertencia)).Append("</span>");
                    sb.Append("</td></tr>\n");
                }
                // ExplicarReferencia may add an explanation to the reference, and Dato then
                // escapes the whole sentence.
                if (h.Referencia is { Length: > 0 }) Dato(sb, "Referencia", ExplicarReferencia(h.Referencia));
                Dato(sb, "Identificador del hallazgo", h.Id + " · se arregla desde ese equipo con «Vigia.exe --corregir " + h.Id + "»");
                sb.Append("</table>\n</div>\n");
            }
        }

        sb.Append("<h3>Lo que no se pudo comprobar</h3>\n");
        // An empty list of unchecked items gets a positive notice; otherwise every item is listed
        // on its own line.
        if (au.NoAplicables.Count == 0)
        {
            sb.Append("<p class=\"vacio\">Nada quedó fuera: las ").Append(au.Comprobaciones).Append(" comprobaciones se pudieron hacer todas.</p>\n");
        }
        else
        {
            sb.Append("<p class=\"nota\">Sin esta lista, «sin hallazgos» no distinguiría un equipo limpio de un auditor que falló en silencio.</p>\n<ul class=\"suelta\">\n");
            foreach (var t in au.NoAplicables) sb.Append("<li>").Append(H(t)).Append("</li>\n");
            sb.Append("</ul>\n");
        }
        sb.Append("</section>\n");
    }

    private static void Cambios(StringBuilder sb, Collector collector)
    {
        sb.Append("<section id=\"cambios\"><h2>Qué cambió últimamente</h2>\n");

        var inv = collector.Inventario;
        // Without an inventory the section closes itself and returns, like the other empty cases.
        if (inv is null)
        {
            sb.Append("<p class=\"vacio\">El inventario no está activo en esta sesión, así que no se puede decir qué se movió en el equipo.</p>\n</section>\n");
            return;
        }

        // Asks the inventory for changes with a span of seven days and a limit of 80.
        var cambios = inv.Recientes(TimeSpan.FromDays(7), 80);
        if (cambios.Count == 0)
        {
            // Tells apart two empty cases: if the inventory has a start date, nothing changed in
            // the week; if not, there is no earlier picture to compare with.
            sb.Append("<p class=\"vacio\">")
              .Append(inv.Desde() is { } desde
                  ? "Nada ha cambiado en los últimos siete días. Vigía observa este equipo desde el " + desde.ToString("g", Es) + "."
                  : "Todavía no hay una foto anterior con la que comparar: Vigía acaba de empezar a observar este equipo.")
              .Append("</p>\n</section>\n");
            return;
        }

        sb.Append("<p class=\"nota\">Altas y bajas de los últimos siete días. De los servicios se anota si están instalados y cómo arrancan, no si están corriendo ahora mismo: los que Windows levanta y para solos generaban más de cien «cambios» al día que enterraban el único que importaba. Los puertos del rango dinámico (49152 en adelante) tampoco entran: los reparte Windows al azar.</p>\n");
        sb.Append("<table>\n<thead><tr><th>Cuándo</th><th>Categoría</th><th>Qué</th><th>Cambio</th></tr></thead>\n<tbody>\n");
        foreach (var c in cambios)
        {
            sb.Append("<tr><td class=\"num\">").Append(H(c.Cuando.ToString("dd/MM HH:mm", Es))).Append("</td>");
            sb.Append("<td>").Append(H(c.Categoria)).Append("</td>");
            sb.Append("<td>").Append(H(c.Clase)).Append("</td>");
            sb.Append("<td>").Append(H(c.Descripcion));
            // The earlier value appears under the change only when there is one, so additions show
            // just the description.
            if (c.Antes is { Length: > 0 }) sb.Append("<br><span class=\"tenue\">antes: ").Append(H(c.Antes)).Append("</span>");
            sb.Append("</td></tr>\n");
        }
        sb.Append("</tbody>\n</table>\n</section>\n");
    }

    private static void Historial(StringBuilder sb, Collector collector)
    {
        sb.Append("<section id=\"historial\"><h2>Las últimas horas</h2>\n");

        IReadOnlyList<HistoryPoint> puntos;
        // Any exception from the history query is swallowed and treated as an empty history, so a
        // history failure never stops the report.
        try { puntos = collector.History.Query(VentanaHistorial, PuntosHistorial); }
        catch { puntos = Array.Empty<HistoryPoint>(); }

        // At least two points are required, because Puntos spreads them over the width by dividing
        // by the count minus one.
        if (puntos.Count < 2)
        {
            sb.Append("<p class=\"vacio\">Todavía no hay historial suficiente para dibujar una curva. El historial se guarda como un promedio por minuto, así que hacen falta unos minutos de funcionamiento.</p>\n</section>\n");
            return;
        }

        sb.Append("<p class=\"nota\">Desde ").Append(H(puntos[0].Marca.ToString("g", Es)))
          .Append(" hasta ").Append(H(puntos[^1].Marca.ToString("g", Es)))
          .Append(". La línea gruesa es el promedio del intervalo y la fina el pico: el promedio por minuto esconde justo el rato en que la máquina se puso al tope.</p>\n");

        // CPU, memory and disk use a fixed ceiling of 100. Network passes 0, so Curva scales it to
        // its own peak.
        Curva(sb, "CPU", puntos, p => p.Cpu, p => p.CpuMax, techoFijo: 100, unidad: "%", formato: "0");
        Curva(sb, "Memoria", puntos, p => p.Ram, p => p.RamMax, techoFijo: 100, unidad: "%", formato: "0");
        Curva(sb, "Red", puntos, p => p.RedMbs, p => p.RedMax, techoFijo: 0, unidad: "MB/s", formato: "0.00");
        // Disk passes DiscoPct as both average and peak, so its two lines lie on top of each
        // other.
        Curva(sb, "Ocupación del disco del sistema", puntos, p => p.DiscoPct, p => p.DiscoPct, techoFijo: 100, unidad: "%", formato: "0");

        sb.Append("</section>\n");
    }

    private static void Ajustes(StringBuilder sb, Collector collector)
    {
        var ajustes = collector.Settings;
        sb.Append("<section id=\"ajustes\"><h2>Ajustes en vigor</h2>\n");
        sb.Append("<p class=\"nota\">Sirven para interpretar las alertas: una alerta de CPU significa cosas distintas con el umbral en el 70 % que en el 95 %.</p>\n");
        sb.Append("<table class=\"datos\">\n");
        // Each threshold is written raw as stored, and a label is added only when the setting has
        // one.
        Dato(sb, "Umbral de CPU", $"{ajustes.UmbralCpu} % sostenido");
        Dato(sb, "Umbral de memoria", $"{ajustes.UmbralRam} %");
        Dato(sb, "Umbral de ocupación de disco", $"{ajustes.UmbralDisco} %");
        Dato(sb, "Umbral de temperatura", $"{ajustes.UmbralTemp} °C");
        Dato(sb, "Intervalo de muestreo", ajustes.Intervalo);
        Dato(sb, "Retención del historial", $"{ajustes.RetencionDias} días");
        // Only whether the update channel is non-empty is reported; the channel string itself is
        // not written.
        Dato(sb, "Canal de actualizaciones", ajustes.CanalActualizaciones.Length > 0 ? "configurado" : "desactivado");
        // The notification line shows only whether it is on and the chosen minimum severity.
        Dato(sb, "Avisos fuera del equipo", ajustes.AvisosActivos
            ? "activos, a partir de gravedad «" + ajustes.AvisoGravedad + "»"
            : "desactivados");
        sb.Append("</table>\n");
        sb.Append("<p class=\"nota\">Este informe no incluye ninguna credencial: ni la dirección del webhook de avisos, ni la contraseña del correo, ni la dirección del panel local con su token. Los campos que se vuelcan están escritos uno a uno en el código que genera el informe.</p>\n");
        sb.Append("</section>\n");
    }

    private static void Pie(StringBuilder sb, Snapshot s)
    {
        sb.Append("<footer>\n");
        // Shows the same version, machine and time as the header, so a printed last page can still
        // be identified on its own.
        sb.Append("<p>Generado por Vigía ").Append(H(ServicioActualizacion.VersionActual))
          .Append(" en ").Append(H(s.Maquina.Nombre)).Append(" el ").Append(H(s.Marca.ToString("g", Es))).Append(". ")
          .Append("Todo lo que hay aquí se midió en ese equipo; Vigía no consulta servicios externos para armar el informe.</p>\n");
        sb.Append("<p>Este fichero es autocontenido: se puede abrir sin conexión y guardarse como PDF desde el propio navegador (Imprimir → Guardar como PDF).</p>\n");
        sb.Append("</footer>\n</body>\n</html>\n");
    }

    // ---------------------------------------------------------------
    // Piezas
    // ---------------------------------------------------------------

    /// <summary>
    /// La curva del historial: un SVG de viewBox fijo, así que se escala solo con la página.
    /// El trazo grueso es el promedio y el fino, detrás, el pico; el techo es fijo para CPU,
    /// memoria y disco y se ajusta al pico en red.
    /// </summary>
    private static void Curva(StringBuilder sb, string titulo, IReadOnlyList<HistoryPoint> puntos,
        Func<HistoryPoint, double> medio, Func<HistoryPoint, double> pico, double techoFijo, string unidad, string formato)
    {
        // The header shows the highest value of the peak series and the plain mean of the average
        // series, with every minute weighted equally.
        var max = puntos.Max(pico);
        // A fixed ceiling wins when it is positive. Otherwise the peak is used, with a floor of
        // 0.1: a network peak of 0.04 MB/s gets a ceiling of 0.1, and a peak of 2.5 gets 2.5. The
        // floor keeps the divisor in Puntos above zero when the line was idle.
        var techo = techoFijo > 0 ? techoFijo : Math.Max(max, 0.1);
        var promedio = puntos.Average(medio);

        sb.Append("<div class=\"curva\">\n");
        sb.Append("<div class=\"curva__cab\"><b>").Append(H(titulo)).Append("</b>")
          .Append("<span class=\"tenue\">promedio ").Append(promedio.ToString(formato, Es)).Append(' ').Append(H(unidad))
          .Append(" · pico ").Append(max.ToString(formato, Es)).Append(' ').Append(H(unidad)).Append("</span></div>\n");
        // The viewBox is fixed at 880 by 96 and preserveAspectRatio is none, so the drawing
        // stretches to whatever width the page gives it.
        sb.Append("<svg viewBox=\"0 0 ").Append(AnchoCurva).Append(' ').Append(AltoCurva).Append("\" preserveAspectRatio=\"none\" role=\"img\" aria-label=\"")
          .Append(H(titulo)).Append("\">\n");
        sb.Append("<rect x=\"0\" y=\"0\" width=\"").Append(AnchoCurva).Append("\" height=\"").Append(AltoCurva).Append("\" fill=\"#f4f5f7\" />\n");
        // The thin peak line is drawn before the thick average line, so the average sits on top
        // where they cross.
        sb.Append("<polyline fill=\"none\" stroke=\"#c8ccd4\" stroke-width=\"1\" points=\"").Append(Puntos(puntos, pico, techo)).Append("\" />\n");
        sb.Append("<polyline fill=\"none\" stroke=\"#2f6feb\" stroke-width=\"2\" points=\"").Append(Puntos(puntos, medio, techo)).Append("\" />\n");
        sb.Append("</svg>\n");
        // The footer shows only the times of the first and last point. The full dates are in the
        // note above the curves.
        sb.Append("<div class=\"curva__pie\"><span>").Append(H(puntos[0].Marca.ToString("HH:mm", Es))).Append("</span>")
          .Append("<span>").Append(H(puntos[^1].Marca.ToString("HH:mm", Es))).Append("</span></div>\n");
        sb.Append("</div>\n");
    }

    private static string Puntos(IReadOnlyList<HistoryPoint> puntos, Func<HistoryPoint, double> valor, double techo)
    {
        var sb = new StringBuilder(puntos.Count * 14);
        for (var i = 0; i < puntos.Count; i++)
        {
            // Spreads the points evenly from 0 to 880. With 72 points, point 36 lands at 880·36/71
            // ≈ 446.2.
            var x = puntos.Count == 1 ? 0 : (double)AnchoCurva * i / (puntos.Count - 1);
            // Del 94 al 2 en vez de del 96 al 0: asi el pico mas alto no toca el borde de
            // arriba y el trazo no queda partido por el recorte de la imagen.
            var y = 94 - 92 * Math.Clamp(valor(puntos[i]) / techo, 0, 1);
            if (i > 0) sb.Append(' ');
            // Uses the invariant culture because es-ES would print decimal commas, and commas
            // already separate x from y in the SVG points list.
            sb.Append(x.ToString("0.#", CultureInfo.InvariantCulture)).Append(',').Append(y.ToString("0.#", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static void Dato(StringBuilder sb, string rotulo, string valor)
    {
        // Escapes both the label and the value, so callers pass plain text and must not build
        // markup for this cell.
        sb.Append("<tr><th>").Append(H(rotulo)).Append("</th><td>").Append(H(valor)).Append("</td></tr>\n");
    }

    /// <summary>Una gravedad escrita en castellano, con el color de la escala estándar.</summary>
    private static string Chip(string texto)
    {
        // Accepts the feminine forms from the audit and the masculine forms from Riesgo. Anything
        // else, including "Baja" or an empty string, gets the low style.
        var clase = texto switch
        {
            "Crítica" => "c-critica",
            "Alta"    => "c-alta",
            "Alto"    => "c-alta",
            "Media"   => "c-media",
            "Medio"   => "c-media",
            _         => "c-baja",
        };
        return $"<span class=\"chip {clase}\">{H(texto)}</span>";
    }

    private static string Barra(double pct)
    {
        // Only the bar width is rounded and clamped to 0–100; the text beside it shows the real
        // value. For 104.3 the bar is full and the text reads "104 %".
        var v = (int)Math.Clamp(Math.Round(pct), 0, 100);
        return $"<span class=\"barra\"><i style=\"width:{v}%\"></i></span> {H(pct.ToString("0", Es))} %";
    }

    /// <summary>
    /// Any severity without its own case falls back to the grey low-severity border.
    /// </summary>
    private static string ClaseGravedad(Gravedad g) => g switch
    {
        Gravedad.Critica => "h-critica",
        Gravedad.Alta    => "h-alta",
        Gravedad.Media   => "h-media",
        _                => "h-baja",
    };

    /// <summary>
    /// «alto | medio | bajo» es como viaja el riesgo por dentro; aquí se escribe con
    /// mayúscula para el distintivo. Va aparte de <see cref="Chip"/> porque viene en minúsculas
    /// desde <see cref="PortSample.Riesgo"/>, no es la gravedad de la auditoria.
    /// </summary>
    private static string Riesgo(string riesgo) => riesgo switch
    {
        "alto"  => "Alto",
        "medio" => "Medio",
        _       => "Bajo",
    };

    /// <summary>
    /// Explicación en castellano de cada tipo de referencia conocida, y de los CWE, en lugar de
    /// soltar el identificador a secas.
    /// </summary>
    private static string ExplicarReferencia(string referencia)
    {
        // The dictionary is checked first, case-insensitively. A known CWE gets its Spanish
        // description, and any other CWE- or CVE- prefix gets only a generic explanation.
        if (Codigos.TryGetValue(referencia, out var nombre))
            return referencia + " — " + nombre + ". Es un código del catálogo público CWE, que clasifica tipos de fallo de seguridad.";
        if (referencia.StartsWith("CWE-", StringComparison.OrdinalIgnoreCase))
            return referencia + " — código del catálogo público CWE, que clasifica tipos de fallo de seguridad.";
        if (referencia.StartsWith("CVE-", StringComparison.OrdinalIgnoreCase))
            return referencia + " — identificador público de una vulnerabilidad concreta ya publicada, del catálogo CVE.";
        // References that match neither list nor prefix are returned unchanged.
        return referencia;
    }

    /// <summary>
    /// The keys use an OrdinalIgnoreCase comparer, so "cwe-319" finds the same entry as "CWE-319".
    /// </summary>
    private static readonly Dictionary<string, string> Codigos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CWE-215"]  = "información sensible que queda a la vista en datos de depuración",
        ["CWE-250"]  = "algo corre con más privilegios de los que necesita",
        ["CWE-256"]  = "contraseñas guardadas sin proteger",
        ["CWE-290"]  = "suplantación: el equipo se cree quién dice ser el otro extremo",
        ["CWE-296"]  = "no se comprueba de quién viene el certificado",
        ["CWE-300"]  = "el canal permite que alguien se meta en medio de la conversación",
        ["CWE-306"]  = "una función importante no pide autenticación",
        ["CWE-319"]  = "información sensible que viaja sin cifrar",
        ["CWE-350"]  = "se confía en el nombre que devuelve la resolución inversa de DNS",
        ["CWE-427"]  = "una ruta de búsqueda que otro puede controlar",
        ["CWE-428"]  = "una ruta con espacios y sin comillas, que Windows puede resolver mal",
        ["CWE-522"]  = "credenciales guardadas sin la protección suficiente",
        ["CWE-668"]  = "un recurso queda al alcance de quien no debería alcanzarlo",
        ["CWE-693"]  = "falta una protección que debería estar puesta",
        ["CWE-732"]  = "permisos demasiado abiertos sobre algo importante",
        ["CWE-1188"] = "el valor de fábrica es inseguro",
    };

    private static string Hace(TimeSpan t)
    {
        // A negative span, such as a start time after the snapshot, is treated as zero and reads
        // "menos de un minuto".
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Each branch cuts the span down to its two largest whole units: 26 h 10 min reads "1 d 2
        // h" and 90 seconds reads "1 min".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} d {t.Hours} h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} min";
        return "menos de un minuto";
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities added by the later replacements are not
    /// escaped a second time. Null becomes an empty string.
    /// </summary>
    private static string H(string? texto) => (texto ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static string Sanear(string nombre)
    {
        var sb = new StringBuilder(nombre.Length);
        foreach (var c in nombre) sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        return sb.ToString();
    }
}
