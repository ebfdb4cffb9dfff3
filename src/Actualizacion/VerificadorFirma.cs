using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Vigia.Agent.Actualizacion;

// Vigía se actualiza solo, así que solo acepta lo que viene firmado: cualquiera con
// un canal o con un espejo contestando bien podría meter un binario.
//
// El manifiesto se firma con una clave privada que no está en la máquina del cliente;
// aquí solo queda la pública, que es la única que verifica. No se trae ninguna CA ni
// ningún almacén de certificados.
//
// La firma se comprueba sobre los BYTES CRUDOS del campo `content` del sobre, ANTES de
// deserializar nada. Reserializar después del parseo cambiaría el orden de las claves,
// la cadena se quedaría distinta y la firma no cuadraría jamás.
public static class VerificadorFirma
{
    // Se compila dentro del ensamblado como recurso: no hay nada en disco que una
    // máquina comprometida pueda cambiar por la suya para que sus propias
    // actualizaciones pasen la verificación.
    private const string RecursoClave = "Vigia.Agent.Actualizacion.clave-publica.txt";

    // Cargada una sola vez. Si el ensamblado no lleva la clave, se queda en null y
    // `EsAutentico` responde que no: una compilación sin clave no se actualiza sola.
    private static readonly Lazy<ECDsa?> Clave = new(Cargar);

    /// <summary>
    /// Forces the one-time load; false means no update can ever be verified.
    /// </summary>
    public static bool HayClave => Clave.Value is not null;

    private static ECDsa? Cargar()
    {
        try
        {
            // The resource name must match the embedded file's namespace path exactly, or null is
            // returned and updates are disabled.
            using var recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream(RecursoClave);
            if (recurso is null) return null;

            using var lector = new StreamReader(recurso);
            var base64 = lector.ReadToEnd().Trim();
            if (base64.Length == 0) return null;

            var ecdsa = ECDsa.Create();
            // The key is expected as base64 DER SubjectPublicKeyInfo; any parse failure yields
            // null instead of throwing.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
            return ecdsa;
        }
        catch
        {
            return null;
        }
    }

    // `firmaBase64` es la que llega en el sobre: ECDSA sobre SHA-256 del contenido,
    // codificada en base64.
    public static bool EsAutentico(string manifiesto, string firmaBase64)
    {
        var ecdsa = Clave.Value;
        if (ecdsa is null) return false;
        // A missing signature is reported as unauthentic before any decoding is tried.
        if (string.IsNullOrWhiteSpace(firmaBase64)) return false;

        try
        {
            var firma = Convert.FromBase64String(firmaBase64);

            // UTF-8 sin BOM y sin tocar un solo byte.
            var datos = System.Text.Encoding.UTF8.GetBytes(manifiesto);

            return ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256);
        }
        catch
        {
            // Base64 malformado, firma de longitud rara... todo eso es "no verificada",
            // no una excepción que tumbe la comprobación.
            return false;
        }
    }

    // Huella corta para los mensajes: permite reconocer a qué clave corresponde la máquina
    // sin leer ni comparar Base64 de media pantalla.
    public static string HuellaClave()
    {
        var clave = Clave.Value;
        if (clave is null) return "sin clave";
        try
        {
            var der = clave.ExportSubjectPublicKeyInfo();
            // The fingerprint is the first 16 hex characters of the SHA-256 of the DER public key,
            // so 8 of its 32 bytes.
            return Convert.ToHexString(SHA256.HashData(der)).Substring(0, 16);
        }
        catch
        {
            return "sin clave";
        }
    }
}
