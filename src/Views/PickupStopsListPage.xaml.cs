/*
 * Builds the row template for the pickup stops list in code. LoadDataTemplate returns a new list
 * view template cell whose six-row grid shows a stop's heading, pickup number, name, accessorials,
 * address, status buttons, and requested piece and pallet counts. Text values are bound to the row
 * item. The address tap and two of the buttons take their commands from the BindingContext of the
 * element named PickupStopsList, and pass the row item as the parameter. Colors and styles are
 * looked up by key through FindResource, and named elements through FindReference. Both throw
 * KeyNotFoundException when nothing matches, so every key and name used here must resolve before a
 * cell can be built.
 */
#pragma warning disable
namespace TaldeNo.Views
{
    public partial class PickupStopsListPage : global::Microsoft.Maui.Controls.ContentPage
    {
        private sealed partial class StopItemTemplateLoader
        {
            /// <summary>
            /// Creates a complete new cell on every call, so no control, trigger or behavior is
            /// shared between rows. Every resource key and the PickupStopsList reference are
            /// resolved during this build. A missing key therefore fails here, when the cell is
            /// created, rather than later when a value changes.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new global::Telerik.Maui.Controls.Compatibility.DataControls.ListView.ListViewTemplateCell();
                // Gives each cell its own NameScope, so names registered inside one cell's tree
                // are kept separate from other cells and from the page.
                global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(cell, new global::Microsoft.Maui.Controls.Internals.NameScope());

                var rootGrid = new global::Microsoft.Maui.Controls.Grid();
                // Six Auto rows, one per section built below and placed in rows 0 to 5. Each row
                // is as tall as its content, so the button area grows or shrinks with the number
                // of visible buttons. A new section needs its own RowDefinition here and a
                // matching Grid.SetRow.
                rootGrid.RowDefinitions = new global::Microsoft.Maui.Controls.RowDefinitionCollection(
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto),
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto),
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto),
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto),
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto),
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto));
                // FindResource returns object, so this cast throws InvalidCastException if the key
                // holds something other than a Color. The same holds for every other color and
                // Style cast in this method.
                rootGrid.BackgroundColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENDarkViolet");
                // A single star column makes each section grid span the full width of the cell.
                rootGrid.ColumnDefinitions.Add(new global::Microsoft.Maui.Controls.ColumnDefinition { Width = global::Microsoft.Maui.GridLength.Star });

                // Row 0: stop heading
                var headerGrid = new global::Microsoft.Maui.Controls.Grid();
                global::Microsoft.Maui.Controls.Grid.SetRow(headerGrid, 0);
                headerGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
                    new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Star));
                // The 2-unit margin on every side leaves a thin strip of the root grid's
                // DORVEFENDarkViolet background visible around the yellow header band.
                headerGrid.Margin = new global::Microsoft.Maui.Thickness(2);
                headerGrid.BackgroundColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENDarkYellow");

                var headerLabel = new global::Microsoft.Maui.Controls.Label();
                global::Microsoft.Maui.Controls.Grid.SetColumn(headerLabel, 0);
                headerLabel.VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                headerLabel.HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                headerLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                headerLabel.FontSize = 16d;
                var headerText = new global::Microsoft.Maui.Controls.FormattedString();
                var headerSpan = new global::Microsoft.Maui.Controls.Span();
                // The heading text comes from the row item's StopHeaderDescription, shown through
                // a single span. Font size and weight are set on both the label and the span, so
                // they match whichever one applies.
                headerSpan.SetBinding(global::Microsoft.Maui.Controls.Span.TextProperty, new global::Microsoft.Maui.Controls.Binding("StopHeaderDescription"));
                headerSpan.FontSize = 16d;
                headerSpan.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                headerSpan.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                headerText.Spans.Add(headerSpan);
                headerLabel.FormattedText = headerText;
                headerGrid.Children.Add(headerLabel);
                rootGrid.Children.Add(headerGrid);

                // Row 1: pickup number and accessorials heading
                var pickupGrid = new global::Microsoft.Maui.Controls.Grid();
                global::Microsoft.Maui.Controls.Grid.SetRow(pickupGrid, 1);
                // Weights 7 and 3 split the available width 70/30. For example, 300 units give 210
                // and 90, before the margins. Row 2 uses the same split, so the accessorial value
                // sits directly under this heading.
                pickupGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
                    new global::Microsoft.Maui.Controls.ColumnDefinition(new global::Microsoft.Maui.GridLength(7, global::Microsoft.Maui.GridUnitType.Star)),
                    new global::Microsoft.Maui.Controls.ColumnDefinition(new global::Microsoft.Maui.GridLength(3, global::Microsoft.Maui.GridUnitType.Star)));
                pickupGrid.Margin = new global::Microsoft.Maui.Thickness(2);

                var pickupNumberLabel = new global::Microsoft.Maui.Controls.Label();
                global::Microsoft.Maui.Controls.Grid.SetColumn(pickupNumberLabel, 0);
                var pickupNumberText = new global::Microsoft.Maui.Controls.FormattedString();
                var pickupNumberCaption = new global::Microsoft.Maui.Controls.Span();
                // The fixed caption span and the bound PickupNumber span are added in order, so
                // they render on one line as the caption followed by the number.
                pickupNumberCaption.Text = "Pickup Number : ";
                pickupNumberCaption.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                pickupNumberCaption.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickupNumberText.Spans.Add(pickupNumberCaption);
                var pickupNumberValue = new global::Microsoft.Maui.Controls.Span();
                pickupNumberValue.SetBinding(global::Microsoft.Maui.Controls.Span.TextProperty, new global::Microsoft.Maui.Controls.Binding("PickupNumber"));
                pickupNumberValue.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                pickupNumberValue.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickupNumberText.Spans.Add(pickupNumberValue);
                pickupNumberLabel.FormattedText = pickupNumberText;
                pickupGrid.Children.Add(pickupNumberLabel);

                var accessorialsHeaderLabel = new global::Microsoft.Maui.Controls.Label();
                accessorialsHeaderLabel.Text = "Assessorials";
                global::Microsoft.Maui.Controls.Grid.SetColumn(accessorialsHeaderLabel, 1);
                accessorialsHeaderLabel.VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                accessorialsHeaderLabel.HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                accessorialsHeaderLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                accessorialsHeaderLabel.FontSize = 14d;
                accessorialsHeaderLabel.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                // Same violet background and black text as the accessorial value in row 2, so the
                // heading and the value read as one column block.
                accessorialsHeaderLabel.BackgroundColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENDarkViolet");
                accessorialsHeaderLabel.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickupGrid.Children.Add(accessorialsHeaderLabel);
                rootGrid.Children.Add(pickupGrid);

                // Row 2: stop name and accessorials
                var stopGrid = new global::Microsoft.Maui.Controls.Grid();
                global::Microsoft.Maui.Controls.Grid.SetRow(stopGrid, 2);
                stopGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
                    new global::Microsoft.Maui.Controls.ColumnDefinition(new global::Microsoft.Maui.GridLength(7, global::Microsoft.Maui.GridUnitType.Star)),
                    new global::Microsoft.Maui.Controls.ColumnDefinition(new global::Microsoft.Maui.GridLength(3, global::Microsoft.Maui.GridUnitType.Star)));
                stopGrid.Margin = new global::Microsoft.Maui.Thickness(2);

                var stopNameLabel = new global::Microsoft.Maui.Controls.Label();
                global::Microsoft.Maui.Controls.Grid.SetColumn(stopNameLabel, 0);
                var stopNameText = new global::Microsoft.Maui.Controls.FormattedString();
                var stopNameSpan = new global::Microsoft.Maui.Controls.Span();
                stopNameSpan.SetBinding(global::Microsoft.Maui.Controls.Span.TextProperty, new global::Microsoft.Maui.Controls.Binding("StopName"));
                stopNameSpan.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                stopNameSpan.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                stopNameText.Spans.Add(stopNameSpan);
                stopNameLabel.FormattedText = stopNameText;
                stopGrid.Children.Add(stopNameLabel);

                var accessorialLabel = new global::Microsoft.Maui.Controls.Label();
                // Shows the row item's Accessorial value, centered in the narrower right-hand
                // column.
                accessorialLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new global::Microsoft.Maui.Controls.Binding("Accessorial", global::Microsoft.Maui.Controls.BindingMode.TwoWay));
                global::Microsoft.Maui.Controls.Grid.SetColumn(accessorialLabel, 1);
                accessorialLabel.VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                accessorialLabel.HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                accessorialLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                accessorialLabel.FontSize = 14d;
                accessorialLabel.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                accessorialLabel.BackgroundColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENDarkViolet");
                accessorialLabel.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                // When Accessorial equals the empty string, this trigger's setter replaces the
                // label text with "None". For a non-empty value such as "Liftgate" the trigger
                // does not apply and the bound text shows. When the value later changes from empty
                // to non-empty, the trigger unapplies and the bound text returns.
                var noAccessorialTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Label));
                noAccessorialTrigger.Binding = new global::Microsoft.Maui.Controls.Binding("Accessorial", global::Microsoft.Maui.Controls.BindingMode.TwoWay);
                noAccessorialTrigger.Value = string.Empty;
                noAccessorialTrigger.Setters.Add(new global::Microsoft.Maui.Controls.Setter { Property = global::Microsoft.Maui.Controls.Label.TextProperty, Value = "None" });
                accessorialLabel.Triggers.Add(noAccessorialTrigger);
                stopGrid.Children.Add(accessorialLabel);
                rootGrid.Children.Add(stopGrid);

                // Row 3: address and status buttons
                var addressGrid = new global::Microsoft.Maui.Controls.Grid();
                global::Microsoft.Maui.Controls.Grid.SetRow(addressGrid, 3);
                // A star column for the address and an Auto column for the buttons. The buttons
                // take only their measured width, and the address gets everything left over.
                addressGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
                    new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Star),
                    new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Auto));
                addressGrid.Margin = new global::Microsoft.Maui.Thickness(2);

                var addressLabel = new global::Microsoft.Maui.Controls.Label();
                global::Microsoft.Maui.Controls.Grid.SetColumn(addressLabel, 0);
                // Displays the row item's AddressInfo in DORVEFENBlue, left-aligned. The tap
                // recognizer below turns this label into the way to open stop details.
                addressLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, new global::Microsoft.Maui.Controls.Binding("AddressInfo"));
                addressLabel.VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                addressLabel.HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Start;
                addressLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                addressLabel.FontSize = 14d;
                addressLabel.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlue");
                var addressTap = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
                addressTap.SetBinding(global::Microsoft.Maui.Controls.TapGestureRecognizer.CommandProperty,
                    new global::Microsoft.Maui.Controls.Binding("BindingContext.ShowStopDetailsCommand", source: FindReference("PickupStopsList")));
                // Binding "." passes the whole row item as the command parameter, so the command
                // knows which stop was tapped.
                addressTap.SetBinding(global::Microsoft.Maui.Controls.TapGestureRecognizer.CommandParameterProperty, new global::Microsoft.Maui.Controls.Binding("."));
                addressLabel.GestureRecognizers.Add(addressTap);
                addressGrid.Children.Add(addressLabel);

                // Stacks the status buttons vertically in the Auto column. Hidden buttons take no
                // space. With Status 20, two buttons stack. With 30 or 40, one shows. With any
                // other value, none show and the column takes little or no width.
                var buttonsStack = new global::Microsoft.Maui.Controls.VerticalStackLayout();
                global::Microsoft.Maui.Controls.Grid.SetColumn(buttonsStack, 1);

                // The Completed and Exceptioned buttons have no behavior or command attached in
                // this template. Clicking them does nothing here; they only show the stop's state.
                var completedButton = new global::Microsoft.Maui.Controls.Button();
                completedButton.Margin = new global::Microsoft.Maui.Thickness(2);
                completedButton.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand;
                completedButton.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                completedButton.Padding = new global::Microsoft.Maui.Thickness(5, 8);
                completedButton.Style = (global::Microsoft.Maui.Controls.Style)FindResource("GreenButton");
                // Every status button starts hidden. A DataTrigger shows it only while Status
                // matches the trigger's value. Status is compared with the string "30" here, "40"
                // for Exceptioned, and "20" for Pickup Now and Exception. The trigger converts the
                // string to the type of the bound value, so an integer Status of 30 matches "30".
                completedButton.IsVisible = false;
                completedButton.Text = "Completed";
                var completedTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Button));
                completedTrigger.Binding = new global::Microsoft.Maui.Controls.Binding("Status", global::Microsoft.Maui.Controls.BindingMode.TwoWay);
                completedTrigger.Value = "30";
                // When Status moves away from the trigger value, the trigger unapplies and
                // IsVisible falls back to the false set above. The same pattern holds for the
                // other three buttons.
                completedTrigger.Setters.Add(new global::Microsoft.Maui.Controls.Setter { Property = global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, Value = true });
                completedButton.Triggers.Add(completedTrigger);
                buttonsStack.Children.Add(completedButton);

                var exceptionedButton = new global::Microsoft.Maui.Controls.Button();
                exceptionedButton.Margin = new global::Microsoft.Maui.Thickness(2);
                exceptionedButton.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand;
                exceptionedButton.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                exceptionedButton.Padding = new global::Microsoft.Maui.Thickness(5, 8);
                // Exceptioned and Exception share the RedButton style and are told apart only by
                // their text and trigger value.
                exceptionedButton.Style = (global::Microsoft.Maui.Controls.Style)FindResource("RedButton");
                exceptionedButton.IsVisible = false;
                exceptionedButton.Text = "Exceptioned";
                var exceptionedTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Button));
                exceptionedTrigger.Binding = new global::Microsoft.Maui.Controls.Binding("Status", global::Microsoft.Maui.Controls.BindingMode.TwoWay);
                exceptionedTrigger.Value = "40";
                exceptionedTrigger.Setters.Add(new global::Microsoft.Maui.Controls.Setter { Property = global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, Value = true });
                exceptionedButton.Triggers.Add(exceptionedTrigger);
                buttonsStack.Children.Add(exceptionedButton);

                var pickupNowButton = new global::Microsoft.Maui.Controls.Button();
                pickupNowButton.Margin = new global::Microsoft.Maui.Thickness(2);
                pickupNowButton.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand;
                pickupNowButton.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                pickupNowButton.Padding = new global::Microsoft.Maui.Thickness(5, 8);
                pickupNowButton.Style = (global::Microsoft.Maui.Controls.Style)FindResource("BlueButton");
                pickupNowButton.IsVisible = false;
                pickupNowButton.Text = "Pickup Now";
                // RadEventToCommandBehavior listens for the event named by EventNameProperty, here
                // the button's Clicked. On each click it executes the bound command with the bound
                // parameter.
                var arriveBehavior = new global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior();
                arriveBehavior.SetValue(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.EventNameProperty, "Clicked");
                arriveBehavior.SetBinding(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.CommandProperty,
                    new global::Microsoft.Maui.Controls.Binding("BindingContext.ArriveCommand", source: FindReference("PickupStopsList")));
                arriveBehavior.SetBinding(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.CommandParameterProperty, new global::Microsoft.Maui.Controls.Binding("."));
                pickupNowButton.Behaviors.Add(arriveBehavior);
                var pickupNowTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Button));
                pickupNowTrigger.Binding = new global::Microsoft.Maui.Controls.Binding("Status", global::Microsoft.Maui.Controls.BindingMode.TwoWay);
                // Exception below also matches "20", so Pickup Now and Exception always appear and
                // disappear together for the same stop.
                pickupNowTrigger.Value = "20";
                pickupNowTrigger.Setters.Add(new global::Microsoft.Maui.Controls.Setter { Property = global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, Value = true });
                pickupNowButton.Triggers.Add(pickupNowTrigger);
                buttonsStack.Children.Add(pickupNowButton);

                var exceptionButton = new global::Microsoft.Maui.Controls.Button();
                exceptionButton.Margin = new global::Microsoft.Maui.Thickness(2);
                exceptionButton.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand;
                exceptionButton.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                exceptionButton.Padding = new global::Microsoft.Maui.Thickness(5, 8);
                exceptionButton.Style = (global::Microsoft.Maui.Controls.Style)FindResource("RedButton");
                exceptionButton.IsVisible = false;
                exceptionButton.Text = "Exception";
                var exceptionTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Button));
                exceptionTrigger.Binding = new global::Microsoft.Maui.Controls.Binding("Status", global::Microsoft.Maui.Controls.BindingMode.TwoWay);
                exceptionTrigger.Value = "20";
                exceptionTrigger.Setters.Add(new global::Microsoft.Maui.Controls.Setter { Property = global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, Value = true });
                exceptionButton.Triggers.Add(exceptionTrigger);
                var exceptionBehavior = new global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior();
                exceptionBehavior.SetValue(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.EventNameProperty, "Clicked");
                // Routes this button's Clicked event to ShowStopExceptionCommand on the
                // PickupStopsList element's BindingContext, again passing the row item.
                exceptionBehavior.SetBinding(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.CommandProperty,
                    new global::Microsoft.Maui.Controls.Binding("BindingContext.ShowStopExceptionCommand", source: FindReference("PickupStopsList")));
                exceptionBehavior.SetBinding(global::Telerik.Maui.Controls.Compatibility.Common.RadEventToCommandBehavior.CommandParameterProperty, new global::Microsoft.Maui.Controls.Binding("."));
                exceptionButton.Behaviors.Add(exceptionBehavior);
                buttonsStack.Children.Add(exceptionButton);

                addressGrid.Children.Add(buttonsStack);
                rootGrid.Children.Add(addressGrid);

                // Row 4: requested pieces and pallets
                var piecesGrid = new global::Microsoft.Maui.Controls.Grid();
                global::Microsoft.Maui.Controls.Grid.SetRow(piecesGrid, 4);
                // One star column and one Auto row; the single label is placed in row 0, column 0
                // of this inner grid.
                piecesGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
                    new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Star));
                piecesGrid.RowDefinitions = new global::Microsoft.Maui.Controls.RowDefinitionCollection(
                    new global::Microsoft.Maui.Controls.RowDefinition(global::Microsoft.Maui.GridLength.Auto));
                piecesGrid.Margin = new global::Microsoft.Maui.Thickness(2);

                var pickedUpLabel = new global::Microsoft.Maui.Controls.Label();
                global::Microsoft.Maui.Controls.Grid.SetColumn(pickedUpLabel, 0);
                global::Microsoft.Maui.Controls.Grid.SetRow(pickedUpLabel, 0);
                pickedUpLabel.VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                pickedUpLabel.HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center;
                pickedUpLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                pickedUpLabel.FontSize = 16d;
                // Five spans are appended in order: caption, "  Pcs : ", ReqPuPcs, "  Pallets : ",
                // ReqPuPallets. With ReqPuPcs 12 and ReqPuPallets 3 the line reads "Picked Up :
                // Pcs : 12  Pallets : 3". Changing the order of the Spans.Add calls changes the
                // text order.
                var pickedUpText = new global::Microsoft.Maui.Controls.FormattedString();

                var pickedUpCaption = new global::Microsoft.Maui.Controls.Span();
                pickedUpCaption.Text = "Picked Up : ";
                pickedUpCaption.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                pickedUpCaption.FontSize = 16d;
                pickedUpCaption.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickedUpText.Spans.Add(pickedUpCaption);

                var piecesCaption = new global::Microsoft.Maui.Controls.Span();
                piecesCaption.Text = "  Pcs : ";
                piecesCaption.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                piecesCaption.FontSize = 16d;
                piecesCaption.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickedUpText.Spans.Add(piecesCaption);

                var piecesValue = new global::Microsoft.Maui.Controls.Span();
                // The binding turns the ReqPuPcs value into text for the span, so a numeric count
                // displays as digits.
                piecesValue.SetBinding(global::Microsoft.Maui.Controls.Span.TextProperty, new global::Microsoft.Maui.Controls.Binding("ReqPuPcs", global::Microsoft.Maui.Controls.BindingMode.TwoWay));
                piecesValue.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                piecesValue.FontSize = 16d;
                piecesValue.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickedUpText.Spans.Add(piecesValue);

                var palletsCaption = new global::Microsoft.Maui.Controls.Span();
                palletsCaption.Text = "  Pallets : ";
                palletsCaption.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                palletsCaption.FontSize = 16d;
                palletsCaption.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickedUpText.Spans.Add(palletsCaption);

                var palletsValue = new global::Microsoft.Maui.Controls.Span();
                // Filled the same way as the pieces span, from ReqPuPallets.
                palletsValue.SetBinding(global::Microsoft.Maui.Controls.Span.TextProperty, new global::Microsoft.Maui.Controls.Binding("ReqPuPallets", global::Microsoft.Maui.Controls.BindingMode.TwoWay));
                palletsValue.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
                palletsValue.FontSize = 16d;
                palletsValue.TextColor = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                pickedUpText.Spans.Add(palletsValue);

                pickedUpLabel.FormattedText = pickedUpText;
                piecesGrid.Children.Add(pickedUpLabel);
                rootGrid.Children.Add(piecesGrid);

                // Row 5: divider
                var separator = new global::Microsoft.Maui.Controls.BoxView();
                global::Microsoft.Maui.Controls.Grid.SetRow(separator, 5);
                global::Microsoft.Maui.Controls.Grid.SetColumn(separator, 0);
                // A 1-unit-tall BoxView stretched across the cell serves as the divider between
                // rows.
                separator.HeightRequest = 1d;
                separator.HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                var separatorLight = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENBlack");
                var separatorDark = (global::Microsoft.Maui.Graphics.Color)FindResource("DORVEFENWhite");
                // SetAppThemeColor uses DORVEFENBlack under the light theme and DORVEFENWhite
                // under the dark theme, and switches when the app theme changes. Both keys are
                // resolved up front, so either one missing throws.
                global::Microsoft.Maui.Controls.BindableObjectExtensions.SetAppThemeColor(separator, global::Microsoft.Maui.Controls.BoxView.ColorProperty, separatorLight, separatorDark);
                rootGrid.Children.Add(separator);

                // The assembled grid becomes the cell's View, and the cell is returned as object
                // to the caller of LoadDataTemplate.
                cell.View = rootGrid;
                return cell;
            }

            /// <summary>
            /// Walks parentValues in sequence and returns the first match. An element contributes
            /// its Resources dictionary, and a ResourceDictionary entry is searched directly, so an
            /// earlier entry shadows a later one with the same key. Any other entry type is
            /// skipped.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is global::Microsoft.Maui.Controls.VisualElement element && element.Resources.TryGetValue(key, out var elementValue))
                        return elementValue;
                    if (parent is global::Microsoft.Maui.Controls.ResourceDictionary dictionary && dictionary.TryGetValue(key, out var dictionaryValue))
                        return dictionaryValue;
                }
                // When no parent holds the key, the running Application's resources are tried. If
                // Application.Current is null, this step is skipped and the lookup falls through
                // to the exception.
                var application = global::Microsoft.Maui.Controls.Application.Current;
                if (application != null && application.Resources.TryGetValue(key, out var applicationValue))
                    return applicationValue;
                // Lookup failure is reported with the missing key in the message, which stops the
                // whole cell build.
                throw new global::System.Collections.Generic.KeyNotFoundException("StaticResource not found for key " + key);
            }

            /// <summary>
            /// Searches pageScope for an element registered under the given name and returns the
            /// first non-null result. The null-conditional call means a null scope is passed over
            /// rather than throwing NullReferenceException. An unknown name, or a null scope, ends
            /// in KeyNotFoundException. Each cell build calls this three times, all for
            /// PickupStopsList.
            /// </summary>
            private object FindReference(string name)
            {
                var scopes = new global::Microsoft.Maui.Controls.Internals.INameScope[] { pageScope };
                foreach (var scope in scopes)
                {
                    var value = scope?.FindByName(name);
                    if (value != null)
                        return value;
                }
                throw new global::System.Collections.Generic.KeyNotFoundException("Can not find the object referenced by " + name);
            }
        }
    }
}
#pragma warning restore
