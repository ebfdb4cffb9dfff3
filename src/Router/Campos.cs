namespace Vigia.Agent.Router;

using System;
using System.Collections.Generic;
using System.Linq;

// Helpers de formato para los campos de texto de una fila (clave → valor): banderas, textos, enteros y duraciones
// llegan como texto plano y aquí se llevan a valores listos para usar o mostrar.
static class Campos
{
	// Bandera de la fila, que llega como «true», «Yes», «True», «False»…:
	// cualquier cosa que no se reconozca positiva cuenta como falsa.
	internal static bool Bandera(Dictionary<string, string> fila, string clave, bool porDefecto = false)
	{
		if (!fila.TryGetValue(clave, out var valor) || valor.Length is 0) {
			return porDefecto;
		}

		// Only these four spellings count as true; «TRUE» or «1» are false.
		return valor is "true" or "yes" or "Yes" or "True";
	}

	// Valor de texto de la fila, que llega vacío o ausente cuando no estaba: devuelve el valor por omisión en ese caso.
	internal static string Texto(Dictionary<string, string> fila, string clave, string porDefecto = "")
	{
		return fila.TryGetValue(clave, out var valor) && valor.Length > 0 ? valor : porDefecto;
	}

	// Entero de la fila: se queda con todas las cifras del texto y, si no hay ninguna o no se puede leer, devuelve 0.
	internal static long Entero(Dictionary<string, string> fila, string clave)
	{
		if (!fila.TryGetValue(clave, out var texto)) {
			return 0;
		}

		// Every non-digit is dropped, signs and separators too. So «-12» gives 12, «1.500» gives
		// 1500, and too many digits to fit a long give 0.
		return long.TryParse(new string(texto.Where(char.IsAsciiDigit).ToArray()),
			System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var valor)
			? valor : 0;
	}

	// Primer número (con su signo) que aparece en un texto, o null si no hay ninguno.
	internal static int? PrimerEntero(string texto)
	{
		var inicio = 0;
		while (inicio < texto.Length && texto[inicio] is not ('-' or >= '0' and <= '9')) {
			inicio++;
		}

		if (inicio >= texto.Length) {
			return null;
		}

		// A leading '-' is kept in the slice so the sign is parsed with the number.
		var fin = inicio + (texto[inicio] == '-' ? 1 : 0);
		while (fin < texto.Length && char.IsAsciiDigit(texto[fin])) {
			fin++;
		}

		return int.TryParse(texto[inicio..fin], System.Globalization.NumberStyles.AllowLeadingSign,
			System.Globalization.CultureInfo.InvariantCulture, out var valor) ? valor : null;
	}
}

// Duración tal como la da el router, con unidades («1w2d3h4m5s») o con dos puntos («04:12», «1d09:15:03»), y su
// forma legible: «33 d 6 h», «4 h 12 min», «15 min», «3 s».
static class TiempoRouter
{
	// Duración de 'texto' (semanas, días, horas, minutos y segundos, o «h:m:s» / «m:s»), o null si no es una duración.
	internal static TimeSpan? Duracion(string texto)
	{
		if (string.IsNullOrWhiteSpace(texto)) {
			return null;
		}

		long segundos = 0, acumulado = 0, milisegundos = 0;
		var hay = false;
		var numeros = new List<long>();
		for (var i = 0; i < texto.Length; i++) {
			var caracter = texto[i];
			if (char.IsAsciiDigit(caracter)) {
				acumulado = acumulado * 10 + (caracter - '0');
				hay = true;
				continue;
			}

			switch (caracter) {
				case 'w': segundos += acumulado * 604800; break;
				case 'd': segundos += acumulado * 86400; break;
				case 'h': segundos += acumulado * 3600; break;
				case 'm' when i + 1 < texto.Length && texto[i + 1] == 's': milisegundos += acumulado; i++; break; // «ms»
				case 'm': segundos += acumulado * 60; break;
				case 's': segundos += acumulado; break;
				case ':': numeros.Add(acumulado); break;
				// Any other character, spaces included, makes the whole text not a duration.
				default: return null;
			}

			// The count restarts after each unit, so «1h30m» gives 3600 + 30·60 = 5400 s.
			acumulado = 0;
			hay = false;
		}

		// The digits after the last colon are still pending, so they are added first. Three parts
		// mean h:m:s and two mean m:s. For example, «1d09:15:03» gives 86400 + 9·3600 + 15·60 + 3
		// = 119703 s.
		if (numeros.Count > 0) {
			numeros.Add(acumulado);
			if (numeros.Count == 3) {
				segundos += numeros[0] * 3600 + numeros[1] * 60 + numeros[2];
			} else if (numeros.Count == 2) {
				segundos += numeros[0] * 60 + numeros[1];
			} else {
				return null;
			}
		} else if (hay) {
			segundos += acumulado;
		}

		return TimeSpan.FromSeconds(segundos) + TimeSpan.FromMilliseconds(milisegundos);
	}

	// Texto de salida: días y horas si los hay, si no horas y minutos, si no minutos, y los segundos si no llega a un
	// minuto. Si no es una duración se devuelve el texto tal cual, o «—» si está vacío.
	internal static string Legible(string texto)
	{
		if (Duracion(texto) is not { } tiempo) {
			// Texts that do not parse are shown unchanged so the raw value is not lost.
			return texto.Length > 0 ? texto : "—";
		}

		// Only whole days and the remaining hours are shown. For example, 33 d 6 h 40 min shows as
		// «33 d 6 h».
		if (tiempo.TotalDays >= 1) {
			return $"{(int)tiempo.TotalDays} d {tiempo.Hours} h";
		}

		if (tiempo.TotalHours >= 1) {
			return $"{(int)tiempo.TotalHours} h {tiempo.Minutes} min";
		}

		if (tiempo.TotalMinutes >= 1) {
			return $"{(int)tiempo.TotalMinutes} min";
		}

		return $"{(int)tiempo.TotalSeconds} s";
	}
}
