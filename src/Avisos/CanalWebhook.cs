using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Avisos;

/// <summary>
/// Reenvía el aviso a una URL configurada en la pestaña <b>Código</b>.
/// Independiente de las otras cuentas: un webhook caído no impide que el aviso
/// llegue por correo o por Telegram.
///
/// El cuerpo va adaptado al formato del canal porque cada uno exige uno distinto.
/// El formato lo elige quien configura; a falta de elección se intenta a partir
/// de la dirección (slack.com, office.com). En cualquier otro caso se manda el
/// JSON simple, que sirve a herramientas a medida y automatizaciones (n8n).
/// </summary>
public static class CanalWebhook
{
    // 15 s: como el resto de canales. Si un servicio tarda más, el aviso
    // llega tarde de todas formas y más vale soltar la conexión.
    public static readonly TimeSpan Plazo = TimeSpan.FromSeconds(15);

    /// <summary>Los valores que admite el ajuste, en el orden en que se ofrecen.</summary>
    public static readonly string[] Formatos = { "auto", "slack", "teams", "generico" };

    /// <summary>Lo que se ve en la cuenta guardada.</summary>
    public static string Etiqueta(string formato) => formato switch
    {
        "slack" => "Slack",
        "teams" => "Teams",
        "generico" => "JSON simple",
        _ => "Automático"
    };

    /// <summary>
    /// https vale para cualquier sitio; se acepta también http solo contra
    /// localhost, que es como se prueban estos flujos antes de publicarlos.
    /// </summary>
    public static bool UrlAceptable(string url) =>
        url.Length == 0 ||
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El formato a usar, que no tiene por qué ser el guardado: en automático
    /// se mira la dirección en cada envío, así se pueden cambiar los webhooks
    /// sin tocar la cuenta.
    /// </summary>
    public static string Resolver(string formato, string url)
    {
        // Any stored value other than the three explicit formats, including "auto" or an unknown
        // string, is treated as automatic and resolved from the address.
        if (formato is "slack" or "teams" or "generico") return formato;
        // An address that does not parse as absolute, including an empty one, falls back to plain
        // JSON rather than failing here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "generico";
        var host = u.Host.ToLowerInvariant();
        // This is a suffix match on the lower-cased host, so subdomains such as hooks.slack.com
        // resolve to Slack.
        if (host.EndsWith("slack.com", StringComparison.Ordinal)) return "slack";
        if (host.EndsWith("office.com", StringComparison.Ordinal) ||
            host.EndsWith("azure.com", StringComparison.Ordinal) ||
            host.EndsWith("azure-apihub.net", StringComparison.Ordinal) ||
            host.EndsWith("powerplatform.com", StringComparison.Ordinal)) return "teams";
        return "generico";
    }

    public static async Task<Resultado> EnviarAsync(
        HttpClient http, string url, string formato, Mensaje mensaje, CancellationToken token)
    {
        var elegido = Resolver(formato, url);
        // The blank check must run before UrlAceptable, which accepts an empty string; swapping
        // them would let an empty address reach PostAsync.
        if (string.IsNullOrWhiteSpace(url)) return new Resultado("Webhook", false, "no hay URL configurada.");
        if (!UrlAceptable(url)) return new Resultado("Webhook", false, "la URL tiene que ser https.");
        try
        {
            var cuerpo = Carga(elegido, url, mensaje);
            using var contenido = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
            // The linked source lets the 15 s deadline and the caller's token cancel the same
            // request while remaining distinguishable in the catch clauses below.
            using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
            plazo.CancelAfter(Plazo);
            using var respuesta = await http.PostAsync(url, contenido, plazo.Token);
            var codigo = (int)respuesta.StatusCode;
            if (respuesta.IsSuccessStatusCode) return new Resultado("Webhook", true, $"HTTP {codigo} · formato {Etiqueta(elegido)}.");
            // Slack y Teams devuelven texto con el motivo (“channel_not_found”,
            // “Unauthorized”, etiquetas sin permiso…): se trae un trozo para no
            // tener que adivinarlo desde fuera.
            var detalle = "";
            try
            {
                // Reading the error body shares the same deadline, so a slow body cannot extend
                // the send beyond Plazo.
                detalle = await respuesta.Content.ReadAsStringAsync(plazo.Token);
                // Example: a 500-character error body becomes its first 200 characters followed by
                // "…".
                if (detalle.Length > 200) detalle = detalle[..200] + "…";
            }
            catch { /* el cuerpo de la respuesta es opcional */ }
            return new Resultado("Webhook", false, $"HTTP {codigo} {respuesta.ReasonPhrase}" +
                                               (detalle.Length > 0 ? " · " + detalle : ""));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the deadline reaches this branch. If the caller's own token was cancelled, the
            // filter fails and the cancellation goes back to the caller.
            return new Resultado("Webhook", false, $"sin respuesta en {Plazo.TotalSeconds:0} s.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Every other failure, including an error while building the payload, becomes a failed
            // Resultado, so this method throws only the caller's own cancellation.
            return new Resultado("Webhook", false, e.GetType().Name + ": " + Raiz(e).Message);
        }
    }

    // TaskCanceledException y HttpRequestException traen detrás el motivo real
    // (DNS, conexión rehusada, certificado…): se muestra ese, no el envoltorio.
    private static Exception Raiz(Exception ex) => ex.InnerException ?? ex;

    /// <summary>
    /// Any format that is not slack or teams, including an unexpected value, produces the plain
    /// JSON body.
    /// </summary>
    private static JsonNode Carga(string formato, string url, Mensaje m) => formato switch
    {
        "slack" => Slack(m),
        "teams" => Teams(m, url),
        _ => Generico(m)
    };

    // Slack insiste en que solo cuenta `text`: el resto de campos se ignora,
    // así que no se intenta adornar.
    private static JsonNode Slack(Mensaje m) => new JsonObject
    {
        ["text"] = m.Titulo + "\n" + m.Cuerpo
    };

    /// <summary>
    /// El webhook heredado (Conectores de O365) pone en pie una tarjeta con
    /// entrada en canal; el de Power Automate recibe una tarjeta adaptativa
    /// envuelta en `message` que reenvía quien haya montado el flujo.
    /// </summary>
    private static JsonNode Teams(Mensaje m, string url)
    {
        // Only hosts ending in webhook.office.com get the legacy card. Other Teams-resolved hosts,
        // such as the Azure or Power Platform ones, get the adaptive card.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) &&
            u.Host.EndsWith("webhook.office.com", StringComparison.OrdinalIgnoreCase))
            return MessageCard(m);
        return TarjetaAdaptativa(m);
    }

    private static JsonNode MessageCard(Mensaje m) => new JsonObject
    {
        ["@type"] = "MessageCard",
        ["@context"] = "https://schema.org/extensions",
        ["themeColor"] = Color(m),
        ["summary"] = m.Titulo,
        ["title"] = m.Titulo,
        ["text"] = m.Cuerpo.Replace("\n", "\n\n") // las tarjetas no respetan saltos simples
    };

    private static JsonNode TarjetaAdaptativa(Mensaje m) => new JsonObject
    {
        ["type"] = "message",
        ["attachments"] = new JsonArray
        {
            new JsonObject
            {
                // The card travels as an attachment of a "message" object, the envelope the Power
                // Automate flow expects to forward.
                ["contentType"] = "application/vnd.microsoft.card.adaptive",
                ["content"] = new JsonObject
                {
                    ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                    ["type"] = "AdaptiveCard",
                    ["version"] = "1.4",
                    ["body"] = new JsonArray
                    {
                        new JsonObject { ["type"] = "TextBlock", ["text"] = m.Titulo, ["weight"] = "Bolder", ["size"] = "Medium", ["wrap"] = true },
                        new JsonObject { ["type"] = "TextBlock", ["text"] = m.Cuerpo, ["wrap"] = true }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Para herramientas a medida y flujos (n8n): campos planos y las alertas
    /// enteras, no solo su título, para que quien reciba pueda elegir qué hacer.
    /// </summary>
    private static JsonNode Generico(Mensaje m)
    {
        var alertas = new JsonArray();
        foreach (var a in m.Alertas)
            alertas.Add(new JsonObject
            {
                ["id"] = a.Id,
                ["severidad"] = a.Severidad,
                ["titulo"] = a.Titulo,
                ["detalle"] = a.Detalle,
                ["categoria"] = a.Categoria,
                ["desde"] = a.Desde.ToString("o")
            });
        // The evento field is "alerta" when Nace is true and "resuelta" otherwise. Timestamps use
        // the round-trip "o" format so receivers can parse them unambiguously.
        return new JsonObject
        {
            ["origen"] = "vigia",
            ["equipo"] = m.Equipo,
            ["evento"] = m.Nace ? "alerta" : "resuelta",
            ["severidad"] = m.Severidad,
            ["titulo"] = m.Titulo,
            ["text"] = m.Cuerpo,
            ["marca"] = m.Marca.ToString("o"),
            ["alertas"] = alertas
        };
    }

    /// <summary>
    /// A resolved alert always takes the green colour, whatever its severity. Severities other than
    /// "Crítica" and "Media" share the last colour.
    /// </summary>
    private static string Color(Mensaje m) => !m.Nace ? "2F8B57" : m.Severidad switch
    {
        "Crítica" => "C42B1C",
        "Media" => "9D6309",
        _ => "7C56E3"
    };
}
