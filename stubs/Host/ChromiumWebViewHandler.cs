// Stand-in for the platform's WebView (WebView2 on Windows): shows the page in Debian's Chromium,
// in a window when there is a display and headless otherwise, driven through its DevTools port.
// The page's navigations reach WebView.Navigating, a finished load WebView.Navigated, and
// EvaluateJavaScriptAsync runs in the page.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Handlers;

namespace Stubs.Host;

public class ChromiumWebViewHandler : ViewHandler<IWebView, object>, IWebViewDelegate
{
    private static readonly PropertyMapper<IWebView, ChromiumWebViewHandler> Mapper = new()
    {
        [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(handler)
    };

    private static readonly CommandMapper<IWebView, ChromiumWebViewHandler> Commands = new()
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, request) =>
            handler.Evaluate((EvaluateJavaScriptAsyncRequest)request!)
    };

    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sending = new(1);
    private readonly ClientWebSocket _socket = new();
    private Process? _chromium;
    private Task? _started;
    private int _lastId;
    private string _url = "about:blank";

    public ChromiumWebViewHandler() : base(Mapper, Commands)
    {
    }

    protected override object CreatePlatformView() => new();

    protected override void DisconnectHandler(object platformView)
    {
        _chromium?.StandardInput.Close();
        base.DisconnectHandler(platformView);
    }

    public void LoadHtml(string? html, string? baseUrl) =>
        LoadUrl("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html ?? "")));

    public async void LoadUrl(string? url)
    {
        _url = url ?? "about:blank";
        try
        {
            await CallAsync("Page.navigate", new { url = _url });
        }
        catch when (((IElementHandler)this).VirtualView == null)
        {
            // The page left the view while Chromium started, and DisconnectHandler ended it.
        }
    }

    private async void Evaluate(EvaluateJavaScriptAsyncRequest request)
    {
        var answer = await CallAsync("Runtime.evaluate", new { expression = request.Script, returnByValue = true });
        request.SetResult(answer.GetProperty("result").TryGetProperty("value", out var value) ? value.ToString() : "null");
    }

    private async Task<JsonElement> CallAsync(string method, object parameters)
    {
        await (_started ??= StartAsync());
        return await SendAsync(method, parameters);
    }

    private async Task<JsonElement> SendAsync(string method, object parameters)
    {
        var id = Interlocked.Increment(ref _lastId);
        var answer = _pending[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _sending.WaitAsync();
        try
        {
            await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters }),
                WebSocketMessageType.Text, true, default);
        }
        finally
        {
            _sending.Release();
        }
        return await answer.Task;
    }

    private async Task StartAsync()
    {
        var profile = Directory.CreateTempSubdirectory("webview-").FullName;
        // Chromium runs in its own session under a shell that ends it once its input closes: on
        // DisconnectHandler, or when this process ends in any way (the shell outlives a Ctrl-C).
        // The shell removes the profile when the last of Chromium's helpers has ended too.
        List<string> arguments = ["-c", "trap '' INT; setsid chromium \"$@\" > /dev/null 2>&1 & read -r _; kill $!; wait $!; " +
            "while kill -0 -$! 2> /dev/null; do sleep 0.1; done; rm -rf \"$0\"", profile,
            "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--test-type", "--remote-debugging-port=0", $"--user-data-dir={profile}"];
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) arguments.Add("--headless");
        _chromium = Process.Start(new ProcessStartInfo("bash", [.. arguments, "about:blank"]) { RedirectStandardInput = true });

        // Chromium writes the port it chose on the first line of this file.
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        while ((!File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2) && !_chromium!.HasExited) await Task.Delay(100);
        using var http = new HttpClient();
        var targets = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{File.ReadAllLines(portFile)[0]}/json/list");
        var page = targets.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
        await _socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), default);
        _ = Task.Run(ReceiveAsync);
        await SendAsync("Page.enable", new { });
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            var part = await _socket.ReceiveAsync(buffer, default);
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;

            var root = JsonDocument.Parse(message.ToArray()).RootElement;
            message.SetLength(0);
            if (root.TryGetProperty("id", out var id) && _pending.TryRemove(id.GetInt32(), out var answer))
            {
                if (root.TryGetProperty("error", out var error)) answer.SetException(new InvalidOperationException(error.ToString()));
                else answer.SetResult(root.GetProperty("result"));
            }
            else if (root.TryGetProperty("method", out var method))
            {
                OnEvent(method.GetString(), root.GetProperty("params"));
            }
        }
    }

    /// <summary>
    /// A navigation the page asks for (such as bridge-invoke://) is reported here, and Chromium drops
    /// it; the app sees it in WebView.Navigating.
    /// </summary>
    private void OnEvent(string? method, JsonElement parameters)
    {
        var view = VirtualView;
        var dispatcher = ((BindableObject)view).Dispatcher;
        if (method == "Page.frameRequestedNavigation")
        {
            var url = parameters.GetProperty("url").GetString()!;
            dispatcher.Dispatch(() => view.Navigating(WebNavigationEvent.NewPage, url));
        }
        else if (method == "Page.loadEventFired")
        {
            dispatcher.Dispatch(() => view.Navigated(WebNavigationEvent.NewPage, _url, WebNavigationResult.Success));
        }
    }
}
