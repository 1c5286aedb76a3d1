// Part of the Android stand-in: the platform side of the window and its pages. On Android MAUI's
// handlers give each page a native view; here they give an empty one, so that navigation
// completes, pages get their handler (and with it MAUI's alerts), and alerts reach the device's
// dialog, which the host answers.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using AndroidStandIn;

namespace Microsoft.Maui
{
    internal static class HeadlessHandlers
    {
        private static IMauiContext _context;

        /// <summary>
        /// Gives the window its handler, as the activity does for its window, and every page shown
        /// in it later its own.
        /// </summary>
        public static void Attach(Microsoft.Maui.Controls.Window window, IMauiContext context)
        {
            _context = context;
            var application = (Microsoft.Maui.Controls.Application)IPlatformApplication.Current.Application;
            application.ModalPushing += (s, e) => Realize(e.Modal);
            var handler = new WindowStandIn();
            handler.SetMauiContext(context);
            window.Handler = handler;
        }

        internal static void Realize(IElement element)
        {
            if (element == null || element.Handler != null)
                return;
            IElementHandler handler = element is IStackNavigationView ? new NavigationStandIn() : new PageStandIn();
            handler.SetMauiContext(_context);
            element.Handler = handler;
        }

        private sealed class WindowStandIn() : WindowHandler(new PropertyMapper<IWindow, IWindowHandler>(WindowHandler.Mapper)
        {
            [nameof(IWindow.Content)] = (h, w) => Realize(w.Content),
        })
        {
            protected override object CreatePlatformElement() => new object();
        }

        private sealed class PageStandIn : PageHandler
        {
            protected override object CreatePlatformView() => new object();
        }

        private sealed class NavigationStandIn() : NavigationViewHandler(NavigationViewHandler.Mapper, new CommandMapper<IStackNavigationView, INavigationViewHandler>(NavigationViewHandler.CommandMapper)
        {
            [nameof(IStackNavigation.RequestNavigation)] = (h, view, args) =>
            {
                var request = (NavigationRequest)args;
                foreach (var page in request.NavigationStack)
                    Realize(page);
                ((IStackNavigation)view).NavigationFinished(request.NavigationStack);
            },
        })
        {
            protected override object CreatePlatformView() => new object();
        }
    }

    /// <summary>
    /// The window's services: the app's, plus the device dialog that MAUI's alerts, action sheets
    /// and prompts are shown in.
    /// </summary>
    internal sealed class WindowServices(IServiceProvider services) : IKeyedServiceProvider
    {
        private readonly Dictionary<string, object> _dialogs = new()
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Microsoft.Maui.Controls.Page, AlertArguments, Task<bool>>)(async (page, a) =>
                await AndroidDevice.ShowDialog(a.Title, a.Message, a.Accept == null ? new[] { a.Cancel } : new[] { a.Accept, a.Cancel }) == a.Accept && a.Accept != null),
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Microsoft.Maui.Controls.Page, ActionSheetArguments, Task<string>>)((page, a) =>
                AndroidDevice.ShowDialog(a.Title, null, a.Buttons.Append(a.Destruction).Append(a.Cancel).Where(b => b != null).ToArray())),
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Microsoft.Maui.Controls.Page, PromptArguments, Task<string>>)((page, a) =>
                AndroidDevice.ShowDialog(a.Title, a.Message, new[] { a.Accept, a.Cancel }, prompt: true)),
        };

        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey)
            => serviceKey is string key && _dialogs.TryGetValue(key, out var dialog) && serviceType.IsInstanceOfType(dialog)
                ? dialog
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
    }
}
