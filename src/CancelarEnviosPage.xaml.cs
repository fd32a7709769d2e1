/*
 * Shows the active manual deliveries gathered from one or more servers and lets the user cancel
 * one. A load reads semicolon-separated base URLs and tags from preferences and queries every
 * server in parallel over one shared HttpClient. Each order is stamped with its origin and tag,
 * and the merged results replace the contents of the bound collection. A cancel posts the order's
 * id to the server the order came from, then reloads silently. A failing server is logged and
 * skipped, so the other servers still fill the list.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace RallaVik;

public partial class CancelarEnviosPage : ContentPage
{
    /// <summary>
    /// Bound once in the constructor; each load clears and refills this same instance, so the view
    /// follows the changes without ItemsSource being reassigned.
    /// </summary>
    public ObservableCollection<PedidosActivosModel> PedidosActivos { get; set; } = new ObservableCollection<PedidosActivosModel>();

    public CancelarEnviosPage()
    {
        InitializeComponent();
        CollectionPedidosActivos.ItemsSource = PedidosActivos;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Silent mode means a load on appearing shows neither the spinner nor an error alert.
        await CargarPedidosActivosAsync(silent: true);
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await CargarPedidosActivosAsync(silent: false);
    }

    /// <summary>
    /// Any failure returns null instead of throwing, so the caller's Task.WhenAll still completes
    /// when one server is down.
    /// </summary>
    private async Task<List<PedidosActivosModel>?> ObtenerPedidosDeServidorAsync(System.Net.Http.HttpClient client, string url, string originUrl, string tag)
    {
        try
        {
            var pedidos = await client.GetFromJsonAsync<List<PedidosActivosModel>>(url);
            if (pedidos != null)
            {
                foreach (var p in pedidos)
                {
                    // OnCancelarClicked builds its cancel URL from this value, so each cancel goes
                    // back to the server that returned the order.
                    p.OriginUrl = originUrl;
                    p.FarmaciaTag = tag;
                    // The tag is appended to the displayed name, so "X" from tag "norte" becomes
                    // "X (norte)", and the cancel confirmation also shows the suffixed name.
                    p.ClienteNombre = $"{p.ClienteNombre} ({tag})";
                }
            }
            return pedidos;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"⚠️ Error cargando envíos de {tag} ({originUrl}): {ex.Message}");
            return null;
        }
    }

    private async Task CargarPedidosActivosAsync(bool silent)
    {
        if (!silent)
        {
            SpinnerLoading.IsVisible = true;
            SpinnerLoading.IsRunning = true;
        }

        try
        {
            string combinedUrls = Preferences.Default.Get("AdminBaseUrls", "https://gardalio.example");
            string combinedTags = Preferences.Default.Get("AdminBranchTags", "gardalio");

            // Empty pieces are dropped, so "a;;b;" yields two URLs; tags are paired with URLs by
            // position.
            var baseUrls = combinedUrls.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var tagsList = combinedTags.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                var tasks = new List<Task<List<PedidosActivosModel>?>>();

                for (int i = 0; i < baseUrls.Length; i++)
                {
                    string origin = baseUrls[i];
                    // When there are fewer tags than URLs, the extra servers get the label
                    // "Sucursal".
                    string tag = i < tagsList.Length ? tagsList[i] : "Sucursal";
                    string url = $"{origin}/api/domiciliosapi/pedidos-manuales-activos";
                    tasks.Add(ObtenerPedidosDeServidorAsync(client, url, origin, tag));
                }

                // The old items stay on screen until every request has finished, and only then is
                // the collection cleared and refilled.
                var results = await Task.WhenAll(tasks);

                PedidosActivos.Clear();
                foreach (var list in results)
                {
                    if (list != null)
                    {
                        foreach (var p in list)
                        {
                            PedidosActivos.Add(p);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A silent load swallows errors here without any alert.
            if (!silent)
            {
                await DisplayAlert("❌ Error de Carga", $"No se pudieron cargar los pedidos activos:\n{ex.Message}", "OK");
            }
        }
        finally
        {
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
            // The pull-to-refresh indicator is reset as well, so it stops whichever control
            // started the load.
            RefreshViewCancelaciones.IsRefreshing = false;
        }
    }

    private async void OnCancelarClicked(object sender, EventArgs e)
    {
        var btn = sender as Button;
        // The tapped row's button carries its order as the CommandParameter; any other sender
        // returns without doing anything.
        var pedido = btn?.CommandParameter as PedidosActivosModel;

        if (pedido == null) return;

        bool conf = await DisplayAlert("Confirmar Cancelación", $"¿Estás seguro de que deseas cancelar el domicilio manual #{pedido.IdDomicilio} para {pedido.ClienteNombre}?", "Sí", "No");
        if (!conf) return;

        SpinnerLoading.IsVisible = true;
        SpinnerLoading.IsRunning = true;

        try
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);

                // Usa el endpoint de cancelación manual
                string cancelarUrl = $"{pedido.OriginUrl}/api/domiciliosapi/cancelar-domicilio-manual";
                var payload = new { Id = pedido.IdDomicilio };

                var response = await client.PostAsJsonAsync(cancelarUrl, payload);
                if (response.IsSuccessStatusCode)
                {
                    await DisplayAlert("✅ Cancelado", "El domicilio manual ha sido cancelado con éxito.", "OK");
                    // Recargar
                    await CargarPedidosActivosAsync(silent: true);
                }
                else
                {
                    // A non-success status shows the raw response body as the error text.
                    var err = await response.Content.ReadAsStringAsync();
                    await DisplayAlert("❌ Error", $"No se pudo cancelar el domicilio:\n{err}", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("❌ Error de Red", $"No se pudo comunicar con el servidor:\n{ex.Message}", "OK");
        }
        finally
        {
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
        }
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        // In Shell navigation, ".." goes back to the previous page.
        await Shell.Current.GoToAsync("..");
    }
}
