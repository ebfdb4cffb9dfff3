/*
 * Immutable value record for one service: name, description, state, Inicio text, process id.
 */
namespace Vigia.Agent.Sampling;

public sealed record ServiceSample(string Nombre, string Descripcion, string Estado, string Inicio, int Pid);
