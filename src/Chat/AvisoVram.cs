/*
 * Immutable positional record that pairs an Encaje with a title, a detail text, and the needed,
 * total and free amounts.
 */
namespace Vigia.Agent.Chat;

public sealed record AvisoVram(
    Encaje Encaje, string Titulo, string Detalle,
    double NecesarioGb, double TotalGb, double LibreGb);
