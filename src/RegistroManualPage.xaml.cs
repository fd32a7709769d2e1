/*
 * Lets an administrator register a manual delivery order and assign it to an active courier. Each
 * time the page appears it fills the amount from a saved default, loads couriers from every
 * configured server in parallel, and then pre-fills the form from WhatsApp text left in
 * preferences. The payment pickers keep the change fields visible only for cash payments where the
 * customer needs change. Registering validates the form and posts JSON to the server the chosen
 * courier was loaded from, then resets the form on success. Logout clears the stored admin keys
 * and replaces the main page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace RallaVik;

public partial class RegistroManualPage : ContentPage
{
    /// <summary>
    /// Bound to PickerMensajero and refilled on every appearance; each item carries the base URL
    /// and tag of the server it came from, which registration later uses.
    /// </summary>
    public ObservableCollection<MensajeroCrudModel> Mensajeros { get; set; } = new ObservableCollection<MensajeroCrudModel>();

    public RegistroManualPage()
    {
        // Must run before the pickers are touched, since the named controls are created here.
        InitializeComponent();
        PickerPago.SelectedIndex = 0; // Efectivo
        PickerCambio.SelectedIndex = 0; // No
    }

    /// <summary>
    /// Couriers are loaded before the shared text is parsed, and the whole sequence repeats on
    /// every appearance, so the courier list is fetched again each time.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // 1. Cargar monto por defecto
        decimal defaultMonto = (decimal)Preferences.Default.Get("DefaultMontoManual", 0.0);
        // Only an empty field or "0.00" is replaced, so an amount the user typed survives leaving
        // and returning; a default of 150 shows as "150.00".
        if (EntryMonto.Text == "0.00" || string.IsNullOrWhiteSpace(EntryMonto.Text))
        {
            EntryMonto.Text = defaultMonto.ToString("F2");
        }

        // 2. Obtener mensajeros activos
        await CargarMensajerosActivosAsync();

        // 3. Verificar si el app fue abierto desde el botón de compartir (Parsear WhatsApp)
        CheckSharedWhatsAppText();
    }

    /// <summary>
    /// Returns null instead of throwing on any failure, so one unreachable server cannot fault the
    /// Task.WhenAll in the caller. The name also gets the tag appended: a courier "X" with tag
    /// "norte" becomes "X (norte)".
    /// </summary>
    private async Task<List<MensajeroCrudModel>?> ObtenerMensajerosDeServidorAsync(HttpClient client, string url, string originUrl, string tag)
    {
        try
        {
            var result = await client.GetFromJsonAsync<List<MensajeroCrudModel>>(url);
            if (result != null)
            {
                foreach (var m in result)
                {
                    m.OriginUrl = originUrl;
                    m.FarmaciaTag = tag;
                    // Añadimos la etiqueta para que el administrador sepa a qué farmacia/sucursal pertenece el conductor
                    m.VendName = $"{m.VendName} ({tag})";
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al cargar mensajeros de {tag}: {ex.Message}");
            return null;
        }
    }

    private async Task CargarMensajerosActivosAsync()
    {
        try
        {
            // Both settings are semicolon-separated lists that are paired by position, so the
            // first URL goes with the first tag.
            string rawBaseUrls = Preferences.Default.Get("AdminBaseUrls", "https://gardalio.example");
            string rawTags = Preferences.Default.Get("AdminBranchTags", "gardalio");

            // Empty entries are dropped before pairing, so indexes refer to the non-empty items of
            // each list.
            string[] urls = rawBaseUrls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] tags = rawTags.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // One client serves all requests, and the 10-second timeout applies to each request
            // separately.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            // Consultar asíncronamente todos los servidores registrados (farmacias y sucursales)
            var tasks = new List<Task<List<MensajeroCrudModel>?>>();
            
            for (int i = 0; i < urls.Length; i++)
            {
                string baseUrl = urls[i];
                // URLs beyond the number of tags are labelled "Sucursal".
                string tag = (i < tags.Length) ? tags[i] : "Sucursal";
                string url = $"{baseUrl}/api/mensajerosapi/list";
                
                // The tasks are started without awaiting, so all servers are queried at the same
                // time.
                tasks.Add(ObtenerMensajerosDeServidorAsync(client, url, baseUrl, tag));
            }

            // Each task catches its own errors, so this always completes; a failed server
            // contributes a null entry.
            var results = await Task.WhenAll(tasks);

            // Desligar fuente de datos y limpiar colección en un solo salto
            PickerMensajero.ItemsSource = null;
            // Reached only after all fetches finish, so the old list stays visible while requests
            // are pending.
            Mensajeros.Clear();

            foreach (var mensajerosServidor in results)
            {
                if (mensajerosServidor != null)
                {
                    foreach (var m in mensajerosServidor)
                    {
                        // Solo mostramos los activos (estatus = 1)
                        if (m.VendEstatus == 1)
                        {
                            Mensajeros.Add(m);
                        }
                    }
                }
            }

            // Reconectar fuente de datos y refrescar cascarón vacío en UNA SOLA OPERACIÓN
            PickerMensajero.ItemsSource = Mensajeros;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al cargar mensajeros: {ex.Message}");
        }
    }

    private void CheckSharedWhatsAppText()
    {
        try
        {
            string sharedText = Preferences.Default.Get("SharedWhatsAppText", "");
            if (string.IsNullOrWhiteSpace(sharedText)) return;

            // Limpiar para no reabrir luego
            Preferences.Default.Remove("SharedWhatsAppText");

            // --- Lector Inteligente (Smart Parser) ---

            // A) Buscar Teléfono Dominicano (809, 829, 849 con variaciones de guiones/espacios o 10 dígitos crudos)
            var telefonoRegex = new Regex(@"(?:809|829|849)[- .\s]?\d{3}[- .\s]?\d{4}|\b\d{10}\b");
            // Only the first match is used. "809 555 1234" and "8095551234" both end up as
            // "8095551234".
            var telefonoMatch = telefonoRegex.Match(sharedText);
            if (telefonoMatch.Success)
            {
                // Limpiar caracteres especiales
                EntryTelefono.Text = Regex.Replace(telefonoMatch.Value, @"[- .\s]", "");
            }

            // B) Buscar URL de Google Maps
            var urlRegex = new Regex(@"https?://(?:maps\.app\.goo\.gl|google\.com/maps|maps\.google\.com)\S*");
            // \S* runs to the first whitespace, so punctuation attached to the link is kept in the
            // URL.
            var urlMatch = urlRegex.Match(sharedText);
            if (urlMatch.Success)
            {
                EntryUrl.Text = urlMatch.Value;
            }

            // C) El texto completo se guarda en Observaciones
            EditorObservaciones.Text = "[Texto Compartido WhatsApp]:\n" + sharedText;

            // Not awaited because this method is synchronous; the alert opens while OnAppearing
            // finishes.
            DisplayAlert("📋 Lector Inteligente", "Se han extraído los datos de WhatsApp de manera automática.", "OK");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al leer texto compartido: {ex.Message}");
        }
    }

    private void OnPickerPagoIndexChanged(object sender, EventArgs e)
    {
        // Items are compared by their display text; no selection counts as cash.
        var metodo = PickerPago.SelectedItem?.ToString() ?? "Efectivo";
        if (metodo == "Efectivo")
        {
            LayoutLlevaCambio.IsVisible = true;
            UpdateCambioVisibility();
        }
        else
        {
            LayoutLlevaCambio.IsVisible = false;
            LayoutVueltoDe.IsVisible = false;
            // Resetting to "No" and clearing the amount means a later switch back to cash starts
            // without change.
            PickerCambio.SelectedIndex = 0; // No
            EntryVueltoDe.Text = "";
        }
    }

    private void OnPickerCambioIndexChanged(object sender, EventArgs e)
    {
        UpdateCambioVisibility();
    }

    /// <summary>
    /// Shared by both picker handlers. Hiding the field also clears it, so a value entered for a
    /// different payment choice does not linger.
    /// </summary>
    private void UpdateCambioVisibility()
    {
        var metodo = PickerPago.SelectedItem?.ToString() ?? "Efectivo";
        var cambio = PickerCambio.SelectedItem?.ToString() ?? "No";

        if (metodo == "Efectivo" && cambio == "Sí")
        {
            LayoutVueltoDe.IsVisible = true;
        }
        else
        {
            LayoutVueltoDe.IsVisible = false;
            EntryVueltoDe.Text = "";
        }
    }

    private async void OnRegistrarClicked(object sender, EventArgs e)
    {
        var cliente = EntryCliente.Text?.Trim();
        var direccion = EntryDireccion.Text?.Trim();
        var telefono = EntryTelefono.Text?.Trim();
        var url = EntryUrl.Text?.Trim();
        var montoStr = EntryMonto.Text?.Trim() ?? "0.00";
        var pago = PickerPago.SelectedItem?.ToString() ?? "Efectivo";
        // Maps the "Sí" display text to the "SI"/"NO" values the server receives.
        var llevaCambio = PickerCambio.SelectedItem?.ToString() == "Sí" ? "SI" : "NO";
        var vueltoDeStr = EntryVueltoDe.Text?.Trim();
        var observaciones = EditorObservaciones.Text?.Trim();

        // Validaciones
        if (string.IsNullOrEmpty(cliente) || string.IsNullOrEmpty(url))
        {
            await DisplayAlert("Datos Incompletos", "El nombre del cliente y la URL de localización son requeridos.", "OK");
            return;
        }

        var selectedMensajero = PickerMensajero.SelectedItem as MensajeroCrudModel;
        if (selectedMensajero == null)
        {
            await DisplayAlert("Datos Incompletos", "Por favor selecciona un mensajero para asignar el domicilio.", "OK");
            return;
        }

        // Parsed with the device's current culture, so whether a comma or a period is accepted as
        // the decimal separator depends on the locale.
        if (!decimal.TryParse(montoStr, out decimal montoTotal))
        {
            await DisplayAlert("Monto Inválido", "El monto ingresado no es un número decimal válido.", "OK");
            return;
        }

        // Stays null unless the payment is cash with change, so vuelto_de is sent as null in every
        // other case.
        decimal? vueltoDe = null;
        if (pago == "Efectivo" && llevaCambio == "SI")
        {
            if (string.IsNullOrEmpty(vueltoDeStr) || !decimal.TryParse(vueltoDeStr, out decimal vueltoDeValor))
            {
                await DisplayAlert("Cambio Inválido", "Por favor ingresa la cantidad con la que paga el cliente.", "OK");
                return;
            }
            vueltoDe = vueltoDeValor;
        }

        // Mostrar cargando
        BtnRegistrar.IsVisible = false;
        SpinnerLoading.IsVisible = true;
        SpinnerLoading.IsRunning = true;

        try
        {
            // Hacer POST dinámico a la farmacia correspondiente del mensajero seleccionado
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(15);

            // Posts to the courier's own server, so the order is created where that courier is
            // registered.
            string postUrl = $"{selectedMensajero.OriginUrl}/api/domiciliosapi/crear-manual-json";
            // The anonymous type's property names become the JSON field names exactly as written.
            var payload = new
            {
                cliente = cliente,
                direccion = direccion,
                telefono = telefono,
                monto_total = montoTotal,
                llevacambio = llevaCambio,
                vuelto_de = vueltoDe,
                observaciones = observaciones,
                urllocation = url,
                tipo_pago = pago,
                codigo_mensajero = selectedMensajero.VendCode
            };

            var response = await client.PostAsJsonAsync(postUrl, payload);

            if (response.IsSuccessStatusCode)
            {
                await DisplayAlert("✅ Éxito", "Domicilio manual registrado y asignado correctamente.", "OK");
                
                // Limpiar formulario completo
                EntryCliente.Text = "";
                EntryDireccion.Text = "";
                EntryTelefono.Text = "";
                EntryUrl.Text = "";
                
                // Restaurar el monto por defecto
                decimal defaultMonto = (decimal)Preferences.Default.Get("DefaultMontoManual", 0.0);
                EntryMonto.Text = defaultMonto.ToString("F2");
                
                PickerPago.SelectedIndex = 0;
                PickerCambio.SelectedIndex = 0;
                EntryVueltoDe.Text = "";
                EditorObservaciones.Text = "";
                // Only the selection is cleared; the loaded courier list stays for the next order.
                PickerMensajero.SelectedItem = null; // Limpiar selección
            }
            else
            {
                // The server's response body is shown as it is, next to the status code.
                var errorMsg = await response.Content.ReadAsStringAsync();
                await DisplayAlert("❌ Error en Servidor", $"No se pudo guardar el domicilio: {response.StatusCode}\n{errorMsg}", "OK");
            }
        }
        catch (Exception ex)
        {
            // Timeouts and connection failures from PostAsJsonAsync land here.
            await DisplayAlert("❌ Error de Red", "No se pudo comunicar con el servidor central:\n" + ex.Message, "OK");
        }
        finally
        {
            // Runs on every path, including errors, so the form is never left stuck on the
            // spinner.
            BtnRegistrar.IsVisible = true;
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
        }
    }

    /// <summary>
    /// Only the two login keys are removed; server lists, tags and the default amount stay in
    /// preferences.
    /// </summary>
    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        bool confirm = await DisplayAlert("Cerrar Sesión", "¿Seguro que deseas salir del panel de administración?", "Sí", "No");
        if (confirm)
        {
            Preferences.Default.Remove("AdminLoggedIn");
            Preferences.Default.Remove("AdminUserName");
            
            if (Microsoft.Maui.Controls.Application.Current != null)
            {
                Microsoft.Maui.Controls.Application.Current.MainPage = new RoleSelectionPage();
            }
        }
    }
}
