using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vigia.Agent.Actualizacion;

/// <summary>
/// Representa el manifiesto firmado de una version publicada por Vigia.
/// Los campos pertenecen al contrato del protocolo.
/// </summary>
/// <param name="Esquema">
/// Numero de esquema. El agente ignora los manifiestos con un esquema que no puede interpretar.
/// </param>
/// <param name="Version">
/// Version en formato de tres numeros separados por puntos, p. ej. "1.24.0". Sin prefijo ni sufijo.
/// </param>
/// <param name="Publicado">Instante en que se publica la version.</param>
/// <param name="Url">
/// Ubicacion del paquete SETUP publico, escrita como opaca y sin asumir
/// un origen fijo. Punto unico de indirection cuando ese paquete cambie de sitio.
/// </param>
/// <param name="TamanoBytes">Tamano en bytes del paquete SETUP.</param>
/// <param name="Sha256">
/// Huella SHA‑256 del paquete SETUP en minusculas y 64 caracteres hexadecimales.
/// </param>
/// <param name="Notas">
/// Lista de cambios dirigida a la pantalla, sin HTML. Puede venir vacia —
/// el agente muestra su pantalla con un mensaje generico.
/// </param>
public sealed record Manifiesto(
    int Esquema,
    string Version,
    DateTimeOffset Publicado,
    string Url,
    long TamanoBytes,
    string Sha256,
    IReadOnlyList<string> Notas);

/// <summary>
/// Envoltura que contiene el manifiesto serializado como texto y la firma sobre esos
/// mismos octetos. Asi la firma viaja sobre los octetos exactos que el agente
/// deserializa: los formatos JSON viajan serializados.
/// </summary>
/// <param name="Contenido">
/// Manifiesto serializado como texto UTF‑8. El canal lo transporta como una cadena
/// y la firma cubre esos mismos octetos.
/// </param>
/// <param name="Firma">Firma Ed25519 del contenido codificada en Base64.</param>
public sealed record Sobre(
    [property: JsonPropertyName("manifiesto")] string Contenido,
    [property: JsonPropertyName("firma")] string Firma);
