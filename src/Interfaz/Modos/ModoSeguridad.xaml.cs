/*
 * Shows the findings of the latest security audit grouped by area, applies a finding's correction
 * after confirmation, and lists applied changes so they can be undone. Pintar rebuilds every list
 * from Collector.Seguridad's latest result and the Corrector's history. It runs each time the view
 * becomes visible and after each review, correction or undo. Collector.Seguridad can be null; in
 * that case there is nothing to review and the button stays disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Seguridad: los hallazgos de la última auditoría por área, con su corrección, y los cambios
/// que Vigía ha hecho, con su marcha atrás. Lo mismo que --seguridad, --corregir y --deshacer.
/// </summary>
public partial class ModoSeguridad : UserControl
{
    private readonly Collector _collector;
    /// <summary>
    /// Owned by this view: its Historial feeds the change list, and it applies and undoes
    /// corrections.
    /// </summary>
    private readonly Corrector _corrector = new();

    public ModoSeguridad(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Pintar(); };
    }

    private void Pintar()
    {
        var auditor = _collector.Seguridad;
        // Three states: no auditor, no review yet, or the last summary with how long ago it was
        // made.
        var ultima = auditor?.Ultima;
        Resumen.Text = auditor is null ? "La auditoría no está disponible."
            : ultima is null ? "Todavía no se ha revisado el equipo: pulsa «Revisar ahora»."
            : $"{ultima.Resumen} · {Formato.Hace(ultima.Marca)}";
        // Pintar also re-enables the button after a review, because the finally block in AlRevisar
        // calls it.
        BotonRevisar.IsEnabled = auditor is not null;

        // Lo más grave primero, y las áreas en el orden de su hallazgo más grave.
        Areas.ItemsSource = ultima?.Hallazgos
            .OrderBy(h => h.Gravedad)
            .GroupBy(h => h.Area)
            .Select(g => new FilaArea(g.Key, g.Select(h => new FilaHallazgo(
                h.Id, h.Titulo, h.GravedadTexto + " · " + h.Detalle, h.Remedio,
                (Brush)FindResource(h.Gravedad switch { Gravedad.Critica or Gravedad.Alta => "Critico", Gravedad.Media => "Aviso", _ => "TextoTerciario" }),
                h.Correccion?.Etiqueta ?? "",
                h.Correccion is null ? Visibility.Collapsed : Visibility.Visible)).ToList()))
            .ToList();

        // Changes are listed newest first. The value name follows the path after a backslash only
        // when it is not empty, and a missing previous value shows as «(no existía)».
        var historial = _corrector.Historial();
        SinCambios.Visibility = historial.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Cambios.ItemsSource = historial.OrderByDescending(h => h.Cuando).Select(h => new FilaCambio(h,
            $"{h.Cuando:dd/MM/yyyy HH:mm} · {h.Ruta}{(string.IsNullOrEmpty(h.Valor) ? "" : " \\ " + h.Valor)} · antes: {h.Anterior ?? "(no existía)"}"))
            .ToList();
    }

    private async void AlRevisar(object sender, RoutedEventArgs e)
    {
        // With no auditor there is nothing to review.
        if (_collector.Seguridad is not { } auditor) return;
        BotonRevisar.IsEnabled = false;
        BotonRevisar.Content = "Revisando…";
        // A failed review is reported in the footer; the label is restored and the view is
        // repainted either way.
        try { await auditor.RevisarAsync(); }
        catch (Exception ex) { Avisar("No se pudo revisar: " + ex.Message, true); }
        finally
        {
            BotonRevisar.Content = "Revisar ahora";
            Pintar();
        }
    }

    /// <summary>
    /// Como --corregir: se enseña qué se toca y se pide un sí antes de cambiar nada. «Copiar» deja
    /// la orden en el portapapeles, que el Corrector no toca.
    /// </summary>
    private async void AlCorregir(object sender, RoutedEventArgs e)
    {
        // The Tag holds a finding Id, which is looked up again in the latest audit; an Id with no
        // match, or a finding without a correction, does nothing.
        if (sender is not Button { Tag: string id }
            || _collector.Seguridad?.Ultima?.Hallazgos.FirstOrDefault(h => h.Id == id) is not { Correccion: { } c } hallazgo)
            return;
        // Only corrections with Modifica set ask first, and the prompt shows "NO" when the change
        // can't be reverted. Any other correction is applied without a prompt.
        if (c.Modifica && MessageBox.Show(
                $"{c.Titulo}: {c.Descripcion}\n\nSe ejecutaría:\n{c.Comando}\n\n" +
                $"Administrador: {(c.RequiereAdmin ? "sí" : "no")} · reinicio: {(c.RequiereReinicio ? "sí" : "no")} · " +
                $"reversible: {(c.Reversible ? "sí" : "NO")}" + (c.Advertencia is { Length: > 0 } a ? "\n\nOjo: " + a : ""),
                hallazgo.Titulo, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // For Copiar, the command goes to the clipboard before the Corrector runs; a null command
        // copies empty text.
        if (c.Tipo == TipoCorreccion.Copiar) Clipboard.SetText(c.Comando ?? "");
        var r = await _corrector.AplicarAsync(hallazgo);
        Avisar(r.Mensaje, !r.Ok);
        Pintar();
    }

    private async void AlDeshacer(object sender, RoutedEventArgs e)
    {
        // The Tag carries the applied change itself; refusing the confirmation cancels the undo.
        if (sender is not Button { Tag: CorreccionAplicada h }
            || MessageBox.Show($"¿Deshacer «{h.Titulo}»? {h.Ruta} vuelve a: {h.Anterior ?? "(no existía)"}",
                "Deshacer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var r = await _corrector.DeshacerAsync(h);
        Avisar(r.Mensaje, !r.Ok);
        // Repaints so that both the change list and the findings reflect the undo.
        Pintar();
    }

    /// <summary>
    /// Same footer message path as the other views; it is dropped when the host is not a
    /// VentanaPrincipal.
    /// </summary>
    private void Avisar(string texto, bool error) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(texto, error);

    private sealed record FilaArea(string Area, IReadOnlyList<FilaHallazgo> Hallazgos);

    private sealed record FilaHallazgo(string Id, string Titulo, string Detalle, string Remedio, Brush Color,
        string Etiqueta, Visibility VisibilidadArreglo);

    private sealed record FilaCambio(CorreccionAplicada Aplicada, string Detalle);
}
