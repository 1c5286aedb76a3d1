using AndroidStandIn;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using TaldeNo.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeNo.Tests;

/// <summary>
/// The app's services as MauiProgram registers them, on a freshly installed Android stand-in
/// with the network off.
/// </summary>
public sealed class ServiceLayer
{
    public ServiceLayer()
    {
        AndroidDevice.Install(Path.Combine(Path.GetTempPath(), "taldeno-tests", Guid.NewGuid().ToString("N")));
        AndroidDevice.IsNetworkOn = false;
        var services = new ServiceCollection();
        services.AddSingleton<IEventAggregator, EventAggregator>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IApplicationStateService, ApplicationStateService>();
        services.AddSingleton<ICacheService, CacheService>();
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        services.AddSingleton<IDriverService, DriverService>();
        services.AddSingleton<IItemScanEventService, ItemScanEventService>();
        services.AddSingleton<IItemService, ItemService>();
        services.AddSingleton<IStopService, StopService>();
        services.AddSingleton<IGeoLocationService, GeoLocationService>();
        services.AddSingleton<IDriverMessagesService, DriverMessagesService>();
        Provider = services.BuildServiceProvider();
    }

    public IServiceProvider Provider { get; }

    public T Get<T>() => Provider.GetRequiredService<T>();
}
