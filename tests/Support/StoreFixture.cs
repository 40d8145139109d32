using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace PayPlugPayment.Tests.Support;

/// <summary>
/// Starts the PayPlug API stand-in, the licence server stand-in and the store host once for all tests,
/// on loopback ports picked when the test assembly loads (the plugin reads its API address once).
/// </summary>
public sealed class StoreFixture : IAsyncLifetime
{
    public static string ApiUrl { get; private set; }
    public static string LicenceUrl { get; private set; }
    public static string HostUrl { get; private set; }

    [ModuleInitializer]
    internal static void PickPorts()
    {
        ApiUrl = $"http://127.0.0.1:{FreePort()}";
        LicenceUrl = $"http://127.0.0.1:{FreePort()}";
        HostUrl = $"http://127.0.0.1:{FreePort()}";
        Environment.SetEnvironmentVariable("PAYPLUG_API_BASE_URL", ApiUrl);
        Environment.SetEnvironmentVariable("PAYPLUG_LICENCE_URL", LicenceUrl);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private WebApplication _api, _licence, _host;

    public IServiceProvider Services => _host.Services;

    public async Task InitializeAsync()
    {
        _api = PayPlugApiStandIn.App.Create(ApiUrl);
        _licence = LicenceServerStandIn.App.Create(LicenceUrl);
        _host = NopHost.HostApp.Create(HostUrl);
        await _api.StartAsync();
        await _licence.StartAsync();
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _licence.DisposeAsync();
        await _api.DisposeAsync();
    }

    /// <summary>Runs <paramref name="action"/> with the host's services in a scope of its own.</summary>
    public async Task<T> WithServicesAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task WithServicesAsync(Func<IServiceProvider, Task> action) => WithServicesAsync(async s => { await action(s); return 0; });
}

[CollectionDefinition(Name)]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
    public const string Name = "store";
}
