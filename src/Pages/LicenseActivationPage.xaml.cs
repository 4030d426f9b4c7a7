/*
 * Lets the user activate a license key through the injected LicenseManager, or look up keys by
 * email over HTTP and fill in the first key found. Both handlers check the trimmed input, turn the
 * shared loading state on before awaiting and off in a finally block, and report results in their
 * own message labels. After a successful activation the page pauses briefly, then navigates to the
 * main route. The other buttons push the subscription page or pop back.
 */
using Pelnetra.Calculators.Maui.Services;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Pelnetra.Calculators.Maui.Pages;

public partial class LicenseActivationPage : ContentPage
{
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Static, so the environment variable is read once per process; when it is unset, the fixed
    /// default is used.
    /// </summary>
    private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("PELNETRA_LICENSE_API_URL") ?? "https://license-api.example";

    public LicenseActivationPage(LicenseManager licenseManager)
    {
        InitializeComponent();
        _licenseManager = licenseManager;
    }

    private async void OnActivateClicked(object? sender, EventArgs e)
    {
        // Null Text stays null through the conditional access, so the next check also catches an
        // empty field.
        var licenseKey = LicenseKeyEntry.Text?.Trim();

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ShowMessage("Please enter a license key", isError: true);
            return;
        }

        SetLoading(true);

        try
        {
            var (success, message) = await _licenseManager.ActivateLicenseAsync(licenseKey);

            if (success)
            {
                ShowMessage($"✅ {message}", isError: false);
                await Task.Delay(1500); // Show success message briefly
                // The leading "//" makes this an absolute Shell route, replacing the navigation
                // stack rather than pushing onto it.
                await Shell.Current.GoToAsync("//MainPage");
            }
            else
            {
                ShowMessage($"❌ {message}", isError: true);
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"❌ Error: {ex.Message}", isError: true);
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void OnRetrieveLicenseClicked(object? sender, EventArgs e)
    {
        var email = EmailLookupEntry.Text?.Trim();

        if (string.IsNullOrWhiteSpace(email))
        {
            ShowRetrieveMessage("Please enter your email address", isError: true);
            return;
        }

        SetLoading(true);

        try
        {
            // A timeout after 15 seconds throws, and the catch below shows it as an error.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            var url = $"{ApiBaseUrl}/api/license/by-email/{Uri.EscapeDataString(email)}";
            var response = await httpClient.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<LicenseRetrievalResponse>();

                if (result?.Licenses != null && result.Licenses.Count > 0)
                {
                    // Only the first key is filled in, even when the count reported below is
                    // higher.
                    var licenseKey = result.Licenses[0].LicenseKey;
                    LicenseKeyEntry.Text = licenseKey;
                    ShowRetrieveMessage($"✅ Found {result.Licenses.Count} license(s)! Key populated above.", isError: false);
                }
                else
                {
                    ShowRetrieveMessage("❌ No licenses found for this email", isError: true);
                }
            }
            else
            {
                // A failed status shows the same text as an empty result.
                ShowRetrieveMessage("❌ No licenses found for this email", isError: true);
            }
        }
        catch (Exception ex)
        {
            ShowRetrieveMessage($"❌ Error: {ex.Message}", isError: true);
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async void OnPurchaseClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new SubscriptionPage(_licenseManager));
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private void ShowMessage(string message, bool isError)
    {
        MessageLabel.Text = message;
        MessageLabel.TextColor = isError ? Colors.Red : Colors.Green;
        MessageLabel.IsVisible = true;
    }

    private void ShowRetrieveMessage(string message, bool isError)
    {
        RetrieveMessageLabel.Text = message;
        RetrieveMessageLabel.TextColor = isError ? Colors.Red : Colors.Green;
        RetrieveMessageLabel.IsVisible = true;
    }

    /// <summary>
    /// Both handlers share this, but it toggles only the activate button and key entry.
    /// </summary>
    private void SetLoading(bool isLoading)
    {
        LoadingIndicator.IsRunning = isLoading;
        LoadingIndicator.IsVisible = isLoading;
        ActivateButton.IsEnabled = !isLoading;
        LicenseKeyEntry.IsEnabled = !isLoading;
    }

    // API Response Models (Record types)
    private record LicenseRetrievalResponse(List<LicenseInfo> Licenses);
    private record LicenseInfo(string LicenseKey, string Tier, int MaxSeats);
}
