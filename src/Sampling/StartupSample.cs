/*
 * Immutable value record for one startup entry; all six fields are plain strings.
 */
namespace Vigia.Agent.Sampling;

public sealed record StartupSample(string Nombre, string Editor, string Impacto, string Estado, string Comando, string Origen);
