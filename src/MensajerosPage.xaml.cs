/*
 * Shows couriers gathered from one or more servers and lets the user open a courier's last
 * position in a web map or call their phone. On appearing and on refresh, CargarMensajerosAsync
 * reads semicolon-separated server URLs and tags from preferences. It queries every server in
 * parallel through one shared HttpClient and refills the bound collection with the combined
 * results. A server that fails adds nothing instead of stopping the whole load.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Storage;

namespace RallaVik;

public partial class MensajerosPage : ContentPage
{
    /// <summary>
    /// The constructor binds the CollectionView to this instance, so loads clear and refill it in
    /// place rather than replacing it.
    /// </summary>
    public ObservableCollection<MensajeroTrackingModel> Mensajeros { get; set; } = new ObservableCollection<MensajeroTrackingModel>();

    public MensajerosPage()
    {
        InitializeComponent();
        CollectionMensajeros.ItemsSource = Mensajeros;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // This load is silent, so it shows no spinner and no error alert when the page merely
        // opens.
        await CargarMensajerosAsync(true);
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await CargarMensajerosAsync();
    }

    /// <summary>
    /// Silent mode hides the spinner and skips the error alert; the finally block resets the
    /// spinner and the pull-to-refresh state in both modes.
    /// </summary>
    private async Task CargarMensajerosAsync(bool silent = false)
    {
        if (!silent)
        {
            SpinnerLoading.IsVisible = true;
            SpinnerLoading.IsRunning = true;
        }

        try
        {
            string savedUrls = Preferences.Default.Get("AdminBaseUrls", "https://gardalio.tech");
            string savedTags = Preferences.Default.Get("AdminBranchTags", "gardalio");
            
            // RemoveEmptyEntries drops blanks, so "a;;b;" gives two URLs. An empty setting gives
            // none, and the list simply ends up cleared.
            string[] urls = savedUrls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] tags = savedTags.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            using (HttpClient client = new HttpClient())
            {
                // This 10-second limit applies to each request sent through the shared client.
                client.Timeout = TimeSpan.FromSeconds(10);
                
                var tasks = new System.Collections.Generic.List<Task<System.Collections.Generic.List<MensajeroTrackingModel>>>();
                
                // Each URL is paired with the tag at the same index; when there are fewer tags
                // than URLs, the extra servers get "Sucursal". Example: two URLs and one tag give
                // "gardalio" and "Sucursal".
                for (int i = 0; i < urls.Length; i++)
                {
                    string currentBaseUrl = urls[i];
                    string currentTag = i < tags.Length ? tags[i] : "Sucursal";
                    string url = $"{currentBaseUrl}/api/mapa/mensajeros";
                    tasks.Add(ObtenerMensajerosDeServidorAsync(client, url, currentBaseUrl, currentTag));
                }

                // Per-server failures are caught inside ObtenerMensajerosDeServidorAsync and come
                // back as null, so they don't make WhenAll throw; results keep the URL order.
                var results = await Task.WhenAll(tasks);
                
                // Clearing waits until every request has finished, so the old list stays on screen
                // during the load and survives an exception thrown earlier.
                Mensajeros.Clear();
                foreach (var list in results)
                {
                    if (list != null)
                    {
                        foreach (var m in list)
                        {
                            Mensajeros.Add(m);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (!silent)
                await DisplayAlert("❌ Error de Carga", "No se pudo conectar a los servidores:\n" + ex.Message, "OK");
        }
        finally
        {
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
            RefreshViewList.IsRefreshing = false;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so one unreachable server doesn't discard the others'
    /// couriers.
    /// </summary>
    private async Task<System.Collections.Generic.List<MensajeroTrackingModel>> ObtenerMensajerosDeServidorAsync(HttpClient client, string url, string originUrl, string tag)
    {
        try
        {
            var list = await client.GetFromJsonAsync<System.Collections.Generic.List<MensajeroTrackingModel>>(url);
            if (list != null)
            {
                foreach (var m in list)
                {
                    // Each load deserializes fresh objects, so the tag suffix is added once: "Ana"
                    // with tag "gardalio" shows as "Ana (gardalio)".
                    m.OriginUrl = originUrl;
                    m.FarmaciaTag = tag;
                    // Marcamos a qué farmacia pertenece el repartidor en la tarjeta
                    m.VendName = $"{m.VendName} ({tag})";
                }
            }
            return list;
        }
        catch (Exception ex)
        {
            // The failure is only logged; the user sees the other servers' couriers without an
            // alert.
            Console.WriteLine($"⚠️ Error cargando mensajeros de {tag} ({originUrl}): {ex.Message}");
            return null;
        }
    }

    private async void OnLocalizarClicked(object sender, EventArgs e)
    {
        var btn = sender as Button;
        // The tapped card's item arrives as the button's CommandParameter; without one the tap is
        // ignored.
        var mensajero = btn?.CommandParameter as MensajeroTrackingModel;
        if (mensajero == null)
            return;

        try
        {
            // Usamos Google Maps web
            string googleMapsUrl = FormattableString.Invariant($"https://www.google.com/maps/search/?api=1&query={mensajero.LastLatitude},{mensajero.LastLongitude}");
            // Invariant formatting above keeps a dot decimal separator in the coordinates even
            // under comma-decimal locales, which the map query needs.
            await Launcher.OpenAsync(googleMapsUrl);
        }
        catch (Exception ex)
        {
            await DisplayAlert("❌ Error al Abrir Mapa", "No se pudo abrir Google Maps:\n" + ex.Message, "OK");
        }
    }

    private async void OnLlamarClicked(object sender, EventArgs e)
    {
        var btn = sender as Button;
        var mensajero = btn?.CommandParameter as MensajeroTrackingModel;
        // A whitespace-only number counts as missing.
        if (mensajero == null || string.IsNullOrWhiteSpace(mensajero.Telefono))
        {
            await DisplayAlert("Llamada no disponible", "Este repartidor no posee un número telefónico registrado.", "OK");
            return;
        }

        try
        {
            // Failures raised by the platform dialer are caught and shown in an alert.
            PhoneDialer.Default.Open(mensajero.Telefono);
        }
        catch (Exception ex)
        {
            await DisplayAlert("❌ Error al Llamar", "No se pudo abrir el marcador telefónico:\n" + ex.Message, "OK");
        }
    }
}
