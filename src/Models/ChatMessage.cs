/*
 * A Telerik chat item holding author, text, optional image, the driver message date, its
 * preformatted display text and a date-template flag.
 */
using Telerik.Maui.Controls.Chat;

namespace TaldeNo.Models
{
      public class ChatMessage : ChatItem
      {
            public Author Author { get; set; }

            public string Text { get; set; }

            public ImageSource Image { get; set; }

            public DateTime DriverMsgDate { get; set; }

            public string DisplayDate { get; set; }
            public bool IsDateTemplate { get; set; }
      }
}
