// Starts the app on the platform stand-in (PlatformHost): the console shows the page in view and
// takes commands; app data lives under the user's data folder ($XDG_DATA_HOME).
using Pelnetra.Calculators.Maui;
using Stubs.Host;

var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnetra.Calculators.Maui");
var host = new PlatformHost(Console.Out, appData);
Console.WriteLine("Commands: click TEXT | type N TEXT | tick N | quit; an empty line prints the page again.");
await host.RunAsync(() =>
{
    host.Start(MauiProgram.CreateMauiApp());
    return Task.CompletedTask;
});

_ = Task.Run(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null && host.Execute(line)) { }
    if (line == null) host.Execute("quit");
});

await host.Closed;
// The window's Destroying handlers run on; the platform gives them a moment before the process ends.
await Task.Delay(1000);
