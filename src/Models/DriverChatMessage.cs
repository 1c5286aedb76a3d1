/*
 * A plain chat message with a Telerik Author, text, image and an IsPendingServerUpdate flag;
 * unlike ChatMessage it does not derive from ChatItem.
 */
using Telerik.Maui.Controls.Chat;

namespace TaldeNo.Models
{
      public class DriverChatMessage
      {
            public Author Author { get; set; }

            public string Text { get; set; }

            public bool IsPendingServerUpdate { get; set; }
            public ImageSource Image { get; set; }
      }
}
