/*
 * Holds a point in time with a WPF brush and a text label.
 */
using System;
using System.Windows.Media;

namespace Vigia.Agent.Interfaz.Piezas;

/// <summary>
/// Record equality compares all three values, each with its own Equals.
/// </summary>
public sealed record Marca(DateTimeOffset Cuando, Brush Color, string Texto);
