// Stand-in for the SMM Control WhatsApp service: `dotnet run --project stubs/SmmControl -- PORT`
// listens on http://127.0.0.1:PORT until stopped.
using SmmControl;

if (args.Length == 0 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SmmControl PORT");
    return 2;
}

await using var server = await SmmControlServer.StartAsync(port);
Console.WriteLine($"SMM Control stand-in listening on {server.Url}");
await server.App.WaitForShutdownAsync();
return 0;
