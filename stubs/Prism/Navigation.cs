// Stand-in for Prism.Navigation (Prism.Maui 9), which no registry serves here: the navigation the
// view models use, written from the app's calls. As in Prism: each page has its own navigation
// service; "NavigationPage/X" wraps X in a new NavigationPage; a name alone is pushed onto the
// page's NavigationPage, or shown modally when the page has none; "/X" and "//X" replace the
// window's page; one parameters object goes to the old view model's OnNavigatedFrom, then to the
// new one's OnNavigatedTo; failures come back as a result, never thrown.
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using Prism.Container.Abstractions;
using Prism.Services;

namespace Prism.Navigation
{
    public enum NavigationMode
    {
        Back,
        New,
        Refresh,
        Replace,
    }

    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// The first value stored under the key, or null when there is none.
        /// </summary>
        object this[string key] { get; }

        void Add(string key, object value);
    }

    /// <summary>
    /// Key/value pairs handed from one view model to the next. Keys may repeat, as in Prism.
    /// </summary>
    public class NavigationParameters : INavigationParameters
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        internal NavigationMode? Mode { get; set; }

        public object this[string key] => _entries.FirstOrDefault(e => e.Key == key).Value;

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface INavigationResult
    {
        bool Success { get; }

        bool Cancelled { get; }

        Exception Exception { get; }
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters);

        Task<INavigationResult> GoBackAsync(INavigationParameters parameters);

        Task<INavigationResult> GoBackToAsync(string name, INavigationParameters parameters);

        Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters);
    }

    public static class INavigationServiceExtensions
    {
        public static Task<INavigationResult> NavigateAsync(this INavigationService navigationService, string name)
            => navigationService.NavigateAsync(name, null);

        public static Task<INavigationResult> GoBackAsync(this INavigationService navigationService)
            => navigationService.GoBackAsync(null);

        public static Task<INavigationResult> GoBackToAsync(this INavigationService navigationService, string name)
            => navigationService.GoBackToAsync(name, null);

        public static Task<INavigationResult> GoBackToRootAsync(this INavigationService navigationService)
            => navigationService.GoBackToRootAsync(null);
    }

    public static class NavigationParametersExtensions
    {
        public static NavigationMode GetNavigationMode(this INavigationParameters parameters)
            => (parameters as NavigationParameters)?.Mode ?? throw new ArgumentException("The navigation mode is not available for these parameters.");
    }

    public sealed class NavigationRequestContext
    {
        public bool Cancelled { get; init; }

        public INavigationResult Result { get; init; }
    }

    internal sealed class NavigationResult : INavigationResult
    {
        public bool Success { get; init; }

        public bool Cancelled { get; init; }

        public Exception Exception { get; init; }
    }

    /// <summary>
    /// The results of every navigation, for the app's global observer.
    /// </summary>
    internal sealed class NavigationRequests : IObservable<NavigationRequestContext>
    {
        private readonly List<IObserver<NavigationRequestContext>> _observers = new();

        public IDisposable Subscribe(IObserver<NavigationRequestContext> observer)
        {
            lock (_observers) _observers.Add(observer);
            return new Unsubscriber(() => { lock (_observers) _observers.Remove(observer); });
        }

        public void Publish(NavigationRequestContext context)
        {
            IObserver<NavigationRequestContext>[] observers;
            lock (_observers) observers = _observers.ToArray();
            foreach (var observer in observers)
                observer.OnNext(context);
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    /// <summary>
    /// The navigation service of one page (or, before the first page, of the window).
    /// </summary>
    internal sealed class PageNavigationService : INavigationService
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private readonly ContainerExtension container;
        private readonly Window window;
        private Page page;

        public PageNavigationService(ContainerExtension container, Window window, Page page)
        {
            this.container = container;
            this.window = window;
            this.page = page;
        }

        internal static NavigationRequests Requests { get; } = new();

        public Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters)
            => Run(parameters, NavigationMode.New, p => Navigate(name, p));

        public Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
            => Run(parameters, NavigationMode.Back, GoBack);

        public Task<INavigationResult> GoBackToAsync(string name, INavigationParameters parameters)
            => Run(parameters, NavigationMode.Back, p => GoBackTo(name, p));

        public Task<INavigationResult> GoBackToRootAsync(INavigationParameters parameters)
            => Run(parameters, NavigationMode.Back, GoBackToRoot);

        private async Task<INavigationResult> Run(INavigationParameters parameters, NavigationMode mode, Func<NavigationParameters, Task> navigation)
        {
            var navigationParameters = parameters as NavigationParameters ?? new NavigationParameters();
            if (parameters != null && parameters is not NavigationParameters)
                foreach (var entry in parameters)
                    navigationParameters.Add(entry.Key, entry.Value);
            navigationParameters.Mode = mode;
            NavigationResult result;
            await Gate.WaitAsync();
            try
            {
                await navigation(navigationParameters);
                result = new NavigationResult { Success = true };
            }
            catch (Exception ex)
            {
                result = new NavigationResult { Exception = ex };
            }
            finally
            {
                Gate.Release();
            }
            Requests.Publish(new NavigationRequestContext { Result = result });
            return result;
        }

        private async Task Navigate(string uri, NavigationParameters parameters)
        {
            var absolute = uri.StartsWith('/');
            var segments = uri.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                throw new ArgumentException($"No page in the navigation uri '{uri}'.");
            // Every segment before the last must be NavigationPage. Any query string stays part of
            // the page name, so "X?id=1" finds no registered page. Prism reads such query strings
            // into the parameters and pushes each page of a deep link such as "A/B" in turn, which
            // this stub rejects.
            var target = CreatePage(segments[^1]);
            var shown = target;
            for (var i = segments.Length - 2; i >= 0; i--)
            {
                if (segments[i] != nameof(NavigationPage))
                    throw new NotSupportedException($"Only NavigationPage may come before a page in '{uri}'.");
                shown = new NavigationPage(shown);
            }

            var source = page == null ? null : CurrentOf(page);
            if (absolute || page == null)
            {
                var leaving = window.Page == null ? null : Top();
                while (window.Navigation.ModalStack.Count > 0)
                    await window.Navigation.PopModalAsync(false);
                Notify(leaving, parameters, from: true);
                window.Page = shown;
            }
            else
            {
                Notify(source, parameters, from: true);
                if (shown == target && page.Parent is NavigationPage navigationPage)
                    await navigationPage.PushAsync(target, false);
                else
                    await window.Navigation.PushModalAsync(shown, false);
            }
            Notify(target, parameters, from: false);
        }

        private async Task GoBack(NavigationParameters parameters)
        {
            var source = CurrentOf(page);
            if (page.Parent is NavigationPage navigationPage && navigationPage.RootPage != page)
                await navigationPage.PopAsync(false);
            else if (window.Navigation.ModalStack.Count > 0)
                await window.Navigation.PopModalAsync(false);
            else
                throw new InvalidOperationException("The page is the window's first page; there is nothing to go back to.");
            Notify(source, parameters, from: true);
            Notify(Top(), parameters, from: false);
        }

        private async Task GoBackTo(string name, NavigationParameters parameters)
        {
            var source = Top();
            while (Top().GetType().Name != name)
            {
                if (Top().Parent is NavigationPage navigationPage && navigationPage.RootPage != Top())
                    await navigationPage.PopAsync(false);
                else if (window.Navigation.ModalStack.Count > 0)
                    await window.Navigation.PopModalAsync(false);
                else
                    throw new InvalidOperationException($"No page named {name} to go back to.");
            }
            Notify(source, parameters, from: true);
            Notify(Top(), parameters, from: false);
        }

        private async Task GoBackToRoot(NavigationParameters parameters)
        {
            if (page.Parent is not NavigationPage navigationPage)
                throw new InvalidOperationException("GoBackToRootAsync needs a NavigationPage.");
            var removed = navigationPage.Navigation.NavigationStack.Skip(1).Reverse().ToList();
            await navigationPage.PopToRootAsync(false);
            foreach (var removedPage in removed)
                Notify(removedPage, parameters, from: true);
            Notify(navigationPage.RootPage, parameters, from: false);
        }

        /// <summary>
        /// The page the user sees: the top modal page, else the window's page, inside its
        /// NavigationPage if it has one.
        /// </summary>
        private Page Top() => CurrentOf(window.Navigation.ModalStack.LastOrDefault() ?? window.Page);

        private static Page CurrentOf(Page shown) => shown is NavigationPage navigationPage ? navigationPage.CurrentPage : shown;

        /// <summary>
        /// Only a BindingContext that implements INavigatedAware is called. Prism also calls the
        /// page itself and honours other interfaces such as IInitialize and IConfirmNavigation.
        /// Here a view model therefore cannot cancel a navigation, and Cancelled is never set.
        /// </summary>
        private static void Notify(Page target, NavigationParameters parameters, bool from)
        {
            if (target?.BindingContext is not INavigatedAware aware)
                return;
            if (from) aware.OnNavigatedFrom(parameters);
            else aware.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Builds the page registered under the name, with its view model made from the container,
        /// given this page's own navigation and dialog services.
        /// </summary>
        private Page CreatePage(string name)
        {
            if (!container.Pages.TryGetValue(name, out var registration))
                throw new KeyNotFoundException($"No page is registered for navigation as '{name}'.");
            if (registration.ViewModel == null)
                return (Page)ActivatorUtilities.CreateInstance(container.Provider, registration.View);
            var navigation = new PageNavigationService(container, window, null);
            var dialogs = new PageDialogService();
            // Only the services the view model's constructor asks for are handed to it.
            var services = new object[] { navigation, dialogs }.Where(s => registration.ViewModel.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType.IsInstanceOfType(s)))).ToArray();
            var viewModel = ActivatorUtilities.CreateInstance(container.Provider, registration.ViewModel, services);
            var takesViewModel = registration.View.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType.IsAssignableFrom(registration.ViewModel)));
            var created = (Page)(takesViewModel
                ? ActivatorUtilities.CreateInstance(container.Provider, registration.View, viewModel)
                : ActivatorUtilities.CreateInstance(container.Provider, registration.View));
            created.BindingContext ??= viewModel;
            navigation.page = created;
            dialogs.Page = created;
            return created;
        }
    }
}
