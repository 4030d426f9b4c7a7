using Pelnetra.Calculators.Maui.Pages;
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

public class LicenseTests
{
    private const string ActiveAnswer =
        """{"status":"Active","message":"License activated","tier":"Team","currentSeats":1,"maxSeats":3,"expiresAt":"2027-01-31T00:00:00"}""";

    [Fact]
    public async Task Activation_ReportsAnEmptyKeyAndTheServiceRefusal()
    {
        await StartAsync();
        Host.Execute("click I Have a License Key");
        await WaitFor(() => Host.PageInView is LicenseActivationPage);

        Host.Execute("click Activate License");
        await WaitForText("Please enter a license key");

        Host.Execute("type 1 LIC-MADE-UP-KEY");
        Host.Execute("click Activate License");
        await WaitForText("❌ This license key is not valid");
        Assert.False(File.Exists(KeyFile));
    }

    [Fact]
    public async Task Activation_KeepsAnAcceptedKeyAndOpensTheCalculator()
    {
        await StartAsync();
        Host.Execute("click I Have a License Key");
        await WaitFor(() => Host.PageInView is LicenseActivationPage);
        LicenseAnswer = (200, ActiveAnswer);

        Host.Execute("type 1 LIC-GOOD-KEY");
        Host.Execute("click Activate License");

        await WaitForText("✅ License activated");
        await WaitFor(() => Host.PageInView is MainPage);
        await WaitForText("Team Plan");
        Assert.Equal("LIC-GOOD-KEY", File.ReadAllText(KeyFile));
    }

    [Fact]
    public async Task Retrieval_ReportsAnEmptyEmailNoneFoundAndAFoundKey()
    {
        await StartAsync();
        Host.Execute("click Retrieve My License Key");
        await WaitFor(() => Host.PageInView is LicenseActivationPage);

        Host.Execute("click Retrieve");
        await WaitForText("Please enter your email address");

        Host.Execute("type 2 someone@example.com");
        Host.Execute("click Retrieve");
        await WaitForText("❌ No licenses found for this email");

        LicenseAnswer = (200, """{"licenses":[{"licenseKey":"LIC-FOUND","tier":"Team","maxSeats":3}]}""");
        Host.Execute("click Retrieve");
        await WaitForText("entry 1 [LIC-XXX-XXXXXXXXXXXX]: LIC-FOUND");
        Assert.Contains("/api/license/by-email/someone@example.com", LicenseRequests);
    }

    [Theory]
    [InlineData(200, ActiveAnswer, "✅", "Team Plan", "1/3 seats in use", "Manage", true, null)]
    [InlineData(200, """{"status":"Expired"}""", "⏰", "License Expired", "Renew your subscription", "Renew", true, typeof(SubscriptionPage))]
    [InlineData(200, """{"status":"SeatsExceeded"}""", "🚫", "All Seats In Use", "Close another session or upgrade", "Upgrade", true, typeof(SubscriptionPage))]
    [InlineData(403, """{"status":"Invalid","message":"Unknown key"}""", "⚠️", "Invalid License", "Please activate a valid license", "Activate", false, typeof(LicenseActivationPage))]
    [InlineData(500, "down", "❌", "License Error", "Connection issue", "Retry", false, typeof(SubscriptionPage))]
    public async Task StatusBar_ShowsTheKeptKeysStatusAndItsAction(
        int code, string answer, string icon, string status, string details, string action, bool logout, Type? opens)
    {
        await StartAsync("LIC-KEPT", (code, answer));
        await WaitFor(() => Host.PageInView is MainPage);

        await WaitForText($"  {icon}\n  {status}\n  {details}\n");
        Assert.Equal(logout, (await Run(Host.Render)).Contains("(Logout)"));

        var mark = Output.ToString().Length;
        if (opens == null) Host.Answers.Enqueue("Cancel");
        Host.Execute($"click {action}");
        if (opens != null) await WaitFor(() => Host.PageInView!.GetType() == opens);
        else await WaitFor(() => Output.ToString()[mark..].Contains("[dialog] License Management"));
    }

    [Fact]
    public async Task Manage_ShowsTheDetailsAndDeactivates()
    {
        await StartAsync("LIC-KEPT", (200, ActiveAnswer));
        await WaitForText("(Manage)");
        var mark = Output.ToString().Length;

        Host.Answers.Enqueue("View Details");
        Host.Answers.Enqueue("OK");
        Host.Execute("click Manage");
        await WaitFor(() => Output.ToString()[mark..].Contains(
            $"Tier: Team\nSeats: 1/3\nKey: LIC-KEPT\nExpires: {new DateTime(2027, 1, 31):d}"));

        foreach (var answer in new[] { "Deactivate License", "Yes", "OK" }) Host.Answers.Enqueue(answer);
        Host.Execute("click Manage");
        await WaitForText("No License");
        Assert.Contains("[dialog] License Deactivated", Output.ToString()[mark..]);
        Assert.Contains("/api/license/release", LicenseRequests);
        Assert.False(File.Exists(KeyFile));
        Assert.DoesNotContain("(Logout)", await Run(Host.Render));
    }

    [Fact]
    public async Task Logout_ForgetsTheKeyAndReturnsToWelcome()
    {
        await StartAsync("LIC-KEPT", (200, ActiveAnswer));
        await WaitForText("(Logout)");

        Host.Answers.Enqueue("Yes, Logout");
        Host.Execute("click Logout");

        await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        Assert.False(File.Exists(KeyFile));
    }
}
