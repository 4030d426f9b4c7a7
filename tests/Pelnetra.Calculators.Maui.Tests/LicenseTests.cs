using Pelnetra.Calculators.Maui.Pages;
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

public class LicenseTests
{
    [Fact]
    public async Task Activation_ReportsAnEmptyKeyAndTheServiceRefusal()
    {
        await StartAsync();
        Host.Execute("click I Have a License Key");
        await WaitFor(() => Host.PageInView is LicenseActivationPage);

        Host.Execute("click Activate License");
        // An empty key is caught on the page.
        await WaitForText("Please enter a license key");

        Host.Execute("type 1 LIC-MADE-UP-KEY");
        Host.Execute("click Activate License");
        await WaitForText("❌ This license key is not valid");
        // A refused key must not be written to the key file.
        Assert.False(File.Exists(KeyFile));
    }

    [Fact]
    public async Task Retrieval_ReportsAnEmptyEmailAndNoneFound()
    {
        await StartAsync();
        Host.Execute("click Retrieve My License Key");
        await WaitFor(() => Host.PageInView is LicenseActivationPage);

        Host.Execute("click Retrieve");
        await WaitForText("Please enter your email address");

        Host.Execute("type 2 someone@example.com");
        Host.Execute("click Retrieve");
        await WaitForText("❌ No licenses found for this email");
        // The middleware records the request path, so this checks the email went into the path.
        Assert.Contains("/api/license/by-email/someone@example.com", LicenseRequests);
    }

    /// <summary>
    /// Each row gives the licence answer (HTTP code and body), the icon, status and detail lines
    /// the status bar should show, its action button, whether Logout appears, and the page the
    /// action opens. "down" is not JSON, and a 500 gives the connection-error row.
    /// </summary>
    [Theory]
    [InlineData(200, """{"status":"Expired"}""", "⏰", "License Expired", "Renew your subscription", "Renew", true, typeof(SubscriptionPage))]
    [InlineData(200, """{"status":"SeatsExceeded"}""", "🚫", "All Seats In Use", "Close another session or upgrade", "Upgrade", true, typeof(SubscriptionPage))]
    [InlineData(403, """{"status":"Invalid","message":"Unknown key"}""", "⚠️", "Invalid License", "Please activate a valid license", "Activate", false, typeof(LicenseActivationPage))]
    [InlineData(500, "down", "❌", "License Error", "Connection issue", "Retry", false, typeof(SubscriptionPage))]
    public async Task StatusBar_ShowsTheKeptKeysStatusAndItsAction(
        int code, string answer, string icon, string status, string details, string action, bool logout, Type opens)
    {
        await StartAsync("LIC-KEPT", (code, answer));
        await WaitFor(() => Host.PageInView is MainPage);

        // The three expected lines must appear next to each other in the rendering.
        await WaitForText($"  {icon}\n  {status}\n  {details}\n");
        // Render is read on the host's thread through Run.
        Assert.Equal(logout, (await Run(Host.Render)).Contains("(Logout)"));

        Host.Execute($"click {action}");
        await WaitFor(() => Host.PageInView!.GetType() == opens);
    }

    [Fact]
    public async Task Logout_ForgetsTheKeyAndReturnsToWelcome()
    {
        await StartAsync("LIC-KEPT", (200, """{"status":"Expired"}"""));
        await WaitForText("(Logout)");

        // Queued before the click, for the confirmation that logout asks for.
        Host.Answers.Enqueue("Yes, Logout");
        Host.Execute("click Logout");

        await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        // Logging out deletes license.key.
        Assert.False(File.Exists(KeyFile));
    }
}
