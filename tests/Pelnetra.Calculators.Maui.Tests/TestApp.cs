extern alias server;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Pelnetra.Calculators.Maui.Pages;
using Stubs.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnetra.Calculators.Maui.Tests;

/// <summary>
/// The app as the platform stand-in runs it, against the service stand-in on 127.0.0.1. A test may
/// pick which refusal the licence service answers (LicenseAnswer: Invalid, Expired, SeatsExceeded
/// or a failure), never an acceptance; LicenseRequests lists the licence calls made.
/// </summary>
public static class TestApp
{
    public static readonly StringWriter Output = new();
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), $"pelnetra-tests-{Environment.ProcessId}");
    public static readonly ConcurrentQueue<string> LicenseRequests = new();
    public static (int Status, string Json)? LicenseAnswer;
    public static PlatformHost Host = null!;

    [ModuleInitializer]
    internal static void Initialize()
    {
        var serviceStandIn = server::Stubs.Server.StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        serviceStandIn.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/license")) { await next(); return; }
            LicenseRequests.Enqueue(context.Request.Path.Value!);
            if (LicenseAnswer is not { } answer) { await next(); return; }
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(answer.Json);
        });
        serviceStandIn.Start();
        Environment.SetEnvironmentVariable("PELNETRA_API_URL", serviceStandIn.Urls.First());
        Environment.SetEnvironmentVariable("PELNETRA_LICENSE_API_URL", serviceStandIn.Urls.First());
        Host = new PlatformHost(TextWriter.Synchronized(Output), AppData);
    }

    public static string KeyFile => Path.Combine(AppData, "license.key");

    /// <summary>
    /// Starts the app with empty app data (but the kept key, if given) and the given licence
    /// refusal, and agrees to the disclaimer unless told not to.
    /// </summary>
    public static async Task<MauiApp> StartAsync(string? keptKey = null, (int, string)? licenseAnswer = null, bool agree = true)
    {
        if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
        Directory.CreateDirectory(AppData);
        if (keptKey != null) File.WriteAllText(KeyFile, keptKey);
        LicenseAnswer = licenseAnswer;
        LicenseRequests.Clear();
        Host.Answers.Clear();

        MauiApp app = null!;
        await Run(() => Host.Start(app = MauiProgram.CreateMauiApp()));
        await WaitFor(() => Host.PageInView is DisclaimerPage);
        if (agree)
        {
            Host.Execute("tick 1");
            Host.Execute("click Agree & Continue");
            await WaitFor(() => Host.PageInView is not DisclaimerPage);
        }
        return app;
    }

    public static async Task<T> Run<T>(Func<T> read)
    {
        T value = default!;
        await Host.RunAsync(() =>
        {
            value = read();
            return Task.CompletedTask;
        });
        return value;
    }

    public static Task WaitForText(string text) => WaitFor(() => Host.Render().Contains(text));

    public static async Task WaitFor(Func<bool> condition)
    {
        for (var tries = 0; tries < 150; tries++)
        {
            if (await Run(condition)) return;
            await Task.Delay(100);
        }
        var output = Output.ToString();
        throw new TimeoutException("Not reached. The console ended with:\n" + output[Math.Max(0, output.Length - 3000)..]);
    }
}
