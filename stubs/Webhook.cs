// Stands in for a webhook receiver (Slack, Teams, n8n): keeps every POST body as DIR/NNNN.json and answers 200 "ok".
using System.Text;

namespace Stubs;

static class Webhook
{
    public static async Task<int> Run(string[] args)
    {
        var dir = Directory.CreateDirectory(args[1]).FullName;
        var l = Escucha.Abrir(int.Parse(args[0]));
        Console.WriteLine("listo");
        await Escucha.Servir(l, async c =>
        {
            if (c.Request.HttpMethod != "POST") { c.Response.StatusCode = 405; return; }
            Escucha.Guardar(dir, "json", await Escucha.Cuerpo(c));
            await c.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes("ok"));
        });
        return 0;
    }
}
