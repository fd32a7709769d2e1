/*
 * Shows a web map for one of several branches read from semicolon-separated preference strings.
 * Each time the page appears, it re-reads the branch URLs and tags, sets whether the switch button
 * is visible, and loads the first branch only while no map URL is set. A branch picked from the
 * action sheet is matched by its position in the tag list to the URL at the same index.
 */
namespace RallaVik;

public partial class MapaPage : ContentPage
{
    string[] _baseUrls = Array.Empty<string>();
    string[] _branchTags = Array.Empty<string>();
    string _currentUrl = string.Empty;

    public MapaPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        // Load multi-branch settings
        string baseUrlsStr = Preferences.Default.Get("AdminBaseUrls", "https://domicilios.example");
        string branchTagsStr = Preferences.Default.Get("AdminBranchTags", "gardalio");
        
        // Empty entries are dropped, so "a;;b" yields two URLs.
        _baseUrls = baseUrlsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        _branchTags = branchTagsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        
        // Hide BtnCambiar if only one branch configured
        if (_baseUrls.Length > 1)
        {
            BtnCambiar.IsVisible = true;
        }
        else
        {
            BtnCambiar.IsVisible = false;
        }
        
        // Load map only if not loaded already
        if (string.IsNullOrEmpty(_currentUrl) && _baseUrls.Length > 0)
        {
            // `_currentUrl` is kept across appearances, so returning to the page keeps the branch
            // already shown.
            CargarMapaDeSucursal(0);
        }
    }

    void CargarMapaDeSucursal(int index)
    {
        // An out-of-range index leaves the current map unchanged.
        if (index < 0 || index >= _baseUrls.Length) return;
        
        _currentUrl = _baseUrls[index] + "/Mapa";
        MapWebView.Source = _currentUrl;
        
        // When there are fewer tags than URLs, the title falls back to "Sucursal".
        string currentTag = (index < _branchTags.Length) ? _branchTags[index] : "Sucursal";
        LabelTitle.Text = $"Mapa de Seguimiento ({currentTag}) 🗺️";
    }

    private async void OnCambiarClicked(object sender, EventArgs e)
    {
        if (_branchTags.Length <= 1) return;

        // Present action sheet of branches
        string choice = await DisplayActionSheet("Selecciona la Sucursal", "Cancelar", null, _branchTags);
        
        if (choice == "Cancelar" || string.IsNullOrEmpty(choice))
            return;
            
        // `IndexOf` returns the first match, so duplicate tags always select the earliest branch.
        int idx = Array.IndexOf(_branchTags, choice);
        if (idx >= 0)
        {
            CargarMapaDeSucursal(idx);
        }
    }

    private void OnReloadClicked(object sender, EventArgs e)
    {
        try 
        {
            MapWebView.Reload();
        }
        catch (Exception ex)
        {
            // Reload failures are only written to the console.
            System.Console.WriteLine("Error al recargar WebView: " + ex.Message);
        }
    }
}
