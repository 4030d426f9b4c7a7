// Stand-in for the Windows platform, which these machines lack (MAUI has no Linux platform). It does
// the platform's part and no more: one main thread, the app's file system and launcher, plain
// handlers for the application, the window, the Shell and each page that comes into view, dialogs
// asked on the console, and WebViews shown in Chromium (ChromiumWebViewHandler). The page in view is
// printed as text; Execute takes the commands that click, type, tick and quit.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Stubs.Host;

public class PlatformHost : SynchronizationContext, IDispatcher, IDispatcherProvider, IFileSystem, ILauncher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _mainThread;
    private readonly TextWriter _output;
    private readonly string _appDataDirectory;
    private TaskCompletionSource _closed = new();
    private TaskCompletionSource<string>? _question;
    private IMauiContext? _context;
    private string _shown = "";
    private Page? _pageShown;

    /// <param name="appDataDirectory">FileSystem.AppDataDirectory of the app.</param>
    public PlatformHost(TextWriter output, string appDataDirectory)
    {
        _output = output;
        _appDataDirectory = Directory.CreateDirectory(appDataDirectory).FullName;
        _mainThread = new Thread(RunQueue) { IsBackground = true, Name = "Main" };
        _mainThread.Start();

        DispatcherProvider.SetCurrent(this);
        SetDefault(typeof(FileSystem), "SetCurrent", this);
        SetDefault(typeof(Launcher), "SetDefault", this);

        // Keeps the text in view up to date, and gives each page that comes into view its handlers.
        new Thread(() => { while (true) { Thread.Sleep(250); Dispatch(RenderIfChanged); } }) { IsBackground = true }.Start();
    }

    public Window? Window { get; private set; }
    public Task Closed => _closed.Task;
    public List<string> OpenedUris { get; } = new();

    /// <summary>Answers for the next dialogs; when none is left, a dialog takes the next line given to Execute.</summary>
    public ConcurrentQueue<string> Answers { get; } = new();

    private static void SetDefault(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    // ---- Main thread ----

    private void RunQueue()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _output.WriteLine($"! {ex}");
            }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public bool IsDispatchRequired => Thread.CurrentThread != _mainThread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No dispatcher timers on this host");

    public IDispatcher? GetForCurrentThread() => this;

    /// <summary>Runs work on the main thread, as the platform runs the app's code.</summary>
    public Task RunAsync(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Dispatch(async () =>
        {
            try
            {
                await work();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    // ---- Application, window and pages ----

    /// <summary>Creates the app's window as the platform does at launch. Call on the main thread.</summary>
    public Window Start(MauiApp mauiApp)
    {
        _closed = new TaskCompletionSource();
        _context = new MauiContext(new HostServices(mauiApp.Services, this));
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        // Application.Quit sends "Terminate" to the application's handler.
        application.Handler = WithContext(new PlainHandler<IApplication>(new CommandMapper<IApplication, PlainHandler<IApplication>>
        {
            ["Terminate"] = (_, _, _) => Close()
        }));

        Window = (Window)application.CreateWindow(null);
        Window.Handler = WithContext(new PlainHandler<IWindow>());
        Window.Page!.Handler = WithContext(new PlainViewHandler());
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        return Window;
    }

    /// <summary>Shows a page on top of the Shell's current page, as a push from the app would.</summary>
    public Task ShowAsync(Page page) => Window!.Page!.Navigation.PushAsync(page);

    /// <summary>Ends the window the way closing it does, so its Destroying runs.</summary>
    public void Close()
    {
        if (Window is IWindow window && !_closed.Task.IsCompleted)
        {
            window.Deactivated();
            window.Stopped();
            window.Destroying();
            _output.WriteLine("[window] closed");
        }
        _closed.TrySetResult();
    }

    /// <summary>The top modal, else the Shell's current page.</summary>
    public Page? PageInView
    {
        get
        {
            var modal = Window?.Page?.Navigation.ModalStack.LastOrDefault();
            if (modal != null || Window?.Page is not Shell shell) return modal ?? Window?.Page;
            if (shell.CurrentPage == null && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
            return shell.CurrentPage;
        }
    }

    private T WithContext<T>(T handler) where T : IElementHandler
    {
        handler.SetMauiContext(_context!);
        return handler;
    }

    // ---- The page in view, as text ----

    public string Render()
    {
        var page = PageInView;
        if (page == null) return "";
        if (page.Handler == null) page.Handler = WithContext(new PlainViewHandler());

        var text = new StringBuilder($"==== {page.Title} ({page.GetType().Name}) ====\n");
        int entries = 0, checkBoxes = 0;
        foreach (var element in Visible(page))
        {
            switch (element)
            {
                case Label { Text.Length: > 0 } label:
                    text.AppendLine($"  {label.Text}");
                    break;
                case Entry entry:
                    text.AppendLine($"  entry {++entries} [{entry.Placeholder}]: {entry.Text}");
                    break;
                case CheckBox checkBox:
                    text.AppendLine($"  checkbox {++checkBoxes} [{(checkBox.IsChecked ? "x" : " ")}]");
                    break;
                case Button button:
                    text.AppendLine($"  ({button.Text}){(button.IsEnabled ? "" : " disabled")}");
                    break;
                case WebView webView:
                    if (webView.Handler == null) webView.Handler = WithContext(new ChromiumWebViewHandler());
                    text.AppendLine("  [web view, shown in Chromium]");
                    break;
            }
        }
        return text.ToString();
    }

    private void RenderIfChanged()
    {
        // A page that leaves the view unloads its web views, as on the platform.
        var page = PageInView;
        if (_pageShown != null && _pageShown != page)
        {
            foreach (var webView in Visible(_pageShown).OfType<WebView>()) webView.Handler = null;
        }
        _pageShown = page;

        var text = Render();
        if (text == _shown) return;
        _shown = text;
        _output.WriteLine(text);
    }

    private static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var descendant in Visible(child))
                yield return descendant;
    }

    // ---- Commands and dialogs ----

    /// <summary>
    /// One line of input: the answer to an open dialog, or "click TEXT", "type N TEXT", "tick N",
    /// "quit"; an empty line prints the page again. Returns false after quit.
    /// </summary>
    public bool Execute(string line)
    {
        var question = Interlocked.Exchange(ref _question, null);
        if (question != null)
        {
            question.SetResult(line.Trim());
            return true;
        }

        var parts = line.Trim().Split(' ', 3);
        Dispatch(() =>
        {
            var elements = Visible(PageInView!).ToList();
            switch (parts[0])
            {
                case "click":
                    var button = elements.OfType<Button>().FirstOrDefault(b => b.Text == line.Trim()[6..]);
                    if (button == null) _output.WriteLine("No such button");
                    else ((IButtonController)button).SendClicked();
                    break;
                case "type":
                    elements.OfType<Entry>().ElementAt(int.Parse(parts[1]) - 1).Text = parts.Length > 2 ? parts[2] : "";
                    break;
                case "tick":
                    var checkBox = elements.OfType<CheckBox>().ElementAt(int.Parse(parts[1]) - 1);
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                case "quit":
                    Close();
                    break;
                default:
                    _shown = "";
                    break;
            }
        });
        return parts[0] != "quit";
    }

    private async Task<string> AskAsync(string title, string? message, params string?[] choices)
    {
        var question = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var answered = Answers.TryDequeue(out var answer);
        if (!answered) _question = question;
        _output.WriteLine($"[dialog] {title}\n  {message}\n  answer one of: {string.Join(" | ", choices.Where(c => c != null))}");
        if (!answered) return await question.Task;
        _output.WriteLine($"  > {answer}");
        return answer!;
    }

    private async Task<bool> AlertAsync(Page page, AlertArguments alert) =>
        await AskAsync(alert.Title, alert.Message, alert.Accept, alert.Cancel) == alert.Accept && alert.Accept != null;

    private Task<string> ActionSheetAsync(Page page, ActionSheetArguments sheet) =>
        AskAsync(sheet.Title, null, [.. sheet.Buttons, sheet.Destruction, sheet.Cancel]);

    // ---- IFileSystem and ILauncher ----

    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(_appDataDirectory, "cache")).FullName;
    public string AppDataDirectory => _appDataDirectory;

    /// <summary>App package files are those beside the app's build output.</summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> CanOpenAsync(string uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(string uri) => OpenAsync(new Uri(uri));
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task<bool> TryOpenAsync(string uri) => OpenAsync(uri);
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File!.FullPath));

    public Task<bool> OpenAsync(Uri uri)
    {
        OpenedUris.Add(uri.ToString());
        _output.WriteLine($"[browser] opened {uri}");
        return Task.FromResult(true);
    }

    /// <summary>A handler whose platform view is a plain object, for what has no look here.</summary>
    private class PlainHandler<TElement>(CommandMapper? commands = null)
        : ElementHandler<TElement, object>(new PropertyMapper<TElement>(), commands) where TElement : class, IElement
    {
        protected override object CreatePlatformElement() => new();
    }

    private class PlainViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, and the two dialogs MAUI looks up by key in the window's.</summary>
    private class HostServices(IServiceProvider services, PlatformHost host) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)host.AlertAsync,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)host.ActionSheetAsync,
            _ => ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");
    }
}
