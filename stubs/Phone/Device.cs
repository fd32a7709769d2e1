// Stand-in for the device's services that MAUI Essentials reaches on a phone (preferences, files,
// network, GPS, browser, dialer) and for MAUI's platform part (dispatcher, handlers, dialogs).
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;

namespace RallaVik.Phone;

/// <summary>The phone's main thread: runs posted work in order; Idle when nothing is queued or running.</summary>
sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int pending;

    public UiThread()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex) { Console.WriteLine($"💥 {ex}"); }
                finally { Interlocked.Decrement(ref pending); }
            }
        }) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool Idle => Volatile.Read(ref pending) == 0;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public bool Dispatch(Action action)
    {
        Interlocked.Increment(ref pending);
        queue.Add(action);
        return true;
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    public T Invoke<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>();
        Dispatch(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    /// <summary>
    /// Timers are not available in this stub: this throws, where MAUI's dispatchers return a
    /// working timer.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher? GetForCurrentThread() => this;
}

/// <summary>Counts the HTTP requests in flight, from the runtime's own HTTP events.</summary>
sealed class HttpActivity : EventListener
{
    int inFlight;

    public bool Idle => Volatile.Read(ref inFlight) == 0;

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        if (e.EventName == "RequestStart") Interlocked.Increment(ref inFlight);
        else if (e.EventName == "RequestStop") Interlocked.Decrement(ref inFlight);
    }
}

/// <summary>
/// The device's network: every request of the app goes direct while online, and through a dead
/// address while offline, so that it fails as without a network.
/// </summary>
sealed class Network : IWebProxy, IConnectivity
{
    bool offline;

    public bool Offline
    {
        get => offline;
        set
        {
            offline = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }

    public ICredentials? Credentials { get; set; }
    public Uri? GetProxy(Uri destination) => offline ? new Uri("http://127.0.0.1:9") : null;
    public bool IsBypassed(Uri host) => !offline;

    public IEnumerable<ConnectionProfile> ConnectionProfiles => offline ? Array.Empty<ConnectionProfile>() : new[] { ConnectionProfile.WiFi };
    public NetworkAccess NetworkAccess => offline ? NetworkAccess.None : NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

/// <summary>Preferences kept in a JSON file in the phone's data folder.</summary>
sealed class PreferencesFile(string path) : IPreferences
{
    readonly Dictionary<string, JsonElement> values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!
        : new();

    /// <summary>
    /// Every sharedName is ignored here, so all stores share one file, unlike Essentials, which
    /// keeps a separate store for each shared name.
    /// </summary>
    public bool ContainsKey(string key, string? sharedName = null) { lock (values) return values.ContainsKey(key); }

    public void Remove(string key, string? sharedName = null) => Change(() => values.Remove(key));

    public void Clear(string? sharedName = null) => Change(values.Clear);

    public void Set<T>(string key, T value, string? sharedName = null) => Change(() => values[key] = JsonSerializer.SerializeToElement(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (values) return values.TryGetValue(key, out var value) ? value.Deserialize<T>()! : defaultValue;
    }

    void Change(Action change)
    {
        lock (values)
        {
            change();
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}

sealed class AppFiles(string dataDirectory) : IFileSystem
{
    public string AppDataDirectory => dataDirectory;
    public string CacheDirectory => Path.Combine(dataDirectory, "cache");
    /// <summary>
    /// The app package holds no files in this stub: every name reads as missing, and opening one
    /// throws.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

/// <summary>The GPS: the last fix given with `gps`, none before.</summary>
sealed class Gps : IGeolocation
{
    public Location? Fix { get; set; }

    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Fix);
    /// <summary>
    /// Returns the last fix set on the phone and ignores the request and the token, where
    /// Essentials asks the device for a current location.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Fix);
    public bool IsListeningForeground => false;
    public bool IsEnabled => true;
    /// <summary>
    /// These events are never raised in this stub, and foreground listening never starts.
    /// </summary>
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
    public void StopListeningForeground() { }
}

/// <summary>The browser and the dialer: what they are asked to open is shown on the phone's output.</summary>
sealed class Apps(Action<string> show) : ILauncher, IPhoneDialer
{
    /// <summary>
    /// Every URI reads as openable here, whatever apps the device has.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { show($"🌐 Navegador: {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    public bool IsSupported => true;
    public void Open(string number) => show($"📞 Marcador: {number}");
}

/// <summary>A view's platform half: it gives the view the phone's MauiContext and draws nothing.</summary>
sealed class Handler(IMauiContext context) : IViewHandler
{
    IElement? view;

    public IMauiContext? MauiContext { get; private set; } = context;
    public object? PlatformView => null;
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    IElement? IElementHandler.VirtualView => view;
    IView? IViewHandler.VirtualView => view as IView;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement element) => view = element;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => view = null;
    /// <summary>
    /// Every view measures as zero and arranging places nothing, where a MAUI handler measures and
    /// lays out its platform view.
    /// </summary>
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services, with the three dialogs answered by the phone.</summary>
sealed class Services(IServiceProvider app, Dialogs dialogs) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(dialogs.Alert),
        "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>(dialogs.ActionSheet),
        "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>(dialogs.Prompt),
        _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} '{serviceKey}'.");
}

/// <summary>The dialog on screen, if any, and how each answer closes it.</summary>
sealed class Dialogs
{
    public string? Shown { get; private set; }
    Func<string, string?, Action?>? answer;

    public Task<bool> Alert(Page page, AlertArguments args)
    {
        var result = new TaskCompletionSource<bool>();
        Open($"💬 {args.Title}: {args.Message} {Buttons(args.Accept, args.Cancel)}", (command, text) => command switch
        {
            "yes" when args.Accept != null => () => result.SetResult(true),
            "no" or "ok" => () => result.SetResult(false),
            _ => null
        });
        return result.Task;
    }

    public Task<string> ActionSheet(Page page, ActionSheetArguments args)
    {
        var result = new TaskCompletionSource<string>();
        var options = args.Buttons.Append(args.Destruction).Append(args.Cancel).Where(b => b != null).ToList();
        Open($"📋 {args.Title}: {Buttons(options.ToArray())}", (command, text) =>
            command == "choose" && options.Contains(text) ? () => result.SetResult(text!) : null);
        return result.Task;
    }

    public Task<string> Prompt(Page page, PromptArguments args)
    {
        var result = new TaskCompletionSource<string>();
        Open($"✏️ {args.Title}: {args.Message} «{args.InitialValue}» {Buttons(args.Accept, args.Cancel)}", (command, text) => command switch
        {
            "answer" => () => result.SetResult(text ?? ""),
            "cancel" => () => result.SetResult(null!),
            _ => null
        });
        return result.Task;
    }

    /// <summary>
    /// Closes the dialog with this answer and returns what hands the answer to the app; null when
    /// the dialog takes no such answer.
    /// </summary>
    public Action? Answer(string command, string? text)
    {
        var reply = answer?.Invoke(command, text);
        if (reply != null)
        {
            Shown = null;
            answer = null;
        }
        return reply;
    }

    void Open(string text, Func<string, string?, Action?> close)
    {
        Shown = text;
        answer = close;
    }

    static string Buttons(params string?[] buttons) => string.Join(" ", buttons.Where(b => b != null).Select(b => $"[{b}]"));
}
