/*
 * Maps the app's ChatMessage items to the chat control's TextMessage items and back, copying
 * Author and Text. Both directions cast directly, so an item of any other type throws
 * InvalidCastException.
 */
using TaldeNo.Models;
using Telerik.Maui.Controls.Chat;

namespace TaldeNo.Converters
{
    /// <summary>
    /// Turns the chat's messages into chat text items and back.
    /// </summary>
    public class SimpleChatItemConverter : IChatItemConverter
    {
        public ChatItem ConvertToChatItem(object dataItem, ChatItemConverterContext context)
        {
            var message = (ChatMessage)dataItem;
            return new TextMessage { Author = message.Author, Text = message.Text };
        }

        public object ConvertToDataItem(object message, ChatItemConverterContext context)
        {
            var textMessage = (TextMessage)message;
            // A message coming from the control carries no date, so it is stamped with the local
            // time of conversion.
            return new ChatMessage { Author = textMessage.Author, Text = textMessage.Text, DriverMsgDate = DateTime.Now };
        }
    }
}
