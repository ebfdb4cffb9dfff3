/*
 * Keeps a SQLite record of listening ports, services and startup entries, plus a log of how they
 * change between passes. Contrastar builds the current snapshot and compares it with the inventory
 * table. It then hands both to Guardar, which upserts rows, deletes rows and logs changes in one
 * transaction. Recientes, Desde and Podar read or trim what those passes left behind. Every public
 * method takes the same lock, because all of them share one open connection.
 */
using Microsoft.Data.Sqlite;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Storage;

// Inventario e historial de cambios del equipo. Registra qué puertos escucha,
// qué servicios hay y qué programas arrancan con Windows, y anota cuándo
// aparece, desaparece o cambia cualquiera de ellos.
//
// La primera pasada fija la línea base y no anota nada: lo que ya estaba
// funcionando no es un "cambio", y volcar el inventario entero en el
// historial sólo lo ensuciaría.
public sealed class Inventario : IDisposable
{
    /// <summary>
    /// One connection is opened in the constructor and used by every query; the lock below keeps
    /// calls from different threads from interleaving on it.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly object _candado = new();

    public Inventario(string ruta)
    {
        // Creates the folder for the database file so that opening a path whose folder does not
        // exist yet does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        _db = new SqliteConnection($"Data Source={ruta}");
        _db.Open();
        // Write-ahead logging lets readers proceed while a write transaction is open.
        Ejecutar("PRAGMA journal_mode=WAL;");
        // The inventory has one row per (clase, clave), with primera and ultima as Unix seconds of
        // the first and latest sighting. Cambios is an append-only log with no key, indexed on
        // marca because Recientes and Podar both filter on it. IF NOT EXISTS lets reopening an
        // existing file keep its rows.
        Ejecutar("""
            CREATE TABLE IF NOT EXISTS inventario (
                clase       TEXT NOT NULL,
                clave       TEXT NOT NULL,
                descripcion TEXT NOT NULL,
                primera     INTEGER NOT NULL,
                ultima      INTEGER NOT NULL,
                PRIMARY KEY (clase, clave)
            );

            CREATE TABLE IF NOT EXISTS cambios (
                marca       INTEGER NOT NULL,
                categoria   TEXT NOT NULL,
                clase       TEXT NOT NULL,
                clave       TEXT NOT NULL,
                descripcion TEXT NOT NULL,
                antes       TEXT
            );

            CREATE INDEX IF NOT EXISTS ix_cambios_marca ON cambios(marca);
            """);
    }

    // Compara el foto de ahora contra lo guardado y devuelve lo que cambió
    // desde la pasada anterior. Siempre guarda el foto nuevo, aunque no haya
    // diferencias, para que el inventario refleje el estado vigente.
    public IReadOnlyList<Cambio> Contrastar(
        IReadOnlyList<PortSample> puertos,
        IReadOnlyList<ServiceSample> servicios,
        IReadOnlyList<StartupSample> inicio,
        DateTimeOffset ahora)
    {
        lock (_candado)
        {
            // The baseline is detected from an empty table, not from a flag. If every item
            // disappears and is deleted, the next pass is again treated as a baseline and logs
            // nothing.
            var primeraVez = Contar() == 0;
            // The key is the class plus an identity (port/protocol, service name or startup entry
            // name). The value is the text that gets compared, so any difference in executable,
            // service, start mode, publisher or state counts as a change.
            var actual = new Dictionary<(string Clase, string Clave), string>();

            // Sólo puertos a la escucha; los efímeros (49152 en adelante) no cuentan.
            foreach (var puerto in puertos.Where(p => p.Estado == "Escuchando" && p.Puerto < 49152))
            {
                var servicio = puerto.Servicio;
                // Port 49151 is kept and 49152 is not. The indexer overwrites, so two listeners
                // with the same port and protocol leave only the last one's description.
                actual[("puerto", $"{puerto.Puerto}/{puerto.Protocolo}")] =
                    $"{puerto.Puerto}/{puerto.Protocolo} · {puerto.Exe}" +
                    (!string.IsNullOrEmpty(servicio) ? " (" + servicio + ")" : "");
            }
            foreach (var s in servicios)
                actual[("servicio", s.Nombre)] = s.Descripcion + " · inicio " + s.Inicio;
            foreach (var n in inicio)
                actual[("inicio", n.Nombre)] = $"{n.Nombre} · {n.Editor} · {n.Estado}";

            // Read before Guardar runs, so it still holds the state from the previous pass.
            var guardado = LeerGuardado();

            var detectados = new List<Cambio>();
            if (!primeraVez)
            {
                // Keys present now but not stored are new. Keys present in both with different
                // text are changes and carry the old text in antes.
                foreach (var ((clase, clave), descripcion) in actual)
                {
                    if (!guardado.TryGetValue((clase, clave), out var antes))
                        detectados.Add(new(ahora, "apareció", clase, clave, descripcion, null));
                    else if (antes != descripcion)
                        detectados.Add(new(ahora, "cambió", clase, clave, descripcion, antes));
                }
                // Stored keys that are absent now are reported with their last stored description,
                // since there is no current one.
                foreach (var ((clase, clave), descripcion) in guardado)
                    if (!actual.ContainsKey((clase, clave)))
                        detectados.Add(new(ahora, "desapareció", clase, clave, descripcion, null));
            }

            // This also runs on the baseline pass with an empty change list, which fills the table
            // so that the next call is no longer treated as the first.
            Guardar(actual, detectados, ahora);
            return detectados;
        }
    }

    private int Contar()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM inventario;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private Dictionary<(string Clase, string Clave), string> LeerGuardado()
    {
        var resultado = new Dictionary<(string, string), string>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT clase, clave, descripcion FROM inventario;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) resultado[(r.GetString(0), r.GetString(1))] = r.GetString(2);
        return resultado;
    }

    private void Guardar(
        Dictionary<(string Clase, string Clave), string> actual,
        IReadOnlyList<Cambio> cambios,
        DateTimeOffset ahora)
    {
        // One timestamp serves the whole pass, so every upserted row and every logged change
        // shares the same marca.
        var marca = ahora.ToUnixTimeSeconds();
        // If any statement below throws, the transaction is disposed without Commit and nothing
        // from this pass is kept; the exception reaches the caller of Contrastar.
        using var tx = _db.BeginTransaction();

        using (var cmd = _db.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict only descripcion and ultima are updated, so primera keeps the time the
            // item was first seen.
            cmd.CommandText = """
                INSERT INTO inventario (clase, clave, descripcion, primera, ultima)
                VALUES ($clase, $clave, $descripcion, $marca, $marca)
                ON CONFLICT(clase, clave) DO UPDATE SET
                    descripcion = excluded.descripcion,
                    ultima = excluded.ultima;
                """;
            // The parameters are built once and only their values change per row; $marca is set a
            // single time because it is the same for every row.
            var pClase = cmd.CreateParameter(); pClase.ParameterName = "$clase"; cmd.Parameters.Add(pClase);
            var pClave = cmd.CreateParameter(); pClave.ParameterName = "$clave"; cmd.Parameters.Add(pClave);
            var pDesc = cmd.CreateParameter(); pDesc.ParameterName = "$descripcion"; cmd.Parameters.Add(pDesc);
            var pMarca = cmd.CreateParameter(); pMarca.ParameterName = "$marca"; pMarca.Value = marca;
            cmd.Parameters.Add(pMarca);
            foreach (var ((clase, clave), descripcion) in actual)
            {
                pClase.Value = clase; pClave.Value = clave; pDesc.Value = descripcion;
                cmd.ExecuteNonQuery();
            }
        }

        // Lo que desapareció se elimina del inventario: si vuelve a aparecer,
        // eso es nuevo ("apareció") y no un cambio respecto de hace una semana.
        var desaparecidos = cambios.Where(c => c.Categoria == "desapareció").ToList();
        // Deletions come from the change list rather than the snapshot, so a baseline pass deletes
        // nothing.
        if (desaparecidos.Count > 0)
        {
            using var del = _db.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM inventario WHERE clase = $clase AND clave = $clave;";
            var pClase = del.CreateParameter(); pClase.ParameterName = "$clase"; del.Parameters.Add(pClase);
            var pClave = del.CreateParameter(); pClave.ParameterName = "$clave"; del.Parameters.Add(pClave);
            foreach (var d in desaparecidos)
            {
                pClase.Value = d.Clase; pClave.Value = d.Clave;
                del.ExecuteNonQuery();
            }
        }

        if (cambios.Count > 0)
        {
            using var ins = _db.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = """
                INSERT INTO cambios (marca, categoria, clase, clave, descripcion, antes)
                VALUES ($marca, $categoria, $clase, $clave, $descripcion, $antes);
                """;
            var pMarca = ins.CreateParameter(); pMarca.ParameterName = "$marca"; pMarca.Value = marca;
            ins.Parameters.Add(pMarca);
            var pCategoria = ins.CreateParameter(); pCategoria.ParameterName = "$categoria"; ins.Parameters.Add(pCategoria);
            var pClase = ins.CreateParameter(); pClase.ParameterName = "$clase"; ins.Parameters.Add(pClase);
            var pClave = ins.CreateParameter(); pClave.ParameterName = "$clave"; ins.Parameters.Add(pClave);
            var pDesc = ins.CreateParameter(); pDesc.ParameterName = "$descripcion"; ins.Parameters.Add(pDesc);
            var pAntes = ins.CreateParameter(); pAntes.ParameterName = "$antes"; ins.Parameters.Add(pAntes);
            foreach (var c in cambios)
            {
                pCategoria.Value = c.Categoria; pClase.Value = c.Clase; pClave.Value = c.Clave;
                // Appearances and disappearances have no antes and are stored as SQL NULL.
                pDesc.Value = c.Descripcion; pAntes.Value = (object?)c.Antes ?? DBNull.Value;
                ins.ExecuteNonQuery();
            }
        }

        tx.Commit();
    }

    // Últimos cambios, de cualquier categoría, dentro de una ventana de tiempo,
    // del más reciente al más antiguo.
    public IReadOnlyList<Cambio> Recientes(TimeSpan ventana, int tope = 300)
    {
        lock (_candado)
        {
            var resultado = new List<Cambio>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
                SELECT marca, categoria, clase, clave, descripcion, antes
                FROM cambios WHERE marca >= $desde
                ORDER BY marca DESC LIMIT $tope;
                """;
            // The window is measured from the clock at call time, not from a pass timestamp. For a
            // one-day window at 1,700,000,000 seconds, desde is 1,699,913,600, and a row with
            // exactly that marca is included.
            cmd.Parameters.AddWithValue("$desde", DateTimeOffset.Now.Subtract(ventana).ToUnixTimeSeconds());
            // The limit applies after sorting, so with the default 300 only the newest 300 rows in
            // the window come back.
            cmd.Parameters.AddWithValue("$tope", tope);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                resultado.Add(new(
                    DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(0)).ToLocalTime(),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3),
                    r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetString(5)));
            }
            return resultado;
        }
    }

    // Desde cuándo hay datos en el inventario (la pasada que fija la línea
    // base), o null si todavía está vacío.
    public DateTimeOffset? Desde()
    {
        lock (_candado)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT MIN(primera) FROM inventario;";
            var valor = cmd.ExecuteScalar();
            // MIN over an empty table returns a single NULL, which arrives as DBNull and becomes
            // null here.
            return valor is null or DBNull ? null : DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(valor)).ToLocalTime();
        }
    }

    // Borra los cambios con más de `dias` días. El inventario en sí no tiene
    // retención: lo que ya no está, ya no está.
    public void Podar(int dias)
    {
        lock (_candado)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "DELETE FROM cambios WHERE marca < $limite;";
            // For example, dias = 30 puts the cutoff 2,592,000 seconds before now.
            cmd.Parameters.AddWithValue("$limite", DateTimeOffset.Now.AddDays(-dias).ToUnixTimeSeconds());
            cmd.ExecuteNonQuery();
        }
    }

    private void Ejecutar(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => _db.Dispose();
}
