// Stand-in for Prism.Maui's app builder (Prism 9), which no registry serves here: UsePrism over
// MAUI's own service collection, with the registrations, window creation and navigation observer
// the app's MauiProgram asks for.
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Navigation;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry RegisterForNavigation<TView>() where TView : Page;

        IContainerRegistry RegisterForNavigation<TView, TViewModel>() where TView : Page where TViewModel : class;

        IContainerRegistry Register<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }
}

namespace Prism.Container.Abstractions
{
    /// <summary>
    /// The container as both registry and provider: MAUI's service collection, and the provider
    /// built from it.
    /// </summary>
    public sealed class ContainerExtension : IContainerRegistry, IContainerProvider
    {
        internal ContainerExtension(IServiceCollection services) => Services = services;

        internal IServiceCollection Services { get; }

        internal IServiceProvider Provider { get; set; }

        internal Dictionary<string, (Type View, Type ViewModel)> Pages { get; } = new();

        public IContainerRegistry RegisterForNavigation<TView>() where TView : Page
        {
            Pages[typeof(TView).Name] = (typeof(TView), null);
            Services.AddTransient<TView>();
            return this;
        }

        /// <summary>
        /// Unlike the one-type overload and Prism itself, this overload adds neither the view nor
        /// the view model to the services, so both are only built through Resolve.
        /// </summary>
        public IContainerRegistry RegisterForNavigation<TView, TViewModel>() where TView : Page where TViewModel : class
        {
            Pages[typeof(TView).Name] = (typeof(TView), typeof(TViewModel));
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
        {
            Services.AddTransient<TFrom, TTo>();
            return this;
        }

        public object Resolve(Type type) => ActivatorUtilities.GetServiceOrCreateInstance(Provider, type);
    }
}

namespace Prism.Modularity
{
    public interface IModuleCatalog
    {
    }

    internal sealed class ModuleCatalog : IModuleCatalog
    {
    }
}

namespace Prism
{
    using Prism.Container.Abstractions;

    public sealed class PrismAppBuilder
    {
        private readonly List<Action<IContainerProvider>> _initialized = new();
        private readonly MauiAppBuilder _builder;
        private Func<IContainerProvider, INavigationService, Task> _createWindow;

        internal PrismAppBuilder(MauiAppBuilder builder)
        {
            _builder = builder;
            Container = new ContainerExtension(builder.Services);
            var aggregator = new EventAggregator();
            builder.Services.AddSingleton<IEventAggregator>(aggregator);
            builder.Services.AddSingleton(aggregator);
            builder.Services.AddSingleton<IWindowCreator>(sp =>
            {
                Container.Provider = sp;
                foreach (var initialized in _initialized)
                    initialized(Container);
                return new PrismWindowCreator(Container, _createWindow);
            });
        }

        internal ContainerExtension Container { get; }

        public PrismAppBuilder RegisterTypes(Action<IContainerRegistry> registerTypes)
        {
            registerTypes(Container);
            return this;
        }

        public PrismAppBuilder ConfigureServices(Action<IServiceCollection> configureServices)
        {
            configureServices(_builder.Services);
            return this;
        }

        public PrismAppBuilder ConfigureModuleCatalog(Action<IModuleCatalog> configureCatalog)
        {
            // The catalog is a fresh empty object that is then dropped, so modules the app adds
            // are never loaded, unlike Prism.
            configureCatalog(new ModuleCatalog());
            return this;
        }

        public PrismAppBuilder AddGlobalNavigationObserver(Action<IObservable<NavigationRequestContext>> addObserver)
        {
            addObserver(PageNavigationService.Requests);
            return this;
        }

        public PrismAppBuilder CreateWindow(Func<IContainerProvider, INavigationService, Task> createWindow)
        {
            _createWindow = createWindow;
            return this;
        }

        public PrismAppBuilder OnInitialized(Action<IContainerProvider> action)
        {
            _initialized.Add(action);
            return this;
        }

        public PrismAppBuilder OnInitialized(Action action) => OnInitialized(_ => action());
    }

    /// <summary>
    /// Makes the app's window and runs the app's CreateWindow delegate with a navigation service
    /// for that window.
    /// </summary>
    internal sealed class PrismWindowCreator(ContainerExtension container, Func<IContainerProvider, INavigationService, Task> createWindow) : IWindowCreator
    {
        public Window CreateWindow(Application app, IActivationState activationState)
        {
            var window = new Window();
            _ = createWindow?.Invoke(container, new PageNavigationService(container, window, null));
            return window;
        }
    }
}

namespace Microsoft.Maui
{
    public static class PrismAppBuilderExtensions
    {
        public static MauiAppBuilder UsePrism(this MauiAppBuilder builder, Action<Prism.PrismAppBuilder> configurePrism)
        {
            configurePrism(new Prism.PrismAppBuilder(builder));
            return builder;
        }
    }
}

namespace Prism.Common
{
    /// <summary>
    /// Reads a typed value out of navigation parameters.
    /// </summary>
    public static class ParametersExtensions
    {
        /// <summary>
        /// No conversion is tried here: a value stored as another type gives default, unlike
        /// Prism's GetValue, which converts it.
        /// </summary>
        public static T GetValue<T>(this Prism.Navigation.INavigationParameters parameters, string key) => parameters[key] is T value ? value : default;
    }
}
