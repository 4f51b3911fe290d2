// The library's example: dotnet run --project example -- HOST PORT NAME...
// A HOST of "-" means no host: the client then broadcasts over UDP on the local network.
using System;
using System.Linq;

using Think.Service.Registry;
using Think.Service.Registry.Entity;

const string type = "EXAMPLE";
var services = args.Skip(2).Select((name, i) => new ServiceInfo()
{
    Type = type,
    Name = name,
    Port = (ushort)(8000 + i),
    Attributes = { ["version"] = "1.0" },
});
var client = new RegistryClient(services, host: args[0] == "-" ? null : args[0], port: ushort.Parse(args[1]),
    exceptionHandling: e => Console.WriteLine($"error: {e.Message}"));

client.PacketRecieved += (s, e) => Console.WriteLine($"{e.Packet.Type}: "
    + string.Join(", ", e.Packet.Info.Select(i => $"{i.Name} {i.Host}:{i.Port}")));
client.ServiceDiscovered += (s, e) => Console.WriteLine($"  discovered {e.Info.Name} ({e.Id})");

await client.RegisterService();
await client.DiscoverService(new[] { new Filter() { Type = type } }, timeoutMilliseconds: 3000);
await client.PingService();
await client.DeregisterService();
