namespace Vigia.Agent.Seguridad;

/// <summary>Lo más grave va primero: ordenar por el valor pone arriba lo crítico.</summary>
public enum Gravedad { Critica, Alta, Media, Baja }

/// <summary>Qué hace una corrección: tocar el registro o permisos, arreglar el PATH, abrir o copiar algo, o lanzar un asistente.</summary>
public enum TipoCorreccion { Registro, Permisos, Path, Abrir, Copiar, Asistente }

/// <summary>Por qué un catálogo descargado o incrustado no sirve.</summary>
public enum ProblemaContenido { Ninguno, NoSeInterpreta, EsquemaDesconocido }
