/*
 * Picks a chat template per message: date breaks get TimeBreakTemplate, and "Driver" messages get
 * OutgoingTemplate while others get IncomingTemplate. Messages without an author are given a
 * Driver author and shown as outgoing.
 */
using TaldeNo.Models;
using Telerik.Maui.Controls.Chat;

namespace TaldeNo.TemplateSelection
{
    public class ChatItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OutgoingTemplate { get; set; }

        public DataTemplate IncomingTemplate { get; set; }

        public DataTemplate TimeBreakTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            try
            {
                // An item that is not a ChatMessage leaves chatMessage null, so the next line
                // throws and the catch shows an alert and returns an empty template.
                var chatMessage = item as ChatMessage;
                if (chatMessage.IsDateTemplate) return TimeBreakTemplate;
                else
                {
                    if (chatMessage.Author != null) return chatMessage.Author?.Name == "Driver" ? OutgoingTemplate : IncomingTemplate;
                    else
                    {
                        var author = new Author
                        {
                            Name = "Driver",
                            Avatar = "user.png"
                        };
                        // Sets the author on the bound item itself, so later selections for it
                        // take the Author branch.
                        chatMessage.Author = author;
                        return OutgoingTemplate;
                    }
                }
            }
            catch (Exception e)
            {
                Application.Current.MainPage.DisplayAlert("Send Error", e.Message, "OK");
            }
            return new DataTemplate();
        }
    }
}
