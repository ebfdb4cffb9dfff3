using System.Collections.ObjectModel;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modelo;

/// <summary>
/// Procesos agrupados en árbol: cada padre puede plegarse (◀▶) con sus hijos.
/// </summary>
public sealed class ArbolProcesos
{
    /// <summary>Filas vivas, por PID.</summary>
    private readonly Dictionary<int, FilaProceso> _porPid = new();

    /// <summary>Padres plegados. El resto se expande por defecto.</summary>
    private readonly HashSet<int> _cerrados = new();

    private string _filtro = "";
    private bool _agrupar;
    private bool _porRama;

    private string _orden = "cpu";
    private bool _descendente = true;

    /// <summary>La vista que consume el repetidor: siempre en vivo, nunca se sustituye.</summary>
    public ObservableCollection<FilaProceso> Filas { get; } = new();

    /// <summary>Procesos del sistema (independiente del filtro).</summary>
    public int Total { get; private set; }

    /// <summary>Filas pintadas, tras el filtro.</summary>
    public int Visibles => Filas.Count;

    public string Filtro
    {
        get => _filtro;
        // The filter is kept trimmed and in lower case; an empty filter matches every row.
        set { _filtro = value.Trim().ToLowerInvariant(); Reconstruir(); }
    }

    /// <summary>Activa la vista en árbol, pero jamás con filtro: ahí manda la lista plana.</summary>
    public bool Agrupar
    {
        get => _agrupar;
        set { _agrupar = value; Reconstruir(); }
    }

    /// <summary>Cabecera pulsada: la misma columna alterna entre ascendente y descendente.</summary>
    public void Ordenar(string columna)
    {
        if (_orden == columna) _descendente = !_descendente;
        else { _orden = columna; _descendente = columna is not ("app" or "usuario"); }
        Reconstruir();
    }

    /// <summary>Columna activa, para pintar la flecha de la cabecera.</summary>
    public string OrdenActual => _orden;

    public bool Descendente => _descendente;

    /// <summary>Pliega o despliega un padre.</summary>
    public void Alternar(FilaProceso fila)
    {
        if (!fila.TieneHijos) return;
        // Remove fails only when the PID was not collapsed, so this toggles membership in one
        // lookup.
        if (!_cerrados.Remove(fila.Pid)) _cerrados.Add(fila.Pid);
        fila.Expandido = !_cerrados.Contains(fila.Pid);
        Reconstruir();
    }

    /// <summary>
    /// Incorpora una tanda del recolector sobre las filas vivas: cada PID
    /// conserva su fila entre tandas, y lo que se ha cerrado desaparece del panel.
    /// </summary>
    public void Absorber(IReadOnlyList<ProcessSample> procesos)
    {
        Total = procesos.Count;
        var vivos = new HashSet<int>(procesos.Count);
        bool cambio = false;

        foreach (var p in procesos)
        {
            vivos.Add(p.Pid);
            if (_porPid.TryGetValue(p.Pid, out var fila))
            {
                fila.Actualizar(p);
            }
            else
            {
                _porPid[p.Pid] = new FilaProceso(p);
                cambio = true;
            }
        }

        foreach (var pid in _porPid.Keys.Where(k => !vivos.Contains(k)).ToList())
        {
            _porPid.Remove(pid);
            // A PID that has exited is dropped from the collapsed set too, so a later process that
            // reuses it starts expanded.
            _cerrados.Remove(pid);
            cambio = true;
        }

        // Las métricas solo alteran el orden cuando la tabla es por rendimiento:
        // así el resto de tandas refresca los números sin reordenar la pantalla.
        if (cambio || _orden is "cpu" or "memoria" or "disco") Reconstruir();
    }

    private void Reconstruir()
    {
        var filas = _porPid.Values.Where(Coincide).ToList();
        // Any non-empty filter forces the flat list, even with grouping on, since matching rows
        // may have no matching parents.
        var salida = _agrupar && _filtro.Length == 0 ? ConstruirArbol(filas) : ConstruirPlano(filas);
        Sincronizar(salida);
    }

    private bool Coincide(FilaProceso f) =>
        _filtro.Length == 0
        || f.App.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
        || f.Exe.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
        || f.Usuario.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
        || f.Pid.ToString().Contains(_filtro);

    /// <summary>Lista plana: la tabla de siempre, ordenable por cualquier columna.</summary>
    private List<FilaProceso> ConstruirPlano(List<FilaProceso> filas)
    {
        foreach (var f in filas)
        {
            // The flat view clears any tree state left from a previous grouped build.
            f.Profundidad = 0;
            f.TieneHijos = false;
            f.Descendientes = 0;
        }
        return Ordenados(filas).ToList();
    }

    /// <summary>
    /// Árbol por relación padre→PID. Las filas de un mismo padre siguen el orden
    /// de columna activo; cada padre conserva sus descendientes de forma estable.
    /// </summary>
    private List<FilaProceso> ConstruirArbol(List<FilaProceso> filas)
    {
        var presentes = filas.ToDictionary(f => f.Pid);
        var padreDe = ResolverPadres(filas, presentes);

        var hijos = new Dictionary<int, List<FilaProceso>>();
        foreach (var f in filas)
        {
            var padre = padreDe[f.Pid];
            if (!hijos.TryGetValue(padre, out var lista)) hijos[padre] = lista = new();
            lista.Add(f);
        }

        foreach (var f in filas)
        {
            f.TieneHijos = hijos.ContainsKey(f.Pid);
            f.Expandido = !_cerrados.Contains(f.Pid);
            // The count of descendants covers the whole subtree, not just direct children.
            f.Descendientes = f.TieneHijos ? Contar(hijos, f.Pid) : 0;
        }

        // Los padres acumulan lo de los suyos para ordenar por rama.
        _porRama = true;
        foreach (var raiz in hijos.GetValueOrDefault(0) ?? new List<FilaProceso>())
            Acumular(raiz, hijos, new HashSet<int>());

        var salida = new List<FilaProceso>(filas.Count);
        Recorrer(hijos, padre: 0, nivel: 0, salida, new HashSet<int>());
        _porRama = false;
        return salida;
    }

    /// <summary>
    /// Resuelve el árbol real: un proceso cuelga de su PID padre cuando este está
    /// presente, y si no (raíz, o el padre se fue) de la raíz.
    /// </summary>
    private static Dictionary<int, int> ResolverPadres(List<FilaProceso> filas, Dictionary<int, FilaProceso> presentes)
    {
        var declarado = new Dictionary<int, int>(filas.Count);
        foreach (var f in filas)
            declarado[f.Pid] = f.PidPadre != f.Pid && presentes.ContainsKey(f.PidPadre) ? f.PidPadre : 0;

        var resuelto = new Dictionary<int, int>(filas.Count);
        var cadena = new List<int>();
        var enCadena = new HashSet<int>();

        // Se sigue la cadena de padres de cada proceso; si vuelve sobre sí misma,
        // el proceso en que se cierra el ciclo pasa a colgar de la raíz.
        foreach (var f in filas)
        {
            if (resuelto.ContainsKey(f.Pid)) continue;
            cadena.Clear();
            enCadena.Clear();
            var pid = f.Pid;

            while (true)
            {
                if (resuelto.ContainsKey(pid)) break;
                // A PID already in the current chain means its parents loop back to it; it is cut
                // loose to the root, so the rest of the chain resolves to real parents that end at
                // the root.
                if (!enCadena.Add(pid)) { resuelto[pid] = 0; break; }
                cadena.Add(pid);

                var padre = declarado[pid];
                if (padre == 0) { resuelto[pid] = 0; break; }
                pid = padre;
            }

            // Each process on the chain keeps its stated parent unless the loop check already sent
            // it to the root.
            foreach (var c in cadena)
                if (!resuelto.ContainsKey(c)) resuelto[c] = declarado[c];
        }
        return resuelto;
    }

    /// <summary>
    /// Acumula en cada padre lo de todos sus descendientes: CPU, memoria, disco y
    /// red.
    /// </summary>
    private static (double Cpu, double Mem, double Disco, double Red) Acumular(
        FilaProceso f,
        Dictionary<int, List<FilaProceso>> hijos,
        HashSet<int> vistos)
    {
        // A row already visited adds zero, so a cycle is never counted twice.
        if (!vistos.Add(f.Pid)) return (0, 0, 0, 0);

        double cpu = f.Cpu, mem = f.MemoriaMb, disco = f.DiscoMbs, red = f.RedMbs ?? 0;

        foreach (var h in hijos.GetValueOrDefault(f.Pid) ?? new List<FilaProceso>())
        {
            var (cpuH, memH, discoH, redH) = Acumular(h, hijos, vistos);
            cpu += cpuH; mem += memH; disco += discoH; red += redH;
        }

        f.CpuRama = cpu;
        f.MemoriaRama = mem;
        f.DiscoRama = disco;
        f.RedRama = red;
        return (cpu, mem, disco, red);
    }

    private static int Contar(Dictionary<int, List<FilaProceso>> hijos, int pid, HashSet<int>? vistos = null)
    {
        vistos ??= new HashSet<int>();
        if (!vistos.Add(pid)) return 0;
        return !hijos.TryGetValue(pid, out var lista)
            ? 0
            : lista.Count + lista.Sum(h => Contar(hijos, h.Pid, vistos));
    }

    private void Recorrer(Dictionary<int, List<FilaProceso>> hijos, int padre, int nivel, List<FilaProceso> salida, HashSet<int> vistos)
    {
        // Depth is capped at 64 levels, so a bad chain can never recurse without end.
        if (nivel > 64 || !hijos.TryGetValue(padre, out var lista)) return;
        foreach (var f in Ordenados(lista))
        {
            // A PID is emitted at most once, even if the map of children has repeats or a cycle.
            if (!vistos.Add(f.Pid)) continue;          // defensivo: nunca repetir ni entrar en ciclo
            f.Profundidad = nivel;
            salida.Add(f);
            if (f.Expandido) Recorrer(hijos, f.Pid, nivel + 1, salida, vistos);
        }
    }

    private IEnumerable<FilaProceso> Ordenados(IEnumerable<FilaProceso> filas)
    {
        return _orden switch
        {
            "app" when _descendente => filas.OrderByDescending(f => f.App, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Pid),
            "pid" when _descendente => filas.OrderByDescending(f => f.Pid),
            "usuario" when _descendente => filas.OrderByDescending(f => f.Usuario, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Pid),
            "memoria" when _descendente => filas.OrderByDescending(f => _porRama ? f.MemoriaRama : f.MemoriaMb).ThenBy(f => f.Pid),
            "disco" when _descendente => filas.OrderByDescending(f => _porRama ? f.DiscoRama : f.DiscoMbs).ThenBy(f => f.Pid),
            "app" => filas.OrderBy(f => f.App, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Pid),
            "pid" => filas.OrderBy(f => f.Pid),
            "usuario" => filas.OrderBy(f => f.Usuario, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Pid),
            "memoria" => filas.OrderBy(f => _porRama ? f.MemoriaRama : f.MemoriaMb).ThenBy(f => f.Pid),
            "disco" => filas.OrderBy(f => _porRama ? f.DiscoRama : f.DiscoMbs).ThenBy(f => f.Pid),
            _ when _descendente => filas.OrderByDescending(f => _porRama ? f.CpuRama : f.Cpu).ThenBy(f => f.Pid),
            _ => filas.OrderBy(f => _porRama ? f.CpuRama : f.Cpu).ThenBy(f => f.Pid),
        };
    }

    /// <summary>
    /// Recoloca el árbol entero sin parpadeos: las filas que ya están en su
    /// sitio se dejan, se sustituyen las posiciones que cambian, se añaden las
    /// que faltan y se quitan las sobrantes del final.
    /// </summary>
    private void Sincronizar(List<FilaProceso> deseado)
    {
        // Rows are replaced only where the reference differs, so the collection raises the fewest
        // change events.
        for (int i = 0; i < deseado.Count; i++)
        {
            if (i >= Filas.Count) Filas.Add(deseado[i]);
            else if (!ReferenceEquals(Filas[i], deseado[i])) Filas[i] = deseado[i];
        }
        while (Filas.Count > deseado.Count) Filas.RemoveAt(Filas.Count - 1);
    }
}
