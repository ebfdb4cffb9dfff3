// Shared by the HTTP stand-ins: an HttpListener on 127.0.0.1, its serving loop, JSON replies and numbered files.
using System.Net;
using System.Text.Json;

namespace Stubs;

static class Escucha
{
    static int _archivos;

    public static HttpListener Abrir(int puerto)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        l.Start();
        return l;
    }

    public static async Task Servir(HttpListener l, Func<HttpListenerContext, Task> atender)
    {
        while (true)
        {
            var c = await l.GetContextAsync();
            _ = Task.Run(async () =>
            {
                try { await atender(c); }
                catch (Exception e) { Console.Error.WriteLine($"{c.Request.Url}: {e.Message}"); try { c.Response.StatusCode = 500; } catch { } }
                finally { try { c.Response.Close(); } catch { } }
            });
        }
    }

    // The whole body, chunked or not.
    public static async Task<byte[]> Cuerpo(HttpListenerContext c)
    {
        var m = new MemoryStream();
        await c.Request.InputStream.CopyToAsync(m);
        return m.ToArray();
    }

    public static async Task Json(HttpListenerContext c, object o, int codigo = 200)
    {
        var b = JsonSerializer.SerializeToUtf8Bytes(o);
        c.Response.StatusCode = codigo;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = b.Length;
        await c.Response.OutputStream.WriteAsync(b);
    }

    // DIR/0001.ext, 0002.ext…; written aside and moved, so a reader never sees half a file.
    public static void Guardar(string dir, string ext, byte[] datos)
    {
        var ruta = Path.Combine(dir, $"{Interlocked.Increment(ref _archivos):D4}.{ext}");
        File.WriteAllBytes(ruta + ".tmp", datos);
        File.Move(ruta + ".tmp", ruta);
    }
}
