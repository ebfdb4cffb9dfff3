namespace Vigia.Agent.Storage;

public enum Metrica { Cpu, Memoria, Disco, Red }

/// <summary>Un punto de la gráfica: el promedio del intervalo y su pico (Red en MB/s, el resto en %).</summary>
public sealed record HistoryPoint(
    DateTimeOffset Marca, double Cpu, double Ram, double RedMbs, double DiscoPct,
    double CpuMax, double RamMax, double RedMax);

/// <summary>Lo normal a una hora del día: mediana y p90 de los días pasados, y la media de hoy.</summary>
public sealed record PuntoPerfil(int Hora, double P50, double P90, double Maximo, int Dias, double? Hoy, int Muestras);
