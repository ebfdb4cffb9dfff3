namespace Vigia.Agent.Memoria;

/// <summary>Lo que el chat necesita de la memoria semántica: si está, cuánto recuerda, buscar y guardar.</summary>
public interface IMemoriaSemantica
{
    bool Disponible { get; }
    string Estado { get; }
    int Recuerdos { get; }
    Task<IReadOnlyList<Recuerdo>> BuscarAsync(string consulta, int cuantos, CancellationToken token);
    Task<int> IndexarAsync(IEnumerable<Apunte> apuntes, CancellationToken token = default);
}
