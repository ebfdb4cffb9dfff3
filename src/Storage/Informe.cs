using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Storage;

/// <summary>
/// Informe de solo lectura de lo que Vigía está viendo ahora mismo, en un CSV que Excel abre sin más
/// advertencias. Es la foto que una revisión ya hecha adjunta a un caso, no una auditoría.
///
/// CSV y no PDF: PDF obliga a embeber una biblioteca más para algo que es texto tabulado, y añade dependencias
/// que luego hay que mantener. El criterio en este programa es no meter nada que no aporte.
///
/// El fichero lleva la marca de tiempo en el nombre y el equipo entre los valores: que el hoja de cálculo se
/// pueda conciliar contra el directorio sin depender de cómo se llame el fichero.
///
/// BOM en UTF-8: sin él Excel lee los acentos como mojibake.
/// </summary>
public static class Informe
{
    /// <summary>
    /// A fixed es-ES culture makes every number use a decimal comma, so "12,5" can never be
    /// confused with the ';' field separator, whatever the host's regional settings are.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// El nombre sugerido: fija y datable, para no pisar un informe anterior ni depender del que se le ocurra al usuario.
    /// </summary>
    public static string NombreSugerido(Snapshot s) =>
        $"vigia-{s.Maquina.Nombre}-{s.Marca:yyyyMMdd-HHmm}.csv";

    /// <summary>
    /// El informe armado en memoria. Se genera aparte del guardado a propósito: asi el contenido se puede
    /// comprobar sin tocar el disco, y el guardado es un mero write-out sin nada que comprobar.
    /// El BOM va delante porque toda esta gente abre el fichero en Excel.
    /// </summary>
    public static byte[] Generar(Snapshot s)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"Vigía - informe de {s.Maquina.Nombre};{s.Marca.ToString("g", Es)}");
        sb.AppendLine($"Sistema;{s.Maquina.SistemaOperativo}");
        sb.AppendLine($"CPU;{Campo(s.Maquina.CpuModelo)};{s.Cpu.Uso.ToString("0.0", Es)} %");
        sb.AppendLine($"Memoria;{s.Memoria.UsoPct.ToString("0.0", Es)} %;{s.Memoria.TotalGb.ToString("0.0", Es)} GB totales");
        sb.AppendLine();

        sb.AppendLine("PROCESOS");
        sb.AppendLine("Aplicacion;Ejecutable;PID;PID padre;Usuario;CPU %;Memoria MB;Disco MB/s");
        // Processes are sorted by CPU so the heaviest ones come first. Ports, disks and alerts
        // keep the order the snapshot gives them.
        foreach (var p in s.Procesos.OrderByDescending(p => p.CpuPct))
            sb.AppendLine($"{Campo(p.App)};{Campo(p.Exe)};{p.Pid};{p.PidPadre};{Campo(p.Usuario)};" +
                          $"{p.CpuPct.ToString("0.0", Es)};{p.MemoriaMb.ToString("0", Es)};{p.DiscoMbs.ToString("0.00", Es)}");
        sb.AppendLine();

        sb.AppendLine("PUERTOS");
        sb.AppendLine("Puerto;Protocolo;Estado;Servicio;Aplicacion;PID;Direccion local;Destino remoto;Riesgo;Motivo");
        foreach (var p in s.Puertos)
            sb.AppendLine($"{p.Puerto};{p.Protocolo};{Campo(p.Estado)};{Campo(p.Servicio ?? "")};{Campo(p.App)};{p.Pid};" +
                          $"{Campo(p.DireccionLocal)};{Campo(p.DestinoRemoto)};{p.Riesgo};{Campo(p.RiesgoMotivo)}");
        sb.AppendLine();

        sb.AppendLine("DISCOS");
        sb.AppendLine("Unidad;Etiqueta;Usado GB;Total GB;E/S MB/s");
        foreach (var d in s.Discos)
            sb.AppendLine($"{d.Letra};{Campo(d.Etiqueta)};{d.UsadoGb.ToString("0.0", Es)};{d.TotalGb.ToString("0.0", Es)};" +
                          $"{d.IoMbs.ToString("0.00", Es)}");
        sb.AppendLine();

        sb.AppendLine("ALERTAS");
        sb.AppendLine("Severidad;Titulo;Detalle;Desde");
        foreach (var a in s.Alertas)
            sb.AppendLine($"{a.Severidad};{Campo(a.Titulo)};{Campo(a.Detalle)};{a.Desde.ToString("g", Es)}");

        // The preamble has to be written first, ahead of the body. Encoding.UTF8.GetBytes never
        // emits it, so it is joined on by hand: 3 bytes, then the body.
        var bom = Encoding.UTF8.GetPreamble();
        var cuerpo = Encoding.UTF8.GetBytes(sb.ToString());
        var total = new byte[bom.Length + cuerpo.Length];
        bom.CopyTo(total, 0);
        cuerpo.CopyTo(total, bom.Length);
        return total;
    }

    /// <summary>
    /// Genera el informe en Descargas. Null si no hay captura todavía o si no se pudo escribir: la llamada vive en
    /// el hub, y una excepción sin atrapar ahí se llevaría por delante la conexión de ese cliente.
    /// </summary>
    public static string? Exportar(Collector collector)
    {
        var s = collector.Latest;
        if (s is null) return null;

        try
        {
            // The file name has minute precision, so two exports in the same minute overwrite each
            // other.
            var ruta = Path.Combine(CarpetaDeDescargas(), NombreSugerido(s));
            File.WriteAllBytes(ruta, Generar(s));
            return ruta;
        }
        catch
        {
            return null;
        }
    }

    internal static string CarpetaDeDescargas()
    {
        var descargas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // If Downloads does not exist, the file goes to the desktop, without checking that the
        // desktop exists either.
        return Directory.Exists(descargas) ? descargas : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    // Un ';' dentro de un campo descolocaría toda la fila al abrir en Excel; lo sustituimos por ',' y fuera.
    // Un campo que empieza por '=', '+', '-', '@' o tabulador Excel lo leería como fórmula; se antepone un
    // apóstrofo para que quede como texto.
    private static string Campo(string valor)
    {
        // Replacing line breaks with spaces keeps each record on one physical line, so a
        // multi-line detail cannot split a row in two. Quotes are left as they are, since no field
        // is ever wrapped in quotes.
        var texto = valor.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ');
        // An empty string is returned unchanged, because the length check runs before texto[0] is
        // read. For example, "-5" becomes "'-5", while "a-5" is left as it is.
        return texto.Length > 0 && "=+-@\t".IndexOf(texto[0]) >= 0 ? "'" + texto : texto;
    }
}
