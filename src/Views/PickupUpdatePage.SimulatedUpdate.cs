/*
 * Reads a status, trimmed password and message from the page's controls, sends them to
 * MockPickupApi's simulated update, and reports the returned success and error in a label and an
 * alert.
 */
using System;
using Microsoft.Maui.Controls;

namespace TaldeNo.Views
{
    public partial class PickupUpdatePage : ContentPage
    {
        public PickupUpdatePage()
        {
            InitializeComponent();
        }

        private async void OnSimulateUpdateClicked(object sender, EventArgs e)
        {
            // Uses the ready-for-labelling status when nothing is selected or the selected item
            // isn't a string.
            var status = (StatusPicker.SelectedItem as string) ?? PickupStatus.ReadyForContainerLabelling;
            var password = PasswordEntry.Text?.Trim() ?? string.Empty;
            // Blank text becomes, for example, "Simulated: ReadyForContainerLabelling".
            var message = string.IsNullOrWhiteSpace(MessageEditor.Text) ? $"Simulated: {status}" : MessageEditor.Text;

            ResultLabel.Text = "Sending...";

            var (success, error) = await MockPickupApi.UpdatePickupSimulatedAsync(status, password, message);

            ResultLabel.Text = $"Status: {status}\nSuccess: {success}\nError: {error}";

            if (success)
            {
                await DisplayAlert("Success", "Status update accepted (simulated)", "OK");
            }
            else
            {
                // A null error still gives the alert a message.
                await DisplayAlert("Failed", error ?? "Unknown error", "OK");
            }
        }

        private class PickupStatus
        {
            public const string ReadyForContainerLabelling = "ReadyForContainerLabelling";
        }
    }
}
