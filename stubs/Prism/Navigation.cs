// Stand-in for Prism.Navigation (Prism.Maui 9), which no registry serves here: the navigation
// contracts the view models use. Written from the app's calls.
using System.Collections;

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
}
