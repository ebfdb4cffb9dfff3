using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Vigia.Agent.Interfaz.Piezas;

/// <summary>
/// Una capa transparente de marcas verticales sobre los gráficos en vivo, una por
/// <see cref="Marca"/> en su instante, con trazo discontinuo y un punto arriba, cada
/// una en su color. Las marcas fuera del intervalo entre <see cref="Desde"/> y
/// <see cref="Hasta"/> no se pintan.
/// </summary>
public sealed class MarcasAlerta : FrameworkElement
{
    /// <summary>Marcas a pintar: su instante y su color.</summary>
    public static readonly DependencyProperty MarcasProperty =
        DependencyProperty.Register(nameof(Marcas), typeof(IReadOnlyList<Marca>), typeof(MarcasAlerta),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Instante del borde izquierdo; el del derecho lo da <see cref="Hasta"/>.</summary>
    public static readonly DependencyProperty DesdeProperty =
        DependencyProperty.Register(nameof(Desde), typeof(DateTimeOffset), typeof(MarcasAlerta),
            new FrameworkPropertyMetadata(DateTimeOffset.MinValue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Instante del extremo derecho.</summary>
    public static readonly DependencyProperty HastaProperty =
        DependencyProperty.Register(nameof(Hasta), typeof(DateTimeOffset), typeof(MarcasAlerta),
            new FrameworkPropertyMetadata(DateTimeOffset.MinValue, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<Marca>? Marcas
    {
        get => (IReadOnlyList<Marca>?)GetValue(MarcasProperty);
        set => SetValue(MarcasProperty, value);
    }

    public DateTimeOffset Desde
    {
        get => (DateTimeOffset)GetValue(DesdeProperty);
        set => SetValue(DesdeProperty, value);
    }

    public DateTimeOffset Hasta
    {
        get => (DateTimeOffset)GetValue(HastaProperty);
        set => SetValue(HastaProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var marcas = Marcas;
        if (marcas is null || marcas.Count == 0) return;
        double ancho = ActualWidth, alto = ActualHeight;
        // Desde and Hasta both default to MinValue, giving a total of 0. Until both are set,
        // nothing is drawn.
        double total = (Hasta - Desde).TotalSeconds;
        if (ancho <= 0 || alto <= 0 || total <= 0) return;

        foreach (var marca in marcas)
        {
            double t = (marca.Cuando - Desde).TotalSeconds;
            // Marks exactly on either edge are kept. Marks outside the interval are skipped.
            if (t is < 0 || t > total) continue;
            // With a 60 s span, ancho 300 and a mark at 30 s, x is 150.5. The half pixel keeps the
            // 1.5 px line crisp.
            double x = Math.Round(t / total * ancho) + 0.5;
            // One pen per mark, because each mark has its own colour.
            var pluma = new Pen(marca.Color, 1.5) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
            pluma.Freeze();
            dc.DrawLine(pluma, new Point(x, 0), new Point(x, alto));
            // The dot is centred at y 3 with radius 3, so it touches the top edge without being
            // clipped.
            dc.DrawEllipse(marca.Color, null, new Point(x, 3), 3, 3);
        }
    }
}
