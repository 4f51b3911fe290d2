using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Think.Service.Registry.Entity;
using Think.Service.Registry.Stubs;
using Xunit;

namespace Think.Service.Registry.Tests;

/// <summary>
/// A Fact that runs only inside the network namespace of tests/run, since UDP mode broadcasts on
/// every up, non-loopback interface.
/// </summary>
public sealed class NamespaceFactAttribute : FactAttribute
{
    public NamespaceFactAttribute()
    {
        // Without this variable the test is skipped rather than failed.
        if (Environment.GetEnvironmentVariable("REGISTRY_TEST_NETNS") == null)
            Skip = "UDP broadcasts run only inside the network namespace of tests/run.";
    }
}

/// <summary>
/// Each job through RegistryClient against the registry stand-in, over HTTP and UDP.
/// </summary>
public class RegistryClientTests : IDisposable
{
    private readonly ushort _port = FreePort();
    private readonly RegistryServer _server;
    /// <summary>
    /// Each client's exceptionHandling appends here under a lock; success tests assert that it
    /// stays empty.
    /// </summary>
    private readonly List<Exception> _errors = new List<Exception>();

    public RegistryClientTests()
    {
        _server = new RegistryServer(_port);
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    private static ushort FreePort()
    {
        // Binding to port 0 lets the system pick an unused port. It is read and then released for
        // the server or, in the failure tests, left with nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static ServiceInfo Service(string name, string role) => new ServiceInfo()
    {
        Type = "WEB",
        Name = name,
        Port = 8080,
        Expire = DateTime.UtcNow.AddHours(1),
        Attributes = { ["role"] = role },
    };

    private RegistryClient Client(string host, ushort port, params ServiceInfo[] services) =>
        new RegistryClient(services, host: host, port: port, exceptionHandling: e => { lock (_errors) _errors.Add(e); });

    /// <summary>
    /// With no role, the filter's attribute set is empty, so only Type, plus Name when given,
    /// narrows the match.
    /// </summary>
    private static Filter[] WebFilter(string name = null, string role = null) => new[]
    {
        new Filter() { Type = "WEB", Name = name, Attributes = role == null ? new() : new() { ["role"] = role } },
    };

    [Fact]
    public async Task RegisterThenDiscoverFindsServicesOverHttp()
    {
        var web = Service("web", "front");
        var api = Service("api", "back");
        var client = Client("localhost", _port, web, api);
        var discovered = new List<ServiceInfo>();
        client.ServiceDiscovered += (s, e) => discovered.Add(e.Info);

        Assert.Equal(ServicePacketType.ConfirmRegister, Assert.Single(await client.RegisterService()).Type);
        var reply = Assert.Single(await client.DiscoverService(WebFilter(), timeoutMilliseconds: 5000));

        Assert.Equal(ServicePacketType.ConfirmDiscover, reply.Type);
        foreach (var service in new[] { web, api })
        {
            var info = reply.Info.First(i => i.Id == service.Id);
            Assert.Equal((service.Name, service.Port, service.Expire), (info.Name, info.Port, info.Expire));
            Assert.Equal(service.Attributes, info.Attributes);
        }
        Assert.Equal(reply.Info.Length, discovered.Count);
        Assert.Empty(_errors);
    }

    [Fact]
    public async Task FilterOnNameOrAttributeSelectsOnlyMatchingService()
    {
        var web = Service("web", "front");
        var api = Service("api", "back");
        var client = Client("localhost", _port, web, api);
        await client.RegisterService();

        // Each discovery over HTTP yields a single reply, whose Info holds only the services that
        // matched.
        var byName = Assert.Single(await client.DiscoverService(WebFilter(name: "api"), timeoutMilliseconds: 5000)).Info;
        var byRole = Assert.Single(await client.DiscoverService(WebFilter(role: "front"), timeoutMilliseconds: 5000)).Info;

        Assert.NotEmpty(byName);
        Assert.All(byName, i => Assert.Equal(api.Id, i.Id));
        Assert.NotEmpty(byRole);
        Assert.All(byRole, i => Assert.Equal(web.Id, i.Id));
    }

    [Fact]
    public async Task PingAnswersForRegisteredServicesOverHttp()
    {
        var web = Service("web", "front");
        var api = Service("api", "back");
        // Shares web's Id but has a different name; the assertions require that no entry named
        // copy appears in the ping reply.
        var sameId = Service("copy", "front");
        sameId.Id = web.Id;
        var client = Client("localhost", _port, web, sameId);
        await client.RegisterService(new[] { api, sameId });

        var reply = Assert.Single(await client.PingService());

        Assert.Equal(ServicePacketType.ConfirmPing, reply.Type);
        // Distinct and Order make the check ignore duplicates and reply order: exactly web's and
        // api's Ids must come back.
        Assert.Equal(new[] { web.Id, api.Id }.Order(), reply.Info.Select(i => i.Id).Distinct().Order());
        Assert.DoesNotContain(reply.Info, i => i.Name == "copy");
    }

    [Fact]
    public async Task DeregisteredServicesAreNotDiscoveredOverHttp()
    {
        var client = Client("localhost", _port, Service("web", "front"));
        await client.RegisterService();

        var reply = Assert.Single(await client.DeregisterService());

        Assert.Equal(ServicePacketType.ConfirmDeregister, reply.Type);
        Assert.NotEmpty(reply.Info);
        // After deregistration, discovery still gets one reply, but with no infos.
        Assert.Empty(Assert.Single(await client.DiscoverService(WebFilter(), timeoutMilliseconds: 5000)).Info);
    }

    [Fact]
    public async Task NoRegistryListeningCallsHandlerAndReturnsEmpty()
    {
        var client = Client("localhost", FreePort(), Service("web", "front"));

        // Nothing listens on the fresh port, so the call returns no packets and reports through
        // the handler.
        Assert.Empty(await client.RegisterService());
        Assert.NotEmpty(_errors);
    }

    [Fact]
    public async Task RegisterWithNoServicesSendsNothing()
    {
        var client = Client("localhost", FreePort());

        // With no services, the call returns nothing and reports no error, even though no registry
        // is listening.
        Assert.Empty(await client.RegisterService());
        Assert.Empty(_errors);
    }

    [NamespaceFact]
    public async Task EachJobIsAnsweredOverUdp()
    {
        var web = Service("web", "front");
        // A null host selects UDP broadcast. Contains is used instead of Single, so the check
        // finds the matching reply among any that arrive.
        var client = Client(null, _port, web);

        Assert.Contains(await client.RegisterService(), p => p.Type == ServicePacketType.ConfirmRegister && p.Info.Any(i => i.Id == web.Id));
        Assert.Contains(await client.DiscoverService(WebFilter(), timeoutMilliseconds: 1500), p => p.Type == ServicePacketType.ConfirmDiscover && p.Info.Any(i => i.Id == web.Id));
        Assert.Contains(await client.PingService(), p => p.Type == ServicePacketType.ConfirmPing && p.Info.Any(i => i.Id == web.Id));
        Assert.Contains(await client.DeregisterService(), p => p.Type == ServicePacketType.ConfirmDeregister && p.Info.Any(i => i.Id == web.Id));
        Assert.Empty(_errors);
    }
}
