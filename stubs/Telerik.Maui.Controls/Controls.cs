// Stand-in for Telerik's busy indicator, border, entries and rich text editor, built from plain
// MAUI views so that what they show is in the visual tree.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Telerik.Maui.Controls.RichTextEditor;

namespace Telerik.Maui.Controls
{
    public enum AnimationType
    {
        Animation1, Animation2, Animation3, Animation4, Animation5, Animation6, Animation7, Animation8, Animation9, Animation10,
    }

    /// <summary>
    /// Shows a "Loading..." label while IsBusy; otherwise shows nothing and lets input through to
    /// what lies beneath it.
    /// </summary>
    public class RadBusyIndicator : ContentView
    {
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), false,
            propertyChanged: (b, o, n) =>
            {
                var indicator = (RadBusyIndicator)b;
                indicator._label.IsVisible = (bool)n;
                indicator.InputTransparent = !(bool)n;
            });

        /// <summary>
        /// AnimationType and the two size requests are only stored and change nothing here.
        /// Telerik's indicator draws the chosen animation at that size.
        /// </summary>
        public static readonly BindableProperty AnimationTypeProperty = BindableProperty.Create(nameof(AnimationType), typeof(AnimationType), typeof(RadBusyIndicator), AnimationType.Animation1);

        public static readonly BindableProperty AnimationContentColorProperty = BindableProperty.Create(nameof(AnimationContentColor), typeof(Color), typeof(RadBusyIndicator),
            propertyChanged: (b, o, n) => ((RadBusyIndicator)b)._label.TextColor = (Color)n);

        public static readonly BindableProperty AnimationContentHeightRequestProperty = BindableProperty.Create(nameof(AnimationContentHeightRequest), typeof(double), typeof(RadBusyIndicator), -1d);

        public static readonly BindableProperty AnimationContentWidthRequestProperty = BindableProperty.Create(nameof(AnimationContentWidthRequest), typeof(double), typeof(RadBusyIndicator), -1d);

        private readonly Label _label = new() { Text = "Loading...", IsVisible = false, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

        public RadBusyIndicator()
        {
            // Content set later, as from XAML, replaces this label, so IsBusy then shows nothing.
            // Telerik's indicator keeps its Content and draws the animation over it.
            Content = _label;
            InputTransparent = true;
        }

        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public AnimationType AnimationType { get => (AnimationType)GetValue(AnimationTypeProperty); set => SetValue(AnimationTypeProperty, value); }
        public Color AnimationContentColor { get => (Color)GetValue(AnimationContentColorProperty); set => SetValue(AnimationContentColorProperty, value); }
        public double AnimationContentHeightRequest { get => (double)GetValue(AnimationContentHeightRequestProperty); set => SetValue(AnimationContentHeightRequestProperty, value); }
        public double AnimationContentWidthRequest { get => (double)GetValue(AnimationContentWidthRequestProperty); set => SetValue(AnimationContentWidthRequestProperty, value); }
    }

    public class RadBorder : ContentView
    {
        /// <summary>
        /// CornerRadius is only stored: this stub draws no border and no rounded corners, unlike
        /// Telerik's control.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(Thickness), typeof(RadBorder), default(Thickness));

        public Thickness CornerRadius { get => (Thickness)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    public class RadEntry : Entry
    {
        /// <summary>
        /// The border brush, thickness and corner radius are only stored and never drawn, unlike
        /// Telerik's entry.
        /// </summary>
        public static readonly BindableProperty BorderBrushProperty = BindableProperty.Create(nameof(BorderBrush), typeof(Brush), typeof(RadEntry));

        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create(nameof(BorderThickness), typeof(Thickness), typeof(RadEntry), default(Thickness));

        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(CornerRadius), typeof(RadEntry), default(CornerRadius));

        public Brush BorderBrush { get => (Brush)GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
        public Thickness BorderThickness { get => (Thickness)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    }

    /// <summary>
    /// A layout holding one RadEntry, whose text is the Value; the Mask shows as its placeholder.
    /// </summary>
    public class RadTextMaskedEntry : Grid
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(RadTextMaskedEntry), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((RadTextMaskedEntry)b)._entry.Text = n?.ToString());

        public static readonly BindableProperty MaskProperty = BindableProperty.Create(nameof(Mask), typeof(string), typeof(RadTextMaskedEntry),
            propertyChanged: (b, o, n) => ((RadTextMaskedEntry)b)._entry.Placeholder = (string)n);

        public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(RadTextMaskedEntry), Keyboard.Default,
            propertyChanged: (b, o, n) => ((RadTextMaskedEntry)b)._entry.Keyboard = (Keyboard)n);

        private readonly RadEntry _entry = new();

        public RadTextMaskedEntry()
        {
            _entry.TextChanged += (s, e) =>
            {
                // Any text becomes the Value, and empty text becomes null, because the Mask is
                // never enforced. Telerik's masked entry accepts only input that fits the mask.
                if (Value?.ToString() != e.NewTextValue)
                    Value = string.IsNullOrEmpty(e.NewTextValue) ? null : e.NewTextValue;
            };
            Children.Add(_entry);
        }

        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }

        /// <summary>Focuses the inner entry.</summary>
        public new bool Focus() => _entry.Focus();
    }

    /// <summary>
    /// Shows its Source as a label: HTML line breaks become new lines and other tags are dropped.
    /// </summary>
    public class RadRichTextEditor : ContentView
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(RichTextSource), typeof(RadRichTextEditor),
            propertyChanged: (b, o, n) => ((RadRichTextEditor)b)._label.Text = PlainText(n?.ToString()));

        /// <summary>
        /// A plain Label, so the text cannot be edited and nothing flows back into Source, unlike
        /// Telerik's editor.
        /// </summary>
        private readonly Label _label = new();

        public RadRichTextEditor() => Content = _label;

        public RichTextSource Source { get => (RichTextSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        private static string PlainText(string html)
            => html == null ? null : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", ""));
    }
}

namespace Telerik.Maui.Controls.RichTextEditor
{
    public class RichTextSource
    {
        private readonly string _text;

        private RichTextSource(string text) => _text = text ?? string.Empty;

        public static RichTextSource FromString(string text) => new(text);

        public static implicit operator RichTextSource(string text) => new(text);

        public override string ToString() => _text;
    }
}
