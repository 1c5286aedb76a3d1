// Stand-in for Prism.Services (Prism.Maui 9), which no registry serves here: the page dialogs the
// view models show.
namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
    }
}
