/*
 * Builds one self-contained HTML page from the packaged calculator files, shows it in a WebView,
 * and runs a message bridge between the page's JavaScript and C#. On load, the calculator HTML has
 * its linked stylesheets and scripts replaced by inline copies and gains a sendToCSharp function
 * in its head. Navigation handlers are attached before the source is set. Page messages arrive as
 * bridge-invoke navigations, which are cancelled, decoded and passed to a WebViewBridge, and its
 * reply goes back through receiveFromCSharp. After the first successful navigation the page's app
 * is started and saved projects are pushed into it, while a status bar mirrors the LicenseManager
 * state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Text;
using System.Web;
using Pelnetra.Calculators.Maui.Services;
using Pelnetra.Calculators.Maui.Pages;

namespace Pelnetra.Calculators.Maui
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Built from the same API client the page receives, so every message from the page is
        /// handled through that client.
        /// </summary>
        private readonly WebViewBridge _bridge;
        private readonly LicenseManager _licenseManager;
        private readonly SpatialApiClient _apiClient;
        /// <summary>
        /// Set by the first successful navigation, so InitApp and the project push run once per
        /// page instance even if the WebView navigates again.
        /// </summary>
        private bool _isInitialized = false;

        public MainPage(SpatialApiClient apiClient, LicenseManager licenseManager)
        {
            InitializeComponent();
            _apiClient = apiClient;
            _bridge = new WebViewBridge(apiClient);
            _licenseManager = licenseManager;
            Loaded += OnLoaded;
            _licenseManager.StatusChanged += OnLicenseStatusChanged;
            // Shows the current status at once, before any StatusChanged event has been raised.
            UpdateLicenseUI();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Refreshes the bar whenever the page reappears, for example after returning from the
            // activation or subscription page.
            UpdateLicenseUI();
        }

        /// <summary>
        /// Each injection step rewrites the whole string with Replace, which touches every
        /// occurrence of the closing tag, so HTML lacking a &lt;/head&gt; or &lt;/body&gt; tag gets
        /// no inline content at that step. Any failure here leaves the WebView without a source.
        /// </summary>
        private async void OnLoaded(object? sender, EventArgs e)
        {
            try
            {
                // 1. Read the combined calculator HTML
                string html = await LoadLocalHtmlAsync("wwwroot/combined-calculator.html");
                
                // 2. Inject CSS
                html = await InjectCssAsync(html, "wwwroot/css/styles.css");
                // Each stylesheet is inserted just before </head>, so combined-styles.css lands
                // after styles.css and wins over it where selectors have equal specificity.
                html = await InjectCssAsync(html, "wwwroot/css/combined-styles.css");
                
                // 3. Inject JavaScript files
                html = await InjectJsAsync(html, "wwwroot/js/api-client.js");
                // Scripts are appended before </body> in call order, so api-client.js runs first
                // and combined-app.js last, and later scripts can use globals defined by earlier
                // ones.
                html = await InjectJsAsync(html, "wwwroot/js/app.js");
                html = await InjectJsAsync(html, "wwwroot/js/UnprotectedOpeningsCalculator.js");
                html = await InjectJsAsync(html, "wwwroot/js/combined-app.js");

                // 4. Add bridge script to listen for C# commands (with proper escaping)
                string bridgeScript = "<script>\r\n                window.sendToCSharp = function(msg) {\r\n                    var json = encodeURIComponent(JSON.stringify(msg));\r\n                    window.location.href = 'bridge-invoke://?data=' + json;\r\n                };\r\n                console.log('✅ Bridge: window.sendToCSharp() initialized');\r\n            </script>";

                // Goes in the head, after the inlined styles and ahead of every body script, so
                // sendToCSharp exists before any injected script runs.
                html = html.Replace("</head>", bridgeScript + "\n</head>");

                // 5. Attach Navigation Hook for C# <-\> JS Bridge
                CalculatorWebView.Navigating -= OnJsMessageReceived;
                // Removing before adding keeps a handler from being attached twice if Loaded is
                // raised again.
                CalculatorWebView.Navigating += OnJsMessageReceived;

                // 6. Attach Navigated event for initialization
                CalculatorWebView.Navigated -= OnWebViewNavigated;
                // Attached before Source is set below, so the Navigated event for the initial load
                // is not missed.
                CalculatorWebView.Navigated += OnWebViewNavigated;

                // 7. Inject the HTML directly into the WebView using HtmlWebViewSource
                CalculatorWebView.Source = new HtmlWebViewSource
                {
                    Html = html,
                    BaseUrl = "ms-appx-web:///wwwroot/"
                };

            }
            catch (Exception ex) { }
        }

        private async void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
        {
            // Failed loads are ignored and leave the flag unset, so a later successful navigation
            // can still initialize.
            if (e.Result != WebNavigationResult.Success || _isInitialized) return;
            _isInitialized = true;
            // Gives the inlined scripts a short pause before InitApp is called; the project list
            // is sent only after InitApp has been evaluated.
            await Task.Delay(500);
            await CalculatorWebView.EvaluateJavaScriptAsync("InitApp();");
            await PushSavedProjectsToJavaScript();
        }

        private async void OnJsMessageReceived(object? sender, WebNavigatingEventArgs e)
        {
            if (!e.Url.Contains("bridge-invoke")) return;

            // Set before the first await, so the WebView stays on the calculator page instead of
            // following the fake URL.
            e.Cancel = true;

            try
            {
                var uri = new Uri(e.Url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                var dataParam = query["data"];

                if (!string.IsNullOrEmpty(dataParam))
                {
                    // ParseQueryString has already decoded the value, so it is passed on as it is.
                    var response = await _bridge.HandleMessageAsync(dataParam);

                    // A null response means the message needs no reply.
                    if (response != null)
                    {
                        // The response goes into a single-quoted JavaScript string literal.
                        // Backslashes are escaped first, so the JSON's own escapes survive the
                        // literal. Single quotes are escaped so they don't end the literal early,
                        // carriage returns are dropped, and newlines become \n escapes so the call
                        // stays on one line.
                        string safeJson = response.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace("'", "\\'");

                        // Posted to the main thread, because this handler resumes after an await
                        // and the script call touches the WebView.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await CalculatorWebView.EvaluateJavaScriptAsync($"window.receiveFromCSharp('{safeJson}');");
                        });
                    }
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Unlike the injection helpers, this lets a read failure reach OnLoaded, which then sets
        /// no source.
        /// </summary>
        private async Task<string> LoadLocalHtmlAsync(string relativePath)
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(relativePath);
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// Matches the link tag exactly as written. For example, wwwroot/css/styles.css must appear
        /// as &lt;link rel="stylesheet" href="css/styles.css"&gt;. If the file cannot be read, the
        /// HTML is returned unchanged.
        /// </summary>
        private async Task<string> InjectCssAsync(string html, string cssPath)
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync(cssPath);
                using var reader = new StreamReader(stream);
                var cssContent = await reader.ReadToEndAsync();

                // Remove the link tag
                var linkTag = $"<link rel=\"stylesheet\" href=\"{cssPath.Replace("wwwroot/", "")}\">";
                html = html.Replace(linkTag, "");

                // Insert inline style tag before </head>
                html = html.Replace("</head>", $"<style>\n{cssContent}\n</style>\n</head>");
            }
            catch (Exception ex) { }

            return html;
        }

        /// <summary>
        /// Works like InjectCssAsync but targets &lt;script src="..."&gt;&lt;/script&gt; tags and
        /// &lt;/body&gt;. For example, wwwroot/js/app.js removes &lt;script
        /// src="js/app.js"&gt;&lt;/script&gt;.
        /// </summary>
        private async Task<string> InjectJsAsync(string html, string jsPath)
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync(jsPath);
                using var reader = new StreamReader(stream);
                var jsContent = await reader.ReadToEndAsync();

                // Remove the script tag
                var scriptTag = $"<script src=\"{jsPath.Replace("wwwroot/", "")}\"></script>";
                html = html.Replace(scriptTag, "");

                // Insert inline script tag before </body>
                html = html.Replace("</body>", $"<script>\n{jsContent}\n</script>\n</body>");
            }
            catch (Exception ex) { }

            return html;
        }

        /// <summary>
        /// Each *.json file in AppData/Projects becomes one entry keyed by its name without
        /// extension, so Projects/Office.json becomes "Office". If the folder does not exist,
        /// nothing is sent to the page.
        /// </summary>
        private async Task PushSavedProjectsToJavaScript()
        {
            try
            {
                var projectsDir = Path.Combine(FileSystem.AppDataDirectory, "Projects");

                if (!Directory.Exists(projectsDir))
                    return;

                var projects = new Dictionary<string, object>();

                foreach (var file in Directory.GetFiles(projectsDir, "*.json"))
                {
                    // A file that can't be read or parsed is left out, and the others still load.
                    try
                    {
                        var json = await File.ReadAllTextAsync(file);
                        string projectName = Path.GetFileNameWithoutExtension(file);
                        // Deserializing to object keeps the file's JSON structure, so it is
                        // written back unchanged in the message below; a file holding only null is
                        // skipped.
                        var projectData = System.Text.Json.JsonSerializer.Deserialize<object>(json);
                        if (projectData != null)
                        {
                            projects[projectName] = projectData;
                        }
                    }
                    catch (Exception ex) { }
                }

                // Produces {"type":"PROJECT_LIST","projects":{...}}, with a later file replacing
                // an earlier one only if both have the same name.
                var message = System.Text.Json.JsonSerializer.Serialize(new { type = "PROJECT_LIST", projects });

                // Base64 text contains no quotes or line breaks, so it can sit inside the
                // single-quoted literal without the escaping used for bridge replies.
                string base64Json = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));

                await CalculatorWebView.EvaluateJavaScriptAsync($"receiveFromCSharp(JSON.parse(atob('{base64Json}')));");
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The handler posts the refresh to the main thread before any control is touched.
        /// </summary>
        private void OnLicenseStatusChanged(object? sender, LicenseStatusChangedEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                UpdateLicenseUI();
            });
        }

        /// <summary>
        /// Each case sets every control on the bar, so nothing is left over from the previous
        /// status. A status without a case leaves the bar as it was.
        /// </summary>
        private void UpdateLicenseUI()
        {
            switch (_licenseManager.CurrentStatus)
            {
                case LicenseStatus.Unlicensed:
                    LicenseStatusIcon.Text = "🔒";
                    LicenseStatusText.Text = "No License";
                    LicenseDetailsText.Text = "Click to activate";
                    LicenseActionButton.Text = "Activate";
                    LogoutButton.IsVisible = false;
                    // Read from the application resources; the indexer throws if no Gray600 key is
                    // defined.
                    LicenseStatusBar.BackgroundColor = (Color)Application.Current!.Resources["Gray600"];
                    break;
                case LicenseStatus.Active:
                    LicenseStatusIcon.Text = "✅";
                    LicenseStatusText.Text = $"{_licenseManager.CurrentTier} Plan";
                    LicenseDetailsText.Text = $"{_licenseManager.CurrentSeats}/{_licenseManager.MaxSeats} seats in use";
                    LicenseActionButton.Text = "Manage";
                    LogoutButton.IsVisible = true;
                    LicenseStatusBar.BackgroundColor = Colors.Gray;
                    break;
                case LicenseStatus.Invalid:
                    LicenseStatusIcon.Text = "⚠️";
                    LicenseStatusText.Text = "Invalid License";
                    LicenseDetailsText.Text = "Please activate a valid license";
                    LicenseActionButton.Text = "Activate";
                    LogoutButton.IsVisible = false;
                    LicenseStatusBar.BackgroundColor = Colors.Orange;
                    break;
                case LicenseStatus.Expired:
                    LicenseStatusIcon.Text = "⏰";
                    LicenseStatusText.Text = "License Expired";
                    LicenseDetailsText.Text = "Renew your subscription";
                    LicenseActionButton.Text = "Renew";
                    LogoutButton.IsVisible = true;
                    LicenseStatusBar.BackgroundColor = Colors.Red;
                    break;
                case LicenseStatus.SeatsExceeded:
                    LicenseStatusIcon.Text = "🚫";
                    LicenseStatusText.Text = "All Seats In Use";
                    LicenseDetailsText.Text = "Close another session or upgrade";
                    LicenseActionButton.Text = "Upgrade";
                    LogoutButton.IsVisible = true;
                    LicenseStatusBar.BackgroundColor = Colors.Orange;
                    break;
                case LicenseStatus.Error:
                    LicenseStatusIcon.Text = "❌";
                    LicenseStatusText.Text = "License Error";
                    LicenseDetailsText.Text = "Connection issue";
                    LicenseActionButton.Text = "Retry";
                    LogoutButton.IsVisible = false;
                    LicenseStatusBar.BackgroundColor = Colors.Red;
                    break;
            }
        }

        /// <summary>
        /// Unlicensed and Invalid open activation, Active opens a management sheet, and every other
        /// status (Expired, SeatsExceeded, Error) opens the subscription page.
        /// </summary>
        private async void OnLicenseActionClicked(object? sender, EventArgs e)
        {
            if (_licenseManager.CurrentStatus == LicenseStatus.Unlicensed ||
                _licenseManager.CurrentStatus == LicenseStatus.Invalid)
            {
                await Navigation.PushAsync(new LicenseActivationPage(_licenseManager));
            }
            else if (_licenseManager.CurrentStatus == LicenseStatus.Active)
            {
                // The returned string is compared with the button labels below, so renaming a
                // label means changing its comparison too.
                var action = await DisplayActionSheet("License Management", "Cancel", null, "View Details", "Deactivate License");
                if (action == "View Details")
                {
                    // A null ExpiresAt is shown as Never, and the "d" format gives the short date
                    // of the current culture.
                    await DisplayAlert("License Details",
                        $"Tier: {_licenseManager.CurrentTier}\n" +
                        $"Seats: {_licenseManager.CurrentSeats}/{_licenseManager.MaxSeats}\n" +
                        $"Key: {_licenseManager.LicenseKey}\n" +
                        $"Expires: {_licenseManager.ExpiresAt?.ToString("d") ?? "Never"}",
                        "OK");
                }
                else if (action == "Deactivate License")
                {
                    var confirm = await DisplayAlert("Deactivate License", "Are you sure you want to deactivate this license?", "Yes", "No");
                    if (confirm)
                    {
                        await _licenseManager.ClearLicenseAsync();
                        await DisplayAlert("License Deactivated", "Your license has been deactivated.", "OK");
                    }
                }
            }
            else
            {
                await Navigation.PushAsync(new SubscriptionPage(_licenseManager));
            }
        }

        private async void OnLogoutClicked(object? sender, EventArgs e)
        {
            // Unlike deactivation from the management sheet, this also leaves the page after
            // clearing the license.
            var confirm = await DisplayAlert("Logout", "Are you sure you want to logout? This will clear your license from this device.", "Yes, Logout", "Cancel");
            if (confirm)
            {
                await _licenseManager.ClearLicenseAsync();
                // The // prefix makes this an absolute Shell route, so WelcomeActivation replaces
                // the current navigation stack.
                await Shell.Current.GoToAsync("//WelcomeActivation");
            }
        }
    }
}
