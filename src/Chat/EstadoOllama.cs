using System.Net.Http;
using System.Text.Json;

namespace Vigia.Agent.Chat;

/// <summary>
/// Outcomes of the quick probe; SinModelos means Ollama is installed but has no models, and
/// only Listo means it is ready to chat.
/// </summary>
public enum EstadoOllama { NoInstalado, SinModelos, Listo, Error, UrlInvalida, NoResponde, ModeloNoExiste }

/// <summary>Resultado del sondeo rápido: si Ollama está instalado y con modelos.</summary>
public sealed record SondeoOllama(EstadoOllama Estado, string Mensaje,
    string? Version, IReadOnlyList<ModeloOllama> Modelos);

/// <summary>
/// Rol is a plain string, so nothing here limits which role values are accepted.
/// </summary>
public sealed record MensajeChat(string Rol, string Texto);

/// <summary>Opciones de la conversación: modelo, contexto y cuánto tiempo mantener el modelo en RAM.</summary>
public sealed record OpcionesChat(string Modelo, int Contexto, double Temperatura, string MantenerVivo = "5m");

/// <summary>
/// Un trozo del streaming de /api/chat. Cuando llega con Final=true, los Tokens* y Segundos
/// traen el cómputo del paso.
/// </summary>
public sealed record TrozoChat(string Texto, bool Final = false, int TokensEntrada = 0,
    int TokensSalida = 0, double Segundos = 0);
