namespace Vigia.Agent.Actualizacion;

public enum EstadoCanal { Ok, NoDisponible, SinConfigurar, AlDia, Disponible, Descargando, Instalando, Error }
