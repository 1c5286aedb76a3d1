// Part of the Android stand-in: MAUI's Android-only pieces (MauiApplication, MauiAppCompatActivity,
// the AddAndroid lifecycle hooks, Platform.CurrentActivity) doing what MAUI does on Android: the
// application builds the MAUI app, the activity creates its window and raises the lifecycle
// events.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using AndroidStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        /// <summary>
        /// The handle and ownership are ignored in this stub, whereas MAUI's MauiApplication passes
        /// them on to its Java base object.
        /// </summary>
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Context = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>
    /// Unlike MAUI's activity, this stub raises only the OnCreate and OnStart lifecycle events.
    /// Handlers added through AddAndroid for OnStop, OnBackPressed or OnActivityResult are stored
    /// but never called.
    /// </summary>
    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        internal static MauiAppCompatActivity Current { get; private set; }

        internal Microsoft.Maui.Controls.Window Window { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Current = this;
            var services = IPlatformApplication.Current.Services;
            var context = new MauiContext(new WindowServices(services.CreateScope().ServiceProvider));
            Window = (Microsoft.Maui.Controls.Window)IPlatformApplication.Current.Application.CreateWindow(new ActivationState(context));
            HeadlessHandlers.Attach(Window, context);
            Invoke<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate), d => d(this, savedInstanceState));
            ((IWindow)Window).Created();
        }

        protected override void OnStart()
        {
            Invoke<AndroidLifecycle.OnStart>(nameof(AndroidLifecycle.OnStart), d => d(this));
        }

        protected override void OnResume()
        {
            ((IWindow)Window).Activated();
        }

        private static void Invoke<TDelegate>(string eventName, Action<TDelegate> action) where TDelegate : Delegate
            => IPlatformApplication.Current.Services.GetService<ILifecycleEventService>()?.InvokeEvents(eventName, action);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformExtensions
    {
        extension(Platform)
        {
            /// <summary>
            /// The activity in the foreground.
            /// </summary>
            public static Activity CurrentActivity => MauiAppCompatActivity.Current;
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public interface IAndroidLifecycleBuilder : ILifecycleBuilder
    {
    }

    public static class AndroidLifecycle
    {
        public delegate void OnActivityResult(Activity activity, int requestCode, Result resultCode, Intent data);

        public delegate void OnCreate(Activity activity, Bundle savedInstanceState);

        public delegate void OnStart(Activity activity);

        public delegate bool OnBackPressed(Activity activity);

        public delegate void OnStop(Activity activity);
    }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnActivityResult(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnActivityResult del) => lifecycle.On(nameof(AndroidLifecycle.OnActivityResult), del);

        public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnCreate del) => lifecycle.On(nameof(AndroidLifecycle.OnCreate), del);

        public static IAndroidLifecycleBuilder OnStart(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnStart del) => lifecycle.On(nameof(AndroidLifecycle.OnStart), del);

        public static IAndroidLifecycleBuilder OnBackPressed(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnBackPressed del) => lifecycle.On(nameof(AndroidLifecycle.OnBackPressed), del);

        public static IAndroidLifecycleBuilder OnStop(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnStop del) => lifecycle.On(nameof(AndroidLifecycle.OnStop), del);

        private static IAndroidLifecycleBuilder On<TDelegate>(this IAndroidLifecycleBuilder lifecycle, string eventName, TDelegate del) where TDelegate : Delegate
        {
            lifecycle.AddEvent(eventName, del);
            return lifecycle;
        }

        private sealed class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}
