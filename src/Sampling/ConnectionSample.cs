/*
 * Immutable value record for one connection: app, process id, destination and state text.
 */
namespace Vigia.Agent.Sampling;

public sealed record ConnectionSample(string App, int Pid, string Destino, string Estado);
