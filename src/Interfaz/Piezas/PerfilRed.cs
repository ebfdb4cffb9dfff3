using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Interfaz.Piezas;

/// <summary>
/// Perfil horario de la red: la línea de hoy sobre la banda percentil 50–90 de cada hora
/// del día (24 puntos). La escala es propia: el P90 más alto, con un margen, marca el
/// techo, para que la altura diga «este momento del día fue de los más cargados dentro
/// del patrón», y se recalcula en cada repintado (<c>AffectsRender</c>).
/// </summary>
public sealed class PerfilRed : FrameworkElement
{
    /// <summary>Margen inferior para las etiquetas del eje horario, fuera del área de la banda.</summary>
    private const double MargenInferior = 18;

    /// <summary>Las 24 horas, en el orden en que las entrega el cálculo (posición 0 = hora 00).</summary>
    public static readonly DependencyProperty PuntosProperty =
        DependencyProperty.Register(nameof(Puntos), typeof(IReadOnlyList<PuntoPerfil>), typeof(PerfilRed),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Días mínimos de una hora para que cuente en la banda y en el techo.</summary>
    public static readonly DependencyProperty MinimoDiasProperty =
        DependencyProperty.Register(nameof(MinimoDias), typeof(int), typeof(PerfilRed),
            new FrameworkPropertyMetadata(PerfilEquipo.DiasMinimos, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Color de la banda percentil (semitranslúcido) y del trazo P50 sobre ella.</summary>
    public static readonly DependencyProperty ColorBandaProperty =
        DependencyProperty.Register(nameof(ColorBanda), typeof(Brush), typeof(PerfilRed),
            new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Color de la línea de hoy.</summary>
    public static readonly DependencyProperty ColorHoyProperty =
        DependencyProperty.Register(nameof(ColorHoy), typeof(Brush), typeof(PerfilRed),
            new FrameworkPropertyMetadata(Brushes.Orange, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Color de las líneas de la rejilla y las etiquetas del eje horario.</summary>
    public static readonly DependencyProperty ColorEjeProperty =
        DependencyProperty.Register(nameof(ColorEje), typeof(Brush), typeof(PerfilRed),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<PuntoPerfil>? Puntos
    {
        get => (IReadOnlyList<PuntoPerfil>?)GetValue(PuntosProperty);
        set => SetValue(PuntosProperty, value);
    }

    public int MinimoDias
    {
        get => (int)GetValue(MinimoDiasProperty);
        set => SetValue(MinimoDiasProperty, value);
    }

    public Brush ColorBanda
    {
        get => (Brush)GetValue(ColorBandaProperty);
        set => SetValue(ColorBandaProperty, value);
    }

    public Brush ColorHoy
    {
        get => (Brush)GetValue(ColorHoyProperty);
        set => SetValue(ColorHoyProperty, value);
    }

    public Brush ColorEje
    {
        get => (Brush)GetValue(ColorEjeProperty);
        set => SetValue(ColorEjeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var puntos = Puntos;
        // Any count other than exactly 24 draws nothing, because positions are read as hours 0–23.
        if (puntos is null || puntos.Count != 24) return;

        // The bottom strip is reserved for hour labels, so the chart and the techo scale only use
        // the height above it.
        double ancho = ActualWidth, altoTotal = ActualHeight - MargenInferior;
        if (ancho <= 0 || altoTotal <= 0) return;

        // El techo de la escala: el P90 más alto entre las horas con días suficientes;
        // si nada supera el umbral, el pico de la línea de hoy,
        // y por último 1 MB/s para no dividir entre cero.
        double techo = 0;
        foreach (var p in puntos)
        {
            // Hours with fewer than MinimoDias days do not raise the ceiling, so an hour with
            // little history can't stretch the scale.
            if (p.Dias >= MinimoDias) techo = Math.Max(techo, p.P90);
        }

        if (techo <= 0)
        {
            foreach (var p in puntos)
            {
                if (p.Hoy is { } h) techo = Math.Max(techo, h);
            }
        }

        // Fallback when there is no P90 or Hoy value above zero. After the 15% margin, the label
        // shows "1.2 MB/s".
        if (techo <= 0) techo = 1;
        // With a highest P90 of 40, techo becomes 46. The labels read "46 MB/s" and "23".
        techo *= 1.15; // aire: que el pico no quede pegado al borde superior.

        // Each hour gets an equal column with its point in the centre. With ancho 240, paso is 10,
        // hour 0 sits at x 5 and hour 23 at x 235.
        double paso = ancho / 24;

        // Today's value can exceed techo, since techo is based on P90. The clamp pins such values
        // to the top edge instead of drawing off the control.
        double Y(double valor) => altoTotal - Math.Clamp(valor / techo, 0, 1) * altoTotal;
        double X(int hora) => hora * paso + paso / 2;

        // Rejilla tenue y etiquetas del eje horario cada seis horas.
        var plumaRejilla = new Pen(ColorEje, 1) { DashStyle = new DashStyle(new double[] { 2, 4 }, 0) };
        plumaRejilla.Freeze();
        // Three lines at the quarters. The top and bottom edges get no line.
        for (int i = 1; i <= 3; i++)
        {
            double y = altoTotal * i / 4;
            dc.DrawLine(plumaRejilla, new Point(0, y), new Point(ancho, y));
        }

        var tipoTexto = new Typeface("Segoe UI");
        // Labels at 00h, 06h, 12h and 18h, centred under their hour.
        for (int h = 0; h < 24; h += 6)
        {
            var etiqueta = new FormattedText($"{h:00}h", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tipoTexto, 10, ColorEje, 1.25);
            dc.DrawText(etiqueta, new Point(X(h) - etiqueta.Width / 2, altoTotal + 4));
        }

        // El techo de la escala en la esquina superior izquierda, y su mitad a media altura.
        var techoTexto = new FormattedText(techo >= 10 ? $"{techo:0} MB/s" : $"{techo:0.0} MB/s",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tipoTexto, 10, ColorEje, 1.25);
        dc.DrawText(techoTexto, new Point(0, 0));

        var mitadTexto = new FormattedText(techo >= 10 ? $"{techo / 2:0}" : $"{techo / 2:0.0}",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tipoTexto, 10, ColorEje, 1.25);
        dc.DrawText(mitadTexto, new Point(0, altoTotal / 2 - mitadTexto.Height - 2));

        // La banda percentil dibujada por tramos: cada racha de horas con días
        // suficientes (≥ MinimoDias) se rellena y contornea por separado. Las
        // horas sin días suficientes dejan hueco en la banda.
        var banda = ColorBanda.Clone();
        banda.Opacity = 0.28;
        banda.Freeze();
        var trazoBanda = new Pen(ColorBanda, 1.8);
        trazoBanda.Freeze();
        int inicio = 0;
        while (inicio < 24)
        {
            // Hours without enough days break the band. fin then extends the run as far as
            // possible.
            if (puntos[inicio].Dias < MinimoDias) { inicio++; continue; }
            int fin = inicio;
            while (fin + 1 < 24 && puntos[fin + 1].Dias >= MinimoDias) fin++;

            // A polygon needs at least two hours. A single-hour run gets the vertical segment in
            // the else branch instead.
            if (fin > inicio)
            {
                // Con vecino: relleno entre P50 y P90, y el P50 encima como trazo.
                var cinta = new PathFigure { StartPoint = new Point(X(inicio), Y(puntos[inicio].P90)) };
                for (int k = inicio + 1; k <= fin; k++)
                    cinta.Segments.Add(new LineSegment(new Point(X(k), Y(puntos[k].P90)), true));
                // Going back along P50 closes the ribbon between the two percentiles without
                // crossing itself.
                for (int k = fin; k >= inicio; k--)
                    cinta.Segments.Add(new LineSegment(new Point(X(k), Y(puntos[k].P50)), true));
                cinta.IsClosed = true;
                var geoBanda = new PathGeometry(new[] { cinta });
                geoBanda.Freeze();
                dc.DrawGeometry(banda, null, geoBanda);

                var lineaP50 = new PathFigure { StartPoint = new Point(X(inicio), Y(puntos[inicio].P50)) };
                for (int k = inicio + 1; k <= fin; k++)
                    lineaP50.Segments.Add(new LineSegment(new Point(X(k), Y(puntos[k].P50)), true));
                var geoP50 = new PathGeometry(new[] { lineaP50 });
                geoP50.Freeze();
                dc.DrawGeometry(null, trazoBanda, geoP50);
            }
            else
            {
                // Racha de una sola hora: un tramo corto entre P50 y P90.
                dc.DrawLine(trazoBanda, new Point(X(inicio), Y(puntos[inicio].P50)), new Point(X(inicio), Y(puntos[inicio].P90)));
            }
            // Continue past the run just drawn. Hour fin+1, if it exists, is short of days and is
            // skipped on the next pass.
            inicio = fin + 1;
        }

        // La línea de hoy: segmentos entre los momentos que tienen dato; un momento
        // sin dato parte la línea (no se traza por encima de un hueco vacío).
        var pluma = new Pen(ColorHoy, 2.2);
        pluma.Freeze();
        PathFigure? tramo = null;
        var tramos = new List<PathFigure>();
        for (int i = 0; i < 24; i++)
        {
            // A missing value ends the current run, so the line never joins across the gap.
            if (puntos[i].Hoy is not { } v) { tramo = null; continue; }
            var p = new Point(X(i), Y(v));
            if (tramo is null) { tramo = new PathFigure { StartPoint = p }; tramos.Add(tramo); }
            else tramo.Segments.Add(new LineSegment(p, true));
        }
        foreach (var t in tramos)
        {
            // A run of a single hour has no segments and would be invisible as a path, so it is
            // drawn as a dot.
            if (t.Segments.Count == 0) { dc.DrawEllipse(ColorHoy, null, t.StartPoint, 2.5, 2.5); continue; }
            var geo = new PathGeometry(new[] { t });
            geo.Freeze();
            dc.DrawGeometry(null, pluma, geo);
        }
    }
}
