// Stand-in for CommunityToolkit.Maui: the builder call and ShowKeyboardAsync, the only members the
// app calls. The app also imports .Animations, .Extensions and .Views without calling anything in
// them; each holds one empty class so that those imports compile.
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    public static class KeyboardExtensions
    {
        /// <summary>
        /// Focuses the view; the soft keyboard, a device, counts as shown. A view with no platform
        /// view to focus is marked focused, as the platform would do.
        /// </summary>
        public static Task<bool> ShowKeyboardAsync(this ITextInput targetView, CancellationToken token = default)
        {
            if (targetView is IView view && !view.Focus())
                view.IsFocused = true;
            return Task.FromResult(true);
        }
    }
}

namespace CommunityToolkit.Maui.Animations
{
    /// <summary>The toolkit's view animations; the app uses none.</summary>
    public static class ToolkitAnimations
    {
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    /// <summary>The toolkit's extension methods beyond the keyboard ones; the app uses none.</summary>
    public static class ToolkitExtensions
    {
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>The toolkit's views (popups, media, drawing); the app uses none.</summary>
    public static class ToolkitViews
    {
    }
}
