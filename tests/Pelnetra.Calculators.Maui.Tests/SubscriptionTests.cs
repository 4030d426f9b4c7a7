using Pelnetra.Calculators.Maui.Pages;
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

public class SubscriptionTests
{
    private static async Task OpenSubscriptionPage()
    {
        await StartAsync();
        Host.Execute("click Purchase Subscription");
        await WaitFor(() => Host.PageInView is SubscriptionPage);
    }

    /// <summary>
    /// Two OK answers are queued for the checkout's two dialogs. The return to the welcome page
    /// marks the end of checkout. Exactly one new URI must have been opened.
    /// </summary>
    private static async Task<string> CheckoutPageText(string button)
    {
        var opened = Host.OpenedUris.Count;
        Host.Answers.Enqueue("OK");
        Host.Answers.Enqueue("OK");
        Host.Execute($"click {button}");
        await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        Assert.Equal(opened + 1, Host.OpenedUris.Count);
        return await LastCheckoutPage();
    }

    private static async Task<string> LastCheckoutPage()
    {
        using var http = new HttpClient();
        return await http.GetStringAsync(Host.OpenedUris[^1]);
    }

    private static async Task ApplyCoupon(string code, string message)
    {
        Host.Execute($"type 1 {code}");
        Host.Execute("click Apply");
        await WaitForText(message);
    }

    [Fact]
    public async Task GetTeam_OpensAnUnpaidCheckoutAndReturns()
    {
        await OpenSubscriptionPage();
        // Yearly is chosen first because this coupon is refused on monthly plans.
        Host.Execute("click Yearly (Save 17%)");
        await ApplyCoupon("BCABD2026", "✓ $10 off yearly plan applied!");
        // Later searches look only at output written after this point, leaving out earlier
        // dialogs.
        var mark = Output.ToString().Length;

        Host.Execute("click Get Team");
        await WaitFor(() => Output.ToString()[mark..].Contains("[dialog] Creating Checkout Session"));
        var busy = await Run(Host.Render);
        // While the session is being created, every plan button is disabled and the clicked one
        // reads Processing....
        Assert.Contains("(Get Starter) disabled\n", busy);
        Assert.Contains("(Processing...) disabled\n", busy);
        Assert.Contains("(Get Business) disabled\n", busy);
        // Executing "OK" answers the open dialog, and the queued OK serves the one after it.
        Host.Answers.Enqueue("OK");
        Host.Execute("OK");

        await WaitFor(() => Host.PageInView is WelcomeActivationPage);
        var dialogs = Output.ToString()[mark..];
        // The browser opens before the dialog saying it is opening.
        Assert.True(dialogs.IndexOf("[browser] opened") < dialogs.IndexOf("[dialog] Opening Stripe Checkout"));
        var checkout = await LastCheckoutPage();
        Assert.Contains("Plan: Team, yearly; coupon: BCABD2026.", checkout);
        Assert.Contains("No payment was taken", checkout);
    }

    [Fact]
    public async Task PricesAndCoupons_FollowTheBillingPeriod()
    {
        await OpenSubscriptionPage();
        // Monthly prices show before any switch.
        await WaitForText("$3/month");
        Assert.Contains("$10/month", await Run(Host.Render));
        await ApplyCoupon("", "Please enter a coupon code");
        await ApplyCoupon("SAVEALL", "Invalid coupon code");
        await ApplyCoupon("BCABD2026", "BCABD2026 is only valid for yearly plans");
        // Surrounding spaces and lower case are accepted.
        await ApplyCoupon(" freetrial ", "✓ 100% off first month applied!");

        // Switching period drops the accepted coupon.
        Host.Execute("click Yearly (Save 17%)");
        await WaitForText("$35/year");
        Assert.DoesNotContain("100% off", await Run(Host.Render));
        // The dropped coupon also does not reach checkout.
        Assert.Contains("Plan: Starter, yearly; coupon: none.", await CheckoutPageText("Get Starter"));

        // Checkout ends on the welcome page, so the subscription page is opened again.
        Host.Execute("click Purchase Subscription");
        await WaitFor(() => Host.PageInView is SubscriptionPage);
        Host.Execute("click Yearly (Save 17%)");
        await ApplyCoupon("FREETRIAL", "FREETRIAL is only valid for monthly plans");
        Host.Execute("click Monthly");
        await ApplyCoupon("FREETRIAL", "✓ 100% off first month applied!");
        Assert.Contains("Plan: Business, monthly; coupon: FREETRIAL.", await CheckoutPageText("Get Business"));
    }
}
