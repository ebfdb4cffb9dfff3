using Microsoft.Data.Sqlite;

namespace Vigia.Agent.Storage;

/// <summary>
/// Histórico persistente de métricas. Guarda un punto por minuto (promedio y
/// máximo), que para revisar "¿cómo estuvo el equipo esta semana?" se lee de sobra;
/// no hace falta guardar por segundo. Todo local, en su propio SQLite. Nada sale del equipo.
/// </summary>
public sealed class HistoryStore : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly object _gate = new();

    // El minuto que se está integrando y sus acumuladores.
    private DateTimeOffset _bucket = DateTimeOffset.MinValue;
    private int _n;
    private double _cpuSum, _ramSum, _redSum, _discoSum;
    private double _cpuMax, _ramMax, _redMax;

    public string Path { get; }

    public HistoryStore(string path)
    {
        Path = path;
        // The path must include a directory part, because GetDirectoryName is dereferenced with
        // the null-forgiving operator.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        _db = new SqliteConnection("Data Source=" + path);
        _db.Open();
        // WAL with synchronous=NORMAL makes the per-minute writes cheap. busy_timeout waits up to
        // 3 s instead of failing at once when the file is locked.
        Execute("PRAGMA journal_mode=WAL;");
        Execute("PRAGMA synchronous=NORMAL;");
        Execute("PRAGMA busy_timeout=3000;");
        Execute(@"CREATE TABLE IF NOT EXISTS muestras (
    marca      INTEGER PRIMARY KEY,
    cpu        REAL NOT NULL,
    cpu_max    REAL NOT NULL,
    ram        REAL NOT NULL,
    ram_max    REAL NOT NULL,
    red        REAL NOT NULL,
    red_max    REAL NOT NULL,
    disco      REAL NOT NULL
);");
        Execute(@"CREATE TABLE IF NOT EXISTS red (
    marca     INTEGER PRIMARY KEY,
    bajada    REAL NOT NULL,
    subida    REAL NOT NULL,
    latencia  REAL NOT NULL,
    jitter    REAL NOT NULL,
    perdida   REAL NOT NULL
);");
    }

    /// <summary>Registra una muestra; la integra al minuto actual.</summary>
    public void Add(DateTimeOffset marca, double cpu, double ram, double redMbs, double discoPct)
    {
        // A single gate serializes every use of the one connection. Add, queries, pruning and
        // disposal never run at the same time.
        lock (_gate)
        {
            // The key is the minute with seconds dropped, keeping the sample's own offset. Any
            // sample whose minute differs from the open one closes it, even an older one, and that
            // older minute then starts over and overwrites its saved row.
            var bucket = new DateTimeOffset(marca.Year, marca.Month, marca.Day, marca.Hour, marca.Minute, 0, marca.Offset);
            if (_bucket != bucket)
            {
                // Persistir runs before Reset, so the finished minute is written with its own
                // accumulators before they are cleared.
                Persistir();           // cierra el minuto anterior
                Reset();
                _bucket = bucket;
            }
            _n++;
            _cpuSum += cpu; _ramSum += ram; _redSum += redMbs; _discoSum += discoPct;
            _cpuMax = Math.Max(_cpuMax, cpu);
            _ramMax = Math.Max(_ramMax, ram);
            _redMax = Math.Max(_redMax, redMbs);
        }
    }

    /// <summary>Guarda el minuto en curso (parcial). Idempotente: si ya estaba, lo sobrescribe.</summary>
    private void Persistir()
    {
        // A fresh store, or one just reset, has nothing to write. Without this check an empty
        // minute would divide by zero.
        if (_n == 0 || _bucket == DateTimeOffset.MinValue) return;
        try
        {
            using var cmd = _db.CreateCommand();
            // The upsert lets Query, Perfil and Dispose save the same open minute many times. Each
            // save replaces the partial row with the latest averages.
            cmd.CommandText = @"INSERT INTO muestras (marca, cpu, cpu_max, ram, ram_max, red, red_max, disco)
VALUES ($m, $c, $cx, $r, $rx, $n, $nx, $d)
ON CONFLICT(marca) DO UPDATE SET
    cpu = excluded.cpu, cpu_max = excluded.cpu_max,
    ram = excluded.ram, ram_max = excluded.ram_max,
    red = excluded.red, red_max = excluded.red_max,
    disco = excluded.disco;";
            // Rows are keyed by Unix seconds, so the stored minute is an absolute instant whatever
            // offset the samples carried.
            cmd.Parameters.AddWithValue("$m", _bucket.ToUnixTimeSeconds());
            cmd.Parameters.AddWithValue("$c", _cpuSum / _n);
            cmd.Parameters.AddWithValue("$cx", _cpuMax);
            cmd.Parameters.AddWithValue("$r", _ramSum / _n);
            cmd.Parameters.AddWithValue("$rx", _ramMax);
            cmd.Parameters.AddWithValue("$n", _redSum / _n);
            cmd.Parameters.AddWithValue("$nx", _redMax);
            cmd.Parameters.AddWithValue("$d", _discoSum / _n);
            cmd.ExecuteNonQuery();
        }
        catch { /* el histórico es secundario; un fallo puntual no tumba nada */ }
    }

    private void Reset()
    {
        _n = 0;
        _cpuSum = _ramSum = _redSum = _discoSum = 0;
        _cpuMax = _ramMax = _redMax = 0;
    }

    /// <summary>
    /// Puntos para graficar el rango <paramref name="rango"/>, agrupados a <paramref name="puntos"/>
    /// como máximo. Si el rango es largo, cada punto es un bucket que conserva el promedio y
    /// el máximo, así el pico no se pierde al resumir.
    /// </summary>
    public IReadOnlyList<HistoryPoint> Query(TimeSpan rango, int puntos)
    {
        lock (_gate)
        {
            // The open minute is saved but not reset, so later samples keep adding to it and a
            // later save overwrites the row.
            Persistir();   // que el punto en curso aparezca en la gráfica
            var desde = DateTimeOffset.Now.Subtract(rango).ToUnixTimeSeconds();
            // This is the bucket width in seconds, never under one stored minute. For example, 7
            // days with 200 points gives 604800 / 200 = 3024 s per bucket, while 1 hour with 100
            // points would give 36 s and is raised to 60.
            var paso = Math.Max(60L, (long)(rango.TotalSeconds / puntos)); // segundos por bucket

            try
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText =
                    @"SELECT (marca / $paso) * $paso AS cubo,
       AVG(cpu), MAX(cpu_max), AVG(ram), MAX(ram_max), AVG(red), MAX(red_max), AVG(disco)
FROM muestras
WHERE marca >= $desde
GROUP BY cubo
ORDER BY cubo;";
                cmd.Parameters.AddWithValue("$paso", paso);
                cmd.Parameters.AddWithValue("$desde", desde);

                var res = new List<HistoryPoint>(puntos);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    res.Add(new HistoryPoint(
                        DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)),
                        r.GetDouble(1), r.GetDouble(3), r.GetDouble(5), r.GetDouble(7),
                        CpuMax: r.GetDouble(2), RamMax: r.GetDouble(4), RedMax: r.GetDouble(6)));
                }
                return res;
            }
            catch { return Array.Empty<HistoryPoint>(); }
        }
    }

    /// <summary>
    /// Perfil de red: por cada hora del día (0–23), la mediana y el percentil 90 del tráfico
    /// observado, pooleando los últimos <paramref name="dias"/>. A diferencia de
    /// <see cref="Query"/> (que retorna la serie cronológica continua), esto devuelve la
    /// densidad estadística por hora — el insumo para comparar "ahora" contra
    /// "lo usual a esta hora". Idempotente.
    /// </summary>
    public IReadOnlyList<PuntoPerfil> PerfilRed(int dias = 14) => Perfil(Metrica.Red, dias);

    /// <summary>
    /// Misma idea que <see cref="PerfilRed"/> pero por métrica: CPU, memoria, red o disco.
    /// El perfil da la mediana/p90 de referencia y `Dias` mide cuánto
    /// conocimiento histórico hay atrás.
    /// </summary>
    public IReadOnlyList<PuntoPerfil> Perfil(Metrica metrica, int dias = 14)
    {
        // Any unknown Metrica value falls back to the network columns.
        var (colProm, colMax) = metrica switch
        {
            Metrica.Cpu => ("cpu", "cpu_max"),
            Metrica.Memoria => ("ram", "ram_max"),
            Metrica.Disco => ("disco", "disco"),
            _ => ("red", "red_max"),
        };
        lock (_gate)
        {
            Persistir();   // que el minuto en curso cuente, igual que Query
            // Pooleo en C#, no en SQL: la mediana no es una agregación estándar de SQLite.
            // Son a lo sumo ~20k filas (14 días × 1440 min), así que bajarlas enteras y calcular
            // acá es barato. El minuto en curso y el resto del día de hoy se separan del
            // histórico: aún no es un día completo, y si entrara a la mediana la sesgaría.
            var buckets = new List<double>[24];
            var maxPorHora = new double[24];
            // For disk the peak is read from the average column, because the table stores no
            // separate disk peak.
            var diasPorHora = new HashSet<DateOnly>[24];
            var actualPorHora = new List<double>[24];
            for (var h = 0; h < 24; h++)
            {
                buckets[h] = new List<double>();
                diasPorHora[h] = new HashSet<DateOnly>();
                actualPorHora[h] = new List<double>();
            }

            var hoyLocal = DateOnly.FromDateTime(DateTime.Now);

            try
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText =
                    $"SELECT marca, {colProm}, {colMax} FROM muestras " +
                    "WHERE marca >= $desde ORDER BY marca;";
                // The window is counted back from the moment of the call, so the oldest day is
                // usually partial.
                cmd.Parameters.AddWithValue("$desde",
                    DateTimeOffset.Now.AddDays(-dias).ToUnixTimeSeconds());
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Hours and days are taken in local time, so the hour profile follows the
                    // user's clock rather than UTC.
                    var marca = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)).ToLocalTime();
                    var hora = marca.Hour;
                    var prom = r.GetDouble(1);
                    var max = r.GetDouble(2);

                    // Today's rows go only into Actual. Their distinct days, peaks and counts stay
                    // out of the history figures.
                    if (DateOnly.FromDateTime(marca.DateTime) == hoyLocal) actualPorHora[hora].Add(prom);
                    else
                    {
                        buckets[hora].Add(prom);
                        maxPorHora[hora] = Math.Max(maxPorHora[hora], max);
                        diasPorHora[hora].Add(DateOnly.FromDateTime(marca.DateTime));
                    }
                }
            }
            catch { return Array.Empty<PuntoPerfil>(); }

            var resultado = new List<PuntoPerfil>(24);
            for (var h = 0; h < 24; h++)
            {
                var ordenada = buckets[h];
                // Percentil needs ascending order. An hour with no past data stays empty and
                // reports 0 for median and p90.
                ordenada.Sort();
                resultado.Add(new PuntoPerfil(
                    Hora: h,
                    P50: Percentil(ordenada, 0.5),
                    P90: Percentil(ordenada, 0.9),
                    Maximo: maxPorHora[h],
                    // Días DISTINTOS con dato en esa hora, no la cantidad de minutos: es la
                    // medida de "cuánto he observado este patrón en distintos días".
                    Dias: diasPorHora[h].Count,
                    Hoy: actualPorHora[h].Count > 0 ? actualPorHora[h].Average() : null,
                    Muestras: ordenada.Count));
            }
            return resultado;
        }
    }

    /// <summary>Percentil lineal sobre una lista YA ordenada; vacía → 0.</summary>
    private static double Percentil(List<double> ordenada, double fraccion)
    {
        if (ordenada.Count == 0) return 0;
        if (ordenada.Count == 1) return ordenada[0];
        // The percentile interpolates linearly between neighbours. With 5 sorted values and 0.9
        // the position is 3.6, so the result is v[3] + 0.6 × (v[4] − v[3]).
        var posicion = fraccion * (ordenada.Count - 1);
        var baja = (int)Math.Floor(posicion);
        var alta = (int)Math.Ceiling(posicion);
        if (baja == alta) return ordenada[baja];
        return ordenada[baja] + (ordenada[alta] - ordenada[baja]) * (posicion - baja);
    }

    /// <summary>
    /// Borra lo más viejo que <paramref name="dias"/> días Y, si hay espacio que recuperar,
    /// achica el archivo. Borrar filas en SQLite NO devuelve el espacio al sistema de archivos:
    /// las páginas quedan libres adentro del .db. Por eso se pasa el checkpoint del WAL y,
    /// sólo cuando de verdad hay algo para recuperar, un VACUUM — la operación más cara
    /// (reescribe el archivo entero, bloqueando escrituras).
    /// </summary>
    public void Prune(int dias)
    {
        lock (_gate)
        {
            try
            {
                using (var cmd = _db.CreateCommand())
                {
                    cmd.CommandText = @"DELETE FROM muestras WHERE marca < $limite;
DELETE FROM red WHERE marca < $limite;";
                    // Both tables are cut at the same instant, taken from now minus dias.
                    cmd.Parameters.AddWithValue("$limite",
                        DateTimeOffset.Now.AddDays(-dias).ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                }

                // Lo que se borró vuelve a ser páginas libres DENTRO del .db.
                Execute("PRAGMA wal_checkpoint(TRUNCATE);");

                // ¿Vale recuperar algo? freelist_count = páginas libres; page_count = total.
                // Si menos del 25 % del archivo está desperdiciado, el costo del VACUUM (reescribe
                // todo) no se justifica todavía.
                var libres = Escalar("PRAGMA freelist_count;");
                var totales = Escalar("PRAGMA page_count;");
                // VACUUM runs only when more than a quarter of the pages are free. For example,
                // 251 free of 1000 gives 1004 > 1000, so it runs; 250 free does not.
                if (totales > 0 && libres * 4 > totales) Execute("VACUUM;");
            }
            catch { /* podar es mantenimiento, no debe tumbar el servicio */ }
        }
    }

    public long CountRows()
    {
        lock (_gate)
        {
            try
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM muestras;";
                // Any error counts as zero rows.
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            catch { return 0; }
        }
    }

    private void Execute(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private long Escalar(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Guarda el minuto en curso al cerrar (por si quedó a medio formar).</summary>
    public void Dispose()
    {
        // The last partial minute is saved under the lock before the connection closes. Afterwards
        // no call can use the store.
        lock (_gate) { Persistir(); Reset(); }
        _db.Dispose();
    }

    // ---- Historial del speedtest ----

    /// <summary>
    /// Guarda una prueba. La llave es la marca (segundos, UTC); si dos pruebas caen en el mismo
    /// segundo se corre un segundo hacia adelante hasta encontrar hueco, para no perder ninguna.
    /// </summary>
    public void AddRed(Sampling.PruebaVelocidad p)
    {
        lock (_gate)
        {
            try
            {
                var marca = p.Marca.ToUnixTimeSeconds();
                // The key is moved forward up to 60 seconds to find a free second. If all of them
                // are taken, INSERT OR REPLACE overwrites the row at the last second tried.
                for (var intentos = 0; intentos < 60 && ExisteRed(marca); intentos++) marca++;

                using var cmd = _db.CreateCommand();
                cmd.CommandText = @"INSERT OR REPLACE INTO red (marca, bajada, subida, latencia, jitter, perdida)
VALUES ($marca, $bajada, $subida, $latencia, $jitter, $perdida);";
                cmd.Parameters.AddWithValue("$marca", marca);
                cmd.Parameters.AddWithValue("$bajada", p.BajadaMbps);
                cmd.Parameters.AddWithValue("$subida", p.SubidaMbps);
                cmd.Parameters.AddWithValue("$latencia", p.LatenciaMs);
                cmd.Parameters.AddWithValue("$jitter", p.JitterMs);
                cmd.Parameters.AddWithValue("$perdida", p.PerdidaPct);
                cmd.ExecuteNonQuery();
            }
            catch { /* el historial es secundario */ }
        }
    }

    private bool ExisteRed(long marca)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM red WHERE marca = $marca LIMIT 1;";
        cmd.Parameters.AddWithValue("$marca", marca);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Las pruebas más recientes (desde <paramref name="ventana"/>), de la más nueva a la más vieja.</summary>
    public IReadOnlyList<Sampling.PruebaVelocidad> QueryRed(TimeSpan ventana, int tope = 200)
    {
        lock (_gate)
        {
            var res = new List<Sampling.PruebaVelocidad>();
            try
            {
                var desde = DateTimeOffset.Now.Subtract(ventana).ToUnixTimeSeconds();
                using var cmd = _db.CreateCommand();
                cmd.CommandText = @"SELECT marca, bajada, subida, latencia, jitter, perdida
FROM red WHERE marca >= $desde ORDER BY marca DESC LIMIT $tope;";
                cmd.Parameters.AddWithValue("$desde", desde);
                cmd.Parameters.AddWithValue("$tope", tope);

                using var r = cmd.ExecuteReader();
                while (r.Read())
                    res.Add(new Sampling.PruebaVelocidad(
                        DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)).ToLocalTime(),
                        r.GetDouble(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5)));
                return res;
            }
            catch { return Array.Empty<Sampling.PruebaVelocidad>(); }
        }
    }
}
