/*
 * Builds the terminal-functions page entirely in code and binds every piece to its BindingContext
 * by property and command path names, without setting that context itself. The constructor calls
 * InitializeComponent, which assembles a Grid holding a side drawer and a busy overlay. The
 * drawer's main content is a header, a message label, a status picker, an issue list and a start
 * button, and its drawer pane is a menu. The title view shows a drawer toggle, driver details and
 * a connection status box. InitializeComponent stores the drawer and the issue list in fields, and
 * the constructor then adjusts them. OnSizeAllocated later uses the height buffer the constructor
 * picked, to size the page.
 */
using TaldeNo.ViewModels;
using TaldeNo.Views.Shared;
using Telerik.Maui.Controls;
using Telerik.Maui.Controls.Compatibility.Common;
using ListViewTemplateCell = Telerik.Maui.Controls.Compatibility.DataControls.ListView.ListViewTemplateCell;

namespace TaldeNo.Views
{
    public partial class TerminalFunctionsPage : ContentPage
    {
        /// <summary>
        /// Pixels taken off the portrait height in OnSizeAllocated. It stays 0 unless the
        /// constructor matches the phone model, so on that model an 800 height becomes a
        /// HeightRequest of 758.
        /// </summary>
        int screenHeightBuffer = 0;

        /// <summary>
        /// Holds the page itself, assigned to this in InitializeComponent. OnSizeAllocated
        /// therefore sizes the page's own request values through it.
        /// </summary>
        TerminalFunctionsPage TerminalFunctions;
        /// <summary>
        /// Created in InitializeComponent, so it is null until that call has run.
        /// </summary>
        RadSideDrawer drawer;
        /// <summary>
        /// Assigned in CreateMainContent, which runs during InitializeComponent.
        /// </summary>
        Telerik.Maui.Controls.Compatibility.DataControls.RadListView radIssuesList;

        public TerminalFunctionsPage()
        {
            // Builds the whole view tree and fills the fields above, so the lines below depend on
            // it running first.
            InitializeComponent();

            // Works only after InitializeComponent has created the drawer. It sets the open state
            // directly on a property that is also bound TwoWay to DrawerStatus.
            drawer.IsOpen = false;

            // radIssuesList is only assigned inside InitializeComponent (via
            // CreateMainContent), so this line must stay after that call or it throws a
            // NullReferenceException.
            radIssuesList.Behaviors.Add(new G_RadListView_Behavior());

            // Only the listed model string gets a buffer; any other value, null included, falls to
            // default and leaves the buffer at 0.
            switch (SessionInfo.PhoneModel)
            {
                case "MC9190-G":
                    screenHeightBuffer = 42;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Re-applies the page's size request on each layout pass, using the current allocation.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Equal width and height take the landscape branch. In portrait only the height is
            // requested, minus the model buffer, and in landscape only the width.
            if (height > width)
            {
                // Portrait
                TerminalFunctions.HeightRequest = (height - screenHeightBuffer);
            }
            else
            {
                // Landscape
                TerminalFunctions.WidthRequest = width;
            }
        }

        /// <summary>
        /// Order matters here. TerminalFunctions is set first, and building the drawer's main
        /// content assigns radIssuesList. The busy indicator is added to the outer Grid after the
        /// drawer, so it is drawn on top of it in the same cell.
        /// </summary>
        void InitializeComponent()
        {
            TerminalFunctions = this;
            NavigationPage.SetHasBackButton(this, false);
            Title = "TerminalFunctionsPage";
            NavigationPage.SetTitleView(this, CreateTitleView());

            drawer = new RadSideDrawer
            {
                DrawerTransitionType = SideDrawerTransitionType.Push,
                DrawerLength = 200,
                MainContent = CreateMainContent(),
                DrawerContent = CreateDrawerContent()
            };
            drawer.SetBinding(RadSideDrawer.IsOpenProperty, new Binding("DrawerStatus", BindingMode.TwoWay));

            var busyIndicator = new RadBusyIndicator
            {
                AnimationType = Telerik.Maui.Controls.AnimationType.Animation9,
                AnimationContentColor = ResourceColor("DORVEFENBlue"),
                AnimationContentHeightRequest = 150,
                AnimationContentWidthRequest = 150
            };
            busyIndicator.SetBinding(RadBusyIndicator.IsBusyProperty, new Binding("IsBusy", BindingMode.TwoWay));

            Content = new Grid
            {
                Children = { drawer, busyIndicator }
            };
        }

        /// <summary>
        /// Lays out three columns in a 1:7:2 star ratio, holding the drawer toggle, the driver
        /// labels and the connection status. At a 300-unit width that gives 30, 210 and 60.
        /// </summary>
        Grid CreateTitleView()
        {
            // Gets no Text of its own; the two triggers below set it to "x" or "=" from
            // DrawerStatus. If neither trigger value matches, the label stays empty.
            var toggleLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 40,
                TextColor = ResourceColor("DORVEFENWhite")
            };
            toggleLabel.Triggers.Add(DrawerSymbolTrigger("True", "x"));
            toggleLabel.Triggers.Add(DrawerSymbolTrigger("False", "="));
            // A tap runs the view model's ToggleSideDrawerCommand. The drawer's TwoWay IsOpen
            // binding on DrawerStatus links the drawer to that same property.
            toggleLabel.GestureRecognizers.Add(TapCommand("ToggleSideDrawerCommand"));

            var onlineLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = ResourceColor("DORVEFENGreen"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FormattedText = StatusText("Online", "Click For Offline", ResourceColor("DORVEFENBlack"))
            };
            // Visibility comes from IsConnectionAvailable passed through the InverseBoolConverter
            // resource. The offline label below binds the same property with no converter, so
            // which label shows depends on that converter's output.
            onlineLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("IsConnectionAvailable", converter: (IValueConverter)Application.Current.Resources["InverseBoolConverter"]));
            onlineLabel.GestureRecognizers.Add(TapCommand("ClickOnlineStatusCommand"));

            var offlineLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = ResourceColor("DORVEFENRed"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FormattedText = StatusText("Offline", "Click To Connect", ResourceColor("DORVEFENWhite"))
            };
            // Shown exactly when IsConnectionAvailable is true.
            offlineLabel.SetBinding(VisualElement.IsVisibleProperty, "IsConnectionAvailable");
            // Both status labels run the same ClickOnlineStatusCommand, so the command itself must
            // decide whether to go online or offline.
            offlineLabel.GestureRecognizers.Add(TapCommand("ClickOnlineStatusCommand"));

            var statusFrame = new Frame
            {
                BackgroundColor = ResourceColor("DORVEFENBlue"),
                HasShadow = false,
                CornerRadius = 10,
                Padding = new Thickness(1),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = { onlineLabel, offlineLabel }
                }
            };

            // Wraps the blue status frame in a second blue frame, each with 1 unit of padding.
            // This gives a double rim plus a 2-unit left margin.
            var statusBorder = new Frame
            {
                BackgroundColor = ResourceColor("DORVEFENBlue"),
                Margin = new Thickness(2, 0, 0, 0),
                HasShadow = false,
                CornerRadius = 10,
                Padding = new Thickness(1),
                Content = statusFrame
            };

            var statusGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
            };
            statusGrid.Add(statusBorder, 0);

            var titleGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = ResourceColor("Primary"),
                RowDefinitions = { new RowDefinition(GridLength.Star) },
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(7, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star))
                }
            };
            titleGrid.Add(new StackLayout { Children = { toggleLabel } }, 0);
            titleGrid.Add(new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children = { DriverLabel("DriverInfo"), DriverLabel("DriverNumber") }
            }, 1);
            titleGrid.Add(statusGrid, 2);

            return titleGrid;
        }

        /// <summary>
        /// Stacks five rows. The header, message and status rows size to their content, the issue
        /// list takes all remaining height, and the button sits in the last auto row at the bottom.
        /// </summary>
        Grid CreateMainContent()
        {
            var titleBar = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(7, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star))
                },
                RowDefinitions = { new RowDefinition(GridLength.Auto) },
                BackgroundColor = ResourceColor("DORVEFENDarkYellow")
            };
            titleBar.Add(new Label
            {
                FontSize = 14,
                Margin = new Thickness(5, 0, 0, 0),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = ResourceColor("DORVEFENBlack"),
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 38,
                HorizontalTextAlignment = TextAlignment.Start,
                Text = "Unknown Freight Managment"
            }, 0);

            var versionSpan = new Span
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold
            };
            // Shows the view model's VersionString in the right-hand 3/10 of the title bar.
            versionSpan.SetBinding(Span.TextProperty, new Binding("VersionString", BindingMode.TwoWay));

            titleBar.Add(new Label
            {
                FontSize = 13,
                Margin = new Thickness(0),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = ResourceColor("DORVEFENBlue"),
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 25,
                HorizontalTextAlignment = TextAlignment.Start,
                FormattedText = new FormattedString { Spans = { versionSpan } }
            }, 1);

            // The second row is fixed at 1 unit and holds a BoxView, which draws a thin rule under
            // the title bar.
            var headerGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1))
                }
            };
            headerGrid.Add(titleBar, 0, 0);
            headerGrid.Add(new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            }, 0, 1);

            var messageLabel = new HideableLabel
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                Padding = new Thickness(5),
                TextTransform = TextTransform.Uppercase
            };
            // Shown only while IsNewMessageAvailable is true. Its Text is never set in this
            // method.
            messageLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNewMessageAvailable", BindingMode.OneWay));

            var statusPicker = new Picker
            {
                Title = "Select Status",
                BackgroundColor = ResourceColor("DORVEFENWhite"),
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TitleColor = ResourceColor("DORVEFENBlack"),
                TextColor = ResourceColor("DORVEFENBlack"),
                FontAttributes = FontAttributes.Bold,
                ItemDisplayBinding = new Binding("StatusDescription")
            };
            // Each entry is displayed through its StatusDescription, and the chosen item is
            // written back to UnknownFreightStatus.
            statusPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("UnknownFreightStatusList", BindingMode.TwoWay));
            statusPicker.SetBinding(Picker.SelectedItemProperty, new Binding("UnknownFreightStatus", BindingMode.TwoWay));

            var statusRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(7, GridUnitType.Star))
                }
            };
            statusRow.Add(new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = ResourceColor("DORVEFENBlack"),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                Text = "Status : "
            }, 0);
            statusRow.Add(statusPicker, 1);

            var statusFrame = new Frame
            {
                Margin = new Thickness(0, 2, 0, 0),
                HasShadow = false,
                HeightRequest = 50,
                BorderColor = ResourceColor("DORVEFENBlack"),
                CornerRadius = 10,
                Padding = new Thickness(0),
                Content = statusRow
            };

            // The template factory is an instance method, so each created cell can reach this page
            // for its command binding.
            radIssuesList = new Telerik.Maui.Controls.Compatibility.DataControls.RadListView
            {
                ItemTemplate = new DataTemplate(CreateIssueItemTemplate)
            };
            radIssuesList.SetBinding(Telerik.Maui.Controls.Compatibility.DataControls.RadListView.ItemsSourceProperty,
                new Binding("UnknownFreightIssueList", BindingMode.TwoWay));

            var startButton = new Button
            {
                Text = "Start New Issue",
                Style = (Style)Application.Current.Resources["BlueButton"]
            };
            // The button's command resolves against the page's BindingContext, since the button
            // sits directly in the page tree.
            startButton.SetBinding(Button.CommandProperty, "StartNewIssueCommand");

            var buttonGrid = new Grid
            {
                Margin = new Thickness(2),
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children = { startButton }
            };

            var mainGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                }
            };
            mainGrid.Add(headerGrid, 0, 0);
            mainGrid.Add(messageLabel, 0, 1);
            mainGrid.Add(statusFrame, 0, 2);
            mainGrid.Add(radIssuesList, 0, 3);
            mainGrid.Add(buttonGrid, 0, 4);

            return mainGrid;
        }

        /// <summary>
        /// Uses a fixed 30-unit row for the "Menu" heading and gives the rest to the menu items.
        /// </summary>
        Grid CreateDrawerContent()
        {
            var menuLabel = new Label
            {
                Text = "Menu",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold
            };
            // The light and dark theme colors are the same, so the heading color does not change
            // with the app theme.
            menuLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("DORVEFENBlack"), ResourceColor("DORVEFENBlack"));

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
            drawerGrid.Add(new VerticalStackLayout
            {
                Spacing = 10,
                Children = { menuLabel }
            }, 0, 0);
            drawerGrid.Add(new VerticalStackLayout
            {
                Children =
                {
                    MenuItemLabel("Settings", "SettingsCommand"),
                    MenuItemLabel("Messages", "OpenMessagesUICommand"),
                    MenuItemLabel("Log Out", "LogOutCommand")
                }
            }, 0, 1);

            return drawerGrid;
        }

        /// <summary>
        /// Creates a padded menu entry whose tap runs the command found at commandPath on the
        /// label's inherited BindingContext.
        /// </summary>
        static Label MenuItemLabel(string text, string commandPath)
        {
            var label = new Label
            {
                Text = text,
                Padding = new Thickness(10)
            };
            label.SetAppThemeColor(Label.TextColorProperty, ResourceColor("DORVEFENBlack"), ResourceColor("DORVEFENBlack"));
            label.GestureRecognizers.Add(TapCommand(commandPath));
            return label;
        }

        /// <summary>
        /// Turns font auto-scaling off, so system text-size settings do not enlarge the driver
        /// details inside the narrow title column.
        /// </summary>
        static Label DriverLabel(string path)
        {
            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontAutoScalingEnabled = false,
                FontAttributes = FontAttributes.Bold,
                TextColor = ResourceColor("DORVEFENWhite")
            };
            label.SetBinding(Label.TextProperty, path);
            return label;
        }

        /// <summary>
        /// Makes two lines in one color: a bold 12-size status, a newline span, then a 10-size
        /// hint. The middle span carries no color, only the line break.
        /// </summary>
        static FormattedString StatusText(string status, string hint, Color color)
        {
            var text = new FormattedString();
            text.Spans.Add(new Span
            {
                Text = status,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                FontAutoScalingEnabled = true,
                TextColor = color
            });
            text.Spans.Add(new Span { Text = Environment.NewLine });
            text.Spans.Add(new Span
            {
                Text = hint,
                FontSize = 10,
                FontAutoScalingEnabled = true,
                TextColor = color
            });
            return text;
        }

        /// <summary>
        /// Sets the label's Text to symbol while DrawerStatus equals status. One trigger is added
        /// per state.
        /// </summary>
        static DataTrigger DrawerSymbolTrigger(string status, string symbol)
        {
            var trigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("DrawerStatus", BindingMode.OneWay),
                Value = status
            };
            trigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = symbol });
            return trigger;
        }

        /// <summary>
        /// Binds only Command, with no CommandParameter, so the command receives null as its
        /// parameter.
        /// </summary>
        static TapGestureRecognizer TapCommand(string path)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, path);
            return tap;
        }

        /// <summary>
        /// Builds the list row of one freight issue: its number and date, status and terminal,
        /// latest note, and a button that opens the issue.
        /// </summary>
        private ListViewTemplateCell CreateIssueItemTemplate()
        {
            // Four rows, each sized to its content: issue and date, status and terminal, the note,
            // and the details button.
            var content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                BackgroundColor = ResourceColor("Gray100")
            };

            Grid issueGrid = CreateInfoGrid(0);
            issueGrid.Children.Add(CreateInfoLabel(0, "Issue # ", "Id"));
            issueGrid.Children.Add(CreateInfoLabel(1, "Date : ", "CreatedAt"));
            content.Children.Add(issueGrid);

            Grid statusGrid = CreateInfoGrid(1);
            statusGrid.Children.Add(CreateInfoLabel(0, "Status : ", "StatusDescription"));
            statusGrid.Children.Add(CreateInfoLabel(1, "Terminal : ", "TerminalName"));
            content.Children.Add(statusGrid);

            var noteLabel = CreateInfoLabel(0, "Note : ", "LatestNote");
            // The note label goes straight into the row grid in the third row, not inside an info
            // grid like the pairs above.
            Grid.SetRow(noteLabel, 2);
            content.Children.Add(noteLabel);

            var detailsButton = new Button
            {
                Margin = new Thickness(10, 5, 10, 5),
                Style = (Style)FindResource("BlueButton"),
                Text = "View Details"
            };
            Grid.SetRow(detailsButton, 3);
            var clickedBehavior = new RadEventToCommandBehavior { EventName = "Clicked" };
            // The cell's BindingContext is the issue item, so the command is read from the page's
            // BindingContext through source this. The "." parameter binding then passes the issue
            // item itself to that command.
            clickedBehavior.SetBinding(RadEventToCommandBehavior.CommandProperty, new Binding("BindingContext.ViewIssueDetailsCommand", source: this));
            clickedBehavior.SetBinding(RadEventToCommandBehavior.CommandParameterProperty, new Binding("."));
            detailsButton.Behaviors.Add(clickedBehavior);
            content.Children.Add(detailsButton);

            return new ListViewTemplateCell { View = content };
        }

        static Color ResourceColor(string key)
        {
            // Reads the app-wide resource dictionary. A missing key throws KeyNotFoundException,
            // and a value that is not a Color throws InvalidCastException.
            return (Color)Application.Current.Resources[key];
        }
    }
}
