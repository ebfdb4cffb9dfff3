/*
 * Immutable value record pairing an adapter and IP with the doubles BajadaMbs and SubidaMbs.
 */
namespace Vigia.Agent.Sampling;

public sealed record NetworkSample(string Adaptador, string Ip, double BajadaMbs, double SubidaMbs);
