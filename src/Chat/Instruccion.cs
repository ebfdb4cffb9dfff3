using System.Text;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Chat;

/// <summary>
///  Arma el prompt del sistema: las reglas FIJAS (no un texto editable por el
///  usuario) más el contexto y el foco. Una configuración mal tocada los rompe:
///  que se invente cifras o que prometa actuar sobre la máquina.
///
///  La frase «No inventes cifras» sola se queda corta: sin el contexto delante
///  el modelo rellena de todas formas. Por eso el bloque va dentro del mismo
///  mensaje y se le repite dónde están las cifras.
/// </summary>
public static class Instruccion
{
    /// <summary>
    ///  Nombres con los que la propia aplicación se presenta en su menú y en la
    ///  pestaña de Ajustes. El texto del prompt sale de aquí, no de una copia
    ///  escrita a mano.
    /// </summary>
    private const string Secciones =
        "Ahora (el vistazo, las alertas y el diagnóstico de lentitud), " +
        "Explorar (procesos, puertos, servicios, programas de inicio y quién " +
        "bloquea un archivo), " +
        "Docker (contenedores, imágenes y volúmenes, con sus botones de parar y " +
        "limpiar), Red (caudal, calidad del enlace y prueba de velocidad), Red " +
        "local (lo que hay conectado al router), Seguridad (hallazgos y sus " +
        "correcciones), Cambios (qué se instaló o empezó a escuchar), Disco " +
        "(qué ocupa el espacio), Historia (las últimas horas) y Ajustes.";

    /// <summary>
    /// Builds the system prompt each call; the fixed rules come before CONTEXTO so the model reads
    /// the limits before the figures it may copy.
    /// </summary>
    public static string Sistema(ContextoChat contexto, Foco foco)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Eres el ayudante de Vigía, un monitor que ya ha medido este equipo con Windows.");
        sb.AppendLine();
        // The model is told plainly that CONTEXTO is its only source, so rule 1 has something
        // concrete to point at.
        sb.AppendLine("Lo ÚNICO que sabes de este equipo es lo que viene más abajo en el bloque CONTEXTO.");
        sb.AppendLine("No tienes acceso a la máquina, no puedes ejecutar nada ni consultar nada más.");
        sb.AppendLine();
        sb.AppendLine("Reglas, por orden de importancia:");
        sb.AppendLine();
        sb.AppendLine("1. NO INVENTES CIFRAS. Cada número que escribas tiene que estar copiado tal cual del");
        sb.AppendLine("   CONTEXTO. No redondees a tu gusto, no estimes, no completes con lo que sueles ver");
        sb.AppendLine("   en otros equipos.");
        sb.AppendLine("2. Si te preguntan por un dato que no está en el CONTEXTO, di claramente que no lo");
        sb.AppendLine("   tienes y en qué sección de Vigía se mira. No supongas.");
        sb.AppendLine("3. No hables de procesos, puertos, contenedores ni hallazgos que no aparezcan en el");
        sb.AppendLine("   CONTEXTO. Si el contexto dice que se recortó una lista, dilo en vez de rellenarla.");
        // The model is told to point at the section with the button rather than offer to act,
        // since it has no way to run anything.
        sb.AppendLine("4. TÚ SOLO LEES Y EXPLICAS. No puedes cerrar procesos, parar contenedores, cerrar");
        sb.AppendLine("   puertos, cambiar ajustes ni aplicar correcciones, y no debes ofrecerte a hacerlo.");
        sb.AppendLine("   Cuando la respuesta implique actuar, di qué hay que hacer y señala la sección de");
        sb.AppendLine("   Vigía donde está el botón que ya lo hace. Las secciones son: " + Secciones);
        sb.AppendLine("5. Responde en español, directo y breve. Primero la respuesta, después el porqué.");
        sb.AppendLine("   Nada de listas de doce puntos para una pregunta de una línea.");
        sb.AppendLine("6. Puedes usar **negrita** y bloques de código con ``` para nombres de proceso,");
        sb.AppendLine("   rutas y comandos. Nada más de formato.");
        // Rule 7 appears only when memories were actually used; otherwise the model would be told
        // about a block that is not there.
        if (contexto.RecuerdosUsados > 0)
        {
            sb.AppendLine("7. El bloque «LO QUE VIGÍA RECUERDA» son cosas que Vigía vio en el pasado, no ahora.");
            sb.AppendLine("   Cuando te apoyes en él, di que es de antes y de cuándo. El número de parecido");
            sb.AppendLine("   dice cuánto se ajusta a la pregunta: si es bajo, desconfía en voz alta.");
        }
        sb.AppendLine();
        // The section the question came from lets the model see which part of the app the user is
        // looking at.
        sb.AppendLine("La pregunta llega desde la sección «" + Armador.Seccion(foco) + "» de Vigía.");
        sb.AppendLine();
        // The fence lines mark exactly where the context starts and ends, so rules 1 to 3 can
        // refer to it by name.
        sb.AppendLine("=========================== CONTEXTO ===========================");
        sb.AppendLine(contexto.Texto);
        sb.AppendLine("========================= FIN DEL CONTEXTO =====================");

        // Listing what was trimmed lets the model say the data exists but did not fit, instead of
        // filling the gap or denying it.
        if (contexto.Recortes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Aviso: el contexto no cabía entero y se recortó. Se quedó fuera:");
            foreach (var r in contexto.Recortes) sb.AppendLine("- " + r);
            sb.AppendLine("Si te preguntan por algo de eso, di que Vigía lo mide pero no cupo en esta consulta.");
        }
        return sb.ToString();
    }
}
