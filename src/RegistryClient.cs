using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Think.Service.Registry.Entity;
using Think.Service.Registry.Helpers;

namespace Think.Service.Registry
{
    /// <summary>
    /// Реестр сервисов.
    /// </summary>
    public class RegistryClient
    {
        #region UDP client
        /// <summary>
        /// UDP client whose socket gets Broadcast and DontRoute set right after construction, so it
        /// may send to broadcast addresses and only reaches directly attached networks, bypassing
        /// gateways; AskUDP itself creates plain UdpClient instances.
        /// </summary>
        public class UdpClientEx : UdpClient
        {
            public UdpClientEx() : base()
            {
                var socket = Client;

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            }

            public UdpClientEx(IPEndPoint ipLocalEndPoint) : base(ipLocalEndPoint)
            {
                var socket = Client;

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            }
        }
        #endregion
        /// <summary>
        /// Protocol version stamped on every outgoing packet; being a mutable static, a change
        /// applies to all instances at once.
        /// </summary>
        public static int VERSION = 1;
        #region Variables
        /// <summary>
        /// Services sent by Register, Ping and Deregister; kept unique by Id, and the first entry
        /// seen with a given Id wins.
        /// </summary>
        private List<ServiceInfo> _services;
        /// <summary>
        /// Null or empty selects UDP broadcast in Ask; any other value selects HTTP to this host.
        /// </summary>
        private string _host;
        private string _schema;
        /// <summary>
        /// Used both as the HTTP port in the URL and as the destination port of UDP broadcasts.
        /// </summary>
        private ushort _port;
        private JsonSerializerOptions _options;
        /// <summary>
        /// Defaults to a no-op so handler calls never need a null check; the constructor replaces
        /// it only with a non-null handler.
        /// </summary>
        private Action<Exception> _exceptionHandling = (e) => { };
        #endregion
        #region Events
        /// <summary>
        /// Raised once for every decoded reply on either transport, after the per-call callback has
        /// run.
        /// </summary>
        public event EventHandler<ServicePacketEventArgs> PacketRecieved;
        /// <summary>
        /// Raised only during discovery, once per ServiceInfo inside each reply.
        /// </summary>
        public event EventHandler<ServiceInfoEventArgs> ServiceDiscovered;
        #endregion
        #region Constructor
        /// <summary>
        /// Создаёт клиента для взаимодействием с registry.
        /// </summary>
        /// <param name="services">Перечень сервисов.</param>
        /// <param name="schema">Http-схема подключения.</param>
        /// <param name="host">Указывается host, если используется подключение через http, иначе при подключении через UDP используется рассылка в локальную сеть.</param>
        /// <param name="port">Номер порта.</param>
        /// <param name="exceptionHandling">Обработка исключений.</param>
        public RegistryClient(IEnumerable<ServiceInfo> services = null, string schema = "http", string host = null, ushort port = 4822, Action<Exception> exceptionHandling = null)
        {
            _options = JsonHelpers.GetSerializerOptions();
            _services = new List<ServiceInfo>();
            if (services != null)
            {
                foreach (var srv in services)
                {
                    // Checking against the growing list also drops duplicates within the input
                    // itself, e.g. two entries with Id 5 leave only the first.
                    if (!_services.Any(x => x.Id == srv.Id))
                    {
                        _services.Add(srv);
                    }
                }
            }
            _schema = schema;
            _host = host;
            _port = port;
            if (exceptionHandling != null)
                _exceptionHandling = exceptionHandling;
        }
        #endregion
        #region Publick methods
        /// <summary>
        /// Регистрирует переданные сервисы в реестре.
        /// </summary>
        /// <param name="services">Перечень регистрируемых сервисов.</param>
        /// <param name="timeoutMilliseconds">Таймаут, при котором происходит отмена действия, 10 секунд по умолчанию</param>
        public async Task<IEnumerable<ServicePacket>> RegisterService(IEnumerable<ServiceInfo> services = null, int? timeoutMilliseconds = null)
        {
            if (services != null)
            {
                foreach (var srv in services)
                {
                    // Same first-wins dedup as the constructor, so calling again with already
                    // known services only adds new Ids.
                    if (!_services.Any(x => x.Id == srv.Id))
                    {
                        _services.Add(srv);
                    }
                }
            }
            // With no services nothing is sent and no timer is started.
            if (!_services.Any())
                return Array.Empty<ServicePacket>();

            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds ?? 10000);
            var timeoutToken = new CancellationTokenSource();
            timeoutToken.CancelAfter(timeout);

            // Cancelled by the callback handed to Ask, so the first reply ends the wait; linked
            // with the timer, whichever fires first cancels linkedToken. Example: with 10000 ms
            // and a reply at 300 ms, UDP listening stops at about 300 ms.
            CancellationTokenSource response = new CancellationTokenSource();
            var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken.Token, response.Token).Token;

            // The same timeout also goes to Ask in milliseconds, where the HTTP path uses it as
            // the request timeout.
            return await Ask(new ServicePacket()
            {
                Version = VERSION,
                Type = ServicePacketType.Register,
                Info = _services.ToArray()
            }, (int?)timeout.TotalMilliseconds, linkedToken, (p) => response.Cancel());
        }
        /// <summary>
        /// Проверяет наличие сервисов в реестре.
        /// </summary>
        /// <param name="timeoutMilliseconds">Таймаут, при котором происходит отмена действия, 10 секунд по умолчанию</param>
        public async Task<IEnumerable<ServicePacket>> PingService(int? timeoutMilliseconds = null)
        {
            // Same first-reply-or-timeout pattern as RegisterService, but it only sends the
            // services already stored and never adds any.
            if (!_services.Any())
                return Array.Empty<ServicePacket>();

            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds ?? 10000);
            var timeoutToken = new CancellationTokenSource();
            timeoutToken.CancelAfter(timeout);

            CancellationTokenSource response = new CancellationTokenSource();
            var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken.Token, response.Token).Token;

            return await Ask(new ServicePacket()
            {
                Version = VERSION,
                Type = ServicePacketType.Ping,
                Info = _services.ToArray()
            }, (int?)timeout.TotalMilliseconds, linkedToken, (p) => response.Cancel());
        }
        /// <summary>
        /// Удаляет сервисы из реестра
        /// </summary>
        /// <param name="timeoutMilliseconds">Таймаут, при котором происходит отмена действия, 10 секунд по умолчанию</param>
        public async Task<IEnumerable<ServicePacket>> DeregisterService(int? timeoutMilliseconds = null)
        {
            // Sends the stored list with the Deregister type; the list itself is kept, so the same
            // services can be registered again later.
            if (!_services.Any())
                return Array.Empty<ServicePacket>();

            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds ?? 10000);
            var timeoutToken = new CancellationTokenSource();
            timeoutToken.CancelAfter(timeout);

            CancellationTokenSource response = new CancellationTokenSource();
            var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken.Token, response.Token).Token;

            return await Ask(new ServicePacket()
            {
                Version = VERSION,
                Type = ServicePacketType.Deregister,
                Info = _services.ToArray()
            }, (int?)timeout.TotalMilliseconds, linkedToken, (p) => response.Cancel());
        }
        /// <summary>
        /// Производит выборку сервисов по заданному фильтру.
        /// </summary>
        /// <param name="filters">Набор фильтров.</param>
        /// <param name="discoverAction">Действие при обнаружении сервиса.</param>
        /// <param name="timeoutMilliseconds">Таймаут, при котором происходит отмена действия, 60 секунд по умолчанию</param>
        /// <param name="token">Внешний токен отмены. Если используется, необходимо чтобы он был отменён.</param>
        public async Task<IEnumerable<ServicePacket>> DiscoverService(IEnumerable<Filter> filters = null, Action<ServiceInfo> discoverAction = null, int? timeoutMilliseconds = null, CancellationToken? token = null)
        {
            using (CancellationTokenSource timeoutToken = new CancellationTokenSource())
            {
                CancellationToken? timeout = null;
                // Three cases: no external token gives a 60000 ms default timer; an external token
                // without a timeout uses only that token, so it must be cancelled to end UDP
                // listening; both given are linked below.
                if (timeoutMilliseconds != null || token == null)
                {
                    timeoutToken.CancelAfter(TimeSpan.FromMilliseconds(timeoutMilliseconds ?? 60000));
                    timeout = timeoutToken.Token;
                }

                // The linked source is disposed when the request ends, so its registration on the
                // external token does not outlive the call.
                using CancellationTokenSource linkedSource = token != null && timeout != null ? CancellationTokenSource.CreateLinkedTokenSource(timeout.Value, token.Value) : null;
                // Picks the linked source first, then whichever single token exists; it falls back
                // to CancellationToken.None only when neither is set.
                CancellationToken? linkedToken = null;
                if (linkedSource != null)
                    linkedToken = linkedSource.Token;
                else if (token != null)
                    linkedToken = token;
                else if (timeout != null)
                    linkedToken = timeout;

                // Each filter becomes a ServiceInfo with a null Type turned into an empty string
                // and a null Port into 0; with no filters an empty Info array is sent.
                return await Ask(new ServicePacket()
                {
                    Version = VERSION,
                    Type = ServicePacketType.Discover,
                    Info = filters?.Select(x => new ServiceInfo()
                    {
                        Type = x.Type ?? string.Empty,
                        Name = x.Name,
                        Host = x.Host,
                        Port = x.Port ?? 0,
                        Attributes = x.Attributes.ToDictionary(k => k.Key, v => v.Value)
                    }).ToArray() ?? new ServiceInfo[0]
                }, timeoutMilliseconds, linkedToken.GetValueOrDefault(CancellationToken.None), (p) =>
                {
                    // Replies without Info are ignored here; discoverAction runs for every entry
                    // of a reply before ServiceDiscovered is raised for any of them.
                    if (p.Info != null)
                    {
                        if (discoverAction != null)
                        {
                            foreach (var info in p.Info)
                            {
                                discoverAction(info);
                            }
                        }

                        if (ServiceDiscovered != null)
                        {
                            foreach (var info in p.Info)
                            {
                                // The event carries the entry's Id next to the entry itself.
                                ServiceDiscovered(this, new ServiceInfoEventArgs(info.Id, info));
                            }
                        }
                    }
                });
            }
        }
        #endregion
        #region Private methods
        private async Task<IEnumerable<ServicePacket>> Ask(ServicePacket packet, int? timeoutMilliseconds, CancellationToken token, Action<ServicePacket> inernalAction = null)
        {
            // Transport choice rests only on _host, so one instance always talks over the same
            // transport.
            if (string.IsNullOrEmpty(_host))
                return await AskUDP(packet, token, inernalAction);
            else
                return await AskHttp(packet, timeoutMilliseconds, token, inernalAction);
        }
        private async Task<IEnumerable<ServicePacket>> AskHttp(ServicePacket packet, int? timeoutMilliseconds, CancellationToken token, Action<ServicePacket> inernalAction = null)
        {
            var results = new List<ServicePacket>();
            try
            {
                // Every packet type goes to the same endpoint; the server tells them apart by the
                // Type field.
                var url = $"{_schema}://{_host}:{_port}/api/";
                // For Register, Ping and Deregister each service is repeated once per local IPv4
                // address, with an empty Host set to that address; e.g. 2 services and 2 addresses
                // give 4 entries. Null Clone results are dropped, and if none remain the original
                // Info is sent.
                var p = new ServicePacket()
                {
                    Type = packet.Type,
                    Version = packet.Version,
                    Info = packet.Type != ServicePacketType.Register && packet.Type != ServicePacketType.Ping && packet.Type != ServicePacketType.Deregister ? packet.Info : NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast)
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .SelectMany(a => packet.Info.Select(x =>
                        {
                            var info = x.Clone() as ServiceInfo;
                            if (info != null && string.IsNullOrEmpty(info.Host))
                                info.Host = a.Address.ToString();
                            return info;
                        }))
                        .Where(x => x != null)
                        .ToArray() is { Length: > 0 } infos ? infos : packet.Info
                };
                // Serialized with the shared options from JsonHelpers, the same ones used to read
                // replies.
                var jsonPacket = JsonSerializer.Serialize(p, _options);
                string responseText = null;

                // A fresh non-keep-alive request per call; the body is written synchronously
                // before the response is awaited.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.KeepAlive = false;
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                // With no timeout given, as in discovery without one, the request keeps its own
                // default timeout.
                if (timeoutMilliseconds.HasValue)
                {
                    req.Timeout = timeoutMilliseconds.Value;
                }

                // The request stream is wrapped in a StreamWriter and disposed by it, which ends
                // the body before GetResponseAsync.
                if (!string.IsNullOrEmpty(jsonPacket))
                {
                    var stream = req.GetRequestStream();
                    using (StreamWriter swJSONPayload = new StreamWriter(stream))
                    {
                        swJSONPayload.Write(jsonPacket);
                    }
                }

                try
                {
                    // On success the whole body is read as text; if the stream is null
                    // responseText stays null.
                    using (var httpResponse = await req.GetResponseAsync() as HttpWebResponse)
                    {
                        var httpResponseStream = httpResponse.GetResponseStream();
                        if (httpResponseStream != null)
                            using (StreamReader streamReader = new StreamReader(httpResponseStream))
                                responseText = streamReader.ReadToEnd();
                        httpResponse.Close();
                    }
                }
                catch (WebException ex)
                {
                    // An error response body is drained and closed, with any failure while doing
                    // so ignored; responseText stays null and only the WebException is reported.
                    try
                    {
                        var httpResponseStream = ex.Response.GetResponseStream();
                        if (httpResponseStream != null)
                            using (StreamReader streamReader = new StreamReader(httpResponseStream))
                                streamReader.ReadToEnd();
                        ex.Response.Close();
                    }
                    catch
                    {
                    }

                    _exceptionHandling(ex);
                }

                // When no body was read, Deserialize is given null and throws, so that path
                // reports to the handler and yields no result.
                try
                {
                    var response = JsonSerializer.Deserialize<ServicePacket>(responseText, _options);
                    ProcessResponse(inernalAction, results, response);
                }
                catch (Exception ex)
                {
                    _exceptionHandling(ex);
                }
            }
            catch (Exception ex)
            {
                _exceptionHandling(ex);
            }

            // The HTTP path yields at most one packet, since the server sends one JSON reply per
            // request.
            return results;
        }
        private async Task<IEnumerable<ServicePacket>> AskUDP(ServicePacket packet, CancellationToken token, Action<ServicePacket> inernalAction = null)
        {
            var results = new List<ServicePacket>();

            var clients = new List<UdpClient>();
            try
            {
                // Only interfaces that are up, multicast-capable and not loopback are used; each
                // of their IPv4 unicast addresses gets its own client.
                var ifs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast)
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                foreach (var i in ifs)
                {
                    foreach (var a in i.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            try
                            {
                                // Bound to the address on an ephemeral port so replies come back
                                // to this socket; it is listed at once, so it is still listened on
                                // and disposed even if a later step fails.
                                var client = new UdpClient(new IPEndPoint(a.Address, 0));
                                clients.Add(client);

                                client.EnableBroadcast = true;

                                // Each address gets its own Clone result, so the Host filled below
                                // matches the address the broadcast leaves from.
                                var p = packet.Clone() as ServicePacket;
                                if (p == null)
                                    continue;

                                if (p.Type == ServicePacketType.Register || p.Type == ServicePacketType.Ping || p.Type == ServicePacketType.Deregister)
                                {
                                    foreach (var info in p.Info)
                                    {
                                        if (string.IsNullOrEmpty(info.Host))
                                            info.Host = a.Address.ToString();
                                    }
                                }

                                string buffer = JsonSerializer.Serialize(p, _options);

                                var data = Encoding.UTF8.GetBytes(buffer);

                                await client.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Broadcast, _port));
                            }
                            catch (TaskCanceledException)
                            {
                            }
                            catch (SocketException ex)
                            {
                                // InvalidArgument socket errors are skipped silently; other socket
                                // errors are reported and the loop moves on to the next address.
                                if (ex.SocketErrorCode != SocketError.InvalidArgument)
                                    _exceptionHandling(ex);
                            }
                            catch (Exception ex)
                            {
                                _exceptionHandling(ex);
                            }
                        }
                    }
                }

                // WhenAll waits for every listener, and each ends only when the token is
                // cancelled, so the call lasts until the first-reply cancel or the timeout;
                // replies are joined in client order.
                foreach (var r in await Task.WhenAll(clients.Select(c => AwaitUdpResponse(c, token, inernalAction))))
                    results.AddRange(r);
            }
            catch (TaskCanceledException)
            {
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode != SocketError.InvalidArgument)
                    _exceptionHandling(ex);
            }
            catch (Exception ex)
            {
                _exceptionHandling(ex);
            }
            finally
            {
                // Disposing here also covers clients whose send failed.
                foreach (var client in clients)
                    client.Dispose();
            }

            return results;
        }
        private async Task<IEnumerable<ServicePacket>> AwaitUdpResponse(UdpClient client, CancellationToken token, Action<ServicePacket> inernalAction = null)
        {
            var results = new List<ServicePacket>();

            // On cancellation the client is disposed, which breaks a pending ReceiveAsync; if the
            // token is already cancelled this runs at once and the loop body never runs.
            using (token.Register(() => client.Dispose()))
            {
                while (!token.IsCancellationRequested)
                {
                    ServicePacket res = null;

                    try
                    {
                        // Each datagram is taken as one UTF-8 JSON packet; an undecodable one is
                        // reported and listening continues.
                        var received = await client.ReceiveAsync();
                        res = JsonSerializer.Deserialize<ServicePacket>(Encoding.UTF8.GetString(received.Buffer), _options);
                    }
                    catch (OperationCanceledException)
                    {

                    }
                    catch (Exception ex)
                    {
                        // Errors raised after cancellation come from the disposed socket and are
                        // expected, so they are not reported.
                        if (!token.IsCancellationRequested)
                            _exceptionHandling(ex);
                    }

                    // A null result from a failed or cancelled receive is ignored by
                    // ProcessResponse.
                    ProcessResponse(inernalAction, results, res);
                }
            }

            return results;
        }

        /// <summary>
        /// Common sink for replies on both transports: null packets are skipped, others are stored
        /// and then passed to callbacks.
        /// </summary>
        private void ProcessResponse(Action<ServicePacket> inernalAction, List<ServicePacket> results, ServicePacket res)
        {
            if (res != null)
            {
                try
                {
                    // The reply is stored before any callback, so it stays in the results even if
                    // the callback throws; in that case PacketRecieved is skipped for this reply.
                    results.Add(res);

                    inernalAction?.Invoke(res);
                    PacketRecieved?.Invoke(this, new ServicePacketEventArgs(res));
                }
                catch (Exception ex)
                {
                    _exceptionHandling(ex);
                }
            }
        }
        #endregion
    }
}
