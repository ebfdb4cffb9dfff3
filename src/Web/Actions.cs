namespace Vigia.Agent.Web;

/// <summary>
/// Acciones nativas que el panel necesita para ser una herramienta de verdad y no un
/// espejo de Google Admin: matar un proceso por PID y bloquear o desbloquear un puerto
/// en el firewall de Windows.
/// </summary>
public static class Actions
{
    /// <summary>Prefijo de las reglas creadas por Vigía, para poder listarlas y retirarlas sin tocar las del resto del sistema.</summary>
    private const string RulePrefix = "Vigia - bloqueo";

    private static readonly TimeSpan BloqueadosValidez = TimeSpan.FromMinutes(1);
    private static readonly object BloqueadosCandado = new();
    private static IReadOnlyList<string>? _bloqueados;
    private static DateTime _bloqueadosLeidos;

    /// <summary>
    /// Descarta el resultado cacheado al crear o retirar una regla, para que
    /// <see cref="ListBlocked()"/> refleje el cambio en la siguiente consulta.
    /// </summary>
    private static void InvalidarBloqueados()
    {
        lock (BloqueadosCandado) _bloqueados = null;
    }

    /// <summary>
    /// Finaliza un proceso. Comprueba el ejecutable antes de matar para no hacerlo
    /// sobre un proceso distinto, cuya identidad cambió tras la recolección.
    /// </summary>
    public static ActionResult KillProcess(int pid, string exeEsperado)
    {
        // PIDs 0 to 4 are the idle and System processes; anything at or below 4 is refused before
        // Windows is asked.
        if (pid <= 4)
            return new ActionResult(false, "No se puede finalizar un proceso del núcleo de Windows.");
        try
        {
            using var proceso = System.Diagnostics.Process.GetProcessById(pid);
            var nombre = proceso.ProcessName;
            // StartsWith lets "chrome.exe" match ProcessName "chrome", which has no extension; an
            // empty expected name disables the check entirely.
            if (!string.IsNullOrEmpty(exeEsperado) &&
                !exeEsperado.StartsWith(nombre, StringComparison.OrdinalIgnoreCase))
            {
                // El PID se recicló: el proceso que el técnico vio ya no existe.
                return new ActionResult(false,
                    $"El PID {pid} ya no corresponde a {exeEsperado} sino a {nombre}. No se hizo nada.");
            }
            proceso.Kill(entireProcessTree: false);
            return new ActionResult(true, $"{exeEsperado} (PID {pid}) finalizado.");
        }
        catch (ArgumentException)
        {
            return new ActionResult(false, $"El proceso {pid} ya no existe.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new ActionResult(false,
                Sampling.StaticInfo.IsElevated()
                    ? $"Windows denegó finalizar el PID {pid}: es un proceso protegido."
                    : $"Sin permisos para finalizar el PID {pid}. Ejecuta Vigía como administrador.");
        }
        catch (Exception ex)
        {
            return new ActionResult(false, "No se pudo finalizar el proceso: " + ex.Message);
        }
    }

    /// <summary>Bloquea un puerto en entrada, en el firewall de Windows.</summary>
    public static ActionResult BlockPort(int puerto, string protocolo)
    {
        if (puerto is < 1 or > 65535)
            return new ActionResult(false, "Numero de puerto fuera de rango.");
        // Anything other than "UDP" becomes TCP, so an unknown protocol blocks TCP and no error is
        // returned.
        protocolo = protocolo.Equals("UDP", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";
        if (!Sampling.StaticInfo.IsElevated())
            return new ActionResult(false,
                "Crear reglas de firewall requiere privilegios de administrador. " +
                "Cierra Vigía y vuelve a abrirlo con 'Ejecutar como administrador'.");

        // The name must match UnblockPort's exactly, because deletion is by name; a rule built
        // with a different spelling could not be removed.
        var nombre = $"{RulePrefix} {puerto}/{protocolo}";
        // Se ejecuta netsh con argumentos por separado (ArgumentList), nunca
        // concatenando una cadena de comando, para no abrir ninguna vía de
        // inyección aunque el valor viniera del panel.
        var result = RunNetsh("advfirewall", "firewall", "add", "rule",
            $"name={nombre}", "dir=in", "action=block", $"protocol={protocolo}", $"localport={puerto}");
        // The cache is invalidated even when netsh fails, because a partial change would otherwise
        // stay hidden for up to a minute.
        InvalidarBloqueados();
        if (!result.ok)
            return new ActionResult(false, "netsh no pudo crear la regla: " + result.msg);
        return new ActionResult(true, $"Regla de firewall creada: entrada bloqueada en {puerto}/{protocolo}.");
    }

    /// <summary>Retira una regla de bloqueo creada por Vigía.</summary>
    public static ActionResult UnblockPort(int puerto, string protocolo)
    {
        protocolo = protocolo.Equals("UDP", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";
        if (!Sampling.StaticInfo.IsElevated())
            return new ActionResult(false, "Retirar reglas de firewall requiere privilegios de administrador.");
        var nombre = $"{RulePrefix} {puerto}/{protocolo}";
        var result = RunNetsh("advfirewall", "firewall", "delete", "rule", $"name={nombre}");
        InvalidarBloqueados();
        // Any netsh failure is reported as "no rule existed", including failures with another
        // cause.
        if (!result.ok)
            return new ActionResult(false, $"No habia ninguna regla de Vigia para {puerto}/{protocolo}.");
        return new ActionResult(true, $"Regla retirada: {puerto}/{protocolo} vuelve a estar permitido.");
    }

    /// <summary>
    /// Lista los puertos que Vigía tiene bloqueados en este equipo, en formato
    /// "443/TCP" (o "53/UDP"): lo que sigue al prefijo en el nombre de cada regla
    /// "Vigia - bloqueo 443/TCP", de forma que se pueden ver y retirar sin tocar
    /// las del resto del sistema.
    ///
    /// Consultar netsh es caro, así que el resultado se cachea durante un minuto.
    /// </summary>
    public static IReadOnlyList<string> ListBlocked()
    {
        lock (BloqueadosCandado)
        {
            // A cached list newer than one minute is returned without running netsh;
            // InvalidarBloqueados sets it to null so the next call reads the rules again.
            if (_bloqueados is { } cached && DateTime.UtcNow - _bloqueadosLeidos < BloqueadosValidez)
                return cached;
        }

        // netsh runs outside the lock, so two callers with an expired cache may both query it; the
        // last one to finish writes the cache.
        var r = RunNetsh("advfirewall", "firewall", "show", "rule", "name=all");
        if (!r.ok) return Array.Empty<string>();
        // Se busca por el nombre de la regla de Vigía, que es lo único que nos
        // interesa de la salida, sea cual sea el idioma de netsh.
        var puertos = r.msg.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Contains(RulePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(l =>
            {
                // Takes the text after the prefix, so "Nombre de regla: Vigia - bloqueo 443/TCP"
                // gives "443/TCP"; Distinct collapses repeated names into one entry.
                var i = l.IndexOf(RulePrefix, StringComparison.OrdinalIgnoreCase) + RulePrefix.Length;
                return l[i..].Trim();   // "443/TCP"
            })
            .Distinct()
            .ToList();
        lock (BloqueadosCandado)
        {
            _bloqueados = puertos;
            _bloqueadosLeidos = DateTime.UtcNow;
        }
        return puertos;
    }

    /// <summary>
    /// Ejecuta netsh y devuelve (correcto, salida). Guarda la salida estándar y la
    /// de error por separado y devuelve la de error si no está vacía.
    /// Timeout de 15 s: si netsh no responde, se mata y se devuelve un fallo.
    /// </summary>
    private static (bool ok, string msg) RunNetsh(params string[] args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return (false, "no se pudo iniciar netsh");
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Both streams are read at the same time as the wait; if netsh fills one pipe buffer
            // while nobody reads it, it blocks and never exits.
            var outTask = p.StandardOutput.ReadToEndAsync(cts.Token);
            var errTask = p.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                // The wait blocks synchronously; cts cancels it after 15 s, and the same token
                // also cancels the reads.
                p.WaitForExitAsync(cts.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // A failed Kill is ignored, since the process may have exited on its own between
                // the timeout and this call.
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "netsh no respondio en 15 segundos");
            }
            var stdout = outTask.GetAwaiter().GetResult();
            var stderr = errTask.GetAwaiter().GetResult();
            // stderr takes priority only when it has visible text; otherwise stdout is returned,
            // because the whole message comes from that stream.
            var salida = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            // Success depends only on the exit code; the text is the message returned, whatever it
            // contains.
            return (p.ExitCode == 0, salida.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Finaliza un proceso y todo su árbol de descendientes, a partir del árbol de
    /// padres del sistema y empezando por <paramref name="raiz"/>.
    ///
    /// Centrarlo en la raíz y no contra cualquier proceso con ese ejecutable: si hay
    /// tres Chrome, el botón del panel debe matar el que el técnico vio, no los otros dos.
    /// </summary>
    public static ActionResult KillTree(int raiz, string exeEsperado)
    {
        if (raiz <= 4)
            return new ActionResult(false, "No se puede finalizar un proceso del núcleo de Windows.");

        // The root's executable is checked before any descendant dies: if its PID was reused, the
        // other process and its children are left alone.
        string actual;
        try { using var proceso = System.Diagnostics.Process.GetProcessById(raiz); actual = proceso.ProcessName; }
        catch (ArgumentException) { return new ActionResult(false, $"El proceso {raiz} ya no existe."); }
        if (!string.IsNullOrEmpty(exeEsperado) && !exeEsperado.StartsWith(actual, StringComparison.OrdinalIgnoreCase))
            return new ActionResult(false, $"El PID {raiz} ya no corresponde a {exeEsperado} sino a {actual}. No se hizo nada.");

        var self = Environment.ProcessId;
        var padres = Native.Toolhelp.Padres();

        // 1. Descendientes de la raíz, por el árbol de padres del sistema.
        var hijos = new Dictionary<int, List<int>>();
        // Entries whose PID equals their parent are skipped, otherwise a process would count as
        // its own child and the walk would reach it twice.
        foreach (var (pid, ppid) in padres)
            if (pid != ppid)
                (hijos.TryGetValue(ppid, out var l) ? l : hijos[ppid] = new()).Add(pid);

        var blanco = new List<(int pid, int nivel)>();    // (pid, profundidad desde la raíz)
        var visto = new HashSet<int> { raiz };
        var cola = new Queue<(int pid, int nivel)>();
        cola.Enqueue((raiz, 0));
        while (cola.Count > 0)
        {
            var (pid, nivel) = cola.Dequeue();
            blanco.Add((pid, nivel));
            if (hijos.TryGetValue(pid, out var desc))
                foreach (var d in desc)
                    if (d > 4 && d != self && visto.Add(d))
                        cola.Enqueue((d, nivel + 1));
        }

        // 2. Matar de lo más profundo hacia arriba.
        //    Solo la raíz exige que el ejecutable coincida: descendientes de otro nombre
        //    (el hijo de un script, por ejemplo) se matan igual, son parte del subproceso.
        int bien = 0, mal = 0;
        string? primerError = null;
        // Deepest level first, so children die before their parent; if the root went first,
        // orphans would keep running with no parent linking them back to the tree.
        foreach (var (pid, _) in blanco.OrderByDescending(x => x.nivel))
        {
            // Only the root is checked against exeEsperado; descendants pass an empty name so
            // KillProcess skips the name check and kills them whatever their executable.
            var r = KillProcess(pid, pid == raiz ? exeEsperado : "");
            if (r.Ok) bien++;
            else { mal++; primerError ??= r.Mensaje; }
        }

        // Un árbol no es indivisible: si Windows se niega a matar un proceso, el resto
        // sigue corriendo, y decir "Final completo" encima sería mentirle al técnico.
        if (bien == 0) return new ActionResult(false, primerError ?? "No se finalizó ningún proceso.");
        // Everything succeeded; bien equal to 1 means only the root was in the tree.
        if (mal == 0)
            return new ActionResult(true,
                bien == 1 ? $"{exeEsperado} (PID {raiz}) finalizado; no tenía descendientes."
                          : $"{bien} procesos finalizados.");
        // A partial kill still counts as success, but the first error is appended so the
        // technician can see that something survived.
        return new ActionResult(true, $"{bien} de {bien + mal} finalizados. {primerError}");
    }
}
