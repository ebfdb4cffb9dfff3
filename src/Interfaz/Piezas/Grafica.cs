using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Vigia.Agent.Interfaz.Piezas;

/// <summary>
/// Gráfica de líneas para los gráficos en vivo de la pestaña Monitor: traza una
/// serie de valores del 0 al <see cref="Maximo"/> a lo ancho del control, sobre una
/// rejilla opcional de <see cref="Divisiones"/> franjas horizontales y un relleno
/// tenue bajo la curva. Se repinta con cada cambio de sus propiedades,
/// así que el control que la usa solo mantiene la lista de muestras.
/// </summary>
public sealed class Grafica : FrameworkElement
{
    /// <summary>Valores del 0 al <see cref="Maximo"/> a lo ancho del control, de izquierda a derecha.</summary>
    public static readonly DependencyProperty SerieProperty =
        DependencyProperty.Register(nameof(Serie), typeof(IReadOnlyList<double>), typeof(Grafica),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Techo de la escala (por encima no sube la línea).</summary>
    public static readonly DependencyProperty MaximoProperty =
        DependencyProperty.Register(nameof(Maximo), typeof(double), typeof(Grafica),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Número de puntos que ocupa el ancho entero del control. La serie se alinea a la
    /// derecha: el instante actual queda anclado al borde derecho y el tiempo corre
    /// <strong>de izquierda a derecha</strong>. Si la serie tiene menos puntos, queda un
    /// hueco vacío a la izquierda; si tiene más, manda la longitud de la serie.
    /// </summary>
    public static readonly DependencyProperty VentanaProperty =
        DependencyProperty.Register(nameof(Ventana), typeof(int), typeof(Grafica),
            new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Trazo de la línea y, en translúcido, su relleno bajo la curva.</summary>
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(Grafica),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Grosor de la línea (en píxeles lógicos).</summary>
    public static readonly DependencyProperty GrosorProperty =
        DependencyProperty.Register(nameof(Grosor), typeof(double), typeof(Grafica),
            new FrameworkPropertyMetadata(1.6, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Rellena en translúcido el área entre la línea y el fondo (color de la línea con poca opacidad).</summary>
    public static readonly DependencyProperty RellenarProperty =
        DependencyProperty.Register(nameof(Rellenar), typeof(bool), typeof(Grafica),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Divisiones de la rejilla horizontal (0 no pinta ninguna).</summary>
    public static readonly DependencyProperty DivisionesProperty =
        DependencyProperty.Register(nameof(Divisiones), typeof(int), typeof(Grafica),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Color de la rejilla; sin fijar no se pinta.</summary>
    public static readonly DependencyProperty ColorRejillaProperty =
        DependencyProperty.Register(nameof(ColorRejilla), typeof(Brush), typeof(Grafica),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Segunda línea, opcional: los <em>picos</em> de la misma métrica en cada intervalo (p. ej.
    /// el % de actividad <strong>máximo</strong> del disco en ese segundo, para ver también lo
    /// que la línea promediada de la serie no mostraría) y, con ella, una banda translúcida
    /// entre ambas. No tiene techo propio: comparte la escala de <see cref="Serie"/> y se
    /// recorta al alto del control.
    /// </summary>
    public static readonly DependencyProperty SeriePicoProperty =
        DependencyProperty.Register(nameof(SeriePico), typeof(IReadOnlyList<double>), typeof(Grafica),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double>? Serie
    {
        get => (IReadOnlyList<double>?)GetValue(SerieProperty);
        set => SetValue(SerieProperty, value);
    }

    public IReadOnlyList<double>? SeriePico
    {
        get => (IReadOnlyList<double>?)GetValue(SeriePicoProperty);
        set => SetValue(SeriePicoProperty, value);
    }

    public double Maximo
    {
        get => (double)GetValue(MaximoProperty);
        set => SetValue(MaximoProperty, value);
    }

    public int Ventana
    {
        get => (int)GetValue(VentanaProperty);
        set => SetValue(VentanaProperty, value);
    }

    public Brush Color
    {
        get => (Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public double Grosor
    {
        get => (double)GetValue(GrosorProperty);
        set => SetValue(GrosorProperty, value);
    }

    public bool Rellenar
    {
        get => (bool)GetValue(RellenarProperty);
        set => SetValue(RellenarProperty, value);
    }

    public int Divisiones
    {
        get => (int)GetValue(DivisionesProperty);
        set => SetValue(DivisionesProperty, value);
    }

    public Brush? ColorRejilla
    {
        get => (Brush?)GetValue(ColorRejillaProperty);
        set => SetValue(ColorRejillaProperty, value);
    }

    /// <summary>
    /// Skip rendering until layout gives a real size. The later maths divides by these dimensions.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double ancho = ActualWidth, alto = ActualHeight;
        if (ancho <= 0 || alto <= 0) return;

        // Rejilla horizontal tenue bajo la curva.
        if (Divisiones > 0 && ColorRejilla is { } rejilla)
        {
            var plumaRejilla = new Pen(rejilla, 1);
            plumaRejilla.Freeze();
            for (int i = 0; i <= Divisiones; i++)
            {
                // Divisiones + 1 lines are drawn, including both edges. The +0.5 centres a 1-pixel
                // pen on a pixel row so it stays sharp. With alto 100 and Divisiones 4, the lines
                // fall at y 0.5, 25.5, 50.5, 75.5 and 100.5.
                double y = Math.Round(alto * i / Divisiones) + 0.5;
                dc.DrawLine(plumaRejilla, new Point(0, y), new Point(ancho, y));
            }
        }

        IReadOnlyList<double>? serie = Serie;
        // A line needs at least two points. The grid above is still drawn when the series is empty
        // or missing.
        if (serie is null || serie.Count < 2) return;

        // Techo de la escala: el Maximo, o 1 si no es positivo.
        double techo = Maximo > 0 ? Maximo : 1.0;

        // Maps 0..techo onto alto-1 .. 1, leaving a 1-pixel margin so the stroke is not cut at the
        // edges. Values outside the range are clamped. With alto 102 and techo 100: 0 maps to y
        // 101, 100 maps to y 1, and 150 also maps to y 1.
        double Y(double v) => alto - Math.Clamp(v, 0, techo) / techo * (alto - 2) - 1;

        // Ventana fija de puntos: la serie se pinta alineada a la derecha, de modo que
        // el tiempo corre de izquierda a derecha y el instante actual queda anclado a la
        // derecha; si faltan puntos, queda hueco a la izquierda. Si la serie supera la
        // ventana, se respeta su longitud.
        int ventanaEfectiva = Math.Max(Ventana, serie.Count);
        // ventanaEfectiva is at least serie.Count, which is at least 2, so the divisor is at least
        // 1. With ancho 300, Ventana 61 and 31 points: paso is 5 and origen is 150, so the left
        // half stays empty.
        double paso = ancho / Math.Max(1, ventanaEfectiva - 1);
        // The last point always lands exactly at x = ancho, the right edge.
        double origen = ancho - (serie.Count - 1) * paso;

        // La curva: la serie promediada por intervalo.
        var figura = new PathFigure { StartPoint = new Point(origen, Y(serie[0])), IsFilled = false };
        for (int i = 1; i < serie.Count; i++)
            figura.Segments.Add(new LineSegment(new Point(origen + i * paso, Y(serie[i])), true));
        var camino = new PathGeometry(); camino.Figures.Add(figura); camino.Freeze();

        // Drawn before the area fill and the main line, so both end up on top of the band.
        DibujarBanda(dc, serie, origen, paso, Y);

        // Relleno translúcido del área bajo la línea, cerrando por abajo.
        if (Rellenar && Color is SolidColorBrush trazo)
        {
            // The fill uses a clone so the stroked figure stays open and unfilled. The two closing
            // segments are unstroked (false), so no line is drawn along the bottom or the sides.
            var bajo = figura.Clone();
            bajo.IsFilled = true;
            bajo.Segments.Add(new LineSegment(new Point(ancho, alto), false));
            bajo.Segments.Add(new LineSegment(new Point(origen, alto), false));
            var relleno = new PathGeometry(); relleno.Figures.Add(bajo); relleno.Freeze();
            var color = new SolidColorBrush(trazo.Color) { Opacity = 0.16 };
            color.Freeze();
            dc.DrawGeometry(color, null, relleno);
        }

        // La línea encima de todo, para que se vea entera.
        var pluma = new Pen(Color, Grosor) { LineJoin = PenLineJoin.Round };
        // Freezing lets WPF use the pen without change tracking. A new pen is built on every
        // render anyway.
        pluma.Freeze();
        dc.DrawGeometry(null, pluma, camino);
    }

    /// <summary>
    /// Segunda capa, opcional: los picos de la misma métrica en cada intervalo (<see cref="SeriePico"/>)
    /// y una banda translúcida del color de la serie entre ambas, para ver dónde y cuánto lo
    /// acortó la media. Solo pinta si vienen <em>exactamente</em> tantos puntos como la
    /// serie (si no, se omite sin más) y sin techo propio: se recorta al alto del control.
    /// </summary>
    private void DibujarBanda(DrawingContext dc, IReadOnlyList<double> serie, double origen, double paso,
        Func<double, double> Y)
    {
        double X(int i) => origen + i * paso;
        var pico = SeriePico;
        // Peaks that don't match the series point for point are skipped without any error. This
        // avoids pairing values from different instants.
        if (pico is null || pico.Count != serie.Count || pico.Count < 2) return;
        // The band derives its translucent colours from a solid colour, so any other brush type
        // draws no band.
        if (Color is not SolidColorBrush color) return;

        // La banda: la curva de arriba (picos) y luego la promediada por abajo.
        var banda = new PathFigure { StartPoint = new Point(X(0), Y(pico[0])), IsFilled = true };
        for (int i = 1; i < pico.Count; i++)
            banda.Segments.Add(new LineSegment(new Point(X(i), Y(pico[i])), true));
        // Walking the series backwards closes the outline into a single polygon: peaks left to
        // right, then averages right to left. IsClosed joins the last point back to the first.
        for (int i = serie.Count - 1; i >= 0; i--)
            banda.Segments.Add(new LineSegment(new Point(X(i), Y(serie[i])), true));
        banda.IsClosed = true;
        var geoBanda = new PathGeometry(); geoBanda.Figures.Add(banda); geoBanda.Freeze();
        var rellenoBanda = new SolidColorBrush(color.Color) { Opacity = 0.15 };
        rellenoBanda.Freeze();
        dc.DrawGeometry(rellenoBanda, null, geoBanda);

        // Los picos, su propia línea tenue encima del relleno.
        var caminoPico = new PathFigure { StartPoint = new Point(X(0), Y(pico[0])), IsFilled = false };
        for (int i = 1; i < pico.Count; i++)
            caminoPico.Segments.Add(new LineSegment(new Point(X(i), Y(pico[i])), true));
        var geoPico = new PathGeometry(); geoPico.Figures.Add(caminoPico); geoPico.Freeze();
        // This pen is lighter than the main line at opacity 0.45, so the peaks read as secondary.
        var plumaPico = new Pen(new SolidColorBrush(color.Color) { Opacity = 0.45 }, 1)
        {
            LineJoin = PenLineJoin.Round
        };
        plumaPico.Freeze();
        dc.DrawGeometry(null, plumaPico, geoPico);
    }
}
