/*
 * Immutable records that bundle chat text, token counts and label-value pairs.
 */
namespace Vigia.Agent.Chat;

public sealed record Cifra(string Rotulo, string Valor);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record ContextoChat(
    string Texto, IReadOnlyList<Cifra> Cifras, int Tokens, int Presupuesto,
    IReadOnlyList<string> Recortes, string EstadoMemoria, int RecuerdosUsados);
