/*
 * Builds the MAUI app. It enables the plugins, pairs each page view with its view model for Prism
 * navigation, and registers Android platform services, shared singleton services and an AutoMapper
 * instance for the stop and item models. The first window opens by navigating to the login route,
 * and a failure there goes to HandleError. A global navigation observer receives navigation
 * results and writes the messages of failed ones to standard error. Android lifecycle callbacks go
 * to MarkLifecycleEvent, and PageUris holds the route strings, which must match the registered
 * view names.
 */
using Android.App;
using Android.Content.PM;
using Android.Hardware.Biometrics;
using Android.Views;
using CommunityToolkit.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using Mopups.Hosting;
using Plugin.LocalNotification;
using Prism.Container.Abstractions;
using Prism.Ioc;
using Prism.Navigation;
using Telerik.Maui.Controls.Compatibility;
using ZXing.Net.Maui.Controls;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace TaldeNo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()
            .UseTelerik()
            .ConfigureMopups()
            .UseMauiCommunityToolkit()
            .UseLocalNotification()
            .UsePrism(prism =>
            {
                prism.ConfigureModuleCatalog(moduleCatalog =>
                {
                })
                .RegisterTypes(containerRegistry =>
                {
                    // Registering NavigationPage lets routes such as
                    // "NavigationPage/StopsListPage" wrap the following page in a navigation stack
                    // with its own back history.
                    containerRegistry.RegisterForNavigation<Microsoft.Maui.Controls.NavigationPage>();
                    // By default each pair is registered under the view's class name, and that is
                    // the key the PageUris strings must match. For example, AddOverageItemsPage
                    // below is reached as "AddOverageItemsPage" even though its view model has a
                    // different name.
                    containerRegistry.RegisterForNavigation<Views.LoginPage, ViewModels.LoginViewModel>();
                    containerRegistry.RegisterForNavigation<Views.StopsListPage, ViewModels.StopsListViewModel>();
                    containerRegistry.RegisterForNavigation<Views.StopDetailPage, ViewModels.StopDetailViewModel>();
                    containerRegistry.RegisterForNavigation<Views.DeliveryUpdatePage, ViewModels.DeliveryUpdateViewModel>();
                    containerRegistry.RegisterForNavigation<Views.StopItemsDeliveryUpdatePage, ViewModels.StopItemsDeliveryUpdateViewModel>();
                    containerRegistry.RegisterForNavigation<Views.AddOverageItemsPage, ViewModels.AddOverageScansViewModel>();
                    containerRegistry.RegisterForNavigation<Views.StopDeliveryPODInfoPage, ViewModels.StopDeliveryPODInfoViewModel>();
                    containerRegistry.RegisterForNavigation<Views.DiagnosticsPage, ViewModels.DiagnosticsPageViewModel>();
                    containerRegistry.RegisterForNavigation<Views.ReceiveScanPage, ViewModels.ReceiveScanViewModel>();
                    containerRegistry.RegisterForNavigation<Views.UpdateCachePage, ViewModels.UpdateCacheViewModel>();
                    containerRegistry.RegisterForNavigation<Views.PickupUpdatePage, ViewModels.PickupUpdateViewModel>();
                    containerRegistry.RegisterForNavigation<Views.CameraScannerPage, ViewModels.CameraScannerViewModel>();
                    containerRegistry.RegisterForNavigation<Views.PickupStopsListPage, ViewModels.PickupStopsListViewModel>();
                    containerRegistry.RegisterForNavigation<Views.DriverManifestSelectionPage, ViewModels.DriverManifestSelectionViewModel>();
                    containerRegistry.RegisterForNavigation<Views.DriverMessagesPage, ViewModels.DriverMessagesViewModel>();
                    containerRegistry.RegisterForNavigation<Views.TerminalFunctionsPage, ViewModels.TerminalFunctionsViewModel>();
                    containerRegistry.RegisterForNavigation<Views.FreightPaperworkIssuePage, ViewModels.FreightPaperworkIssueViewModel>();
                    containerRegistry.RegisterForNavigation<Views.AddFrightScanPage, ViewModels.AddFrightScanViewModel>();

                    // Prism's Register gives a new instance on each resolve, unlike the
                    // AddSingleton services below, and these bind the service interfaces to
                    // Android-specific implementations.
                    containerRegistry.Register<Services.IDeviceInfoService, Platforms.Android.Services.DeviceInfoService>();
                    containerRegistry.Register<Services.IBluetoothSerialService, Platforms.Android.Services.BluetoothSerialService>();
                })
                .ConfigureServices(service =>
                {
                    // One instance of each service lives for the whole app, so any state it holds
                    // is shared by every view model that injects it.
                    service.AddSingleton<Services.IApiService, Services.ApiService>();
                    service.AddSingleton<Services.IApplicationStateService, Services.ApplicationStateService>();
                    service.AddSingleton<Services.ICacheService, Services.CacheService>();
                    service.AddSingleton<Services.IConnectivityService, Services.ConnectivityService>();
                    service.AddSingleton<Services.IDriverService, Services.DriverService>();
                    service.AddSingleton<Services.IItemScanEventService, Services.ItemScanEventService>();
                    service.AddSingleton<Services.IItemService, Services.ItemService>();
                    service.AddSingleton<Services.IStopService, Services.StopService>();
                    service.AddSingleton<Services.IGeoLocationService, Services.GeoLocationService>();
                    service.AddSingleton<Services.IDriverMessagesService, Services.DriverMessagesService>();

                    var config = new AutoMapper.MapperConfiguration(cfg =>
                    {
                        // Properties with internal getters are mapped as well as public ones,
                        // whereas by default only public getters would be considered.
                        cfg.ShouldMapProperty = p => p.GetMethod.IsPublic || p.GetMethod.IsAssembly;
                        // Each direction is declared separately, so a view model can be built from
                        // a model and copied back without ReverseMap.
                        cfg.CreateMap<Models.MobileStop, Models.MobileStopViewModel>();
                        cfg.CreateMap<Models.MobileStopViewModel, Models.MobileStop>();

                        cfg.CreateMap<Models.ItemDetail, Models.ItemDetailViewModel>();
                        cfg.CreateMap<Models.ItemDetailViewModel, Models.ItemDetail>();
                    });

                    // CreateMapper returns IMapper, so the container resolves the mapper through
                    // that interface as one shared instance.
                    var mapper = config.CreateMapper();
                    service.AddSingleton(mapper);
                })
                .AddGlobalNavigationObserver(context => context.Subscribe(result =>
                {
                    // Cancellation is checked first, so a cancelled navigation is never counted as
                    // a failure, whatever its Result holds.
                    var navigationOutcome = result.Cancelled ? "Cancelled" : result.Result.Success ? "Success" : "Failed";

                    // Only failed navigations are logged; successful and cancelled ones pass
                    // through with no action.
                    if (navigationOutcome == "Failed")
                    {
                        if (!string.IsNullOrEmpty(result.Result?.Exception?.Message))
                        {
                            Console.Error.WriteLine(result.Result.Exception.Message);

                            Exception ex = result.Result.Exception;
                            string msg = string.Empty;
                            var isbreak = false;
                            // For an exception T wrapping A wrapping B, GetBaseException returns
                            // B, which has no inner exception. The first pass therefore stops, and
                            // msg becomes "Exception : " plus A's message, taken from T's
                            // InnerException. With no inner exception at all, T's own message is
                            // used.
                            while (!isbreak)
                            {
                                if (ex.GetBaseException().InnerException != null)
                                {
                                    ex = ex.GetBaseException();
                                }
                                else
                                {
                                    isbreak = true;
                                    msg = $"Exception : {ex.InnerException?.Message ?? ex.Message}";
                                }
                            }
                        }
                    }
                }))
                .CreateWindow(async (container, navigation) =>
                {
                    // The first page is the bare "LoginPage" route, without the NavigationPage
                    // wrapper that the stops list and receive scan routes use.
                    var result = await navigation.NavigateAsync(PageUris.LoginInPageUri);

                    // If the start navigation fails, HandleError prints the exception and then
                    // signals a debugger break.
                    if (!result.Success)
                        HandleError(result.Exception);
                });

                prism.OnInitialized(container =>
                {
                })
                .OnInitialized(() =>
                {
                });
            })
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML refers to in FontFamily.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .ConfigureEssentials(essentials =>
            {
                // VersionTracking records the installed app version at startup, so it can later
                // report first launches and previous versions.
                essentials.UseVersionTracking();
            })
            .ConfigureLifecycleEvents(events =>
            {
                // Every Android callback here only calls MarkLifecycleEvent. The back handler
                // joins that call to false with &&, so it returns false and does not report the
                // back press as handled.
                events.AddAndroid(android =>
                {
                    android.OnActivityResult((activity, requestCode, resultCode, data) =>
                    {
                        MarkLifecycleEvent("OnActivityResult", requestCode.ToString());
                    })
                    .OnStart(activity =>
                    {
                        MarkLifecycleEvent("OnStart");
                    })
                    .OnCreate((activity, bundle) =>
                    {
                        MarkLifecycleEvent("OnCreate");
                    })
                    .OnBackPressed(activity => MarkLifecycleEvent("OnBackPressed") && false)
                    .OnStop(activity =>
                    {
                        MarkLifecycleEvent("OnStop");
                    });
                });
            });

        return builder.Build();
    }

    /// <summary>
    /// Console.WriteLine on the exception writes its full text, including the stack trace, before
    /// the break is signalled.
    /// </summary>
    public static void HandleError(Exception ex)
    {
        Console.WriteLine(ex);
        System.Diagnostics.Debugger.Break();
    }

    /// <summary>
    /// Ignores both arguments and always returns true, so it can sit on the left of &amp;&amp; in
    /// the back handler without short-circuiting it.
    /// </summary>
    internal static bool MarkLifecycleEvent(string eventName, string detail = null)
    {
        return true;
    }
}

/// <summary>
/// These are the route strings passed to NavigateAsync. Each segment must equal a registered view
/// name, and a "NavigationPage/" prefix wraps the target page in a NavigationPage. The fields are
/// static and writable, so changing one value changes that route for every caller.
/// </summary>
class PageUris
{
    public static string LoginInPageUri = "LoginPage";
    public static string ReceiveScanPageUri = "NavigationPage/ReceiveScanPage";
    public static string StopsListPageUri = "NavigationPage/StopsListPage";
    /// <summary>
    /// This reaches the same page as StopsListPageUri but without the NavigationPage wrapper.
    /// </summary>
    public static string StopsListNewPageUri = "StopsListPage";
    
    public static string StopDetailPageUri = "StopDetailPage";
    public static string DeliveryUpdatePageUri = "DeliveryUpdatePage";
    public static string StopItemsDeliveryUpdatePageUri = "StopItemsDeliveryUpdatePage";

    public static string AddOverageItemsPageUri = "AddOverageItemsPage";
    public static string StopDeliveryPODInfoPageUri = "StopDeliveryPODInfoPage";
    public static string DiagnosticsPagePageUri = "DiagnosticsPage";
    public static string UpdateCachePageUri = "UpdateCachePage";
    public static string PickupUpdatePageUri = "PickupUpdatePage";
    public static string CameraScannerPageUri = "CameraScannerPage";
    public static string PickupStopsListPageUri = "PickupStopsListPage";
    public static string DriverManifestSelectionPageUri = "DriverManifestSelectionPage";
    public static string DriverMessagesPagePageUri = "DriverMessagesPage";
    /// <summary>
    /// Like the stops list and receive scan routes, the terminal functions route starts its own
    /// NavigationPage.
    /// </summary>
    public static string TerminalFunctionsPageUrl = "NavigationPage/TerminalFunctionsPage";
    public static string FreightPaperworkIssuePageUrl = "FreightPaperworkIssuePage";
    public static string AddFrightScanPageUri = "AddFrightScanPage";
}
