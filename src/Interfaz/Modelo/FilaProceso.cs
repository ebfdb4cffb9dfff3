/*
 * Wraps one process sample as a bindable table row: the constructor fixes the Pid and copies the
 * sample's values through Actualizar, and later refreshes call Actualizar again with a new sample.
 * Each setter goes through Poner, which raises PropertyChanged only when the value really changes.
 * Numeric setters also raise the name of their matching text property. The tree fields
 * (Profundidad, TieneHijos, Expandido) and the branch totals are set from outside this class;
 * Actualizar leaves them untouched.
 */
using System.ComponentModel;
using System.Windows;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modelo;

/// <summary>
/// Fila de la tabla de procesos. Las metricas son numeros para poder ORDENAR;
/// el texto formateado se calcula aparte.
/// </summary>
public sealed class FilaProceso : INotifyPropertyChanged
{
    public int Pid { get; }
    public int PidPadre { get; private set; }

    private string _app        = "", _exe = "", _usuario = "";
    private double _cpu, _memoriaMb, _discoMbs;
    private double? _redMbs;
    private int    _profundidad;
    private bool   _tieneHijos, _expandido = true;   // arbol expandido por defecto

    public string  App   { get => _app;     private set => Poner(ref _app,     value); }
    public string  Exe   { get => _exe;     private set => Poner(ref _exe,     value); }
    public string  Usuario { get => _usuario; private set => Poner(ref _usuario, value); }
    public string? Ruta    { get; private set; }
    public DateTime? Arranque { get; private set; }
    public string  Editor  { get; private set; } = "";

    /// <summary>
    /// When Poner reports a change, the derived text property is announced too, so a view bound
    /// only to CpuTexto still refreshes.
    /// </summary>
    public double Cpu      { get => _cpu;      private set { if (Poner(ref _cpu,      value)) Avisar(nameof(CpuTexto)); } }
    public double MemoriaMb{ get => _memoriaMb;private set { if (Poner(ref _memoriaMb,value)) Avisar(nameof(MemoriaTexto)); } }
    public double DiscoMbs { get => _discoMbs; private set { if (Poner(ref _discoMbs, value)) Avisar(nameof(DiscoTexto)); } }
    public double? RedMbs  { get => _redMbs;   private set { if (Poner(ref _redMbs,   value)) Avisar(nameof(RedTexto)); } }

    public string CpuTexto    => Formato.Pct1(Cpu);
    public string MemoriaTexto=> Formato.Mb(MemoriaMb);
    /// <summary>
    /// Rates below 0.005 MB/s show a dash instead of a number; for example, 0.004 displays "—" and
    /// 0.005 goes through N2.
    /// </summary>
    public string DiscoTexto  => DiscoMbs < 0.005 ? "—" : Formato.N2(DiscoMbs);
    /// <summary>
    /// A null rate means no network figure and shows a dash; 0 is a value and is formatted.
    /// </summary>
    public string RedTexto    => RedMbs is { } v ? Formato.N2(v) : "—";

    // ---- Jerarquia --------------------------------------------------------
    public int Profundidad { get => _profundidad; set { if (Poner(ref _profundidad, value)) Avisar(nameof(Sangria)); } }
    /// <summary>
    /// The indent is capped at 8 levels of 12 units each: depth 3 gives a left margin of 36, and
    /// depth 10 gives 96.
    /// </summary>
    public Thickness Sangria => new(Math.Min(Profundidad, 8) * 12, 0, 0, 0);

    public bool TieneHijos { get => _tieneHijos; set { if (Poner(ref _tieneHijos, value)) Avisar(nameof(Flecha)); } }
    public bool Expandido  { get => _expandido;  set { if (Poner(ref _expandido,  value)) Avisar(nameof(Flecha)); } }
    /// <summary>
    /// Rows without children get an empty string, so no arrow appears.
    /// </summary>
    public string Flecha   => TieneHijos ? (Expandido ? "\uE70D" : "\uE76C") : "";

    // ---- Totales de la rama -----------------------------------------------
    public int    Descendientes { get; set; }
    /// <summary>
    /// These totals are assigned externally; Actualizar does not recompute them from a new sample.
    /// </summary>
    public double CpuRama       { get; set; }
    public double MemoriaRama   { get; set; }
    public double DiscoRama     { get; set; }
    public double RedRama       { get; set; }

    public FilaProceso(ProcessSample p) { Pid = p.Pid; Actualizar(p); }

    public void Actualizar(ProcessSample p)
    {
        App       = p.App;    Exe = p.Exe;   Usuario = p.Usuario;
        Cpu       = p.CpuPct; MemoriaMb = p.MemoriaMb; DiscoMbs = p.DiscoMbs; RedMbs = p.RedMbs;
        PidPadre  = p.PidPadre;
        Ruta      = p.Ruta;   Editor    = p.Editor;
        Arranque  = p.Arranque;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the notification names the
    /// property being set.
    /// </summary>
    private bool Poner<T>(ref T campo, T valor, [System.Runtime.CompilerServices.CallerMemberName] string? nombre = null)
    {
        // The comparison uses default equality, so doubles must match exactly to skip the
        // notification.
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        Avisar(nombre);
        return true;
    }
    private void Avisar(string? nombre) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
}
