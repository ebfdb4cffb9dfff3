using System.Net;
using System.Net.Mail;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Avisos;

/// <summary>
///  Envía un aviso por correo usando el servidor SMTP que configure el usuario.
///
///  Usa el SmtpClient que trae .NET: meter MailKit arrastraría una dependencia
///  solo para hablar con un servidor de correo.
///
///  Nada de OAuth: como mucho usuario y contraseña. El servidor tiene que
///  aceptar STARTTLS o texto plano.
/// </summary>
public static class CanalCorreo
{
    /// <summary>Lo bastante para negociar TLS con un servidor lento.</summary>
    public static readonly TimeSpan Plazo = TimeSpan.FromSeconds(25);

    /// <summary>Qué falta para poder enviar, o null si está todo.</summary>
    public static string? QueFalta(Settings s)
    {
        if (string.IsNullOrWhiteSpace(s.AvisoSmtpServidor)) return "falta el servidor SMTP.";
        if (s.AvisoSmtpPuerto is < 1 or > 65535) return "el puerto no es válido.";
        if (string.IsNullOrWhiteSpace(s.AvisoSmtpPara)) return "falta el destinatario.";
        return null;
    }

    public static async Task<Resultado> EnviarAsync(Settings s, Mensaje mensaje, CancellationToken token)
    {
        var falta = QueFalta(s);
        if (falta != null) return new Resultado("Correo", false, falta);

        // The sender falls back to the user name and then to the first recipient, so From always
        // has some address.
        var de = string.IsNullOrWhiteSpace(s.AvisoSmtpDe) ? s.AvisoSmtpUsuario : s.AvisoSmtpDe;
        if (string.IsNullOrWhiteSpace(de)) de = s.AvisoSmtpPara.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

        string? clave = null;
        // A stored password that cannot be decrypted stops the send here, rather than logging in
        // with an empty password.
        if (Secreto.Hay(s.AvisoSmtpClaveProtegida))
        {
            clave = Secreto.Revelar(s.AvisoSmtpClaveProtegida);
            if (clave == null)
                return new Resultado("Correo", false,
                    "la contraseña guardada no se puede descifrar con este usuario y equipo. " +
                    "Vuelve a escribirla.");
        }

        try
        {
            using var cliente = new SmtpClient(s.AvisoSmtpServidor.Trim(), s.AvisoSmtpPuerto)
            {
                EnableSsl = s.AvisoSmtpTls,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = (int)Plazo.TotalMilliseconds
            };

            // Without a user name no credentials are set and the server is reached anonymously.
            if (!string.IsNullOrWhiteSpace(s.AvisoSmtpUsuario))
            {
                cliente.UseDefaultCredentials = false;
                cliente.Credentials = new NetworkCredential(s.AvisoSmtpUsuario.Trim(), clave ?? "");
            }

            using var correo = new MailMessage
            {
                From = new MailAddress(de.Trim()),
                Subject = mensaje.Titulo,
                Body = mensaje.Cuerpo,
                IsBodyHtml = false
            };

            // La coma y el punto y coma sirven las dos de separador.
            foreach (var raw in s.AvisoSmtpPara.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var dest = raw.Trim();
                // A malformed address throws FormatException from MailAddress, which the general
                // catch turns into a failed Resultado.
                if (dest.Length > 0) correo.To.Add(new MailAddress(dest));
            }
            if (correo.To.Count == 0)
                return new Resultado("Correo", false, "el destinatario no es una dirección válida.");

            // The linked source adds the Plazo limit without losing the caller's cancellation.
            using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
            plazo.CancelAfter(Plazo);
            await cliente.SendMailAsync(correo, plazo.Token);
            return new Resultado("Correo", true, $"enviado a {correo.To.Count} destinatario(s) por {s.AvisoSmtpServidor}.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new Resultado("Correo", false, Pista(s, $"sin respuesta en {Plazo.TotalSeconds:0} s."));
        }
        catch (SmtpException ex)
        {
            return new Resultado("Correo", false, Pista(s, $"{ex.StatusCode}: {ex.Message}"));
        }
        // The caller's own cancellation goes back to the caller.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Resultado("Correo", false, Pista(s, ex.GetType().Name + ": " + ex.Message));
        }
    }

    /// <summary>
    /// Adds a hint only for port 465; every other error is returned unchanged.
    /// </summary>
    private static string Pista(Settings s, string detalle)
    {
        // SmtpClient solo habla STARTTLS: contra el 465 falla sin decir por qué.
        if (s.AvisoSmtpPuerto == 465)
            return detalle + " El puerto 465 usa TLS implícito, que este cliente no admite: prueba con el 587.";
        return detalle;
    }
}
