/*
 * Supplies the page's parameterless constructor, which only loads the controls declared in its
 * XAML.
 */
using CommunityToolkit.Maui.Views;
using TaldeNo.Constants;
using TaldeNo.Services.AppServices.Interfaces;
using TaldeNo.Services.DTO.FreightPaperworkIssue;
using TaldeNo.Utility;
using Plugin.LocalNotification;
using Prism.Navigation;
using Telerik.Maui.Controls;

namespace TaldeNo.Views;

public partial class FreightPaperworkIssuePage : ContentPage
{
    public FreightPaperworkIssuePage()
    {
        // Named controls stay null until this call, so any added constructor code that uses them
        // must come after it.
        this.InitializeComponent();
    }
}
