namespace TaldeNo.Views.Shared
{
    /// <summary>
    /// The new-message notice of the page headers; pages show it while a message waits for the
    /// driver.
    /// </summary>
    public class HideableLabel : Label
    {
        public HideableLabel()
        {
            Text = "New message from the CS team";
        }
    }
}
