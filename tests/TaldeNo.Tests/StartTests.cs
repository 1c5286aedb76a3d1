/*
 * Smoke tests for start-up and navigation: the first page, a basic sign-in, an empty driver
 * number, and how a view model receives and returns navigation parameters. Navigation reads the
 * non-public NavigationService of BaseViewModel by reflection, so a test can navigate with its own
 * parameters while the dispatcher runs until idle.
 */
using AndroidStandIn;
using Prism.Navigation;
using TaldeNo.Models;
using TaldeNo.ViewModels;
using TaldeNo.Views;

namespace TaldeNo.Tests;

public class StartTests
{
    [Fact]
    public void The_window_opens_on_the_login_page()
    {
        var phone = PhoneSteps.Start();

        Assert.IsType<LoginPage>(phone.Page);
        Assert.True(phone.Shows("button (Login)"));
    }

    [Fact]
    public void A_seeded_driver_signs_in_to_manifest_selection()
    {
        var phone = PhoneSteps.Start();

        phone.SignIn("D200", "pass200");

        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
    }

    [Fact]
    public void An_empty_driver_number_is_refused_on_the_login_page()
    {
        var phone = PhoneSteps.Start();

        phone.Tap("button (Login)");

        Assert.Equal("Please enter driver number", phone.Answer("Okay"));
        Assert.IsType<LoginPage>(phone.Page);
    }

    [Fact]
    public void A_view_model_gets_the_parameters_of_its_navigation_and_hands_back_its_own()
    {
        var phone = PhoneSteps.Start();
        phone.SignIn("D200", "pass200");
        var stop = new MobileStop { stop_event_id = 5001 };

        // RunUntilIdle drains the queued UI work so the new page is current before the assertions.
        AndroidDevice.Dispatcher.RunUntilIdle(() => Navigation(phone.Page.BindingContext).NavigateAsync("DriverMessagesPage", new NavigationParameters { { "stop", stop } }));

        var messages = Assert.IsType<DriverMessagesViewModel>(phone.Page.BindingContext);
        // The view model holds the very object passed in, not a copy.
        Assert.Same(stop, messages.Stop);
        var back = new NavigationParameters();
        // Goes back with an empty parameter set, which the messages view model fills with the stop
        // and IsNaviFromBack set to true.
        AndroidDevice.Dispatcher.RunUntilIdle(() => Navigation(messages).GoBackAsync(back));
        Assert.IsType<DriverManifestSelectionPage>(phone.Page);
        Assert.Same(stop, back["stop"]);
        Assert.Equal(true, back["IsNaviFromBack"]);
    }

    /// <summary>
    /// GetValue throws for an object that is not a BaseViewModel.
    /// </summary>
    private static INavigationService Navigation(object viewModel)
        => (INavigationService)typeof(BaseViewModel).GetProperty("NavigationService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(viewModel);
}
