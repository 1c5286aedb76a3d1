/*
 * Builds the driver messages page in code: a header, a side drawer that holds the sorted message
 * list and the menu, a busy indicator, and a modal popup with a chat for one message. Every
 * binding resolves against the view model that the constructor sets after InitializeComponent.
 * Item views come from loader classes that a DataTemplate calls each time it needs a view. Those
 * loaders look up resources on the page first and then in the application.
 */
using TaldeNo.TemplateSelection;
using TaldeNo.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Telerik.Maui.Controls;
using Telerik.Maui.Controls.Chat;
using Telerik.Maui.Controls.Primitives;

namespace TaldeNo.Views;

public partial class DriverMessagesPage : ContentPage
{
	/// <summary>
	/// Subscribes to the camera event before the view is built, then sets BindingContext last, so
	/// every binding made in InitializeComponent picks up the view model.
	/// </summary>
	public DriverMessagesPage(DriverMessagesViewModel viewModel)
	{
        AppConstants.Events.OnCameraImageSelected += ImageTakenForDriverMessage;

        InitializeComponent();

		BindingContext = viewModel;
	}

    /// <summary>
    /// When a picture is taken, sets the message list's binding context to the page's current view
    /// model again.
    /// </summary>
    private void ImageTakenForDriverMessage(Stream imageStream)
    {
       radMessagesList.BindingContext = BindingContext;
    }

    private DriverMessagesPage DriverMessages;
    private RadSideDrawer drawer;
    private Telerik.Maui.Controls.Compatibility.DataControls.RadListView radMessagesList;

    /// <summary>
    /// Resources are added before the layout is built because the chat selector and the templates
    /// are read back from Resources later in this method.
    /// </summary>
    [MemberNotNull(nameof(DriverMessages))]
    [MemberNotNull(nameof(drawer))]
    [MemberNotNull(nameof(radMessagesList))]
    private void InitializeComponent()
    {
        DriverMessages = this;
        Title = "DriverMessagesPage";
        NavigationPage.SetHasNavigationBar(this, false);

        var chatEntryStyle = new Style(typeof(ChatEntry));
        chatEntryStyle.Setters.Add(new Setter { Property = RadEntry.BorderBrushProperty, Value = GetStaticResource("White") });
        chatEntryStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 280d });
        chatEntryStyle.Setters.Add(new Setter { Property = RadEntry.BorderThicknessProperty, Value = new Thickness(1) });
        chatEntryStyle.Setters.Add(new Setter { Property = RadEntry.CornerRadiusProperty, Value = new CornerRadius(8) });
        chatEntryStyle.Setters.Add(new Setter { Property = RadEntry.ClearButtonVisibilityProperty, Value = ClearButtonVisibility.Never });
        chatEntryStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand });
        Resources.Add(chatEntryStyle);

        var timeBreakTemplate = new DataTemplate();
        var timeBreakLoader = new TimeBreakTemplateLoader
        {
            root = this,
            parentValues = new object[] { timeBreakTemplate, this }
        };
        timeBreakTemplate.LoadTemplate = timeBreakLoader.LoadDataTemplate;
        Resources.Add("TimeBreakTemplate", timeBreakTemplate);

        var outgoingTemplate = new DataTemplate();
        var outgoingLoader = new OutgoingTemplateLoader
        {
            root = this,
            parentValues = new object[] { outgoingTemplate, this }
        };
        outgoingTemplate.LoadTemplate = outgoingLoader.LoadDataTemplate;
        Resources.Add("OutgoingTemplate", outgoingTemplate);

        var incomingTemplate = new DataTemplate();
        var incomingLoader = new IncomingTemplateLoader
        {
            root = this,
            parentValues = new object[] { incomingTemplate, this }
        };
        incomingTemplate.LoadTemplate = incomingLoader.LoadDataTemplate;
        Resources.Add("IncomingTemplate", incomingTemplate);

        var timeBreakViewTemplate = new ControlTemplate();
        var timeBreakViewLoader = new TimeBreakViewControlTemplateLoader
        {
            root = this,
            parentValues = new object[] { timeBreakViewTemplate, this }
        };
        timeBreakViewTemplate.LoadTemplate = timeBreakViewLoader.LoadDataTemplate;
        Resources.Add("TimeBreakView_ControlTemplate", timeBreakViewTemplate);

        var chatSelector = new ChatItemTemplateSelector
        {
            OutgoingTemplate = outgoingTemplate,
            IncomingTemplate = incomingTemplate,
            TimeBreakTemplate = timeBreakTemplate
        };
        Resources.Add("ChatSelector", chatSelector);

        // Header bar
        var headerGrid = new Grid
        {
            HeightRequest = 60,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(9, GridUnitType.Star))
            },
            BackgroundColor = (Color)GetStaticResource("Primary")
        };
        Grid.SetRow(headerGrid, 0);

        var menuToggleLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 40,
            TextColor = (Color)GetStaticResource("DORVEFENWhite")
        };

        var drawerOpenTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("DrawerStatus", BindingMode.OneWay),
            Value = "True"
        };
        drawerOpenTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "x" });
        menuToggleLabel.Triggers.Add(drawerOpenTrigger);

        var drawerClosedTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("DrawerStatus", BindingMode.OneWay),
            Value = "False"
        };
        drawerClosedTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "=" });
        menuToggleLabel.Triggers.Add(drawerClosedTrigger);

        var menuToggleTap = new TapGestureRecognizer();
        menuToggleTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ToggleSideDrawerCommand"));
        menuToggleLabel.GestureRecognizers.Add(menuToggleTap);

        var menuToggleLayout = new StackLayout();
        Grid.SetColumn(menuToggleLayout, 0);
        menuToggleLayout.Children.Add(menuToggleLabel);
        headerGrid.Children.Add(menuToggleLayout);

        var driverDetailsLayout = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        Grid.SetColumn(driverDetailsLayout, 1);

        var driverInfoLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)GetStaticResource("DORVEFENWhite")
        };
        driverInfoLabel.SetBinding(Label.TextProperty, new Binding("DriverInfo", BindingMode.OneWay));
        driverDetailsLayout.Children.Add(driverInfoLabel);

        var driverNumbersGrid = new Grid();

        var driverNumberLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Start,
            Margin = new Thickness(20, 0, 0, 0),
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)GetStaticResource("DORVEFENWhite")
        };
        driverNumberLabel.SetBinding(Label.TextProperty, new Binding("DriverNumber", BindingMode.TwoWay));
        driverNumbersGrid.Children.Add(driverNumberLabel);

        var driverManifestLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.End,
            Margin = new Thickness(0, 0, 20, 0),
            FontAutoScalingEnabled = false,
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)GetStaticResource("DORVEFENWhite")
        };
        driverManifestLabel.SetBinding(Label.TextProperty, new Binding("DriverManifestInfo", BindingMode.TwoWay));
        driverNumbersGrid.Children.Add(driverManifestLabel);

        driverDetailsLayout.Children.Add(driverNumbersGrid);
        headerGrid.Children.Add(driverDetailsLayout);

        // Side drawer with the message list
        var sideDrawer = new RadSideDrawer
        {
            DrawerTransitionType = SideDrawerTransitionType.Push,
            DrawerLength = 200
        };
        Grid.SetRow(sideDrawer, 1);
        sideDrawer.SetBinding(RadSideDrawer.IsOpenProperty, new Binding("DrawerStatus", BindingMode.TwoWay));
        drawer = sideDrawer;

        var mainContentGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
        };

        var messagesList = new Telerik.Maui.Controls.Compatibility.DataControls.RadListView();
        Grid.SetRow(messagesList, 0);
        messagesList.SetBinding(Telerik.Maui.Controls.Compatibility.DataControls.RadListView.ItemsSourceProperty, new Binding("DriverMessagesLists", BindingMode.TwoWay));
        messagesList.SortDescriptors.Add(new Telerik.Maui.Controls.Compatibility.DataControls.ListView.ListViewPropertySortDescriptor
        {
            PropertyName = "MessageDate",
            SortOrder = Telerik.Maui.Controls.Compatibility.Common.SortOrder.Descending
        });
        // The view model keeps only the day of MessageDate, so the time a message was created
        // puts the day's messages newest first.
        messagesList.SortDescriptors.Add(new Telerik.Maui.Controls.Compatibility.DataControls.ListView.ListViewPropertySortDescriptor
        {
            PropertyName = "CreatedAtUtc",
            SortOrder = Telerik.Maui.Controls.Compatibility.Common.SortOrder.Descending
        });

        var messageItemTemplate = new DataTemplate();
        var messageItemLoader = new MessageItemTemplateLoader
        {
            root = this,
            parentValues = new object[] { messageItemTemplate, messagesList, mainContentGrid, sideDrawer, null, null, this }
        };
        messageItemTemplate.LoadTemplate = messageItemLoader.LoadDataTemplate;
        messagesList.ItemTemplate = messageItemTemplate;
        radMessagesList = messagesList;
        mainContentGrid.Children.Add(messagesList);

        var backButton = new Button
        {
            Margin = new Thickness(2, 2),
            VerticalOptions = LayoutOptions.EndAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Style = (Style)GetStaticResource("RedButton"),
            Text = "Back"
        };
        Grid.SetRow(backButton, 1);
        backButton.SetBinding(Button.CommandProperty, new Binding("CloseCommand"));
        mainContentGrid.Children.Add(backButton);

        sideDrawer.MainContent = mainContentGrid;

        var drawerContentGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(30)),
                new RowDefinition(GridLength.Star)
            },
            Padding = new Thickness(16, 16, 5, 0),
            BackgroundColor = Color.FromArgb("#F8F8F8")
        };

        var menuTitleLayout = new VerticalStackLayout { Spacing = 10 };
        var menuTitleLabel = new Label { Text = "Menu" };
        menuTitleLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetStaticResource("DORVEFENBlack"), (Color)GetStaticResource("DORVEFENBlack"));
        menuTitleLabel.FontSize = 20;
        menuTitleLabel.FontAttributes = FontAttributes.Bold;
        menuTitleLayout.Children.Add(menuTitleLabel);
        drawerContentGrid.Children.Add(menuTitleLayout);

        var menuItemsLayout = new VerticalStackLayout();
        Grid.SetRow(menuItemsLayout, 1);

        var newMessageLabel = new Label
        {
            Text = "Send New Message",
            Padding = new Thickness(10)
        };
        newMessageLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetStaticResource("DORVEFENBlack"), (Color)GetStaticResource("DORVEFENBlack"));
        var newMessageTap = new TapGestureRecognizer();
        newMessageTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("AddMessageCommand"));
        newMessageLabel.GestureRecognizers.Add(newMessageTap);
        menuItemsLayout.Children.Add(newMessageLabel);

        var menuBackLabel = new Label
        {
            Text = "Back",
            Padding = new Thickness(10)
        };
        menuBackLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetStaticResource("DORVEFENBlack"), (Color)GetStaticResource("DORVEFENBlack"));
        var menuBackTap = new TapGestureRecognizer();
        menuBackTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CloseCommand"));
        menuBackLabel.GestureRecognizers.Add(menuBackTap);
        menuItemsLayout.Children.Add(menuBackLabel);

        drawerContentGrid.Children.Add(menuItemsLayout);
        sideDrawer.DrawerContent = drawerContentGrid;

        var layoutGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        layoutGrid.Children.Add(headerGrid);
        layoutGrid.Children.Add(sideDrawer);

        var rootGrid = new Grid();
        rootGrid.Children.Add(layoutGrid);

        // Busy indicator
        var busyIndicator = new RadBusyIndicator
        {
            AnimationType = AnimationType.Animation9,
            AnimationContentColor = (Color)GetStaticResource("DORVEFENBlue"),
            AnimationContentHeightRequest = 150,
            AnimationContentWidthRequest = 150
        };
        busyIndicator.SetBinding(RadBusyIndicator.IsBusyProperty, new Binding("IsBusy", BindingMode.TwoWay));
        rootGrid.Children.Add(busyIndicator);

        // Message popup
        var popupHost = new Grid
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };

        var messagePopup = new RadPopup
        {
            IsModal = true,
            Placement = PlacementMode.Center,
            AnimationType = PopupAnimationType.Fade
        };
        messagePopup.SetBinding(PopupBase.IsOpenProperty, new Binding("IsShowDriverMessagePopup", BindingMode.TwoWay));
        messagePopup.OutsideBackgroundColor = Color.FromArgb("#6F000000");

        var messageBorder = new RadBorder
        {
            CornerRadius = new Thickness(8),
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        messageBorder.SetBinding(VisualElement.HeightRequestProperty, new Binding("DeviceHeight", BindingMode.TwoWay));
        messageBorder.BackgroundColor = (Color)GetStaticResource("DORVEFENWhite");
        messageBorder.SetBinding(VisualElement.WidthRequestProperty, new Binding("DeviceWidth", BindingMode.TwoWay));

        var popupGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
        };

        var notificationTitleGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            BackgroundColor = (Color)GetStaticResource("DORVEFENYellow"),
            IsVisible = false
        };
        Grid.SetRow(notificationTitleGrid, 0);

        var notificationTitleLabel = new Label
        {
            Margin = new Thickness(2),
            Text = "Message Notification",
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = 15,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = (Color)GetStaticResource("DORVEFENBlack")
        };
        Grid.SetColumn(notificationTitleLabel, 0);
        notificationTitleGrid.Children.Add(notificationTitleLabel);
        popupGrid.Children.Add(notificationTitleGrid);

        var messageTypeGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            BackgroundColor = (Color)GetStaticResource("DORVEFENYellow")
        };
        Grid.SetRow(messageTypeGrid, 1);

        var messageTypeLabel = new Label
        {
            Margin = new Thickness(2)
        };
        Grid.SetColumn(messageTypeLabel, 0);
        messageTypeLabel.SetBinding(Label.TextProperty, new Binding("MessageTypeDescription", BindingMode.OneWay));
        messageTypeLabel.FontAttributes = FontAttributes.Bold;
        messageTypeLabel.FontSize = 20;
        messageTypeLabel.HorizontalOptions = LayoutOptions.Center;
        messageTypeLabel.VerticalOptions = LayoutOptions.FillAndExpand;
        messageTypeLabel.LineBreakMode = LineBreakMode.WordWrap;
        messageTypeLabel.HorizontalTextAlignment = TextAlignment.Center;
        messageTypeLabel.VerticalTextAlignment = TextAlignment.Center;
        messageTypeLabel.TextColor = (Color)GetStaticResource("DORVEFENBlack");
        messageTypeGrid.Children.Add(messageTypeLabel);
        popupGrid.Children.Add(messageTypeGrid);

        var chatGrid = new Grid();
        Grid.SetRow(chatGrid, 2);

        var chat = new RadChat();
        chat.SetBinding(RadChat.ItemsSourceProperty, new Binding("DriverMessageItems", BindingMode.TwoWay));
        chat.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsReplyEnabled", BindingMode.OneWay));
        chat.ItemTemplateSelector = chatSelector;
        chat.SetBinding(RadChat.MessageProperty, new Binding("MessageText", BindingMode.TwoWay));
        chat.ItemConverter = (IChatItemConverter)GetStaticResource("SimpleChatItemConverter");
        chat.SetBinding(RadChat.SendMessageCommandProperty, new Binding("MessageSendCommand"));
        chatGrid.Children.Add(chat);

        var attachmentButtonsGrid = new Grid
        {
            Padding = new Thickness(10),
            ColumnSpacing = 10,
            Margin = new Thickness(35, 5),
            HorizontalOptions = LayoutOptions.EndAndExpand,
            VerticalOptions = LayoutOptions.EndAndExpand,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var cameraButton = new ImageButton
        {
            Source = ImageSource.FromFile("camera.png")
        };
        cameraButton.SetBinding(ImageButton.CommandProperty, new Binding("TakePhotoCommand"));
        cameraButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsReplyEnabled", BindingMode.OneWay));
        Grid.SetColumn(cameraButton, 0);
        cameraButton.WidthRequest = 30;
        cameraButton.HeightRequest = 30;
        attachmentButtonsGrid.Children.Add(cameraButton);

        var attachButton = new ImageButton
        {
            Source = ImageSource.FromFile("attach.png")
        };
        attachButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsReplyEnabled", BindingMode.OneWay));
        attachButton.SetBinding(ImageButton.CommandProperty, new Binding("AttachImageCommand"));
        Grid.SetColumn(attachButton, 1);
        attachButton.WidthRequest = 25;
        attachButton.HeightRequest = 25;
        attachmentButtonsGrid.Children.Add(attachButton);

        chatGrid.Children.Add(attachmentButtonsGrid);
        popupGrid.Children.Add(chatGrid);

        var popupButtonsGrid = new Grid
        {
            Margin = new Thickness(2),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
        };
        Grid.SetRow(popupButtonsGrid, 3);
        popupButtonsGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsReplyEnabled", BindingMode.OneWay, (IValueConverter)GetStaticResource("InverseBoolConverter")));

        var acknowledgeButton = new Button
        {
            Margin = new Thickness(2, 2),
            VerticalOptions = LayoutOptions.EndAndExpand,
            Style = (Style)GetStaticResource("BlueButton")
        };
        Grid.SetColumn(acknowledgeButton, 0);
        acknowledgeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAcknowledgeRequired", BindingMode.OneWay));
        acknowledgeButton.Text = "Acknowledge";
        acknowledgeButton.SetBinding(Button.CommandProperty, new Binding("AcknowledgeCommand"));
        popupButtonsGrid.Children.Add(acknowledgeButton);

        var closeButton = new Button
        {
            Margin = new Thickness(2, 2),
            VerticalOptions = LayoutOptions.EndAndExpand
        };
        Grid.SetColumn(closeButton, 0);
        closeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAcknowledgeRequired", BindingMode.OneWay, (IValueConverter)GetStaticResource("InverseBoolConverter")));
        closeButton.Style = (Style)GetStaticResource("BlueButton");
        closeButton.Text = "Close";
        closeButton.SetBinding(Button.CommandProperty, new Binding("CloseMessageWindowCommand"));
        popupButtonsGrid.Children.Add(closeButton);

        popupGrid.Children.Add(popupButtonsGrid);

        messageBorder.Content = popupGrid;
        messagePopup.Content = messageBorder;
        popupHost.SetValue(RadPopup.PopupProperty, messagePopup);
        rootGrid.Children.Add(popupHost);

        Content = rootGrid;
    }

    /// <summary>
    /// Base of the page's template loaders: each builds one item view, and finds resources in the
    /// elements of parentValues first, then in the application.
    /// </summary>
    private abstract class TemplateLoader
    {
        /// <summary>
        /// Not read by any loader shown here.
        /// </summary>
        internal DriverMessagesPage root;
        /// <summary>
        /// Page elements that FindResource searches in order; the message loader also uses index 1,
        /// the list view, as a binding source.
        /// </summary>
        internal object[] parentValues;

        /// <summary>
        /// Runs each time the template needs a view, so every item gets its own new controls.
        /// </summary>
        internal abstract object LoadDataTemplate();

        /// <summary>
        /// Returns the match from the first VisualElement that holds the key; templates and nulls
        /// in parentValues are skipped. Otherwise it reads the application dictionary, whose
        /// indexer throws when the key is absent.
        /// </summary>
        protected object FindResource(string key)
        {
            foreach (var parent in parentValues)
            {
                if (parent is VisualElement element && element.Resources.TryGetValue(key, out var value))
                    return value;
            }
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// The picture of a chat item, shown only when it has one.
        /// </summary>
        protected Image MessageImage()
        {
            var image = new Image { HeightRequest = 120 };
            image.SetBinding(Image.SourceProperty, new Binding("Image"));
            // Hides the image when the item's Image is null, so items without a picture leave no
            // empty 120-unit gap.
            image.SetBinding(VisualElement.IsVisibleProperty, new Binding("Image", converter: (IValueConverter)FindResource("NullObjectToFalseBoolConverter")));
            return image;
        }

        protected Label BoundLabel(string path, string colorKey, FontAttributes attributes = FontAttributes.None)
        {
            var label = new Label { TextColor = (Color)FindResource(colorKey), FontAttributes = attributes, LineBreakMode = LineBreakMode.WordWrap };
            label.SetBinding(Label.TextProperty, new Binding(path));
            return label;
        }
    }

    /// <summary>
    /// The date divider of a thread; its look comes from the TimeBreakView control template.
    /// </summary>
    private sealed class TimeBreakTemplateLoader : TemplateLoader
    {
        /// <summary>
        /// The control template is found in the page's Resources because the page is in
        /// parentValues.
        /// </summary>
        internal override object LoadDataTemplate() => new ContentView { ControlTemplate = (ControlTemplate)FindResource("TimeBreakView_ControlTemplate") };
    }

    private sealed class TimeBreakViewControlTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate()
        {
            var dateLabel = BoundLabel("Text", "DORVEFENBlack", FontAttributes.Bold);
            dateLabel.HorizontalOptions = LayoutOptions.Center;
            return new Grid { Padding = new Thickness(5), Children = { dateLabel } };
        }
    }

    /// <summary>
    /// A message the driver sent, on the right.
    /// </summary>
    private sealed class OutgoingTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate()
        {
            // The 60-unit left margin pushes the bubble to the right; incoming items mirror this
            // with a right margin.
            return new VerticalStackLayout
            {
                Margin = new Thickness(60, 2, 5, 2),
                Padding = new Thickness(8),
                BackgroundColor = (Color)FindResource("DORVEFENBlue"),
                Children = { BoundLabel("Text", "DORVEFENWhite"), MessageImage() }
            };
        }
    }

    /// <summary>
    /// A message from the CS team, on the left with the sender's name.
    /// </summary>
    private sealed class IncomingTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate()
        {
            return new VerticalStackLayout
            {
                Margin = new Thickness(5, 2, 60, 2),
                Padding = new Thickness(8),
                BackgroundColor = (Color)FindResource("DORVEFENYellow"),
                Children = { BoundLabel("Author.Name", "DORVEFENBlack", FontAttributes.Bold), BoundLabel("Text", "DORVEFENBlack"), MessageImage() }
            };
        }
    }

    /// <summary>
    /// One message of the list: its date, sender, type and text, its replies, and a mark while it
    /// waits for the driver. A tap on its text opens its thread.
    /// </summary>
    private sealed class MessageItemTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate()
        {
            var newLabel = new Label { Text = "NEW", FontAttributes = FontAttributes.Bold, TextColor = (Color)FindResource("DORVEFENRed") };
            newLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNewMessage"));
            // BoundLabel binds Text without a format; the next line replaces that binding with a
            // date-formatted one.
            var dateLabel = BoundLabel("MessageDate", "DORVEFENBlack");
            dateLabel.SetBinding(Label.TextProperty, new Binding("MessageDate", stringFormat: "{0:MM/dd/yyyy}"));
            var messageLabel = BoundLabel("Message", "DORVEFENBlack");
            var tap = new TapGestureRecognizer();
            // The item's own binding context is the message, so the command is read from the list
            // view's binding context, which is the page view model.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ShowMessageDetailsCommand", source: parentValues[1]));
            // Passes the tapped message itself as the command parameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            messageLabel.GestureRecognizers.Add(tap);
            var repliesLabel = BoundLabel("RepliesCount", "DORVEFENBlack");
            repliesLabel.SetBinding(Label.TextProperty, new Binding("RepliesCount", stringFormat: "Replies : {0}"));
            return new VerticalStackLayout
            {
                Padding = new Thickness(10, 5),
                Children =
                {
                    new HorizontalStackLayout { Spacing = 10, Children = { dateLabel, BoundLabel("UserName", "DORVEFENBlack", FontAttributes.Bold), BoundLabel("MessageTypeDescription", "DORVEFENBlue", FontAttributes.Bold), newLabel } },
                    messageLabel,
                    repliesLabel,
                    new BoxView { HeightRequest = 1, Color = (Color)FindResource("DORVEFENBlack") }
                }
            };
        }
    }

    private object GetStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Falls back to application resources when the page has no entry, such as the colours and
        // converters used here.
        return Application.Current.Resources[key];
    }
}
