using System.Security.Cryptography;
using System.Text;

namespace Vigia.Agent.Avisos;

/// <summary>
/// Protección de los secretos del Agente (como la contraseña SMTP). Se cifran con DPAPI
/// (<c>CurrentUser</c>) y se guardan en base64. Al leerlos se descifran en memoria. Si el
/// descifrado falla, se devuelve <c>null</c>.
/// </summary>
public static class Secreto
{
    /// <summary>
    /// Constant kept with the secrets so other code can show that a secret exists without revealing
    /// its text.
    /// </summary>
    public const string Marcador = "configurado";

    /// <summary>Cifra (Protect). Devuelve "" si no hay texto y <c>null</c> si el SO no pudo.</summary>
    public static string? Proteger(string? claro)
    {
        // Empty or null input yields an empty string rather than null, so null stays reserved for
        // an operating-system failure.
        if (string.IsNullOrEmpty(claro)) return "";
        try
        {
            // Only the same Windows user on this machine can undo this; the result is not portable
            // to another account or machine.
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(claro), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cifrado);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Invierte Proteger. Si el dato no es un base64 reconocible o el descifrado falla,
    /// devuelve <c>null</c>.</summary>
    public static string? Revelar(string? protegido)
    {
        // Blank or whitespace input is treated as "nothing stored" and returns null without
        // touching DPAPI.
        if (string.IsNullOrWhiteSpace(protegido)) return null;
        try
        {
            // A bad base64 string and a failed unprotect both fall into the catch and return null.
            var cifrado = Convert.FromBase64String(protegido);
            var claro = ProtectedData.Unprotect(cifrado, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(claro);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks presence only; it never tries to decrypt.
    /// </summary>
    public static bool Hay(string? protegido) => !string.IsNullOrWhiteSpace(protegido);
}
