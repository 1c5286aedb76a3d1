// Stand-in for Telerik's RadPopup: a popup is attached to a host layout and, while open, lays its
// content over the host as the host's last child. It takes the host's BindingContext.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Telerik.Maui.Controls.Primitives;

namespace Telerik.Maui.Controls
{
    public enum PlacementMode
    {
        Center,
        Top,
        Bottom,
        Left,
        Right,
    }

    public enum PopupAnimationType
    {
        None,
        Fade,
        Zoom,
    }

    public abstract class PopupBase : BindableObject
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(PopupBase), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((PopupBase)b).OnIsOpenChanged());

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

        protected virtual void OnIsOpenChanged()
        {
        }
    }

    [ContentProperty(nameof(Content))]
    public class RadPopup : PopupBase
    {
        /// <summary>Attaches a popup to the layout that hosts it.</summary>
        public static readonly BindableProperty PopupProperty = BindableProperty.CreateAttached("Popup", typeof(RadPopup), typeof(RadPopup), null,
            propertyChanged: (host, o, n) =>
            {
                if (o is RadPopup old)
                {
                    old.OnIsOpenChanged(false);
                    host.BindingContextChanged -= old.OnHostBindingContextChanged;
                    old._host = null;
                }
                if (n is RadPopup popup)
                {
                    popup._host = host as Layout;
                    host.BindingContextChanged += popup.OnHostBindingContextChanged;
                    SetInheritedBindingContext(popup, host.BindingContext);
                    popup.OnIsOpenChanged();
                }
            });

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(RadPopup),
            propertyChanged: (b, o, n) =>
            {
                var popup = (RadPopup)b;
                if (n is View content)
                    SetInheritedBindingContext(content, popup.BindingContext);
                if (popup._overlay != null)
                {
                    popup.OnIsOpenChanged(false);
                    popup.OnIsOpenChanged();
                }
            });

        public static readonly BindableProperty IsModalProperty = BindableProperty.Create(nameof(IsModal), typeof(bool), typeof(RadPopup), false);
        /// <summary>
        /// Placement and AnimationType are only stored: the overlay always spans the whole host and
        /// appears without animation. Telerik places the popup by Placement and animates it as
        /// AnimationType says.
        /// </summary>
        public static readonly BindableProperty PlacementProperty = BindableProperty.Create(nameof(Placement), typeof(PlacementMode), typeof(RadPopup), PlacementMode.Center);
        public static readonly BindableProperty AnimationTypeProperty = BindableProperty.Create(nameof(AnimationType), typeof(PopupAnimationType), typeof(RadPopup), PopupAnimationType.Fade);
        public static readonly BindableProperty OutsideBackgroundColorProperty = BindableProperty.Create(nameof(OutsideBackgroundColor), typeof(Color), typeof(RadPopup), Colors.Transparent);

        private Layout _host;
        private PopupOverlay _overlay;

        public static RadPopup GetPopup(BindableObject host) => (RadPopup)host.GetValue(PopupProperty);
        public static void SetPopup(BindableObject host, RadPopup popup) => host.SetValue(PopupProperty, popup);

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public bool IsModal { get => (bool)GetValue(IsModalProperty); set => SetValue(IsModalProperty, value); }
        public PlacementMode Placement { get => (PlacementMode)GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }
        public PopupAnimationType AnimationType { get => (PopupAnimationType)GetValue(AnimationTypeProperty); set => SetValue(AnimationTypeProperty, value); }
        public Color OutsideBackgroundColor { get => (Color)GetValue(OutsideBackgroundColorProperty); set => SetValue(OutsideBackgroundColorProperty, value); }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (Content != null)
                SetInheritedBindingContext(Content, BindingContext);
        }

        protected override void OnIsOpenChanged() => OnIsOpenChanged(IsOpen);

        private void OnIsOpenChanged(bool open)
        {
            // A host that is not a Layout leaves _host null, so opening shows nothing. Telerik's
            // popup opens whatever it is attached to.
            if (open && _overlay == null && _host != null)
            {
                _overlay = new PopupOverlay(this);
                if (_host is Grid grid)
                {
                    Grid.SetRowSpan(_overlay, Math.Max(1, grid.RowDefinitions.Count));
                    Grid.SetColumnSpan(_overlay, Math.Max(1, grid.ColumnDefinitions.Count));
                }
                _host.Children.Add(_overlay);
            }
            else if (!open && _overlay != null)
            {
                _overlay.Children.Clear();
                _host?.Children.Remove(_overlay);
                _overlay = null;
            }
        }

        private void OnHostBindingContextChanged(object sender, EventArgs e) => SetInheritedBindingContext(this, ((BindableObject)sender).BindingContext);
    }
}

namespace Telerik.Maui.Controls.Primitives
{
    /// <summary>
    /// The layer an open RadPopup lays over its host: the popup's outside background with its
    /// content on top. A modal popup's layer takes the input meant for what lies beneath.
    /// </summary>
    public class PopupOverlay : Grid
    {
        public PopupOverlay(RadPopup popup)
        {
            BackgroundColor = popup.OutsideBackgroundColor;
            // A non-modal overlay lets taps through and never closes itself. Telerik closes a
            // non-modal popup when the user taps outside it.
            InputTransparent = !popup.IsModal;
            CascadeInputTransparent = false;
            if (popup.Content != null)
                Children.Add(popup.Content);
        }
    }
}
