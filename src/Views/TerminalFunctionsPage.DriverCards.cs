using TaldeNo.Model;
using TaldeNo.ViewModel;
using TaldeNo.Model.Shared;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Telerik.Maui.Controls.Compatibility.Common;
using ListViewTemplateCell = Telerik.Maui.Controls.Compatibility.DataControls.ListView.ListViewTemplateCell;

namespace TaldeNo.Views
{
    public partial class TerminalFunctionsPage : ContentPage
    {
        // Terminal groups that DriverId adds the driver to
        private DriverViewModel DriverViewModel { get; } = new DriverViewModel { ViewTerminalFunctionalityGroup = new() };

        // Adds the signed-in driver to the terminal groups of the view model
        public int DriverId
        {
            // Builds the driver's entry and places it in its terminal group or the en-route group
            get {
                // This group is only used when no group exists yet for the driver's terminal;
                // otherwise it is dropped and the entry joins the existing group.
                EnumerableViewTerminalFunctionalityGroup newTerminalGroup = new EnumerableViewTerminalFunctionalityGroup { };              

                // Retrieving the Driver details of this session and assigning to variable
                Driver driver = SessionInfo.DriverDetails;

                // Check if driver and it's properties are not null
                if (driver != null && driver.Terminal != null && driver.Terminal.Name != null)
                {
                    // Initializing variables
                    string locatedTerminalInfo = "";
                    // Both info strings fall back to "-" when the terminal is missing, so the card
                    // never shows an empty value. A terminal named North with barcode N01 shows as
                    // "North (N01)".
                    string destinationTerminalInfo = "";

                    // Checking if LocatedTerminal is null
                    if (driver.LocatedTerminal != null)
                    {
                        // Concatenate LocatedTerminal Name with it's Barcode
                        locatedTerminalInfo = $"{driver.LocatedTerminal.Name} ({driver.LocatedTerminal.Barcode})";
                    }
                    // If LocatedTerminal is null
                    else
                    {
                        locatedTerminalInfo = "-";
                    }

                    // Checking id DestinationTerminal is null
                    if (driver.DestinationTerminal != null)
                    {
                        // Concatenate DestinationTerminal Name with it's Barcode
                        destinationTerminalInfo = $"{driver.DestinationTerminal.Name} ({driver.DestinationTerminal.Barcode})";
                    }
                    // If DestinationTerminal is null
                    else
                    {
                        destinationTerminalInfo = "-";
                    }

                    // Create a new ViewTerminalFunctionality object with the driver's status info and terminal names
                    ViewTerminalFunctionality viewTerminalFunctionality = new ViewTerminalFunctionality
                    {
                        // Assigning driver name and status description from fields
                        DriverName = driver.FirstName + " " + driver.LastName,
                        StatusDesc = driver.Status.StatusDesc, 

                        // Assiging LocatedTerminal and DestinationTerminal Name concatenated with Barcode as string to appropriate fields
                        LocatedTerminalInfo = locatedTerminalInfo,
                        DestinationTerminalInfo = destinationTerminalInfo

                    };
                    // Get collection item with same TerminalNa- me as driver.Terminal.Name
                    EnumerableViewTerminalFunctionalityGroup terminalGroup = DriverViewModel.GetViewTerminalFunctionalityGroup.Where(t => t.TerminalName == driver.Terminal.Name).FirstOrDefault();

                    // If driver LocationId is the same as Terminal Location Id
                    if (driver.LocationId == driver.Terminal.LocationId)
                    {
                        // Add ViewTerminalFunctionality object to the Terminal group
                        if (terminalGroup == null)
                        {
                            // Groups are matched by TerminalName only, so terminals with the same
                            // name share one group, and its LocationId comes from whichever driver
                            // created it.
                            newTerminalGroup.TerminalName = driver.Terminal.Name;
                            newTerminalGroup.LocationId = driver.Terminal.LocationId;
                            newTerminalGroup.Add(viewTerminalFunctionality);
                            // Adding to the ObservableCollection raises CollectionChanged, so a
                            // list bound to it shows the new group.
                            DriverViewModel.GetViewTerminalFunctionalityGroup.Add(newTerminalGroup);
                        }
                        else
                        {
                            // Groups derive from List<T>, so adding to an existing group raises no
                            // collection change notification.
                            terminalGroup.Add(viewTerminalFunctionality);
                        }
                    }
                    // If driver LocationId and Terminal LocationId is different
                    else
                    {
                        // Get the ENROUTE group
                        EnumerableViewTerminalFunctionalityGroup enrouteGroup = DriverViewModel.GetViewTerminalFunctionalityGroup.Where(t => t.TerminalName == "ENROUTE").FirstOrDefault();
                        // A null driver LocationId never equals the terminal's LocationId, so such
                        // a driver also lands in the en-route group.
                        if (enrouteGroup == null)
                        {
                            enrouteGroup = new EnumerableViewTerminalFunctionalityGroup();
                            // The en-route group keeps a null LocationId and is found by the name
                            // "ENROUTE". A terminal with that exact name would share this group.
                            enrouteGroup.TerminalName = "ENROUTE";
                            enrouteGroup.Add(viewTerminalFunctionality);
                            DriverViewModel.GetViewTerminalFunctionalityGroup.Add(enrouteGroup);
                        }
                        else
                        {
                            enrouteGroup.Add(viewTerminalFunctionality);
                        }

                        // Both exits return 0, so the getter's value carries nothing; only the
                        // group update matters.
                        return 0;
                    }
                };

                // Return 0, keep in mind this value is not being rendered anywhere
                return 0;
            }
        }

        // Builds the list cell that shows one driver of a terminal group
        private ListViewTemplateCell CreateTerminalFunctionCell()
        {
            // Rounded card, coloured by the driver's status
            Border card = new Border
            {
                Padding = new Thickness(0),
                Stroke = Brush.Transparent,
                BackgroundColor = (Color)FindResource("Gray100"),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
            };

            // Green applies only while the bound Status equals "1"; once it stops matching, the
            // card goes back to Gray100.
            DataTrigger statusTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("Status", BindingMode.OneWay),
                Value = "1"
            };
            statusTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindResource("DORVEFENGreen") });
            card.Triggers.Add(statusTrigger);

            // Dark yellow applies only while the bound IsNewMessage equals "2".
            DataTrigger messageTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsNewMessage", BindingMode.OneWay),
                Value = "2"
            };
            messageTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindResource("DORVEFENDarkYellow") });
            card.Triggers.Add(messageTrigger);

            // Rows hold the driver row, the terminal row, the button, and a separator. The last
            // row is 1 unit high to match the separator's HeightRequest of 1.
            Grid content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1)))
            };
            // A single star column lets the separator and the button span the full card width.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Driver name and status
            Grid driverGrid = CreateInfoGrid(0);
            driverGrid.Children.Add(CreateInfoLabel(0, "Driver : ", "DriverName"));
            driverGrid.Children.Add(CreateInfoLabel(1, "Status : ", "StatusDesc"));
            content.Children.Add(driverGrid);

            // Located and destination terminal
            Grid terminalGrid = CreateInfoGrid(1);
            terminalGrid.Children.Add(CreateInfoLabel(0, "Terminal Located : ", "LocatedTerminalInfo"));
            terminalGrid.Children.Add(CreateInfoLabel(1, "Destination Terminal : ", "DestinationTerminalInfo"));
            content.Children.Add(terminalGrid);

            // Button that opens the issue details of the driver
            Button detailsButton = new Button
            {
                Margin = new Thickness(10, 5, 10, 5),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(5, 8),
                Style = (Style)FindResource("BlueButton"),
                Text = "View Details"
            };
            // Row 2 sits below the two info grids in rows 0 and 1.
            Grid.SetRow(detailsButton, 2);

            RadEventToCommandBehavior clickedBehavior = new RadEventToCommandBehavior { EventName = "Clicked" };
            // The command lives on the element named TerminalFunctions, not on the driver item, so
            // the path goes through that element's BindingContext.
            clickedBehavior.SetBinding(RadEventToCommandBehavior.CommandProperty, new Binding("BindingContext.ViewIssueDetailsCommand", source: FindByName("TerminalFunctions")));
            // "." passes the whole driver item of this cell as the command parameter.
            clickedBehavior.SetBinding(RadEventToCommandBehavior.CommandParameterProperty, new Binding("."));
            detailsButton.Behaviors.Add(clickedBehavior);
            content.Children.Add(detailsButton);

            // Separator line
            BoxView separator = new BoxView
            {
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(separator, 3);
            Grid.SetColumn(separator, 0);
            // Black is used under the light theme and white under the dark theme.
            separator.SetAppThemeColor(BoxView.ColorProperty, (Color)FindResource("DORVEFENBlack"), (Color)FindResource("DORVEFENWhite"));
            content.Children.Add(separator);

            card.Content = content;

            StackLayout layout = new StackLayout();
            layout.Children.Add(card);

            return new ListViewTemplateCell { View = layout };
        }

        // Grid with two equal columns used for a row of driver details
        private Grid CreateInfoGrid(int row)
        {
            // Two star columns split the width evenly. With 300 of width and padding 10 on each
            // side, 280 remains, giving 140 per column.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                Margin = new Thickness(2),
                Padding = new Thickness(10)
            };
            // The row index places this grid inside the card's content grid (0 for the driver row,
            // 1 for the terminal row).
            Grid.SetRow(grid, row);
            return grid;
        }

        // Bold, centred label with a caption followed by a bound value
        private Label CreateInfoLabel(int column, string caption, string bindingPath)
        {
            // The caption is fixed text. The value span binds through the label's BindingContext,
            // which is the driver item of the cell.
            FormattedString formattedText = new FormattedString();
            formattedText.Spans.Add(new Span { Text = caption });

            Span valueSpan = new Span();
            valueSpan.SetBinding(Span.TextProperty, bindingPath);
            formattedText.Spans.Add(valueSpan);

            Label label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = (Color)FindResource("DORVEFENBlack"),
                FormattedText = formattedText
            };
            Grid.SetColumn(label, column);
            return label;
        }

        // Looks up a resource on the page first, then in the application
        private object FindResource(string key)
        {
            // Page resources are checked first, so a page key overrides an application key of the
            // same name.
            if (Resources != null && Resources.TryGetValue(key, out object value))
            {
                return value;
            }

            // Yields null when the key is found nowhere or no application is current; callers cast
            // the result directly.
            value = null;
            Application.Current?.Resources.TryGetValue(key, out value);
            return value;
        }
    }
}
