// Stand-in for the registry server: dotnet run --project stubs/RegistryServer -- [PORT]
using System;
using System.Threading;

using Think.Service.Registry.Stubs;

var port = args.Length > 0 ? ushort.Parse(args[0]) : (ushort)4822;
using var server = new RegistryServer(port);
server.Start();
Console.WriteLine($"Registry stand-in on port {port}: HTTP http://*:{port}/api/ and UDP. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
