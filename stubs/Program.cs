// Stand-ins for the servers Vigía talks to, on 127.0.0.1 (see README, "Stand-ins").
// dotnet stubs/bin/Debug/net10.0/Stubs.dll NAME ARGS…
namespace Stubs;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("uso: NAME ARGS…"); return 2; }
        var resto = args[1..];
        switch (args[0])
        {
            case "docker": return await Docker.Run(resto);
            case "ollama": return await Ollama.Run(resto);
            case "smtp": return await Smtp.Run(resto);
            case "webhook": return await Webhook.Run(resto);
            case "velocidad": return await Velocidad.Run(resto);
            case "router": return await Router.Run(resto);
            case "canal": return await Canal.Run(resto);
            default: Console.Error.WriteLine($"desconocido: {args[0]}"); return 2;
        }
    }
}
