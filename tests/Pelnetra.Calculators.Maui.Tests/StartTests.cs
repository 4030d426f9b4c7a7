/*
 * Covers the start of the app: the disclaimer that blocks the back button until agreed, quitting
 * by declining, releasing a kept key's seat when the window closes, and the three welcome buttons.
 */
using Pelnetra.Calculators.Maui.Pages;
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

public class StartTests
{
    [Fact]
    public async Task FirstStart_ShowsTheDisclaimerThenTheWelcomePage()
    {
        // agree: false leaves the disclaimer on screen.
        await StartAsync(agree: false);

        Assert.IsType<AppShell>(Host.Window!.Page);
        Assert.IsType<Color>(Application.Current!.Resources["Gray600"]);
        await WaitForText("(Agree & Continue) disabled");
        // SendBackButtonPressed returns true when the page handles back, so back does not leave
        // the disclaimer.
        Assert.True(await Run(() => Host.PageInView!.SendBackButtonPressed()));

        Host.Execute("tick 1");
        Host.Execute("click Agree & Continue");
        await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        // Agreeing stores no licence key.
        Assert.False(File.Exists(KeyFile));
    }

    [Fact]
    public async Task Decline_QuitsTheApp()
    {
        await StartAsync(agree: false);

        Host.Execute("click Decline & Exit");

        // WaitAsync throws after 10 s if the app never closes.
        await Host.Closed.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ClosingTheWindow_ReleasesTheSeatOfTheKeptKey()
    {
        await StartAsync("LIC-KEPT");
        await WaitForText("Invalid License");

        Host.Execute("quit");

        await Host.Closed;
        // The release request may arrive after Closed completes, so the recorded paths are polled.
        await WaitFor(() => LicenseRequests.Contains("/api/license/release"));
    }

    [Fact]
    public async Task WelcomeButtons_OpenActivationSubscriptionAndRetrieval()
    {
        await StartAsync();

        foreach (var (button, page) in new[]
        {
            ("I Have a License Key", typeof(LicenseActivationPage)),
            ("Purchase Subscription", typeof(SubscriptionPage)),
            ("Retrieve My License Key", typeof(LicenseActivationPage))
        })
        {
            Host.Execute($"click {button}");
            await WaitFor(() => Host.PageInView!.GetType() == page);
            // Goes back to the welcome page so the next button can be clicked there.
            await Host.RunAsync(() => Host.Window!.Page!.Navigation.PopAsync());
            await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        }
    }
}
