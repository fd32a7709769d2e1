/*
 * Lets an administrator list, create, edit and delete couriers across several branch servers.
 * Branch URLs and tags are read from preferences on each appearance, and the list is fetched from
 * all branches in parallel and merged, each courier stamped with the branch it came from. One form
 * serves both creation and editing: _editando switches a save between the chosen branch's crear
 * endpoint and the courier's own branch's actualizar endpoint. Every write goes through
 * EnviarAsync, and a successful save or delete reloads the whole list.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;

namespace RallaVik;

public partial class MensajerosMantenimientoPage : ContentPage
{
    /// <summary>
    /// Bound once in the constructor and refilled in place by CargarMensajerosAsync.
    /// </summary>
    public ObservableCollection<MensajeroCrudModel> Mensajeros { get; set; } = new ObservableCollection<MensajeroCrudModel>();

    /// <summary>
    /// Branch roots; index i pairs with _tags[i] and with the branch picker's index.
    /// </summary>
    private string[] _baseUrls = Array.Empty<string>();
    private List<string> _tags = new List<string>();
    /// <summary>
    /// The courier whose "Editar" filled the form; null while the form creates a new one.
    /// </summary>
    private MensajeroCrudModel? _editando;

    public MensajerosMantenimientoPage()
    {
        InitializeComponent();
        CollectionMensajeros.ItemsSource = Mensajeros;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Split on semicolons with empty entries dropped, so "a;;b;" gives two URLs.
        _baseUrls = Preferences.Default.Get("AdminBaseUrls", "https://gardalio.example").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        string[] tags = Preferences.Default.Get("AdminBranchTags", "gardalio").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Tags pair with URLs by position, as on the other admin pages.
        _tags = _baseUrls.Select((url, i) => i < tags.Length ? tags[i] : "Sucursal").ToList();
        // _tags has one entry per URL: missing tags become "Sucursal" and extra tags are dropped,
        // e.g. two URLs and one tag give [tag, "Sucursal"].
        PickerSucursal.ItemsSource = _tags;
        PickerSucursal.SelectedIndex = 0;

        await CargarMensajerosAsync();
    }

    /// <summary>
    /// The caller supplies the shared client and its timeout; a null return marks this branch as
    /// failed.
    /// </summary>
    private async Task<List<MensajeroCrudModel>?> ObtenerMensajerosDeServidorAsync(HttpClient client, string originUrl, string tag)
    {
        try
        {
            var result = await client.GetFromJsonAsync<List<MensajeroCrudModel>>($"{originUrl}/api/mensajerosapi/list");
            foreach (var m in result ?? new List<MensajeroCrudModel>())
            {
                // Edits and deletes go back to the branch the courier came from.
                m.OriginUrl = originUrl;
                m.FarmaciaTag = tag;
            }
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠️ Error al cargar mensajeros de {tag}: {ex.Message}");
            return null;
        }
    }

    private async Task CargarMensajerosAsync()
    {
        SpinnerLoading.IsVisible = true;
        SpinnerLoading.IsRunning = true;

        try
        {
            // One client shared by all parallel requests; the 10-second timeout applies to each
            // request.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            // A failing branch only costs its own list, because the helper returns null.
            var results = await Task.WhenAll(_baseUrls.Select((url, i) => ObtenerMensajerosDeServidorAsync(client, url, _tags[i])));

            // WhenAll returns results in _baseUrls order, so couriers are grouped by branch in
            // configuration order, whichever branch answered first.
            Mensajeros.Clear();
            foreach (var lista in results)
            {
                // A failed branch's null list adds nothing.
                foreach (var m in lista ?? new List<MensajeroCrudModel>())
                {
                    Mensajeros.Add(m);
                }
            }
        }
        finally
        {
            SpinnerLoading.IsRunning = false;
            SpinnerLoading.IsVisible = false;
        }
    }

    private async void OnGuardarClicked(object sender, EventArgs e)
    {
        // Null-safe and trimmed, so whitespace-only input counts as empty.
        string nombre = EntryNombre.Text?.Trim() ?? "";
        string clave = EntryClave.Text?.Trim() ?? "";
        string telefono = EntryTelefono.Text?.Trim() ?? "";

        // A new courier needs a password; an edited one keeps the old password when it is empty.
        if (string.IsNullOrEmpty(nombre) || (_editando == null && string.IsNullOrEmpty(clave)))
        {
            await DisplayAlert("Datos Incompletos", "El nombre y la clave del mensajero son requeridos.", "OK");
            return;
        }

        // Editing ignores the picker, because the courier's own OriginUrl is used.
        if (_editando == null && PickerSucursal.SelectedIndex < 0)
        {
            await DisplayAlert("Datos Incompletos", "Por favor selecciona la sucursal del mensajero.", "OK");
            return;
        }

        // The status picker maps index 1 to 0 (inactive) and any other index to 1, the reverse of
        // the mapping in OnEditarClicked.
        bool ok = _editando == null
            ? await EnviarAsync($"{_baseUrls[PickerSucursal.SelectedIndex]}/api/mensajerosapi/crear", new { VendName = nombre, Clave = clave, Telefono = telefono })
            : await EnviarAsync($"{_editando.OriginUrl}/api/mensajerosapi/actualizar", new { VendCode = _editando.VendCode, VendName = nombre, Clave = clave, Telefono = telefono, VendEstatus = PickerEstatus.SelectedIndex == 1 ? 0 : 1 });

        if (ok)
        {
            await DisplayAlert("✅ Guardado", "El mensajero ha sido guardado exitosamente.", "OK");
            // Cleared before reloading, so the next save creates rather than edits.
            LimpiarFormulario();
            await CargarMensajerosAsync();
        }
    }

    private void OnEditarClicked(object sender, EventArgs e)
    {
        var mensajero = (sender as Button)?.CommandParameter as MensajeroCrudModel;
        if (mensajero == null) return;

        // Keeps the list item itself; a reload replaces the items but this reference still carries
        // the VendCode and OriginUrl the save needs.
        _editando = mensajero;
        LabelFormulario.Text = $"EDITAR MENSAJERO #{mensajero.VendCode}";
        // The branch of an existing courier can't change.
        PickerSucursal.SelectedIndex = Array.IndexOf(_baseUrls, mensajero.OriginUrl);
        PickerSucursal.IsEnabled = false;
        EntryNombre.Text = mensajero.VendName;
        EntryClave.Text = "";
        EntryTelefono.Text = mensajero.Telefono;
        // Status 1 selects index 0 (active); any other status selects index 1.
        PickerEstatus.SelectedIndex = mensajero.VendEstatus == 1 ? 0 : 1;
        PickerEstatus.IsVisible = true;
    }

    private async void OnEliminarClicked(object sender, EventArgs e)
    {
        var mensajero = (sender as Button)?.CommandParameter as MensajeroCrudModel;
        if (mensajero == null) return;

        bool conf = await DisplayAlert("Confirmar Eliminación", $"¿Estás seguro de que deseas eliminar al mensajero {mensajero.VendName} ({mensajero.FarmaciaTag})?", "Sí", "No");
        if (!conf) return;

        if (await EnviarAsync($"{mensajero.OriginUrl}/api/mensajerosapi/eliminar", new { VendCode = mensajero.VendCode }))
        {
            await DisplayAlert("🗑️ Eliminado", "El mensajero ha sido eliminado.", "OK");
            // Compared by reference: the form is cleared only if it was editing this same list
            // item.
            if (_editando == mensajero) LimpiarFormulario();
            await CargarMensajerosAsync();
        }
    }

    /// <summary>
    /// Posts to one branch; the server's error text or the network error is shown in an alert.
    /// </summary>
    private async Task<bool> EnviarAsync(string url, object payload)
    {
        SpinnerLoading.IsVisible = true;
        SpinnerLoading.IsRunning = true;

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            var response = await client.PostAsJsonAsync(url, payload);
            // Any 2xx status returns true at once; the finally still hides the spinner first.
            if (response.IsSuccessStatusCode) return true;

            // On a non-success status the response body is shown with the code, and the method
            // falls through to false.
            var err = await response.Content.ReadAsStringAsync();
            await DisplayAlert("❌ Error en Servidor", $"No se pudo completar la operación: {response.StatusCode}\n{err}", "OK");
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
        // Reached after a server or network error, both already shown to the user, so callers only
        // skip their success path.
        return false;
    }

    private void LimpiarFormulario()
    {
        // With _editando null, the next save creates a courier again.
        _editando = null;
        LabelFormulario.Text = "NUEVO MENSAJERO";
        // Unlocks the branch picker locked by OnEditarClicked; the status picker is hidden again
        // below.
        PickerSucursal.IsEnabled = true;
        EntryNombre.Text = "";
        EntryClave.Text = "";
        EntryTelefono.Text = "";
        PickerEstatus.IsVisible = false;
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        // ".." pops back to the page that opened this one by route.
        await Shell.Current.GoToAsync("..");
    }
}
