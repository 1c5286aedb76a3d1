// Stand-in for Mopups: the builder call is all the app calls. It also imports Mopups.Pages and
// Mopups.Services without using them; each holds one empty class so that those imports compile.
using Microsoft.Maui.Hosting;

namespace Mopups.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder ConfigureMopups(this MauiAppBuilder builder) => builder;
    }
}

namespace Mopups.Pages
{
    /// <summary>Mopups' popup pages; the app shows none.</summary>
    public static class MopupPages
    {
    }
}

namespace Mopups.Services
{
    /// <summary>Mopups' popup navigation; the app calls none of it.</summary>
    public static class MopupServices
    {
    }
}
