using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Vigia.Agent.Chat;

/// <summary>
///  Pasa a controles de WPF el poco formato que el asistente meta en su
///  respuesta, sin una librería de Markdown.
///
///  Reconoce lo que un modelo local usa de verdad: negrita, código en línea,
///  bloques de código con su valla y el resto en párrafos normales. Lo que no
///  sabe, lo deja como texto. Nunca interpreta HTML, así que nada de lo que
///  diga el modelo llega a pintarse como interfaz.
/// </summary>
internal static class Marcado
{
    private static readonly FontFamily Monoespaciada = new("Cascadia Mono, Consolas, Courier New");

    /// <summary>
    ///  Devuelve los bloques (Controls.TextBlock y Controls.Border) y ya no
    ///  los mete solo: el llamador decide dónde colgarlos.
    /// </summary>
    public static List<UIElement> Pintar(string texto)
    {
        var bloques = new List<UIElement>();
        var lineas = new List<string>();
        var cercado = new List<string>();
        var dentro = false;

        // Line endings are normalised first so that \r\n, lone \r and \n all split the same way
        // and no \r is left at the end of a line.
        foreach (var linea in texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A fence is recognised even when indented; anything after the ``` on that line, such
            // as a language name, is dropped.
            if (linea.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (dentro)
                {
                    bloques.Add(BloqueCodigo(string.Join("\n", cercado)));
                    cercado.Clear();
                    dentro = false;
                }
                else
                {
                    // Pending paragraph lines are flushed before the code block opens so the
                    // output keeps its order.
                    Volcar(lineas, bloques);
                    dentro = true;
                }
                continue;
            }

            // Inside a fence, lines go through raw: no bold or inline code, and blank lines are
            // kept.
            if (dentro) { cercado.Add(linea); continue; }

            // A blank line ends a paragraph; runs of blank lines give no empty paragraphs because
            // Volcar does nothing on an empty list.
            if (linea.Trim().Length == 0) Volcar(lineas, bloques);
            else lineas.Add(linea);
        }

        // Una valla sin cerrar: mejor enseñarla que tragarse el bloque.
        if (dentro && cercado.Count > 0)
            bloques.Add(BloqueCodigo(string.Join("\n", cercado)));
        Volcar(lineas, bloques);

        // An empty answer still returns one empty paragraph, so the caller always gets at least
        // one element.
        if (bloques.Count == 0) bloques.Add(Parrafo(""));
        return bloques;
    }

    private static void Volcar(List<string> lineas, List<UIElement> salida)
    {
        // Nothing is added for an empty list, which keeps repeated blank lines and fences from
        // producing empty blocks.
        if (lineas.Count == 0) return;
        salida.Add(Parrafo(string.Join("\n", lineas)));
        lineas.Clear();
    }

    private static TextBlock Parrafo(string texto)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            LineHeight = 20,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        // Resource references instead of fixed values make paragraphs follow a theme change after
        // they are built.
        tb.SetResourceReference(TextBlock.FontFamilyProperty, "FuenteTexto");
        tb.SetResourceReference(TextBlock.FontSizeProperty, "TamCuerpo");
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextoPrimario");

        // Cada salto de línea pasa a ser un LineBreak dentro del mismo TextBlock.
        foreach (var l in texto.Split('\n'))
        {
            // A LineBreak goes only between lines, never before the first, so a one-line paragraph
            // has no leading gap.
            if (tb.Inlines.Count > 0) tb.Inlines.Add(new LineBreak());
            Enlinea(l, tb.Inlines);
        }
        return tb;
    }

    private static Border BloqueCodigo(string texto)
    {
        // The code text is set as plain Text, never parsed, so asterisks and backticks inside it
        // stay as written.
        var codigo = new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Monoespaciada,
            FontSize = 12.5
        };
        codigo.SetResourceReference(TextBlock.ForegroundProperty, "TextoPrimario");

        var marco = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 2, 0, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = codigo
        };
        marco.SetResourceReference(Border.BackgroundProperty, "FondoControl");
        marco.SetResourceReference(Border.BorderBrushProperty, "BordeControl");
        return marco;
    }

    /// <summary>
    ///  Recorre la línea reconociendo ** ... ** y ` ... `. Si una marca no se
    ///  cierra, se queda como estaba en vez de comerse el resto de la frase.
    /// </summary>
    private static void Enlinea(string linea, InlineCollection destino)
    {
        var suelto = new System.Text.StringBuilder();
        var i = 0;
        while (i < linea.Length)
        {
            // Bold needs two asterisks; a lone '*' falls through and is kept as ordinary text.
            if (linea[i] == '*' && i + 1 < linea.Length && linea[i + 1] == '*')
            {
                var fin = linea.IndexOf("**", i + 2, StringComparison.Ordinal);
                // The check fin > i + 2 needs at least one character between the marks, so "****"
                // stays literal instead of becoming empty bold.
                if (fin > i + 2)
                {
                    // Pending plain text is flushed before the formatted run so the order within
                    // the line is kept.
                    Suelta(suelto, destino);
                    destino.Add(new Run(linea.Substring(i + 2, fin - (i + 2))) { FontWeight = FontWeights.SemiBold });
                    i = fin + 2;
                    continue;
                }
            }
            else if (linea[i] == '`')
            {
                var fin = linea.IndexOf('`', i + 1);
                // An empty `` pair, or a backtick with no closing one, is kept as literal text.
                if (fin > i + 1)
                {
                    Suelta(suelto, destino);
                    destino.Add(CodigoCorto(linea.Substring(i + 1, fin - (i + 1))));
                    i = fin + 1;
                    continue;
                }
            }
            suelto.Append(linea[i]);
            i++;
        }
        // Any text left after the last mark is flushed here.
        Suelta(suelto, destino);
    }

    private static Run CodigoCorto(string texto)
    {
        var run = new Run(texto)
        {
            FontFamily = Monoespaciada,
            FontSize = 12.5
        };
        run.SetResourceReference(TextElement.BackgroundProperty, "FondoControl");
        return run;
    }

    private static void Suelta(System.Text.StringBuilder acumulado, InlineCollection destino)
    {
        if (acumulado.Length == 0) return;
        destino.Add(new Run(acumulado.ToString()));
        acumulado.Clear();
    }
}
