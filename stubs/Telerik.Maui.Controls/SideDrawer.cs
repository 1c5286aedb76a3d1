// Stand-in for Telerik's RadSideDrawer: a grid that always shows its main content and lays the
// drawer pane over it while the drawer is open.
using Microsoft.Maui.Controls;
using Telerik.Maui.Controls.Drawer;

namespace Telerik.Maui.Controls
{
    public enum SideDrawerTransitionType
    {
        Push,
        Reveal,
        SlideInOnTop,
    }

    public class RadSideDrawer : Grid
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(RadSideDrawer), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RadSideDrawer)b)._pane.IsVisible = (bool)n);

        public static readonly BindableProperty MainContentProperty = BindableProperty.Create(nameof(MainContent), typeof(View), typeof(RadSideDrawer),
            propertyChanged: (b, o, n) =>
            {
                var drawer = (RadSideDrawer)b;
                if (o is View old)
                    drawer.Children.Remove(old);
                if (n is View main)
                    drawer.Children.Insert(0, main);
            });

        public static readonly BindableProperty DrawerContentProperty = BindableProperty.Create(nameof(DrawerContent), typeof(View), typeof(RadSideDrawer),
            propertyChanged: (b, o, n) => ((RadSideDrawer)b)._pane.Content = (View)n);

        public static readonly BindableProperty DrawerLengthProperty = BindableProperty.Create(nameof(DrawerLength), typeof(double), typeof(RadSideDrawer), 280d,
            propertyChanged: (b, o, n) => ((RadSideDrawer)b)._pane.WidthRequest = (double)n);

        /// <summary>
        /// Nothing in this stub reads DrawerTransitionType, so every value shows and hides the pane
        /// the same way at once, unlike Telerik's RadSideDrawer, which animates the drawer with the
        /// chosen transition.
        /// </summary>
        public static readonly BindableProperty DrawerTransitionTypeProperty = BindableProperty.Create(nameof(DrawerTransitionType), typeof(SideDrawerTransitionType), typeof(RadSideDrawer), SideDrawerTransitionType.Push);

        private readonly SideDrawerPane _pane = new() { IsVisible = false, WidthRequest = 280, HorizontalOptions = LayoutOptions.Start };

        public RadSideDrawer() => Children.Add(_pane);

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public View MainContent { get => (View)GetValue(MainContentProperty); set => SetValue(MainContentProperty, value); }
        public View DrawerContent { get => (View)GetValue(DrawerContentProperty); set => SetValue(DrawerContentProperty, value); }
        public double DrawerLength { get => (double)GetValue(DrawerLengthProperty); set => SetValue(DrawerLengthProperty, value); }
        public SideDrawerTransitionType DrawerTransitionType { get => (SideDrawerTransitionType)GetValue(DrawerTransitionTypeProperty); set => SetValue(DrawerTransitionTypeProperty, value); }
    }
}

namespace Telerik.Maui.Controls.Drawer
{
    /// <summary>
    /// The pane of a RadSideDrawer that holds its DrawerContent; it is visible only while the
    /// drawer is open.
    /// </summary>
    public class SideDrawerPane : ContentView
    {
    }
}
