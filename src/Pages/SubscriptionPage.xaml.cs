/*
 * A subscription page lets the user pick monthly or yearly billing, optionally apply a coupon, and
 * buy one of three tiers through a hosted Stripe Checkout page. Choosing a billing period rewrites
 * the displayed prices and button colours and drops any applied coupon, so an accepted coupon
 * always matches the period in force. Each buy handler disables all three buy buttons and then
 * calls OpenStripeCheckout. That call posts the tier, period, coupon and device fingerprint to the
 * API, opens the returned URL in the browser and leaves the page. The buttons are re-enabled when
 * the call returns.
 */
namespace Pelnetra.Calculators.Maui.Pages
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;
    using Pelnetra.Calculators.Maui.Services;

    public partial class SubscriptionPage : ContentPage
    {
        /// <summary>
        /// Supplies the device fingerprint sent with each checkout request.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Starts as monthly, matching the prices the constructor shows and the values the purchase
        /// handlers send.
        /// </summary>
        private bool _isYearly = false;
        /// <summary>
        /// Empty when no coupon is accepted; it is sent as-is in the checkout request either way.
        /// </summary>
        private string _couponCode = "";

        // API URL configuration
        private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("PELNETRA_API_URL") ?? "https://api.calculator.example";

        /// <summary>
        /// The constructor shows monthly prices because the page starts in monthly mode.
        /// </summary>
        public SubscriptionPage(LicenseManager licenseManager)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
            UpdatePricing();
        }

        // Coupon handling
        private void OnApplyCouponClicked(object? sender, EventArgs e)
        {
            // Trimming and upper-casing make the match case-insensitive, so " freetrial " is
            // accepted as FREETRIAL. A null entry text gives null here and falls into the empty
            // check below.
            string? coupon = CouponEntry.Text?.Trim().ToUpper();

            if (string.IsNullOrEmpty(coupon))
            {
                ShowCouponMessage("Please enter a coupon code", false);
                return;
            }

            // Each known code is accepted for only one billing period; a mismatch, or an unknown
            // code, resets the stored coupon so no earlier code lingers.
            if (coupon == "FREETRIAL")
            {
                if (_isYearly)
                {
                    ShowCouponMessage("FREETRIAL is only valid for monthly plans", false);
                    _couponCode = "";
                    return;
                }

                ShowCouponMessage("✓ 100% off first month applied!", true);
                _couponCode = coupon;
            }
            else if (coupon == "BCABD2026")
            {
                // Only the yearly plan accepts this code.
                if (!_isYearly)
                {
                    ShowCouponMessage("BCABD2026 is only valid for yearly plans", false);
                    _couponCode = "";
                    return;
                }

                ShowCouponMessage("✓ $10 off yearly plan applied!", true);
                _couponCode = coupon;
            }
            else
            {
                // Any code not matched above is rejected here, and the stored coupon is reset.
                ShowCouponMessage("Invalid coupon code", false);
                _couponCode = "";
            }
        }

        /// <summary>
        /// Shows the message under the coupon box, green for an accepted code and red otherwise.
        /// </summary>
        private void ShowCouponMessage(string message, bool isValid)
        {
            CouponMessageLabel.Text = message;
            CouponMessageLabel.TextColor = isValid ? Colors.Green : Colors.Red;
            CouponMessageLabel.IsVisible = true;
        }

        // Billing period handlers
        private void OnMonthlyClicked(object? sender, EventArgs e)
        {
            // The order matters: the period is set first, so the prices and button styles below
            // read the new value.
            _isYearly = false;
            UpdatePricing();
            UpdateButtonStyles();
            // Clears the coupon because each coupon is valid for only one period.
            ClearCoupon();
        }

        private void OnYearlyClicked(object? sender, EventArgs e)
        {
            _isYearly = true;
            UpdatePricing();
            UpdateButtonStyles();
            ClearCoupon();
        }

        /// <summary>
        /// Hides the message without clearing CouponEntry, so the user can press apply again to
        /// revalidate the code for the new period.
        /// </summary>
        private void ClearCoupon()
        {
            _couponCode = "";
            CouponMessageLabel.IsVisible = false;
        }

        /// <summary>
        /// The prices shown here are display text only; the request sends just the tier name and
        /// billing period.
        /// </summary>
        private void UpdatePricing()
        {
            if (_isYearly)
            {
                StarterPrice.Text = "$35/year";
                TeamPrice.Text = "$65/year";
                BusinessPrice.Text = "$100/year";
            }
            else
            {
                StarterPrice.Text = "$3/month";
                TeamPrice.Text = "$6/month";
                BusinessPrice.Text = "$10/month";
            }
        }

        /// <summary>
        /// Highlights the active period in red. The casts require the keys Red, Gray200 and Gray600
        /// to exist in the application resources as Color values.
        /// </summary>
        private void UpdateButtonStyles()
        {
            if (_isYearly)
            {
                YearlyButton.BackgroundColor = (Color)Application.Current.Resources["Red"];
                YearlyButton.TextColor = Colors.White;
                MonthlyButton.BackgroundColor = (Color)Application.Current.Resources["Gray200"];
                MonthlyButton.TextColor = (Color)Application.Current.Resources["Gray600"];
            }
            else
            {
                MonthlyButton.BackgroundColor = (Color)Application.Current.Resources["Red"];
                MonthlyButton.TextColor = Colors.White;
                YearlyButton.BackgroundColor = (Color)Application.Current.Resources["Gray200"];
                YearlyButton.TextColor = (Color)Application.Current.Resources["Gray600"];
            }
        }

        // Purchase handlers
        private async void OnStarterClicked(object? sender, EventArgs e)
        {
            // Because SetLoading disables every buy button during a checkout, this check blocks a
            // second purchase from starting while one is in progress.
            if (!StarterBuyButton.IsEnabled) return;
            SetLoading(true, "Processing Starter plan...");
            // Convert _isYearly boolean to string
            string billingPeriodStr = _isYearly ? "yearly" : "monthly";
            // OpenStripeCheckout catches its own exceptions, so the SetLoading(false) after it
            // still runs when the request fails.
            await OpenStripeCheckout("Starter", billingPeriodStr);
            SetLoading(false);
        }

        private async void OnTeamClicked(object? sender, EventArgs e)
        {
            if (!TeamBuyButton.IsEnabled) return;
            SetLoading(true, "Processing Team plan...");
            // Convert _isYearly boolean to string
            string billingPeriodStr = _isYearly ? "yearly" : "monthly";
            await OpenStripeCheckout("Team", billingPeriodStr);
            SetLoading(false);
        }

        private async void OnBusinessClicked(object? sender, EventArgs e)
        {
            if (!BusinessBuyButton.IsEnabled) return;
            SetLoading(true, "Processing Business plan...");
            // Convert _isYearly boolean to string
            string billingPeriodStr = _isYearly ? "yearly" : "monthly";
            await OpenStripeCheckout("Business", billingPeriodStr);
            SetLoading(false);
        }

        /// <summary>
        /// The button for the tier named in the message shows "Processing..." and the others keep
        /// their normal labels. For example, "Processing Team plan..." sets only the Team button to
        /// "Processing...".
        /// </summary>
        private void SetLoading(bool isLoading, string message = "")
        {
            StarterBuyButton.IsEnabled = !isLoading;
            TeamBuyButton.IsEnabled = !isLoading;
            BusinessBuyButton.IsEnabled = !isLoading;

            if (isLoading)
            {
                // Update button texts to show loading state
                StarterBuyButton.Text = message.Contains("Starter") ? "Processing..." : "Get Starter";
                TeamBuyButton.Text = message.Contains("Team") ? "Processing..." : "Get Team";
                BusinessBuyButton.Text = message.Contains("Business") ? "Processing..." : "Get Business";
            }
            else
            {
                // Restore original button texts
                StarterBuyButton.Text = "Get Starter";
                TeamBuyButton.Text = "Get Team";
                BusinessBuyButton.Text = "Get Business";
            }
        }

        /// <summary>
        /// Opens Stripe Checkout for purchasing a license
        /// </summary>
        private async Task OpenStripeCheckout(string tier, string billingPeriod)
        {
            // Every failure is caught and shown to the user, including a timeout, a network error,
            // a bad URL and a failed launch.
            try
            {
                // The request below is sent only after the user closes this alert.
                await DisplayAlert(
                    "Creating Checkout Session",
                    "Please wait while we prepare your payment page...\nThis may take a few seconds.",
                    "OK");

                var deviceId = _licenseManager.GenerateDeviceFingerprint();

                // Call API to create checkout session with coupon code and device ID
                var apiUrl = $"{ApiBaseUrl}/api/stripe/create-checkout-session";

                // A new client is created and disposed on each checkout.
                using var httpClient = new HttpClient();
                // When the 30-second limit passes, the request ends with an exception that the
                // catch block below reports.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                // Serialized with these exact property names; couponCode is an empty string when
                // no coupon was accepted.
                var request = new
                {
                    tier = tier,
                    billingPeriod = billingPeriod,
                    couponCode = _couponCode,
                    deviceId = deviceId
                };

                var response = await httpClient.PostAsJsonAsync(apiUrl, request);

                if (response.IsSuccessStatusCode)
                {
                    // Reads the body with web defaults, so a camelCase "url" field maps to Url.
                    var result = await response.Content.ReadFromJsonAsync<CheckoutSessionResponse>();

                    // A successful status without a URL is still treated as a failure.
                    if (result?.Url != null)
                    {
                        // Open Stripe Checkout in browser
                        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri(result.Url));

                        // Show instructions to user
                        await DisplayAlert(
                            "Opening Stripe Checkout",
                            "Complete your payment in the browser. Your license will be activated automatically after successful payment.",
                            "OK");

                        // Navigate back to calculator
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        await DisplayAlert("Error", "Failed to create checkout session", "OK");
                    }
                }
                else
                {
                    // On a non-success status, the raw response body is shown to the user as the
                    // error detail.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    await DisplayAlert("Error", $"Failed to start checkout: {errorContent}", "OK");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown.
                await DisplayAlert("Error", $"Failed to open checkout: {ex.Message}", "OK");
            }
        }

        // Response model for checkout session
        private record CheckoutSessionResponse(string SessionId, string Url);
    }
}
