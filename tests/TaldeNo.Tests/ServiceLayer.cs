using System.Net;
using System.Net.Sockets;
using AndroidStandIn;
using Microsoft.Extensions.DependencyInjection;
using MobileApi;
using TaldeNo.Models;
using TaldeNo.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeNo.Tests;

/// <summary>
/// The app's services as MauiProgram builds them, on a freshly installed Android stand-in,
/// against the mobile API stand-in started once per test process. With the network on, the
/// server's store starts again from its seed.
/// </summary>
public sealed class ServiceLayer
{
    private static readonly Lazy<string> Server = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        MobileApiServer.Start(url);
        // The app's services copy the endpoint when they are first built.
        App.APIEndPoint = url + "/api";
        App.ApkUpdateEndPoint = url;
        return url;
    });

    public ServiceLayer(bool networkOn = false)
    {
        StartServer(networkOn);
        AndroidDevice.Install(NewDataDirectory());
        AndroidDevice.IsNetworkOn = networkOn;
        Provider = MauiProgram.CreateMauiApp().Services;
        // Tests await the services themselves; no UI loop runs here to take their continuations.
        SynchronizationContext.SetSynchronizationContext(null);
    }

    public static void StartServer(bool reload)
    {
        _ = Server.Value;
        if (reload) MobileApiServer.Store.Reload();
    }

    public static string NewDataDirectory() => Path.Combine(Path.GetTempPath(), "taldeno-tests", Guid.NewGuid().ToString("N"));

    public IServiceProvider Provider { get; }

    public T Get<T>() => Provider.GetRequiredService<T>();

    /// <summary>A small photo file on the device, as the camera leaves one.</summary>
    public string Photo()
    {
        var path = Path.Combine(AndroidDevice.DataDirectory, Guid.NewGuid().ToString("N") + ".jpg");
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xD9]);
        return path;
    }

    public Task<DriverDetail> SignIn(string driverNumber, string password) => Get<IDriverService>().Authenticate(driverNumber, password);
}
