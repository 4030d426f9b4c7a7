/*
 * Shows the shell at once, then, without blocking the constructor, initializes licensing, sends a
 * trial user to the welcome activation page and pushes the disclaimer modal. Window creation sets
 * the window size and releases the license session when the window is destroyed.
 */
using System.Threading.Tasks;

namespace Pelnetra.Calculators.Maui
{
    public partial class App : Application
    {
        private readonly Services.LicenseManager _licenseManager;

        public App(Services.LicenseManager licenseManager)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
            MainPage = new AppShell();
            
            // Not awaited, so the constructor returns and the shell appears while the license
            // check runs.
            InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                await _licenseManager.InitializeAsync();
                
                // Navigation is marshalled to the UI thread, whatever thread the awaited
                // initialization resumed on.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Check if welcome page is needed
                    if (_licenseManager.CurrentStatus == Services.LicenseStatus.Trial)
                    {
                        await Shell.Current.GoToAsync("//WelcomeActivation");
                    }
                    // The disclaimer gates every start. It is pushed once the start page is
                    // settled, because that navigation pops modal pages.
                    await Shell.Current.Navigation.PushModalAsync(new Pages.DisclaimerPage());
                });
            }
            catch (Exception ex)
            {
                // A failed initialization is only logged, so neither the welcome redirect nor the
                // disclaimer is shown.
                System.Diagnostics.Debug.WriteLine($"App initialization error: {ex.Message}");
                // Continue with trial mode
            }
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            var window = base.CreateWindow(activationState);

            // Opening size, while the minimums below keep resizing from going under 1280 by 720.
            window.Width = 1920;
            window.Height = 1080;
            window.MinimumWidth = 1280;
            window.MinimumHeight = 720;

            window.Destroying += async (s, e) =>
            {
                await _licenseManager.ReleaseSessionAsync();
            };

            return window;
        }
    }
}
