/*
 * Welcome screen whose three button handlers each push a new activation or subscription page onto
 * the navigation stack, handing every page the LicenseManager passed to this page's constructor.
 */
using Pelnetra.Calculators.Maui.Services;

namespace Pelnetra.Calculators.Maui.Pages;

public partial class WelcomeActivationPage : ContentPage
{
    private readonly LicenseManager _licenseManager;

    public WelcomeActivationPage(LicenseManager licenseManager)
    {
        InitializeComponent();
        _licenseManager = licenseManager;
    }

    private async void OnActivateLicenseClicked(object sender, EventArgs e)
    {
        // Navigate to license activation page
        await Navigation.PushAsync(new LicenseActivationPage(_licenseManager));
    }

    private async void OnPurchaseClicked(object sender, EventArgs e)
    {
        // Navigate to subscription/purchase page
        await Navigation.PushAsync(new SubscriptionPage(_licenseManager));
    }

    /// <summary>
    /// Opens the same activation page as OnActivateLicenseClicked, with the same shared manager.
    /// </summary>
    private async void OnRetrieveLicenseClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new LicenseActivationPage(_licenseManager));
    }
}
