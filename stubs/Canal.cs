// Stands in for the update channel (Settings.CanalActualizaciones): GET /PATH answers the file DIR/PATH (the signed
// manifest's envelope, catalogo-seguridad.json beside it) or 404; each request is printed as "GET /PATH CODE".
namespace Stubs;

static class Canal
{
    public static async Task<int> Run(string[] args)
    {
        var dir = Path.GetFullPath(args[1]) + "/";
        var l = Escucha.Abrir(int.Parse(args[0]));
        Console.WriteLine("listo");
        await Escucha.Servir(l, async c =>
        {
            var ruta = Path.GetFullPath(dir + Uri.UnescapeDataString(c.Request.Url!.AbsolutePath).TrimStart('/'));
            var hay = c.Request.HttpMethod == "GET" && ruta.StartsWith(dir) && File.Exists(ruta);
            Console.WriteLine($"{c.Request.HttpMethod} {c.Request.Url.AbsolutePath} {(hay ? 200 : 404)}");
            if (!hay) { c.Response.StatusCode = 404; return; }
            var datos = await File.ReadAllBytesAsync(ruta);
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = datos.Length;
            await c.Response.OutputStream.WriteAsync(datos);
        });
        return 0;
    }
}
