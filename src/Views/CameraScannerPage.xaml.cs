/*
 * Builds a barcode-scanning page entirely in code. A side drawer holds a rear-camera reader, with
 * a header listing scanned codes laid over it and a footer of piece counts and buttons. The title
 * bar carries a drawer toggle and driver details. The page keeps no scan logic of its own: every
 * value and action is bound by property name to whatever BindingContext the page is given, and
 * camera detections go to ScanningCommand. Colours, button styles and the colour converter are
 * looked up through FindResource while the views are built, so those keys must already exist when
 * the constructor runs.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;
using View = Microsoft.Maui.Controls.View;


namespace TaldeNo.Views;

public partial class CameraScannerPage : ContentPage
{
    /// <summary>
    /// Kept as a field so the drawer built in InitializeComponent stays reachable from the
    /// instance; its open state is driven through the DrawerStatus binding rather than set
    /// directly.
    /// </summary>
    private Telerik.Maui.Controls.RadSideDrawer drawer;
    /// <summary>
    /// Held on the instance after CreateMainContent builds it; detection, torch and options all
    /// reach it through bindings.
    /// </summary>
    private ZXing.Net.Maui.Controls.CameraBarcodeReaderView barcodeView;

    /// <summary>
    /// All layout is created in the constructor, so the resources read by FindResource must be
    /// registered before the page is constructed.
    /// </summary>
    public CameraScannerPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The title view is attached to the navigation bar before the drawer is built. The drawer's
    /// IsOpen is bound TwoWay to DrawerStatus, so opening the drawer by gesture or through the
    /// toggle command keeps both sides and the title label in step.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "CameraScannerPage";
        NavigationPage.SetHasBackButton(this, false);
        NavigationPage.SetTitleView(this, CreateTitleView());

        drawer = new Telerik.Maui.Controls.RadSideDrawer
        {
            StyleId = "drawer",
            DrawerTransitionType = Telerik.Maui.Controls.SideDrawerTransitionType.Push,
            DrawerLength = 200
        };
        drawer.SetBinding(Telerik.Maui.Controls.RadSideDrawer.IsOpenProperty, new Binding("DrawerStatus", BindingMode.TwoWay));
        drawer.MainContent = CreateMainContent();
        drawer.DrawerContent = CreateDrawerContent();

        var rootGrid = new Grid();
        rootGrid.Children.Add(drawer);
        Content = rootGrid;
    }

    /// <summary>
    /// The page's own dictionary is searched before the application's, so a page-level key hides an
    /// application key of the same name. When neither has the key, the result is null.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    private Grid CreateTitleView()
    {
        // The 1:8:1 star columns share the bar width: on a 360-unit bar that is 36, 288 and 36.
        // The third column is left empty, which keeps the driver text centred.
        var titleGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            BackgroundColor = (Color)FindResource("Primary")
        };

        // The label has no Text of its own; it shows nothing until one of the two triggers below
        // matches DrawerStatus.
        var menuLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 40,
            Margin = new Thickness(0, 0, 4, 0),
            TextColor = (Color)FindResource("DORVEFENWhite")
        };
        Grid.SetColumn(menuLabel, 0);
        // While DrawerStatus matches "True", the label shows "x", offering to close the open
        // drawer.
        menuLabel.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding("DrawerStatus", BindingMode.OneWay),
            Value = "True",
            Setters = { new Setter { Property = Label.TextProperty, Value = "x" } }
        });
        // While DrawerStatus matches "False", the label shows "=", the menu glyph for opening the
        // drawer.
        menuLabel.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding("DrawerStatus", BindingMode.OneWay),
            Value = "False",
            Setters = { new Setter { Property = Label.TextProperty, Value = "=" } }
        });
        var toggleTap = new TapGestureRecognizer();
        // The tap only runs ToggleSideDrawerCommand. Any visible change comes back through
        // DrawerStatus, which updates the drawer's IsOpen and these triggers together.
        toggleTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ToggleSideDrawerCommand"));
        menuLabel.GestureRecognizers.Add(toggleTap);
        titleGrid.Children.Add(menuLabel);

        var driverStack = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetColumn(driverStack, 1);

        var driverInfoLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)FindResource("DORVEFENWhite")
        };
        driverInfoLabel.SetBinding(Label.TextProperty, new Binding("DriverInfo"));
        driverStack.Children.Add(driverInfoLabel);

        // The Auto column sizes to the driver number's text, and the Star column takes the rest,
        // with the manifest text pushed to its right edge.
        var driverGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        var driverNumberLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Start,
            HorizontalOptions = LayoutOptions.Start,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)FindResource("DORVEFENWhite")
        };
        driverNumberLabel.SetBinding(Label.TextProperty, new Binding("DriverNumber", BindingMode.TwoWay));
        Grid.SetColumn(driverNumberLabel, 0);
        driverGrid.Children.Add(driverNumberLabel);

        var manifestLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.End,
            HorizontalOptions = LayoutOptions.End,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)FindResource("DORVEFENWhite")
        };
        Grid.SetColumn(manifestLabel, 1);
        manifestLabel.SetBinding(Label.TextProperty, new Binding("DriverManifestInfo", BindingMode.TwoWay));
        driverGrid.Children.Add(manifestLabel);

        driverStack.Children.Add(driverGrid);
        titleGrid.Children.Add(driverStack);

        return titleGrid;
    }

    private View CreateMainContent()
    {
        var scannerGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        // The reader fills the scanning area. Its options, torch state and detection on/off all
        // come from the binding context rather than being set here.
        barcodeView = new ZXing.Net.Maui.Controls.CameraBarcodeReaderView
        {
            StyleId = "barcodeView",
            CameraLocation = CameraLocation.Rear
        };
        barcodeView.SetBinding(ZXing.Net.Maui.Controls.CameraBarcodeReaderView.OptionsProperty, new Binding("BarcodeReaderOptions", BindingMode.OneWay));
        Grid.SetRow(barcodeView, 1);
        // Starting at row 1, the span reaches to the bottom of the three-row grid, so the camera
        // also lies under the footer. The header in row 0 stays off the camera.
        Grid.SetRowSpan(barcodeView, 3);
        barcodeView.SetBinding(ZXing.Net.Maui.Controls.CameraBarcodeReaderView.IsTorchOnProperty, new Binding("IsTorchOn", BindingMode.TwoWay));
        // IsDetecting follows IsScanning, so the binding context can pause or resume decoding
        // without removing the view.
        barcodeView.SetBinding(ZXing.Net.Maui.Controls.CameraBarcodeReaderView.IsDetectingProperty, new Binding("IsScanning", BindingMode.TwoWay));
        // The behaviour turns the reader's BarcodesDetected event into a call of ScanningCommand.
        // The event is named by string, so a mismatch with the control's event name is not caught
        // when the code is compiled.
        var scanBehavior = new Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior();
        scanBehavior.SetValue(Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.EventNameProperty, "BarcodesDetected");
        scanBehavior.SetBinding(Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.CommandProperty, new Binding("ScanningCommand"));
        barcodeView.Behaviors.Add(scanBehavior);
        scannerGrid.Children.Add(barcodeView);

        // Header and footer are added after the camera, so they are drawn on top of it.
        scannerGrid.Children.Add(CreateHeader());
        scannerGrid.Children.Add(CreateFooter());

        var mainGrid = new Grid();
        mainGrid.Children.Add(scannerGrid);
        return mainGrid;
    }

    private Grid CreateHeader()
    {
        // Three rows, top to bottom: the title, the orientation hint, then the list of scanned
        // codes. Start alignment pins the header to the top of its Auto row.
        var headerGrid = new Grid
        {
            BackgroundColor = (Color)FindResource("DORVEFENWhite"),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            VerticalOptions = LayoutOptions.Start
        };
        Grid.SetRow(headerGrid, 0);

        var titleGrid = new Grid();
        Grid.SetRow(titleGrid, 0);
        var titleLabel = new Label
        {
            Margin = new Thickness(2),
            Text = "Camera Scanning",
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = (Color)FindResource("DORVEFENBlue")
        };
        Grid.SetRow(titleLabel, 2);
        titleGrid.Children.Add(titleLabel);
        headerGrid.Children.Add(titleGrid);

        var hintLabel = new Label
        {
            Text = "Scan The Bar Code Using Horizontal Mode",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            TextColor = (Color)FindResource("DORVEFENOrange")
        };
        Grid.SetRow(hintLabel, 1);
        headerGrid.Children.Add(hintLabel);

        var barCodeList = new ListView();
        Grid.SetRow(barCodeList, 2);
        // The same colour is given for the light and dark themes, so the list background does not
        // change with the theme.
        barCodeList.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)FindResource("DORVEFENWhite"), (Color)FindResource("DORVEFENWhite"));
        barCodeList.SetBinding(ListView.ItemsSourceProperty, new Binding("BarCodeData"));
        // The factory is called for each cell the list creates, so each row gets its own label and
        // bindings.
        barCodeList.ItemTemplate = new DataTemplate(LoadBarCodeDataTemplate);
        headerGrid.Children.Add(barCodeList);

        return headerGrid;
    }

    /// <summary>
    /// One scanned code of the list, in the colour of its result: green for the latest match,
    /// black for earlier ones, red for a miss.
    /// </summary>
    private object LoadBarCodeDataTemplate()
    {
        var codeLabel = new Label
        {
            Margin = new Thickness(10, 2),
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center
        };
        // Text and colour are both bound to the item, so each row shows its own code in its own
        // result colour.
        codeLabel.SetBinding(Label.TextProperty, new Binding("ScanResult"));
        // The converter is fetched while each cell is built and maps the item's LoadScanColor
        // value to a colour for the text.
        codeLabel.SetBinding(Label.TextColorProperty, new Binding("LoadScanColor", converter: (IValueConverter)FindResource("StringToColorConverter")));
        return new ViewCell { View = codeLabel };
    }

    private Grid CreateFooter()
    {
        // The translucent black background lets the camera image show through behind the counts
        // and buttons. End alignment keeps the footer at the bottom of its row.
        var footerGrid = new Grid
        {
            BackgroundColor = Color.FromArgb("#AA000000"),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            VerticalOptions = LayoutOptions.End
        };
        Grid.SetRow(footerGrid, 2);

        // Four Star columns are split by three 1-unit columns that hold the separators. Labels go
        // in even columns and separators in odd ones. On a 361-unit width, each count column gets
        // (361 − 3) / 4 = 89.5.
        var countGrid = new Grid
        {
            Margin = new Thickness(0, 5, 0, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetRow(countGrid, 0);
        // Unlike the list, this strip does change with the theme: white in light mode, black in
        // dark mode.
        countGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)FindResource("DORVEFENWhite"), (Color)FindResource("DORVEFENBlack"));

        // The four counts bind to Expected, ExpectedScanned, UnexpectedScanned and TotalScanned,
        // in that left-to-right order.
        countGrid.Children.Add(CreateCountLabel("Req.Pcs: ", "Expected", 0));
        countGrid.Children.Add(CreateSeparator(1));
        countGrid.Children.Add(CreateCountLabel("Scn.Pcs: ", "ExpectedScanned", 2));
        countGrid.Children.Add(CreateSeparator(3));
        countGrid.Children.Add(CreateCountLabel("UnExp.Pcs: ", "UnexpectedScanned", 4));
        countGrid.Children.Add(CreateSeparator(5));
        countGrid.Children.Add(CreateCountLabel("Tot.Pcs: ", "TotalScanned", 6));
        footerGrid.Children.Add(countGrid);

        var buttonGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 5),
            VerticalOptions = LayoutOptions.End,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetRow(buttonGrid, 1);

        var flashButton = new Button
        {
            Text = "Toggle Flash",
            Style = (Style)FindResource("YellowButton")
        };
        Grid.SetColumn(flashButton, 0);
        // Flash control is left to FlashToggleCommand; the camera's torch follows only through its
        // IsTorchOn binding.
        flashButton.SetBinding(Button.CommandProperty, new Binding("FlashToggleCommand"));
        buttonGrid.Children.Add(flashButton);

        var closeButton = new Button
        {
            Text = "Complete/Close",
            Style = (Style)FindResource("BlueButton")
        };
        Grid.SetColumn(closeButton, 1);
        // Uses the same GoBackCommand as the drawer's Return entry, so both ways of leaving the
        // page behave alike.
        closeButton.SetBinding(Button.CommandProperty, new Binding("GoBackCommand"));
        buttonGrid.Children.Add(closeButton);

        footerGrid.Children.Add(buttonGrid);
        return footerGrid;
    }

    /// <summary>
    /// Builds a fixed caption followed by a bound value in one formatted label. With caption
    /// "Req.Pcs: " and Expected = 12, it reads "Req.Pcs: 12". The value span takes its data from
    /// the label's inherited binding context.
    /// </summary>
    private Label CreateCountLabel(string caption, string path, int column)
    {
        var valueSpan = new Span();
        valueSpan.SetBinding(Span.TextProperty, new Binding(path, BindingMode.OneWay));

        var label = new Label
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = caption },
                    valueSpan
                }
            }
        };
        Grid.SetColumn(label, column);
        return label;
    }

    private BoxView CreateSeparator(int column)
    {
        // The 1-unit width matches the 1-unit grid column it is placed in, drawing a thin vertical
        // rule between two counts.
        var separator = new BoxView
        {
            BackgroundColor = (Color)FindResource("DORVEFENBlack"),
            WidthRequest = 1,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetColumn(separator, column);
        return separator;
    }

    private Grid CreateDrawerContent()
    {
        // A fixed 30-unit row holds the "Menu" heading, and the Star row below takes the remaining
        // drawer height for the Return entry.
        var drawerGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(30)),
                new RowDefinition(GridLength.Star)
            },
            Padding = new Thickness(16, 16, 5, 0),
            BackgroundColor = Color.FromArgb("#F8F8F8")
        };

        var menuStack = new VerticalStackLayout { Spacing = 10 };
        var menuLabel = new Label
        {
            Text = "Menu",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold
        };
        // Black is given for both themes, matching the fixed light drawer background, which does
        // not change with the theme either.
        menuLabel.SetAppThemeColor(Label.TextColorProperty, (Color)FindResource("DORVEFENBlack"), (Color)FindResource("DORVEFENBlack"));
        menuStack.Children.Add(menuLabel);
        drawerGrid.Children.Add(menuStack);

        var returnStack = new VerticalStackLayout();
        Grid.SetRow(returnStack, 1);
        var returnLabel = new Label
        {
            Text = "Return",
            Padding = new Thickness(10)
        };
        returnLabel.SetAppThemeColor(Label.TextColorProperty, (Color)FindResource("DORVEFENBlack"), (Color)FindResource("DORVEFENBlack"));
        var returnTap = new TapGestureRecognizer();
        // Tapping Return runs GoBackCommand, the same command as the footer's Complete/Close
        // button.
        returnTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoBackCommand"));
        returnLabel.GestureRecognizers.Add(returnTap);
        returnStack.Children.Add(returnLabel);
        drawerGrid.Children.Add(returnStack);

        return drawerGrid;
    }
}
