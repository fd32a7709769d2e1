// The phone: starts the app on the Android stand-in, shows its pages as text and passes them the
// typed commands of DESIGN.md "Running it". It does the host's part only; the pages are the app's.
using System.Globalization;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Application = Microsoft.Maui.Controls.Application;

namespace RallaVik.Phone;

public sealed class Phone : IDisposable
{
    static readonly UiThread Ui = new();
    static readonly HttpActivity Http = new();
    static readonly Network Net = new();

    static Phone()
    {
        DispatcherProvider.SetCurrent(Ui);
        HttpClient.DefaultProxy = Net;
    }

    readonly Gps gps = new();
    readonly Dialogs dialogs = new();
    readonly StringBuilder output = new();
    readonly Android.App.Application app;
    readonly List<Element> numbered = new();
    readonly Dictionary<object, View> itemViews = new();
    Page? shown;
    IMauiContext? context;

    /// <summary>Starts the app as a launcher tap does, or, with boot, as a device that has just started.</summary>
    public Phone(string dataDirectory, bool boot = false)
    {
        Directory.CreateDirectory(dataDirectory);
        Net.Offline = false;
        var apps = new Apps(Show);
        SetDefault(typeof(Preferences), "SetDefault", new PreferencesFile(Path.Combine(dataDirectory, "preferences.json")));
        SetDefault(typeof(FileSystem), "SetCurrent", new AppFiles(dataDirectory));
        SetDefault(typeof(Connectivity), "SetCurrent", Net);
        SetDefault(typeof(Geolocation), "SetDefault", gps);
        SetDefault(typeof(Launcher), "SetDefault", apps);
        SetDefault(typeof(PhoneDialer), "SetDefault", apps);
        Android.DeviceOutput.Show = Show;

        var appType = typeof(MauiProgram).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
        app = Ui.Invoke(() =>
        {
            var created = (Android.App.Application)Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
            created.OnCreate();
            if (boot)
            {
                var bootCompleted = new Intent(Intent.ActionBootCompleted);
                // The broadcast goes to every receiver whose filter names the action, with no
                // check for the RECEIVE_BOOT_COMPLETED permission that Android requires before it
                // delivers it.
                foreach (var receiver in AppTypes<BroadcastReceiver>().Where(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(bootCompleted.Action))))
                    ((BroadcastReceiver)Activator.CreateInstance(receiver)!).OnReceive(created, bootCompleted);
            }
            else
            {
                created.StartActivity(created.PackageManager.GetLaunchIntentForPackage(created.PackageName)!);
            }
            return created;
        });
    }

    static void SetDefault(Type essentials, string method, object implementation) =>
        essentials.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new[] { implementation });

    static IEnumerable<Type> AppTypes<T>() => typeof(MauiProgram).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(T)) && !t.IsAbstract);

    void Show(string line)
    {
        lock (output) output.AppendLine(line);
    }

    /// <summary>Runs one command and returns what the phone then shows: the device's output, the page, the dialog.</summary>
    public string Run(string command)
    {
        var parts = command.Trim().Split(' ', 3);
        string verb = parts[0], arg = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : "";
        string all = command.Trim().Substring(verb.Length).Trim();
        Settle();
        Ui.Invoke(Page);
        try
        {
            if (dialogs.Shown != null && verb is "type" or "click" or "pick" or "refresh" or "tab" or "back")
                throw new InvalidOperationException("Hay un diálogo abierto: respóndelo primero");
            switch (verb)
            {
                case "type": Ui.Invoke(() => Find<InputView>(arg).Text = rest); break;
                case "click": Ui.Invoke(() => ((IButtonController)Find<Button>(all)).SendClicked()); break;
                case "pick":
                    Ui.Invoke(() =>
                    {
                        var picker = Find<Picker>(arg);
                        int index = picker.Items.IndexOf(rest);
                        return index < 0 ? throw new ArgumentException($"'{rest}' no está en la lista") : picker.SelectedIndex = index;
                    });
                    break;
                case "refresh": Ui.Invoke(() => Descendants(shown!).OfType<RefreshView>().First().IsRefreshing = true); break;
                case "tab": Ui.Invoke(() => SelectTab(all)); break;
                case "back": Ui.Invoke(() => Window().Page!.SendBackButtonPressed()); break;
                case "ok" or "yes" or "no" or "cancel" or "answer" or "choose":
                    // The app gets the answer as a step of the main thread, which Settle then waits for.
                    var reply = Ui.Invoke(() => dialogs.Answer(verb, all));
                    if (reply == null) Show($"⚠️ El diálogo no acepta '{command}'");
                    else Ui.Dispatch(reply);
                    break;
                case "gps": gps.Fix = new Location(double.Parse(arg, CultureInfo.InvariantCulture), double.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "offline" or "online": Net.Offline = verb == "offline"; break;
                case "share":
                    Ui.Invoke(() =>
                    {
                        app.StartActivity(new Intent(Intent.ActionSend) { Type = "text/plain" }.PutExtra(Intent.ExtraText, all));
                        // The user comes back from the app that shared: the page on screen appears again.
                        shown?.SendDisappearing();
                        shown?.SendAppearing();
                    });
                    break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "screen" or "": break;
                default: Show($"⚠️ Orden desconocida: {verb}"); break;
            }
        }
        catch (Exception ex)
        {
            Show($"⚠️ {ex.GetBaseException().Message}");
        }
        Settle();
        return Screen();
    }

    /// <summary>
    /// Waits until the app has settled: nothing queued on the main thread, no HTTP request in
    /// flight and no spinner running on the page unless a dialog waits, for a while. A page that
    /// comes on screen gets its handler and appears.
    /// </summary>
    void Settle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        var quietSince = DateTime.UtcNow;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
            if (!Ui.Idle || !Http.Idle) quietSince = DateTime.UtcNow;
            else if (Ui.Invoke(() => ShowCurrentPage() || dialogs.Shown == null && shown != null && Descendants(shown).OfType<ActivityIndicator>().Any(a => a.IsRunning)))
                quietSince = DateTime.UtcNow;
            else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(400)) return;
        }
    }

    Window Window() => Application.Current!.Windows[0];

    bool ShowCurrentPage()
    {
        if (Application.Current?.Windows.Count is null or 0) return false;
        var window = Window();
        context ??= new MauiContext(new Services(IPlatformApplication.Current!.Services, dialogs));
        window.Handler ??= new Handler(context);
        if (window.Page is { Handler: null } root) root.Handler = new Handler(context);

        var page = window.Page switch
        {
            Shell shell => ShellPage(shell),
            NavigationPage navigation => navigation.CurrentPage,
            var other => other
        };
        if (page == shown) return false;
        shown?.SendDisappearing();
        shown = page;
        itemViews.Clear();
        if (page != null)
        {
            page.Handler ??= new Handler(context);
            page.SendAppearing();
        }
        return true;
    }

    static Page? ShellPage(Shell shell)
    {
        (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
        return shell.CurrentPage;
    }

    void SelectTab(string title)
    {
        var shell = Window().Page as Shell ?? throw new ArgumentException("No hay pestañas");
        foreach (var item in shell.Items)
            foreach (var section in item.Items.Where(s => s.Title == title))
            {
                shell.CurrentItem = item;
                item.CurrentItem = section;
                return;
            }
        throw new ArgumentException($"No hay pestaña '{title}'");
    }

    T Find<T>(string name) where T : Element
    {
        var found = int.TryParse(name, out int n) && n >= 1 && n <= numbered.Count ? numbered[n - 1]
            : shown?.FindByName(name) as Element
              ?? numbered.OfType<Button>().FirstOrDefault(b => b.Text == name)
              ?? numbered.OfType<Button>().FirstOrDefault(b => b.Text?.Contains(name) == true);
        return found as T ?? throw new ArgumentException($"No hay {typeof(T).Name} '{name}'");
    }

    string Screen()
    {
        var text = new StringBuilder();
        lock (output)
        {
            text.Append(output);
            output.Clear();
        }
        return text.Append(Ui.Invoke(Page)).ToString();
    }

    /// <summary>The page on screen and its open dialog; it numbers the elements that commands name.</summary>
    string Page()
    {
        numbered.Clear();
        var text = new StringBuilder();
        var lines = new List<string>();
        if (shown != null)
        {
            text.AppendLine($"══ {shown.Title} ══");
            if (Window().Page is Shell shell)
                text.AppendLine("Pestañas: " + string.Join(" | ", shell.Items.SelectMany(i => i.Items).Select(s => s == shell.CurrentItem?.CurrentItem ? $"<{s.Title}>" : s.Title)));
            Draw(shown, "", lines);
        }
        foreach (var line in lines) text.AppendLine(line);
        if (dialogs.Shown != null) text.AppendLine(dialogs.Shown);
        return text.ToString();
    }

    void Draw(Element element, string indent, List<string> lines)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                if (!string.IsNullOrEmpty(label.Text)) lines.Add(indent + label.Text);
                return;
            case Entry or Editor:
                var input = (InputView)element;
                string value = input is Entry { IsPassword: true } ? new string('•', input.Text?.Length ?? 0) : input.Text ?? "";
                lines.Add($"{indent}[{Number(element)}] {Titled(input.Placeholder, value)}");
                return;
            case Button button:
                lines.Add($"{indent}[{Number(element)}] ({button.Text})");
                return;
            case Picker picker:
                lines.Add($"{indent}[{Number(element)}] {Titled(picker.Title, picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}");
                return;
            case ActivityIndicator spinner:
                if (spinner.IsRunning) lines.Add(indent + "⏳ …");
                return;
            case WebView web:
                lines.Add($"{indent}🌐 {(web.Source as UrlWebViewSource)?.Url}");
                return;
            case ItemsView items:
                var list = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                if (list.Count == 0 && items.EmptyView is View empty) Draw(empty, indent, lines);
                foreach (var item in list)
                {
                    if (!itemViews.TryGetValue(item, out var view))
                    {
                        var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                        itemViews[item] = view = (View)template.CreateContent();
                        view.BindingContext = item;
                    }
                    lines.Add(indent + "┌");
                    Draw(view, indent + "│ ", lines);
                }
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Draw(child, indent, lines);
    }

    int Number(Element element)
    {
        numbered.Add(element);
        return numbered.Count;
    }

    static string Titled(string? title, string value) => string.IsNullOrEmpty(title) ? value : $"{title}: {value}";

    static IEnumerable<Element> Descendants(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>Powers the phone off: the app's services stop.</summary>
    public void Dispose()
    {
        Ui.Invoke(() =>
        {
            foreach (var service in AppTypes<Service>()) app.StopService(new Intent(app, service));
        });
        Settle();
    }
}
