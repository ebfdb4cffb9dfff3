using System.IO;
using System.Text;

namespace Vigia.Agent.Router;

/// <summary>Error al hablar con el router por su API.</summary>
public sealed class RouterExcepcion : Exception
{
    public RouterExcepcion(string mensaje) : base(mensaje) { }

    /// <summary>True si el router responde que no conoce el comando.</summary>
    public bool ComandoInexistente { get; init; }
}

/// <summary>
/// Lo mínimo del protocolo API binario de MikroTik: palabras con prefijo de longitud en
/// formato variable y una frase terminada en cero.
///
/// Referencia: https://help.mikrotik.com/docs/spaces/ROS/pages/47579162
/// </summary>
internal static class Protocolo
{
    // UTF-8 sin BOM.
    internal static readonly Encoding Texto = new UTF8Encoding(false);

    /// <summary>
    /// Ceiling on a single word; anything larger is rejected before allocating the buffer in
    /// LeerPalabraAsync.
    /// </summary>
    private const long LongitudMaxima = 0x00800000; // 8 MiB, tope propio para evitar un OOM por cabecera corrupta

    /// <summary>La codificación de longitud del protocolo API: 1, 2, 3, 4 o 5 bytes según el valor.</summary>
    internal static byte[] CodificarLongitud(int longitud)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(longitud);

        // Each range uses the high bits of the first byte as a marker: 0xxxxxxx, 10, 110, 1110 and
        // 0xF0 for five bytes.
        if (longitud < 0x80)
            return [(byte)longitud];
        if (longitud < 0x4000)
        {
            // Example: 200 | 0x8000 = 0x80C8, sent as 0x80 0xC8.
            int v = longitud | 0x8000;
            return [(byte)(v >> 8), (byte)v];
        }
        if (longitud < 0x200000)
        {
            int v = longitud | 0xC00000;
            return [(byte)(v >> 16), (byte)(v >> 8), (byte)v];
        }
        if (longitud < 0x10000000)
        {
            // It is done in long because 0xE0000000 does not fit in a signed int.
            long v = longitud | 0xE0000000L;
            return [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        }
        // From 0x10000000 up, a fixed 0xF0 byte and then the four bytes of the value.
        return [0xF0, (byte)(longitud >> 24), (byte)(longitud >> 16), (byte)(longitud >> 8), (byte)longitud];
    }

    /// <summary>
    /// Escribe una frase (lista de palabras) terminada con la palabra nula de cierre, que es
    /// lo que el router usa para saber que no va a llegar nada más.
    /// </summary>
    internal static async Task EscribirFraseAsync(Stream destino, IReadOnlyList<string> palabras, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        foreach (string palabra in palabras)
        {
            byte[] bytes = Texto.GetBytes(palabra);
            byte[] cabecera = CodificarLongitud(bytes.Length);
            buffer.Write(cabecera, 0, cabecera.Length);
            buffer.Write(bytes, 0, bytes.Length);
        }
        // The zero byte is the empty word that ends the phrase; without it the router waits
        // indefinitely.
        buffer.WriteByte(0);
        // The whole phrase is built in memory and sent in a single write, so header and data are
        // never split across separate writes.
        await destino.WriteAsync(buffer.ToArray(), token);
        await destino.FlushAsync(token);
    }

    private static async Task<long> LeerLongitudAsync(Stream origen, CancellationToken token)
    {
        var cabecera = new byte[4];
        await LeerExactoAsync(origen, cabecera, 1, token);
        int primero = cabecera[0];

        int extra;
        long valor;
        // The marker in the high bits gives how many bytes follow, and the remaining low bits of
        // the first byte are the start of the value; with 0xF0 the first byte carries no value
        // bits.
        if ((primero & 0x80) == 0)      { extra = 0; valor = primero; }
        else if ((primero & 0xC0) == 0x80) { extra = 1; valor = primero & 0x3F; }
        else if ((primero & 0xE0) == 0xC0) { extra = 2; valor = primero & 0x1F; }
        else if ((primero & 0xF0) == 0xE0) { extra = 3; valor = primero & 0x0F; }
        else if ((primero & 0xF8) == 0xF0) { extra = 4; valor = 0; }
        else throw new RouterExcepcion("La respuesta del router no sigue el formato de la API de RouterOS.");

        await LeerExactoAsync(origen, cabecera, extra, token);
        // Example: 0x80 0xC8 gives extra=1, start value 0, then (0<<8)|0xC8 = 200.
        for (int i = 0; i < extra; i++) valor = (valor << 8) | cabecera[i];

        // This check also stops a corrupt header before the (int) cast in LeerPalabraAsync.
        if (valor < 0 || valor > LongitudMaxima)
            throw new RouterExcepcion("El router anunció una palabra de tamaño imposible; se corta la lectura.");
        return valor;
    }

    private static async Task<string?> LeerPalabraAsync(Stream origen, CancellationToken token)
    {
        long longitud = await LeerLongitudAsync(origen, token);
        // A length of 0 is the null word, so an empty word cannot be told apart from the end of
        // the phrase.
        if (longitud == 0) return null; // palabra nula: cierra la frase
        var datos = new byte[longitud];
        await LeerExactoAsync(origen, datos, (int)longitud, token);
        return Texto.GetString(datos);
    }

    /// <summary>Lee palabras hasta la palabra nula de cierre; devuelve la frase entera.</summary>
    internal static async Task<List<string>> LeerFraseAsync(Stream origen, CancellationToken token)
    {
        var palabras = new List<string>();
        // An empty list comes back when the first word is already the null one.
        while (await LeerPalabraAsync(origen, token) is { } palabra)
            palabras.Add(palabra);
        return palabras;
    }

    private static async Task LeerExactoAsync(Stream origen, byte[] destino, int cuantos, CancellationToken token)
    {
        int leidos = 0;
        while (leidos < cuantos)
        {
            int n = await origen.ReadAsync(destino.AsMemory(leidos, cuantos - leidos), token);
            // ReadAsync returning 0 means the other side closed; without this the loop would never
            // end.
            if (n <= 0) throw new RouterExcepcion("El router cerró la conexión a media respuesta.");
            leidos += n;
        }
    }
}
