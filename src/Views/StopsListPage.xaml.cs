using TaldeNo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
namespace TaldeNo.Views;

public partial class StopsListPage : ContentPage
{
    public StopsListPage()
    {
        InitializeComponent();
    }
}
