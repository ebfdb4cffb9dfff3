namespace Vigia.Agent.Router;

/// <summary>Estado de una interfaz con su velocidad media medida al consultar.</summary>
public sealed record InterfazRouter(
    string Nombre, string Tipo, bool Activa, bool Deshabilitada,
    string Direcciones, long RxBytes, long TxBytes,
    double? RxBps, double? TxBps, bool EsSalidaAInternet, string Comentario);
