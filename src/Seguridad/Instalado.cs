/*
 * Holds one installed entry and prints it as Nombre plus Version.
 */
using Microsoft.Win32;

namespace Vigia.Agent.Seguridad;

public sealed record Instalado(string Nombre, string Version, string Editor, string Origen)
{
    /// <summary>
    /// An empty Version prints Nombre alone, with no trailing space.
    /// </summary>
    public override string ToString() => Version.Length > 0 ? $"{Nombre} {Version}" : Nombre;
}
