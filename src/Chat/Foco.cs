namespace Vigia.Agent.Chat;

/// <summary>La parte del equipo sobre la que se pregunta; Vistazo es el resumen general.</summary>
public enum Foco { Vistazo, Procesos, Puertos, Red, Seguridad, Docker, Disco }

/// <summary>Si un modelo cabe en la memoria de vídeo de esta tarjeta.</summary>
public enum Encaje { Desconocido, Cabe, Justo, NoCabe }
