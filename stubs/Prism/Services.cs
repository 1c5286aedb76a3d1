// Stand-in for Prism.Services (Prism.Maui 9), which no registry serves here: the page dialogs the
// view models show, on the view model's own page through MAUI's alerts, as Prism does.
namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }

    internal sealed class PageDialogService : IPageDialogService
    {
        internal Page Page { get; set; }

        public Task DisplayAlertAsync(string title, string message, string cancelButton)
            => Page.DisplayAlertAsync(title, message, cancelButton);

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
            => Page.DisplayAlertAsync(title, message, acceptButton, cancelButton);
    }
}
