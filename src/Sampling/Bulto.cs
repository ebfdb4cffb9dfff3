namespace Vigia.Agent.Sampling;

/// <summary>
/// Carpeta de una raíz con su tamaño, para el inventario de carga útil (las «carpetas
/// pasmadas»: ISOs, backups, instaladores y trastos olvidados de un disco al 98 %).
/// </summary>
/// <param name="Ruta">Ruta completa de la carpeta.</param>
/// <param name="Nombre">Últimas dos partes de la ruta, para pintarlo sin volver a cortar.</param>
/// <param name="Bytes">Tamaño total recorrido, bytes.</param>
/// <param name="Clase">«Archivos» / «Caché» / «Caché de desarrollo»: solo cambia el tono con
/// el que se presenta. Los archivos son propiedad del usuario y en caché no se toca nada.</param>
/// <param name="Nota">Frase de un renglón que explica qué es, cuando de verdad aclara algo.</param>
public sealed record Bulto(string Ruta, string Nombre, long Bytes, string Clase, string Nota)
{
    /// <summary>
    /// This is recomputed from Bytes on every read, so it always matches the stored size.
    /// </summary>
    public string Tamano => Legible.Humano(Bytes);
}
