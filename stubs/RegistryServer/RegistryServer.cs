// Stand-in for the registry server, which is not part of this library and cannot be had here.
// It keeps its records in memory and answers the client's JSON packets over HTTP and UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

using Think.Service.Registry.Entity;

namespace Think.Service.Registry.Stubs;

/// <summary>
/// A small in-memory registry: HTTP POSTs to http://*:PORT/api/ and UDP datagrams to PORT each
/// carry a JSON ServicePacket and get the reply packet back.
/// </summary>
public class RegistryServer : IDisposable
{
    #region Variables
    private readonly object _lock = new object();
    private readonly List<ServiceInfo> _services = new List<ServiceInfo>();
    private readonly HttpListener _http = new HttpListener();
    private readonly RegistryClient.UdpClientEx _udp;
    #endregion
    #region Constructor
    public RegistryServer(ushort port)
    {
        _http.Prefixes.Add($"http://*:{port}/api/");
        _udp = new RegistryClient.UdpClientEx(new IPEndPoint(IPAddress.Any, port));
    }
    #endregion
    #region Public methods
    public void Start()
    {
        _http.Start();
        _ = ServeHttp();
        _ = ServeUdp();
    }

    public void Dispose()
    {
        _http.Close();
        _udp.Dispose();
    }
    #endregion
    #region Private methods
    /// <summary>
    /// Does the work that a request packet asks for and returns the reply packet.
    /// </summary>
    private ServicePacket Handle(ServicePacket packet)
    {
        Console.WriteLine($"{packet.Type}: {packet.Info.Length} info(s)");
        lock (_lock)
        {
            switch (packet.Type)
            {
                case ServicePacketType.Register:
                    foreach (var info in packet.Info)
                    {
                        _services.RemoveAll(x => SameEntry(x, info));
                        _services.Add(info);
                    }
                    return Reply(ServicePacketType.ConfirmRegister, packet.Info);
                case ServicePacketType.Ping:
                    return Reply(ServicePacketType.ConfirmPing, packet.Info.Where(i => _services.Any(x => SameEntry(x, i))));
                case ServicePacketType.Deregister:
                    var removed = _services.Where(x => packet.Info.Any(i => SameEntry(x, i))).ToArray();
                    _services.RemoveAll(removed.Contains);
                    return Reply(ServicePacketType.ConfirmDeregister, removed);
                case ServicePacketType.Discover:
                    return Reply(ServicePacketType.ConfirmDiscover, _services
                        .Where(x => x.Expire == null || x.Expire.Value.ToUniversalTime() > DateTime.UtcNow)
                        .Where(x => packet.Info.Length == 0 || packet.Info.Any(f => Matches(x, f))));
                default:
                    return Reply(ServicePacketType.Unknown, Array.Empty<ServiceInfo>());
            }
        }
    }

    private async Task ServeHttp()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync();
            }
            catch (Exception) when (!_http.IsListening)
            {
                return;
            }
            try
            {
                using var reader = new StreamReader(context.Request.InputStream);
                var reply = Handle(JsonSerializer.Deserialize<ServicePacket>(await reader.ReadToEndAsync()));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"bad request: {ex.Message}");
                context.Response.StatusCode = 400;
            }
            context.Response.Close();
        }
    }

    private async Task ServeUdp()
    {
        while (true)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await _udp.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            try
            {
                var data = JsonSerializer.SerializeToUtf8Bytes(Handle(JsonSerializer.Deserialize<ServicePacket>(datagram.Buffer)));
                await _udp.SendAsync(data, data.Length, datagram.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"bad datagram: {ex.Message}");
            }
        }
    }

    private static ServicePacket Reply(ServicePacketType type, IEnumerable<ServiceInfo> infos)
    {
        return new ServicePacket() { Type = type, Info = infos.ToArray() };
    }

    /// <summary>
    /// The store holds one entry per (Id, Host).
    /// </summary>
    private static bool SameEntry(ServiceInfo a, ServiceInfo b)
    {
        return a.Id == b.Id && a.Host == b.Host;
    }

    /// <summary>
    /// Each field that the filter gives must be equal, and each of its attributes present with
    /// the same value.
    /// </summary>
    private static bool Matches(ServiceInfo info, ServiceInfo filter)
    {
        return (string.IsNullOrEmpty(filter.Type) || filter.Type == info.Type)
            && (string.IsNullOrEmpty(filter.Name) || filter.Name == info.Name)
            && (string.IsNullOrEmpty(filter.Host) || filter.Host == info.Host)
            && (filter.Port == 0 || filter.Port == info.Port)
            && filter.Attributes.All(a => info.Attributes.TryGetValue(a.Key, out var value) && value == a.Value);
    }
    #endregion
}
