// Stands in for the Docker Engine API v1.41 (HTTP/1.1 on a Unix socket), the calls DockerSampler makes.
// docker SOCKET STATE.json — state held in memory, loaded from STATE.json (every field optional; dates ISO 8601):
// {"cpus":4, "containers":[{"id","name","image":"postgres:16","state":"running|paused|exited|created","exitCode",
//   "created","startedAt","finishedAt","ports":[{"ip","private","public","type"}],"binds":["/src:/dst:ro","volume:/dst"],
//   "privileged","networkMode","pidMode","capAdd":[],"env":["K=V"],"user","labels":{},"restart","tty",
//   "logs":["stdout line",{"stderr":"line"}],"sizeRw","cpu":percent,"memory":bytes incl. cache,"cache","memoryLimit"}],
//  "images":[{"id","tags":["postgres:16"],"size","created"}], "registry":[images a pull can fetch, same shape],
//  "volumes":[{"name","driver","size","labels","created"}], "networks":[{"name","id","driver","scope"}] (default bridge, host, none),
//  "buildCache":[{"id","size","inUse","shared"}]}
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stubs;

static class Docker
{
    sealed class Puerto { public string Ip { get; set; } = ""; public int Private { get; set; } public int Public { get; set; } public string Type { get; set; } = "tcp"; }
    sealed class Cont
    {
        public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Image { get; set; } = "";
        public string State { get; set; } = "created"; public int ExitCode { get; set; }
        public DateTimeOffset? Created { get; set; } public DateTimeOffset? StartedAt { get; set; } public DateTimeOffset? FinishedAt { get; set; }
        public List<Puerto> Ports { get; set; } = []; public List<string> Binds { get; set; } = [];
        public bool Privileged { get; set; } public bool Tty { get; set; }
        public string NetworkMode { get; set; } = "bridge"; public string PidMode { get; set; } = ""; public string Restart { get; set; } = "no";
        public List<string> CapAdd { get; set; } = []; public List<string> Env { get; set; } = []; public string User { get; set; } = "";
        public Dictionary<string, string> Labels { get; set; } = []; public List<JsonElement> Logs { get; set; } = [];
        public long SizeRw { get; set; } public double Cpu { get; set; } public long Memory { get; set; } public long Cache { get; set; } public long MemoryLimit { get; set; }
        public ulong CpuNs, SysNs;
        public bool Vivo => State is "running" or "paused";
    }
    sealed class Img { public string Id { get; set; } = ""; public List<string> Tags { get; set; } = []; public long Size { get; set; } public DateTimeOffset? Created { get; set; } }
    sealed class Vol { public string Name { get; set; } = ""; public string Driver { get; set; } = "local"; public long Size { get; set; } public Dictionary<string, string> Labels { get; set; } = []; public DateTimeOffset? Created { get; set; } }
    sealed class Red { public string Name { get; set; } = ""; public string Id { get; set; } = ""; public string Driver { get; set; } = "bridge"; public string Scope { get; set; } = "local"; }
    sealed class Cache { public string Id { get; set; } = ""; public long Size { get; set; } public bool InUse { get; set; } public bool Shared { get; set; } }
    sealed class Estado
    {
        public int Cpus { get; set; } = Environment.ProcessorCount;
        public List<Cont> Containers { get; set; } = []; public List<Img> Images { get; set; } = []; public List<Img> Registry { get; set; } = [];
        public List<Vol> Volumes { get; set; } = []; public List<Cache> BuildCache { get; set; } = [];
        public List<Red> Networks { get; set; } = [new() { Name = "bridge" }, new() { Name = "host", Driver = "host" }, new() { Name = "none", Driver = "null" }];
    }
    // Request bodies, as DockerSampler sends them.
    sealed record Enlace(string? HostIp, string? HostPort);
    sealed record MontajeC(string? Type, string? Source, string? Target, bool ReadOnly);
    sealed record HostCfg(bool Privileged, string? NetworkMode, string? PidMode, List<string>? CapAdd, List<string>? Binds,
        List<MontajeC>? Mounts, Dictionary<string, List<Enlace>?>? PortBindings, Dictionary<string, string>? RestartPolicy);
    sealed record CrearC(string? Image, bool Tty, string? User, List<string>? Env, Dictionary<string, string>? Labels,
        Dictionary<string, JsonElement>? ExposedPorts, HostCfg? HostConfig);
    sealed record VolC(string? Name, string? Driver, Dictionary<string, string>? Labels);
    sealed record R(int Code, object? Cuerpo = null, IEnumerable<byte[]>? Trozos = null, string Tipo = "application/json");

    static readonly JsonSerializerOptions Opc = new() { PropertyNameCaseInsensitive = true };
    static Estado E = new();
    static readonly object L = new();

    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("uso: docker SOCKET ESTADO.json"); return 2; }
        E = JsonSerializer.Deserialize<Estado>(File.ReadAllText(args[1]), Opc) ?? new();
        var ahora = DateTimeOffset.UtcNow;
        foreach (var c in E.Containers)
        {
            if (c.Id == "") c.Id = Hash(c.Name);
            c.Created ??= ahora;
            if (c.Vivo || c.State == "exited") c.StartedAt ??= ahora;
            if (c.State == "exited") c.FinishedAt ??= ahora;
        }
        foreach (var i in E.Images.Concat(E.Registry))
        {
            i.Tags = i.Tags.Select(Etiqueta).ToList();
            if (i.Id == "") i.Id = Hash(string.Join(",", i.Tags));
            if (!i.Id.StartsWith("sha256:")) i.Id = "sha256:" + i.Id;
            i.Created ??= ahora;
        }
        foreach (var v in E.Volumes) v.Created ??= ahora;
        foreach (var n in E.Networks) if (n.Id == "") n.Id = Hash("red " + n.Name);
        for (int k = 0; k < E.BuildCache.Count; k++) if (E.BuildCache[k].Id == "") E.BuildCache[k].Id = Hash("cache " + k)[..25];

        File.Delete(args[0]);
        using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        s.Bind(new UnixDomainSocketEndPoint(args[0]));
        s.Listen(64);
        Console.WriteLine("listo");
        while (true) _ = Conexion(await s.AcceptAsync());
    }

    // ---- HTTP/1.1: several requests per connection, bodies by Content-Length or chunked ----

    sealed class Lector(Stream s)
    {
        readonly byte[] b = new byte[8192]; int i, n;
        public async ValueTask<int> Byte()
        {
            if (i == n) { n = await s.ReadAsync(b); i = 0; if (n == 0) return -1; }
            return b[i++];
        }
        public async Task<string?> Linea()
        {
            var l = new List<byte>(); int c;
            while ((c = await Byte()) >= 0 && c != '\n') l.Add((byte)c);
            return c < 0 && l.Count == 0 ? null : Encoding.UTF8.GetString(l.ToArray()).TrimEnd('\r');
        }
        public async Task Bytes(int k, MemoryStream m)
        {
            for (; k > 0; k--) { int c = await Byte(); if (c < 0) throw new EndOfStreamException(); m.WriteByte((byte)c); }
        }
    }

    static async Task Conexion(Socket so)
    {
        using var red = new NetworkStream(so, true);
        var l = new Lector(red);
        try
        {
            while (true)
            {
                string? linea;
                do linea = await l.Linea(); while (linea == "");
                if (linea is null) return;
                var p = linea.Split(' ');
                var cab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (await l.Linea() is { Length: > 0 } h)
                    if (h.IndexOf(':') is var dp and > 0) cab[h[..dp].Trim()] = h[(dp + 1)..].Trim();
                var cuerpo = new MemoryStream();
                if (cab.GetValueOrDefault("Transfer-Encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
                {
                    int k;
                    while ((k = Convert.ToInt32((await l.Linea() ?? "0").Split(';')[0].Trim(), 16)) > 0)
                    { await l.Bytes(k, cuerpo); await l.Linea(); }
                    while (await l.Linea() is { Length: > 0 }) { }
                }
                else if (int.TryParse(cab.GetValueOrDefault("Content-Length"), out var cl)) await l.Bytes(cl, cuerpo);
                var conexion = cab.GetValueOrDefault("Connection") ?? "";
                bool cerrar = conexion.Contains("close", StringComparison.OrdinalIgnoreCase)
                    || p.ElementAtOrDefault(2) == "HTTP/1.0" && !conexion.Contains("keep-alive", StringComparison.OrdinalIgnoreCase);
                R r;
                try { r = Atender(p[0], p.ElementAtOrDefault(1) ?? "/", Encoding.UTF8.GetString(cuerpo.ToArray())); }
                catch (Exception ex) when (ex is JsonException or FormatException) { r = Err(400, ex.Message); }
                await Escribir(red, r, cerrar);
                if (cerrar) return;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or FormatException) { }
    }

    static async Task Escribir(Stream red, R r, bool cerrar)
    {
        var cab = new StringBuilder($"HTTP/1.1 {r.Code} {Razon(r.Code)}\r\nApi-Version: 1.41\r\nDate: {DateTime.UtcNow:R}\r\n");
        if (cerrar) cab.Append("Connection: close\r\n");
        byte[] cuerpo = [];
        if (r.Trozos is not null) cab.Append($"Content-Type: {r.Tipo}\r\nTransfer-Encoding: chunked\r\n");
        else if (r.Code is not (204 or 304))
        {
            cuerpo = JsonSerializer.SerializeToUtf8Bytes(r.Cuerpo);
            cab.Append($"Content-Type: {r.Tipo}\r\nContent-Length: {cuerpo.Length}\r\n");
        }
        await red.WriteAsync(Encoding.ASCII.GetBytes(cab.Append("\r\n").ToString()));
        await red.WriteAsync(cuerpo);
        if (r.Trozos is not null)
        {
            foreach (var t in r.Trozos.Where(t => t.Length > 0))
            {
                await red.WriteAsync(Encoding.ASCII.GetBytes($"{t.Length:x}\r\n"));
                await red.WriteAsync(t);
                await red.WriteAsync("\r\n"u8.ToArray());
                await red.FlushAsync();
            }
            await red.WriteAsync("0\r\n\r\n"u8.ToArray());
        }
        await red.FlushAsync();
    }

    static string Razon(int c) => c switch
    {
        200 => "OK", 201 => "Created", 204 => "No Content", 304 => "Not Modified", 400 => "Bad Request",
        403 => "Forbidden", 404 => "Not Found", 409 => "Conflict", _ => "Internal Server Error"
    };

    // ---- API ----

    static R Err(int c, string m) => new(c, new { message = m });

    static R Atender(string metodo, string objetivo, string cuerpo)
    {
        var iq = objetivo.IndexOf('?');
        var q = iq >= 0 ? objetivo[(iq + 1)..] : "";
        // The version prefix is removed without any check, so any /vX.Y/ path is served and every
        // reply says Api-Version 1.41. The Docker daemon instead answers 400 for a version outside
        // the range it supports.
        var ruta = Regex.Replace(Uri.UnescapeDataString(iq >= 0 ? objetivo[..iq] : objetivo), @"^/v[\d.]+(?=/)", "");
        var qs = q.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2))
            .ToDictionary(x => Uri.UnescapeDataString(x[0]), x => Uri.UnescapeDataString(x.ElementAtOrDefault(1) ?? ""));
        var s = ruta.Trim('/').Split('/');
        lock (L) return (metodo, s) switch
        {
            ("GET", ["containers", "json"]) => new(200, E.Containers.Where(c => c.Vivo || Si(qs, "all")).Select(Resumen).ToList()),
            ("POST", ["containers", "create"]) => Crear(qs.GetValueOrDefault("name") ?? "", JsonSerializer.Deserialize<CrearC>(cuerpo, Opc)),
            ("GET", ["containers", var id, "json"]) => ConC(id, Inspeccion),
            ("GET", ["containers", var id, "stats"]) => ConC(id, Stats),
            ("GET", ["containers", var id, "logs"]) => ConC(id, c => Logs(c, qs)),
            ("POST", ["containers", var id, var a]) => ConC(id, c => Accion(c, a)),
            ("DELETE", ["containers", var id]) => ConC(id, c => BorrarC(c, Si(qs, "force"), Si(qs, "v"))),
            ("GET", ["images", "json"]) => new(200, E.Images.Select(i => Imagen(i, -1)).ToList()),
            ("POST", ["images", "create"]) => Pull(qs.GetValueOrDefault("fromImage") ?? "", qs.GetValueOrDefault("tag")),
            ("POST", ["images", "prune"]) => PodarImagenes(qs.GetValueOrDefault("filters")),
            ("GET", ["images", .. var n, "json"]) => BuscarI(string.Join("/", n)) is { } i
                ? new(200, new { i.Id, RepoTags = i.Tags, RepoDigests = Array.Empty<string>(), Parent = "", Created = Iso(i.Created),
                                 i.Size, VirtualSize = i.Size, Os = "linux", Architecture = "amd64" })
                : Err(404, $"No such image: {string.Join("/", n)}"),
            ("DELETE", ["images", .. var n]) => BorrarI(string.Join("/", n), Si(qs, "force")),
            ("GET", ["volumes"]) => new(200, new { Volumes = E.Volumes.Select(v => Volumen(v, false)).ToList(), Warnings = (string[]?)null }),
            ("POST", ["volumes", "create"]) => CrearV(JsonSerializer.Deserialize<VolC>(cuerpo.Length == 0 ? "{}" : cuerpo, Opc)!),
            ("POST", ["volumes", "prune"]) => PodarVolumenes(),
            ("DELETE", ["volumes", var n]) => BorrarV(n),
            ("GET", ["networks"]) => new(200, E.Networks.Select(Red_).ToList()),
            ("DELETE", ["networks", var n]) => BorrarRed(n),
            ("GET", ["system", "df"]) => new(200, new
            {
                LayersSize = E.Images.Sum(i => i.Size),
                Images = E.Images.Select(i => Imagen(i, E.Containers.Count(c => BuscarI(c.Image) == i))).ToList(),
                Containers = E.Containers.Select(c => new { c.Id, Names = new[] { "/" + c.Name }, c.Image, c.State, Status = Situacion(c),
                                                            c.SizeRw, SizeRootFs = c.SizeRw + (BuscarI(c.Image)?.Size ?? 0) }).ToList(),
                Volumes = E.Volumes.Select(v => Volumen(v, true)).ToList(),
                BuildCache = E.BuildCache.Select(b => new { ID = b.Id, Type = "regular", b.Size, b.InUse, b.Shared, UsageCount = 1 }).ToList(),
            }),
            ("POST", ["build", "prune"]) => PodarCache(),
            _ => Err(404, "page not found"),
        };
    }

    static bool Si(Dictionary<string, string> q, string k) => q.GetValueOrDefault(k) is "1" or "true" or "True";
    static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    static string Iso(DateTimeOffset? d) => d is { } x ? x.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ") : "0001-01-01T00:00:00Z";
    static string Etiqueta(string n) => n.LastIndexOf(':') > n.LastIndexOf('/') ? n : n + ":latest";

    static Cont? BuscarC(string id) =>
        E.Containers.FirstOrDefault(c => c.Id == id || c.Name == id.TrimStart('/'))
        ?? (E.Containers.Where(c => c.Id.StartsWith(id)).ToList() is [var u] ? u : null);
    static R ConC(string id, Func<Cont, R> f) => BuscarC(id) is { } c ? f(c) : Err(404, $"No such container: {id}");

    static Img? BuscarI(string n) =>
        E.Images.FirstOrDefault(i => i.Tags.Contains(Etiqueta(n)))
        ?? (n.Replace("sha256:", "") is { Length: > 0 } h && E.Images.Where(i => i.Id[7..].StartsWith(h)).ToList() is [var u] ? u : null);

    static string Duracion(DateTimeOffset? desde)
    {
        var t = DateTimeOffset.UtcNow - (desde ?? DateTimeOffset.UtcNow);
        return t.TotalSeconds < 1 ? "Less than a second" : t.TotalSeconds < 60 ? $"{(int)t.TotalSeconds} seconds"
            : t.TotalMinutes < 2 ? "About a minute" : t.TotalMinutes < 60 ? $"{(int)t.TotalMinutes} minutes"
            : t.TotalHours < 2 ? "About an hour" : t.TotalHours < 48 ? $"{(int)t.TotalHours} hours" : $"{(int)t.TotalDays} days";
    }

    static string Situacion(Cont c) => c.State switch
    {
        "running" => "Up " + Duracion(c.StartedAt),
        "paused" => "Up " + Duracion(c.StartedAt) + " (Paused)",
        "exited" => $"Exited ({c.ExitCode}) {Duracion(c.FinishedAt)} ago",
        _ => "Created",
    };

    /// <summary>
    /// Command is always an empty string, because no command is stored when a container is created.
    /// Docker shows the container's command here.
    /// </summary>
    static object Resumen(Cont c) => new
    {
        c.Id, Names = new[] { "/" + c.Name }, c.Image, ImageID = BuscarI(c.Image)?.Id ?? "", Command = "",
        Created = (c.Created ?? default).ToUnixTimeSeconds(),
        Ports = (c.Vivo ? c.Ports : []).Select(p => p.Public > 0
            ? (object)new { IP = p.Ip == "" ? "0.0.0.0" : p.Ip, PrivatePort = p.Private, PublicPort = p.Public, p.Type }
            : new { PrivatePort = p.Private, p.Type }).ToList(),
        c.Labels, c.State, Status = Situacion(c), HostConfig = new { c.NetworkMode },
    };

    // Binds ("origen:destino[:ro]"; an origin that is not a path names a volume) as inspect's Mounts.
    static IEnumerable<(string Tipo, string Origen, string Destino, bool RW, string Nombre)> Montajes(Cont c) =>
        c.Binds.Select(b => Regex.Match(b, @"^((?:[A-Za-z]:)?[^:]+):([^:]+)(?::([\w,]+))?$")).Where(m => m.Success).Select(m =>
        {
            var o = m.Groups[1].Value;
            bool volumen = !(o.StartsWith('/') || o.Contains('\\') || o.Length > 1 && o[1] == ':');
            return (volumen ? "volume" : "bind", volumen ? $"/var/lib/docker/volumes/{o}/_data" : o, m.Groups[2].Value,
                    !m.Groups[3].Value.Split(',').Contains("ro"), volumen ? o : "");
        });

    static int Referencias(Vol v) => E.Containers.Count(c => Montajes(c).Any(m => m.Nombre == v.Name));

    static R Inspeccion(Cont c)
    {
        var publicados = c.Ports.Where(p => p.Public > 0).GroupBy(p => $"{p.Private}/{p.Type}")
            .ToDictionary(g => g.Key, g => g.Select(p => new { HostIp = p.Ip, HostPort = p.Public.ToString() }).ToList());
        return new(200, new
        {
            c.Id, Created = Iso(c.Created), Name = "/" + c.Name, Image = BuscarI(c.Image)?.Id ?? "",
            State = new { Status = c.State, Running = c.Vivo, Paused = c.State == "paused", Restarting = false, OOMKilled = false, Dead = false,
                          c.ExitCode, Error = "", StartedAt = Iso(c.StartedAt), FinishedAt = Iso(c.FinishedAt) },
            HostConfig = new { c.Binds, c.NetworkMode, PortBindings = publicados, RestartPolicy = new { Name = c.Restart, MaximumRetryCount = 0 },
                               c.Privileged, c.PidMode, IpcMode = "private", CapAdd = c.CapAdd.Count > 0 ? c.CapAdd : null, SecurityOpt = (string[]?)null },
            Mounts = Montajes(c).Select(m => new { Type = m.Tipo, Name = m.Nombre, Source = m.Origen, Destination = m.Destino, m.RW,
                                                   Mode = m.RW ? "" : "ro", Propagation = m.Tipo == "bind" ? "rprivate" : "" }).ToList(),
            Config = new { Hostname = c.Id[..Math.Min(12, c.Id.Length)], c.User, c.Tty, c.Env, c.Image, c.Labels,
                           ExposedPorts = c.Ports.Select(p => $"{p.Private}/{p.Type}").Distinct().ToDictionary(k => k, _ => new { }) },
            NetworkSettings = new { Ports = c.Vivo ? publicados : [] },
        });
    }

    // CPU counters advance one second of every core per reading, the container's share by its "cpu" percent.
    static R Stats(Cont c)
    {
        object Cpu() => new { cpu_usage = new { total_usage = c.CpuNs }, system_cpu_usage = c.SysNs, online_cpus = c.Vivo ? E.Cpus : 0 };
        if (!c.Vivo) return new(200, new { id = c.Id, name = "/" + c.Name, read = Iso(null), cpu_stats = Cpu(), precpu_stats = Cpu(), memory_stats = new { } });
        var previo = Cpu();
        c.SysNs += (ulong)E.Cpus * 1_000_000_000;
        if (c.State == "running") c.CpuNs += (ulong)(c.Cpu / 100 * 1e9);
        return new(200, new
        {
            id = c.Id, name = "/" + c.Name, read = Iso(DateTimeOffset.UtcNow), cpu_stats = Cpu(), precpu_stats = previo,
            memory_stats = new { usage = c.Memory, limit = c.MemoryLimit, stats = new Dictionary<string, long> { ["inactive_file"] = c.Cache } },
        });
    }

    /// <summary>
    /// Only stdout, stderr and tail are read. follow, since, until and timestamps are ignored, so
    /// the reply is always the stored lines and then the end of the stream. Docker keeps the stream
    /// open with follow=1 and prefixes each line with a time when timestamps=1.
    /// </summary>
    static R Logs(Cont c, Dictionary<string, string> q)
    {
        bool o = Si(q, "stdout"), e = Si(q, "stderr");
        if (!o && !e) return Err(400, "Bad parameters: you must choose at least one stream");
        List<(int Flujo, string Texto)> lineas = c.Logs.Select(l => l.ValueKind == JsonValueKind.String ? (1, l.GetString()!) : (2, l.GetProperty("stderr").GetString()!))
            .Where(l => l.Item1 == 1 ? o : e).ToList();
        if (int.TryParse(q.GetValueOrDefault("tail"), out var n) && n >= 0) lineas = lineas.TakeLast(n).ToList();
        return new(200, Trozos: lineas.Select(l =>
        {
            var t = Encoding.UTF8.GetBytes(l.Texto + "\n");
            return c.Tty ? t : [(byte)l.Flujo, 0, 0, 0, (byte)(t.Length >> 24), (byte)(t.Length >> 16), (byte)(t.Length >> 8), (byte)t.Length, .. t];
        }).ToList(), Tipo: "application/vnd.docker.raw-stream");
    }

    static R Accion(Cont c, string a)
    {
        switch (a)
        {
            case "start" or "restart":
                if (a == "start" && c.State == "running") return new(304);
                if (a == "start" && c.State == "paused") return Err(409, "cannot start a paused container, try unpause instead");
                foreach (var p in c.Ports.Where(p => p.Public > 0))
                    if (E.Containers.Any(o => o != c && o.Vivo && o.Ports.Any(x => x.Public == p.Public && x.Type == p.Type
                                                    && (x.Ip is "" or "0.0.0.0" || p.Ip is "" or "0.0.0.0" || x.Ip == p.Ip))))
                        return Err(500, $"driver failed programming external connectivity on endpoint {c.Name}: Bind for {(p.Ip == "" ? "0.0.0.0" : p.Ip)}:{p.Public} failed: port is already allocated");
                if (c.Vivo) c.FinishedAt = DateTimeOffset.UtcNow;
                c.State = "running"; c.StartedAt = DateTimeOffset.UtcNow; c.ExitCode = 0; c.CpuNs = 0;
                break;
            case "stop":
                if (!c.Vivo) return new(304);
                c.State = "exited"; c.FinishedAt = DateTimeOffset.UtcNow;
                break;
            case "pause":
                if (c.State != "running") return Err(409, c.State == "paused" ? $"Container {c.Id} is already paused" : $"Container {c.Id} is not running");
                c.State = "paused";
                break;
            case "unpause":
                if (c.State != "paused") return Err(409, $"Container {c.Id} is not paused");
                c.State = "running";
                break;
            // Any other action, such as kill, wait, rename or attach, gets 404 here although
            // Docker serves it. Query parameters are not passed in, so stop ignores t and signal
            // and takes effect at once, and it keeps the stored ExitCode rather than taking one
            // from an exiting process.
            default: return Err(404, "page not found");
        }
        return new(204);
    }

    static R Crear(string nombre, CrearC? b)
    {
        if (b?.Image is not { Length: > 0 } imagen) return Err(400, "Config cannot be empty in order to create a container");
        if (nombre.Length > 0 && !Regex.IsMatch(nombre, "^/?[a-zA-Z0-9][a-zA-Z0-9_.-]+$"))
            return Err(400, $"Invalid container name ({nombre}), only [a-zA-Z0-9][a-zA-Z0-9_.-] are allowed");
        nombre = nombre.TrimStart('/');
        if (E.Containers.FirstOrDefault(c => c.Name == nombre) is { } otro)
            return Err(409, $"Conflict. The container name \"/{nombre}\" is already in use by container \"{otro.Id}\". You have to remove (or rename) that container to be able to reuse that name.");
        if (BuscarI(imagen) is null) return Err(404, $"No such image: {imagen}");
        var h = b.HostConfig;
        var id = Hash(nombre + DateTime.UtcNow.Ticks);
        // With no name given, the container is named after the first 12 hex characters of its id.
        // Docker instead generates a random two-word name joined by an underscore.
        var c = new Cont
        {
            Id = id, Name = nombre.Length > 0 ? nombre : id[..12], Image = imagen, Created = DateTimeOffset.UtcNow, Tty = b.Tty,
            User = b.User ?? "", Env = b.Env ?? [], Labels = b.Labels ?? [], Privileged = h?.Privileged ?? false,
            NetworkMode = h?.NetworkMode is { Length: > 0 } and not "default" ? h.NetworkMode : "bridge", PidMode = h?.PidMode ?? "",
            CapAdd = h?.CapAdd ?? [], Restart = h?.RestartPolicy?.GetValueOrDefault("Name") ?? "no",
            Binds = [.. h?.Binds ?? [], .. (h?.Mounts ?? []).Select(m => $"{m.Source}:{m.Target}{(m.ReadOnly ? ":ro" : "")}")],
        };
        foreach (var (clave, enlaces) in h?.PortBindings ?? [])
            foreach (var e in enlaces ?? [])
                c.Ports.Add(new() { Ip = e.HostIp ?? "", Private = int.Parse(clave.Split('/')[0]), Type = clave.Split('/').ElementAtOrDefault(1) ?? "tcp",
                                    Public = int.TryParse(e.HostPort, out var pp) ? pp : 0 });
        foreach (var clave in (b.ExposedPorts ?? []).Keys.Where(k => !c.Ports.Any(p => $"{p.Private}/{p.Type}" == k)))
            c.Ports.Add(new() { Private = int.Parse(clave.Split('/')[0]), Type = clave.Split('/').ElementAtOrDefault(1) ?? "tcp" });
        foreach (var m in Montajes(c).Where(m => m.Nombre != "" && !E.Volumes.Any(v => v.Name == m.Nombre)))
            E.Volumes.Add(new() { Name = m.Nombre, Created = DateTimeOffset.UtcNow });
        E.Containers.Add(c);
        return new(201, new { Id = id, Warnings = Array.Empty<string>() });
    }

    static R BorrarC(Cont c, bool forzar, bool volumenes)
    {
        if (c.Vivo && !forzar)
            return Err(409, $"You cannot remove a {c.State} container {c.Id}. Stop the container before attempting removal or force remove");
        E.Containers.Remove(c);
        // v=true also drops its anonymous volumes (64-hex names) that no other container mounts.
        if (volumenes) E.Volumes.RemoveAll(v => Regex.IsMatch(v.Name, "^[0-9a-f]{64}$") && Montajes(c).Any(m => m.Nombre == v.Name) && Referencias(v) == 0);
        return new(204);
    }

    static object Imagen(Img i, int contenedores) => new
    {
        i.Id, ParentId = "", RepoTags = i.Tags.Count > 0 ? i.Tags : ["<none>:<none>"], RepoDigests = Array.Empty<string>(),
        Created = (i.Created ?? default).ToUnixTimeSeconds(), i.Size, VirtualSize = i.Size, SharedSize = -1, Labels = (object?)null, Containers = contenedores,
    };

    static R BorrarI(string n, bool forzar)
    {
        if (BuscarI(n) is not { } i) return Err(404, $"No such image: {n}");
        var corto = i.Id[7..19];
        var usan = E.Containers.Where(c => BuscarI(c.Image) == i).ToList();
        if (usan.FirstOrDefault(c => c.Vivo) is { } v)
            return Err(409, $"conflict: unable to delete {corto} (cannot be forced) - image is being used by running container {v.Id[..12]}");
        bool porEtiqueta = i.Tags.Contains(Etiqueta(n)) && !i.Id[7..].StartsWith(n.Replace("sha256:", ""));
        if (porEtiqueta && i.Tags.Count > 1)
        {
            i.Tags.Remove(Etiqueta(n));
            return new(200, new[] { new Dictionary<string, string> { ["Untagged"] = Etiqueta(n) } });
        }
        if (!forzar && usan.Count > 0)
            return Err(409, $"conflict: unable to delete {corto} (must be forced) - image is being used by stopped container {usan[0].Id[..12]}");
        if (!forzar && i.Tags.Count > 1)
            return Err(409, $"conflict: unable to delete {corto} (must be forced) - image is referenced in multiple repositories");
        E.Images.Remove(i);
        return new(200, Borradas([i]));
    }

    static List<Dictionary<string, string>> Borradas(IEnumerable<Img> imgs) =>
        imgs.SelectMany(i => i.Tags.Select(t => new Dictionary<string, string> { ["Untagged"] = t })
                                   .Append(new() { ["Deleted"] = i.Id })).ToList();

    // filters={"dangling":["false"]} removes every image no container uses; by default only untagged ones.
    static R PodarImagenes(string? filtros)
    {
        // Only the dangling filter is honoured. Docker's until and label filters for image prune
        // are ignored, so they never narrow what is removed.
        var f = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(filtros is { Length: > 0 } ? filtros : "{}");
        bool colgantes = !(f!.TryGetValue("dangling", out var d) && (d.ValueKind == JsonValueKind.Array
            ? d.EnumerateArray().Any(x => x.GetString() is "false" or "0")
            : d.EnumerateObject().Any(x => x.Name is "false" or "0")));
        var quitar = E.Images.Where(i => !E.Containers.Any(c => BuscarI(c.Image) == i) && (!colgantes || i.Tags.Count == 0)).ToList();
        E.Images.RemoveAll(quitar.Contains);
        return new(200, new { ImagesDeleted = quitar.Count > 0 ? Borradas(quitar) : null, SpaceReclaimed = quitar.Sum(i => i.Size) });
    }

    static R PodarCache()
    {
        var quitar = E.BuildCache.Where(b => !b.InUse && !b.Shared).ToList();
        E.BuildCache.RemoveAll(quitar.Contains);
        return new(200, new { CachesDeleted = quitar.Select(b => b.Id).ToList(), SpaceReclaimed = quitar.Sum(b => b.Size) });
    }

    static object Volumen(Vol v, bool uso) => new
    {
        CreatedAt = Iso(v.Created), v.Driver, v.Labels, Mountpoint = $"/var/lib/docker/volumes/{v.Name}/_data", v.Name, Scope = "local",
        UsageData = uso ? new { v.Size, RefCount = Referencias(v) } : null,
    };

    static R CrearV(VolC b)
    {
        var nombre = b.Name is { Length: > 0 } n ? n : Hash("volumen " + DateTime.UtcNow.Ticks);
        if (E.Volumes.FirstOrDefault(v => v.Name == nombre) is not { } vol)
            E.Volumes.Add(vol = new() { Name = nombre, Driver = b.Driver ?? "local", Labels = b.Labels ?? [], Created = DateTimeOffset.UtcNow });
        return new(201, Volumen(vol, false));
    }

    static R BorrarV(string n)
    {
        if (E.Volumes.FirstOrDefault(v => v.Name == n) is not { } vol) return Err(404, $"get {n}: no such volume");
        var usan = E.Containers.Where(c => Montajes(c).Any(m => m.Nombre == n)).Select(c => c.Id).ToList();
        if (usan.Count > 0) return Err(409, $"remove {n}: volume is in use - [{string.Join(", ", usan)}]");
        E.Volumes.Remove(vol);
        return new(204);
    }

    // API 1.41: prune takes every local volume no container mounts.
    static R PodarVolumenes()
    {
        var quitar = E.Volumes.Where(v => Referencias(v) == 0).ToList();
        E.Volumes.RemoveAll(quitar.Contains);
        return new(200, new { VolumesDeleted = quitar.Select(v => v.Name).ToList(), SpaceReclaimed = quitar.Sum(v => v.Size) });
    }

    static IEnumerable<Cont> Miembros(Red n) => E.Containers.Where(c => c.Vivo && (c.NetworkMode == n.Name || c.NetworkMode == n.Id));

    /// <summary>
    /// The list fills Containers with the live members. Docker's network list leaves that map empty
    /// and reports members only on GET /networks/{id}, which is not routed here and gets 404.
    /// </summary>
    static object Red_(Red n) => new
    {
        n.Name, n.Id, n.Scope, n.Driver, EnableIPv6 = false, Internal = false, Attachable = false,
        Containers = Miembros(n).ToDictionary(c => c.Id, c => new { c.Name, EndpointID = Hash(c.Id + n.Id), MacAddress = "", IPv4Address = "", IPv6Address = "" }),
        Options = new { }, Labels = new { },
    };

    static R BorrarRed(string id)
    {
        if ((E.Networks.FirstOrDefault(n => n.Name == id || n.Id == id) ?? (E.Networks.Where(n => n.Id.StartsWith(id)).ToList() is [var u] ? u : null)) is not { } red)
            return Err(404, $"network {id} not found");
        if (red.Name is "bridge" or "host" or "none") return Err(403, $"{red.Name} is a pre-defined network and cannot be removed");
        if (Miembros(red).Any()) return Err(403, $"error while removing network: network {red.Name} id {red.Id} has active endpoints");
        E.Networks.Remove(red);
        return new(204);
    }

    // NDJSON progress, one line per layer step; the image joins the local ones (or gains the tag).
    static R Pull(string desde, string? etiqueta)
    {
        if (desde.Length == 0) return Err(400, "fromImage is required");
        var nombre = Etiqueta(etiqueta is { Length: > 0 } ? desde + ":" + etiqueta : desde);
        var repo = nombre[..nombre.LastIndexOf(':')];
        var tag = nombre[(repo.Length + 1)..];
        if (E.Registry.FirstOrDefault(i => i.Tags.Contains(nombre)) is not { } r)
            return Err(404, E.Registry.Any(i => i.Tags.Any(t => t.StartsWith(repo + ":")))
                ? $"manifest for {nombre} not found: manifest unknown: manifest unknown"
                : $"pull access denied for {repo}, repository does not exist or may require 'docker login': denied: requested access to the resource is denied");
        var lineas = new List<object> { new { status = $"Pulling from {repo}", id = tag } };
        var local = E.Images.FirstOrDefault(i => i.Id == r.Id);
        bool alDia = local?.Tags.Contains(nombre) == true;
        if (!alDia)
        {
            for (int k = 0; k < 3; k++)
            {
                var capa = r.Id.Substring(7 + k * 12, 12);
                long total = r.Size / 3;
                lineas.Add(new { status = "Pulling fs layer", progressDetail = new { }, id = capa });
                lineas.Add(new { status = "Downloading", progressDetail = new { current = total / 2, total }, id = capa });
                lineas.Add(new { status = "Download complete", progressDetail = new { }, id = capa });
                lineas.Add(new { status = "Pull complete", progressDetail = new { }, id = capa });
            }
            foreach (var otra in E.Images) otra.Tags.Remove(nombre);
            if (local is null) E.Images.Add(new() { Id = r.Id, Tags = [nombre], Size = r.Size, Created = r.Created });
            else local.Tags.Add(nombre);
        }
        lineas.Add(new { status = "Digest: sha256:" + Hash("digest " + r.Id) });
        lineas.Add(new { status = (alDia ? "Status: Image is up to date for " : "Status: Downloaded newer image for ") + nombre });
        return new(200, Trozos: lineas.Select(l => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(l) + "\r\n")).ToList());
    }
}
