/*
 * Shows the signed-in courier's pending deliveries and records their delivery. On every appearance
 * it starts the Android tracking service and reloads the list quietly; the refresh button reloads
 * it with a spinner and error alerts. Delivering an order puts it in the offline queue, tries to
 * sync that queue at once, and reports success by checking whether the entry is still queued.
 * Logging out stops the service, removes the login preferences App reads at start, and swaps the
 * main page for role selection.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using Android.Content;
using RallaVik.Platforms.Android;
using RallaVik.Utilities;

namespace RallaVik;

public partial class MensajeroPage : ContentPage
{
    /// <summary>
    /// Root of the order and sync requests; App passes the one saved in preferences, which defaults
    /// to an empty string.
    /// </summary>
    private readonly string _serverBaseUrl;
    /// <summary>
    /// Sent as the vend_code query value when listing orders.
    /// </summary>
    private readonly int _vendCode;

    /// <summary>
    /// Bound once in the constructor; each load clears and refills this same collection instead of
    /// replacing it.
    /// </summary>
    public ObservableCollection<DomicilioMensajeroModel> Pedidos { get; set; } = new ObservableCollection<DomicilioMensajeroModel>();

    public MensajeroPage(string serverBaseUrl, int vendCode, string vendName)
    {
        InitializeComponent();
        _serverBaseUrl = serverBaseUrl;
        _vendCode = vendCode;
        LabelMensajero.Text = $"🏍️ {vendName}";
        CollectionPedidos.ItemsSource = Pedidos;
    }

    /// <summary>
    /// Runs on each appearance, including returns from other pages, so the permission requests and
    /// service start repeat; the order load waits until they finish.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await IniciarRastreoAsync();
        await CargarPedidosAsync(silent: true);
    }

    /// <summary>
    /// Asks for the location and notification permissions, then starts the foreground service that
    /// reports GPS, polls new orders and syncs the offline queue.
    /// </summary>
    private async Task IniciarRastreoAsync()
    {
        // A failure to ask is only logged, and the returned status is not checked, so the service
        // start below runs even when location is denied.
        try
        {
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al solicitar permiso de ubicación: {ex.Message}");
        }

        NotificationHelper.RequestNotificationPermission();

        try
        {
            var context = global::Android.App.Application.Context;
            // Uses the application context rather than the page's activity; any failure to start
            // is only logged.
            context.StartForegroundService(new Intent(context, typeof(GpsTrackingService)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al iniciar el rastreo GPS: {ex.Message}");
        }
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await CargarPedidosAsync(silent: false);
    }

    private async Task CargarPedidosAsync(bool silent)
    {
        // Silent loads skip the spinner and any error alert, so background reloads don't interrupt
        // the courier.
        if (!silent)
        {
            SpinnerLoading.IsVisible = true;
            SpinnerLoading.IsRunning = true;
        }

        try
        {
            // A new client for each load with a 10-second timeout; a timeout surfaces as an
            // exception in the catch below.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            var pedidos = await client.GetFromJsonAsync<List<DomicilioMensajeroModel>>($"{_serverBaseUrl}/api/mensajerosapi/pedidos?vend_code={_vendCode}");

            // Cleared only after a successful fetch, so a failed load keeps the previous orders on
            // screen.
            Pedidos.Clear();
            // A JSON null body gives an empty list rather than an error.
            foreach (var p in pedidos ?? new List<DomicilioMensajeroModel>())
            {
                Pedidos.Add(p);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                await DisplayAlert("❌ Error de Carga", $"No se pudieron cargar tus domicilios:\n{ex.Message}", "OK");
            }
        }
        finally
        {
            // Reset on silent loads too, which also ends the RefreshView's refreshing state
            // whichever path started the load.
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
            RefreshViewPedidos.IsRefreshing = false;
        }
    }

    private async void OnVerUbicacionClicked(object sender, EventArgs e)
    {
        // The tapped button carries its order as CommandParameter; anything else ends the handler
        // without a message.
        var pedido = (sender as Button)?.CommandParameter as DomicilioMensajeroModel;
        if (pedido == null) return;

        try
        {
            // Failures to open the link land in the alert below instead of escaping this async
            // void handler.
            await Launcher.OpenAsync(pedido.UrlLocation);
        }
        catch (Exception ex)
        {
            await DisplayAlert("❌ Error al Abrir Ubicación", "No se pudo abrir la ubicación del cliente:\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// The delivery goes through the offline queue: it is sent at once when there is a connection,
    /// and otherwise kept for the tracking service to send later.
    /// </summary>
    private async void OnEntregarClicked(object sender, EventArgs e)
    {
        var pedido = (sender as Button)?.CommandParameter as DomicilioMensajeroModel;
        if (pedido == null) return;

        // Prefilled with the total in two decimals, e.g. 25 gives "25.00"; a null result means the
        // courier cancelled.
        string? montoStr = await DisplayPromptAsync("Entregar Domicilio", $"Monto recibido de {pedido.ClienteNombre}:", "Entregar", "Cancelar", initialValue: pedido.MontoTotal.ToString("F2"), keyboard: Keyboard.Numeric);
        if (montoStr == null) return;

        // Parsed with the current culture, matching the F2 prefill; blank or non-numeric input
        // stops here before anything is queued.
        if (!decimal.TryParse(montoStr.Trim(), out decimal monto))
        {
            await DisplayAlert("Monto Inválido", "El monto recibido no es un número válido.", "OK");
            return;
        }

        // Choosing "Omitir" returns null, which is queued as an empty string.
        string? observaciones = await DisplayPromptAsync("Observaciones", "Observaciones de la entrega (opcional):", "OK", "Omitir");

        OfflineQueueHelper.Enqueue(pedido.Id, pedido.Tipo, observaciones?.Trim() ?? "", monto);
        await OfflineQueueHelper.SincronizarColaAsync(_serverBaseUrl);

        // Success is read from the queue: if an entry with this Id and Tipo remains after the
        // sync, the send did not go through.
        if (OfflineQueueHelper.GetQueue().Exists(q => q.Id == pedido.Id && q.Tipo == pedido.Tipo))
        {
            await DisplayAlert("📡 Entrega Guardada", "No se pudo enviar ahora; la entrega se enviará automáticamente al recuperar la conexión.", "OK");
        }
        else
        {
            await DisplayAlert("✅ Entregado", "La entrega fue registrada con éxito.", "OK");
        }

        // Reloads after either outcome, without a second alert if the load fails.
        await CargarPedidosAsync(silent: true);
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        bool confirm = await DisplayAlert("Cerrar Sesión", "¿Seguro que deseas cerrar sesión? El rastreo GPS se detendrá.", "Sí", "No");
        if (!confirm) return;

        var context = global::Android.App.Application.Context;
        // Stops the service through the same application context that started it.
        context.StopService(new Intent(context, typeof(GpsTrackingService)));

        // The pharmacy, base URL and user name stay, so the next sign-in is prefilled.
        Preferences.Default.Remove("MensajeroLoggedIn");
        // With both keys gone, App's start check falls through to the administrator flag and then
        // to role selection.
        Preferences.Default.Remove("MensajeroVendCode");

        if (Application.Current != null)
        {
            // Replacing the main page drops this page's navigation stack, so Back cannot return to
            // it.
            Application.Current.MainPage = new RoleSelectionPage();
        }
    }
}
