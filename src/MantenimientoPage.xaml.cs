/*
 * Saves a default manual amount in preferences and shows per-day delivery totals merged from one
 * or more servers. When the page appears, it fills the amount field and reloads the history
 * without a spinner or alerts. The refresh button reloads the same history with both enabled.
 * Loading queries every configured server in parallel, sums the results per date, and refills
 * HistorialVentas, which the constructor binds to the list view. The two remaining handlers
 * navigate by Shell route name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace RallaVik;

public partial class MantenimientoPage : ContentPage
{
    /// <summary>
    /// Refilled in place rather than replaced, so the bound list view picks up the Clear and Add
    /// changes.
    /// </summary>
    public ObservableCollection<ResumenVentasModel> HistorialVentas { get; set; } = new ObservableCollection<ResumenVentasModel>();

    public MantenimientoPage()
    {
        InitializeComponent();
        CollectionResumenVentas.ItemsSource = HistorialVentas;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Cargar monto actual
        double montoGuardado = Preferences.Default.Get("DefaultMontoManual", 0.0);
        // F2 shows two decimals, so a stored 12.5 displays as "12.50"; 0.0 is used when nothing
        // was saved yet.
        EntryDefaultMonto.Text = montoGuardado.ToString("F2");

        // Cargar historial de ventas
        await CargarHistorialVentasAsync(true);
    }

    private async void OnGuardarMontoClicked(object sender, EventArgs e)
    {
        // A blank field counts as 0. Text that does not parse with the current culture, or a
        // negative value, is rejected and nothing is stored.
        if (!double.TryParse(string.IsNullOrWhiteSpace(EntryDefaultMonto.Text) ? "0" : EntryDefaultMonto.Text.Trim(), out double nuevoMonto) || nuevoMonto < 0)
        {
            await DisplayAlert("⚠️ Error", "Ingresa un monto numérico válido mayor o igual a 0.", "OK");
            return;
        }

        Preferences.Default.Set("DefaultMontoManual", nuevoMonto);
        await DisplayAlert("✅ Guardado", "El monto predeterminado ha sido guardado exitosamente.", "OK");
    }

    private async void OnRefrescarVentasClicked(object sender, EventArgs e)
    {
        await CargarHistorialVentasAsync(false);
    }

    /// <summary>
    /// Any exception is logged with the tag and turned into null, so one unreachable server cannot
    /// fault Task.WhenAll.
    /// </summary>
    private async Task<List<ResumenVentasModel>?> ObtenerResumenDeServidorAsync(HttpClient client, string url, string tag)
    {
        try
        {
            return await client.GetFromJsonAsync<List<ResumenVentasModel>>(url);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"⚠️ Error cargando historial de {tag}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// When silent is true the spinner is not shown and errors raise no alert, but the finally
    /// block still hides the spinner.
    /// </summary>
    private async Task CargarHistorialVentasAsync(bool silent)
    {
        if (!silent)
        {
            SpinnerVentas.IsVisible = true;
            SpinnerVentas.IsRunning = true;
        }

        try
        {
            string serversPref = Preferences.Default.Get("AdminBaseUrls", "https://domicilios.example");
            string tagsPref = Preferences.Default.Get("AdminBranchTags", "principal");

            // Empty segments are dropped, so "a;;b" yields two servers.
            string[] servers = serversPref.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] tags = tagsPref.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            using HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            var tasks = new List<Task<List<ResumenVentasModel>?>>();

            for (int i = 0; i < servers.Length; i++)
            {
                string baseUrl = servers[i];
                // Tags pair with servers by position; with three servers and two tags, the third
                // is labelled "Sucursal".
                string tag = i < tags.Length ? tags[i] : "Sucursal";

                string endpoint = baseUrl + "/api/domiciliosapi/resumen-entregados-dias";
                
                tasks.Add(ObtenerResumenDeServidorAsync(client, endpoint, tag));
            }

            // All requests share one client and its 10-second timeout, and the results come back
            // in server order.
            var resultados = await Task.WhenAll(tasks);

            // Consolidar resultados
            var resumenPorDia = new Dictionary<string, ResumenVentasModel>();

            foreach (var res in resultados)
            {
                if (res == null) continue;
                foreach (var item in res)
                {
                    // A null date becomes an empty key, and trimming merges dates that differ only
                    // by surrounding spaces.
                    string dia = item.Fecha?.Trim() ?? "";
                    if (resumenPorDia.ContainsKey(dia))
                    {
                        // Server A reporting 3 deliveries worth 30 and server B reporting 2 worth
                        // 20 for the same day give one row with 5 and 50.
                        resumenPorDia[dia].Cantidad += item.Cantidad;
                        resumenPorDia[dia].Total += item.Total;
                    }
                    else
                    {
                        resumenPorDia[dia] = new ResumenVentasModel
                        {
                            Fecha = dia,
                            Cantidad = item.Cantidad,
                            Total = item.Total
                        };
                    }
                }
            }

            // Cleared only after every request finishes, so the old rows stay visible while
            // loading. If all servers fail, the list ends up empty.
            HistorialVentas.Clear();
            // Rows are added in dictionary enumeration order, with no sorting by date.
            foreach (var item in resumenPorDia.Values)
            {
                HistorialVentas.Add(item);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                await DisplayAlert("❌ Error de Carga", "No se pudo obtener el historial de entregas:\n" + ex.Message, "OK");
            }
        }
        finally
        {
            SpinnerVentas.IsRunning = false;
            SpinnerVentas.IsVisible = false;
        }
    }

    private async void OnGestionarMensajerosClicked(object sender, EventArgs e)
    {
        // Navegar a la página de mantenimiento de mensajeros
        await Shell.Current.GoToAsync(nameof(MensajerosMantenimientoPage));
    }

    private async void OnCancelarEnviosClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(CancelarEnviosPage));
    }
}
