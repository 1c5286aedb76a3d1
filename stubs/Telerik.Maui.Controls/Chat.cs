// Stand-in for Telerik's RadChat: its items, each made from the template the selector picks, then
// an input row with a ChatEntry holding Message and a Send button.
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Telerik.Maui.Controls.Chat;

namespace Telerik.Maui.Controls
{
    public class RadChat : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadChat), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) =>
            {
                var chat = (RadChat)b;
                ItemViews.Observe(ref chat._observed, n, chat.OnSourceChanged);
                chat.Refresh();
            });

        public static readonly BindableProperty MessageProperty = BindableProperty.Create(nameof(Message), typeof(string), typeof(RadChat), null, BindingMode.TwoWay);
        public static readonly BindableProperty SendMessageCommandProperty = BindableProperty.Create(nameof(SendMessageCommand), typeof(ICommand), typeof(RadChat));
        public static readonly BindableProperty AuthorProperty = BindableProperty.Create(nameof(Author), typeof(Author), typeof(RadChat));

        public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.Create(nameof(ItemTemplateSelector), typeof(DataTemplateSelector), typeof(RadChat),
            propertyChanged: (b, o, n) => ((RadChat)b).Refresh());

        public static readonly BindableProperty ItemConverterProperty = BindableProperty.Create(nameof(ItemConverter), typeof(IChatItemConverter), typeof(RadChat),
            propertyChanged: (b, o, n) => ((RadChat)b).Refresh());

        private readonly VerticalStackLayout _items = new();
        private INotifyCollectionChanged _observed;

        public RadChat()
        {
            var entry = new ChatEntry { Placeholder = "Type a message..." };
            entry.SetBinding(Entry.TextProperty, new Binding(nameof(Message), BindingMode.TwoWay, source: this));
            var send = new Button { Text = "Send" };
            send.Clicked += (s, e) => Send();
            Content = new VerticalStackLayout { _items, new HorizontalStackLayout { entry, send } };
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        /// <summary>The text in the input box.</summary>
        public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

        /// <summary>
        /// Runs on Send with Message as its parameter. Without it, Send adds the message to
        /// ItemsSource itself (through ItemConverter when there is one) and clears the input.
        /// </summary>
        public ICommand SendMessageCommand { get => (ICommand)GetValue(SendMessageCommandProperty); set => SetValue(SendMessageCommandProperty, value); }

        public Author Author { get => (Author)GetValue(AuthorProperty); set => SetValue(AuthorProperty, value); }

        /// <summary>Picks each item's template; the item itself is the view's BindingContext.</summary>
        public DataTemplateSelector ItemTemplateSelector { get => (DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); set => SetValue(ItemTemplateSelectorProperty, value); }

        public IChatItemConverter ItemConverter { get => (IChatItemConverter)GetValue(ItemConverterProperty); set => SetValue(ItemConverterProperty, value); }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            if (Dispatcher.IsDispatchRequired)
                Dispatcher.Dispatch(Realize);
            else
                Realize();
        }

        private void Realize()
        {
            _items.Children.Clear();
            foreach (var item in ItemsSource?.Cast<object>().ToList() ?? new List<object>())
                _items.Children.Add(ItemViews.Create(ItemTemplateSelector, item, this) ?? DefaultView(item));
        }

        /// <summary>An item with no template shows as "author: text".</summary>
        private View DefaultView(object item)
        {
            var message = item as TextMessage ?? ItemConverter?.ConvertToChatItem(item, new ChatItemConverterContext(this)) as TextMessage;
            // With no template an item shows as a plain label reading "author: text", and
            // Author.Avatar is never drawn. The library instead draws its own message views for
            // text messages, with the author's avatar.
            return new Label { Text = message != null ? $"{message.Author?.Name}: {message.Text}" : item?.ToString() };
        }

        private void Send()
        {
            var text = Message;
            if (SendMessageCommand != null)
            {
                if (SendMessageCommand.CanExecute(text))
                    SendMessageCommand.Execute(text);
                return;
            }
            if (string.IsNullOrEmpty(text) || ItemsSource is not IList list)
                return;
            list.Add(ItemConverter?.ConvertToDataItem(text, new ChatItemConverterContext(this)) ?? new TextMessage { Author = Author, Text = text });
            Message = null;
        }
    }
}

namespace Telerik.Maui.Controls.Chat
{
    public class ChatItem : BindableObject
    {
    }

    public class TextMessage : ChatItem
    {
        public Author Author { get; set; }
        public string Text { get; set; }
    }

    public class Author
    {
        public string Name { get; set; }
        public string Avatar { get; set; }
    }

    /// <summary>The input box of a RadChat.</summary>
    public class ChatEntry : RadEntry
    {
    }

    public class ChatItemConverterContext
    {
        public ChatItemConverterContext(RadChat chat) => Chat = chat;

        public RadChat Chat { get; }
    }

    /// <summary>Converts between the app's data items and the chat's items.</summary>
    public interface IChatItemConverter
    {
        ChatItem ConvertToChatItem(object dataItem, ChatItemConverterContext context);

        /// <summary>The data item for a message the user sends; message is its text.</summary>
        object ConvertToDataItem(object message, ChatItemConverterContext context);
    }
}
