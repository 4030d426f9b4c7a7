/*
 * Runs MainPage's calculator in a real WebView and drives it with JavaScript. Project files are
 * written into app data before the page is created. Each step is then a script that is polled
 * until it returns "true": load the saved project, calculate with bad and then good wall data,
 * save a copy, and delete all. The page's state is read through its CombinedApp object and its
 * element ids.
 */
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

/// <summary>MainPage's calculator page in Chromium, shown behind the licence check.</summary>
public class CalculatorPageTests
{
    [Fact]
    public async Task SavedProjectLoadsCalculatesWallByWallAndSaves()
    {
        // StartAsync wipes app data, so the project files must be written after it and before
        // MainPage is resolved. Otherwise the page's first project list would miss them.
        var app = await StartAsync();
        Directory.CreateDirectory(Path.Combine(AppData, "Projects"));
        // projLocation holds a quote and a backslash so their escaping can be checked on load and
        // on save. The second wall's empty height drives the first error.
        File.WriteAllText(Path.Combine(AppData, "Projects", "Saved.json"), """
            {"info":{"name":"Saved","projLocation":"Lot \"7\" C:\\x",
             "buildingClassification":"Groups E and F-2 (Mercantile, Medium-Hazard Industrial) Table 9.10.14.4.-A"},
             "walls":[{"width":"12","height":"5","openings":"6","distance":"3","interpolate":true},
                      {"width":"4","height":"","openings":"1","distance":"2","interpolate":false}]}
            """);
        // A truncated file sits beside the good one, and the test still expects Saved to load.
        File.WriteAllText(Path.Combine(AppData, "Projects", "Broken.json"), """{"info":""");
        var page = await Run(() => app.Services.GetRequiredService<MainPage>());
        await Host.RunAsync(() => Host.ShowAsync(page));
        var webView = (WebView)page.FindByName("CalculatorWebView");
        // Scripts are only evaluated once the WebView has its handler.
        await WaitFor(() => webView.Handler != null);

        // Polls up to 150 times, 100 ms apart, so about 15 s. Only the exact result "true" counts.
        // Action scripts end in "|| true" because click() returns undefined, which makes an action
        // pass on its first run.
        async Task WaitForPage(string condition)
        {
            for (var tries = 0; tries < 150; tries++)
            {
                string? result = null;
                // Evaluation is marshalled through Host.RunAsync, like every other call into the
                // UI.
                await Host.RunAsync(async () => result = await webView.EvaluateJavaScriptAsync(condition));
                if (result == "true") return;
                await Task.Delay(100);
            }
            throw new TimeoutException(condition);
        }

        await WaitForPage("typeof CombinedApp == 'object' && 'Saved' in CombinedApp.projects");
        // The test relies on the first button in #projectList being Saved.
        await WaitForPage("document.querySelector('#projectList button').click() || true");
        // In the page's JavaScript, 'C:\\x' is C:\x. The stored classification label must select
        // the option whose value is GroupEF2.
        await WaitForPage("""byId('projLocation').value == 'Lot "7" C:\\x' && byId('buildingClassification').value == 'GroupEF2' && CombinedApp.walls.length == 2""");

        await WaitForPage("byId('calculate').click() || true");
        // Wall 2's empty height is reported with the wall's number and the field's label.
        await WaitForPage("byId('message').textContent == 'Wall 2: Height (m) is empty'");

        await WaitForPage("document.querySelectorAll('[data-field=openings]')[1].value = '-1'; document.querySelectorAll('[data-field=height]')[1].value = '3'; byId('calculate').click() || true");
        // Wall 2's negative openings give an error, yet wall 1 still shows its result. A bad wall
        // therefore does not stop the others from being calculated.
        await WaitForPage("byId('message').textContent == 'Openings area must not be negative' && CombinedApp.walls[0].results.textContent.includes('8.9 %')");

        await WaitForPage("document.querySelectorAll('[data-field=openings]')[1].value = '1'; byId('calculate').click() || true");
        // With valid data every wall gets three result tables, and the message is cleared.
        await WaitForPage("CombinedApp.walls.every(w => w.results.querySelectorAll('table').length == 3) && byId('message').textContent == ''");

        // The name's "+", space and "%25" would change under URL decoding. The next check needs it
        // stored exactly as typed.
        await WaitForPage("byId('name').value = 'Copy+1 5%25'; byId('saveProject').click() || true");
        // The copy keeps the loaded project's location, with its quote and backslash.
        await WaitForPage("""'Copy+1 5%25' in CombinedApp.projects && CombinedApp.projects['Copy+1 5%25'].info.projLocation == 'Lot "7" C:\\x'""");

        // Delete-all needs its confirm button, so both clicks go in one script.
        await WaitForPage("byId('deleteAll').click(); byId('confirmDeleteAllYes').click() || true");
        await WaitForPage("Object.keys(CombinedApp.projects).length == 0");
    }
}
