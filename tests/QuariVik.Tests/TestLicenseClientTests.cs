/*
 * Checks how TestLicenseClient reports failure: a rejecting stub server makes activation and
 * validation throw TestLicenseRejectedException, and an unreachable address surfaces
 * HttpRequestException.
 */
using System.Net;
using System.Net.Sockets;
using QuariVik.Desktop;
using QuariVik.Stubs;
using Xunit;

namespace QuariVik.Tests;

public class TestLicenseClientTests
{
    private static readonly TestLicenseState Saved = new(new string('a', 64), "KEY-1", "instance-1");

    [Fact]
    public async Task TheLicenseServerRefusesActivationAndValidation()
    {
        using var server = new RefusingLicenseServer();
        var client = new TestLicenseClient(server.Address, beta: true);
        await Assert.ThrowsAsync<TestLicenseRejectedException>(() => client.ActivateAsync(Saved with { Key = null, InstanceId = null }, "KEY-2"));
        await Assert.ThrowsAsync<TestLicenseRejectedException>(() => client.ValidateAsync(Saved));
        // A rejected call leaves RemainingMilliseconds unset.
        Assert.Null(client.RemainingMilliseconds);
    }

    [Fact]
    public async Task AServerThatCannotBeReachedGivesHttpRequestException()
    {
        // Binding to port 0 gets a free loopback port, which is released at once so nothing
        // listens on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var client = new TestLicenseClient(new Uri($"http://127.0.0.1:{port}/"), beta: false);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.ValidateAsync(Saved));
    }
}
