/*
 * Handles the admin login screen. The constructor restores the saved pharmacy codes and user name
 * from Preferences, and hides the code entry when codes exist. Login splits the entered codes and
 * turns each into a base URL. It then probes each branch in turn and stops at the first one that
 * can't be reached. Only when every branch answers and the credentials match are the codes, URLs
 * and branch tags saved and the root page replaced with AppShell; changing pharmacy clears those
 * keys so the next login probes the branches again.
 */
namespace RallaVik;

public partial class LoginPageAdmin : ContentPage
{
    public LoginPageAdmin()
    {
        InitializeComponent();

        // CARGAR VALORES GUARDADOS (FARMACIA Y USUARIO)
        string savedFarmacia = Preferences.Default.Get("AdminFarmaciaCodes", string.Empty);
        // The codes are written only on a successful login, so an empty value shows the code entry
        // instead of the saved-pharmacy panel.
        if (!string.IsNullOrEmpty(savedFarmacia))
        {
            EntryFarmacia.Text = savedFarmacia;
            ContainerFarmaciaCode.IsVisible = false;
            ContainerInfoFarmacia.IsVisible = true;
        }

        // The user name is restored on its own because changing pharmacy does not remove it.
        string savedUser = Preferences.Default.Get("AdminUserName", string.Empty);
        if (!string.IsNullOrEmpty(savedUser))
        {
            EntryUsuario.Text = savedUser;
        }
    }

    /// <summary>
    /// Removes the three keys written together at login; AdminLoggedIn and AdminUserName are kept.
    /// </summary>
    private void OnCambiarFarmaciaClicked(object sender, EventArgs e)
    {
        Preferences.Default.Remove("AdminFarmaciaCodes");
        Preferences.Default.Remove("AdminBaseUrls");
        Preferences.Default.Remove("AdminBranchTags");
        EntryFarmacia.Text = "";
        ContainerFarmaciaCode.IsVisible = true;
        ContainerInfoFarmacia.IsVisible = false;
    }

    private async void OnIngresarClicked(object sender, EventArgs e)
    {
        string farmacia = EntryFarmacia.Text?.Trim();
        string usuario = EntryUsuario.Text?.Trim();
        string clave = EntryClave.Text?.Trim();

        // Values are trimmed first, so input made only of whitespace counts as empty.
        if (string.IsNullOrEmpty(farmacia) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(clave))
        {
            await DisplayAlert("Error", "Por favor ingresa el código de farmacia, usuario y clave.", "OK");
            return;
        }

        // Estado de carga visual
        BtnIngresar.IsVisible = false;
        SpinnerLogin.IsVisible = true;
        SpinnerLogin.IsRunning = true;
        // The short delay lets the spinner render before the probe loop starts.
        await Task.Delay(200); // Pausa para refresco visual de UI

        // Separar múltiples farmacias por coma o punto y coma
        var farmaciaTags = farmacia.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // The two lists stay index-aligned, since each reachable tag adds exactly one URL and one
        // code.
        List<string> validUrls = new List<string>();
        List<string> validCodes = new List<string>();

        foreach (var tag in farmaciaTags)
        {
            string t = tag.Trim();
            // Input such as "a, ,b" yields a whitespace-only entry that RemoveEmptyEntries keeps;
            // it is skipped here.
            if (string.IsNullOrEmpty(t)) continue;

            // Separar protocolo y cleanCode con cuidado
            string scheme = "https"; // Prioridad HTTPS por defecto
            string cleanCode = t;
            if (cleanCode.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) { scheme = "http"; cleanCode = cleanCode.Substring(7); }
            else if (cleanCode.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { scheme = "https"; cleanCode = cleanCode.Substring(8); }
            if (cleanCode.EndsWith("/")) cleanCode = cleanCode.Substring(0, cleanCode.Length - 1);

            // Si no tiene punto ni puerto, es código abreviado, expandir con el dominio por defecto
            string serverHost = (cleanCode.Contains(".") || cleanCode.Contains(":")) ? cleanCode : cleanCode + ".sucursal.example";
            string baseUrl = scheme + "://" + serverHost;

            // Validar conectividad contra la sucursal
            bool isSuccess = false;
            bool certificadoRechazado = false;
            try
            {
                // Mismo veredicto que la validación por defecto; solo anota si el certificado fue rechazado
                using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, errors) => !(certificadoRechazado = errors != System.Net.Security.SslPolicyErrors.None) });
                // The timeout applies to each request, so a branch that falls back to HTTP can
                // take up to about ten seconds.
                client.Timeout = TimeSpan.FromSeconds(5);
                // Any 2xx reply from this endpoint marks the branch as reachable.
                string testUrl = $"{baseUrl}/api/mensajerosapi/list";
                try
                {
                    // A non-success status leaves isSuccess false and does not trigger the HTTP
                    // fallback.
                    var resp = await client.GetAsync(testUrl);
                    if (resp.IsSuccessStatusCode) isSuccess = true;
                }
                catch (Exception ex) when (scheme == "https" && !certificadoRechazado && ex is not TaskCanceledException)
                {
                    // Fallback a HTTP solo si la sucursal no ofrece HTTPS; un certificado rechazado
                    // o un tiempo agotado no bajan a HTTP
                    scheme = "http";
                    baseUrl = scheme + "://" + serverHost;
                    testUrl = $"{baseUrl}/api/mensajerosapi/list";
                    // An exception here reaches the outer catch, which leaves isSuccess false.
                    var resp = await client.GetAsync(testUrl);
                    if (resp.IsSuccessStatusCode) isSuccess = true;
                }
            }
            catch (Exception)
            {
                // Error de red o servidor apagado
            }

            if (isSuccess)
            {
                validUrls.Add(baseUrl);
                string idTag = t;
                if (idTag.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) idTag = idTag.Substring(7);
                else if (idTag.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) idTag = idTag.Substring(8);
                if (idTag.Contains(".")) idTag = idTag.Split('.')[0];
                validCodes.Add(idTag);
            }
            else
            {
                // Bloquear conexión si falla la sucursal, alertar de servidor apagado/inexistente
                await DisplayAlert("Error de Conexión", "No se pudo establecer conexión con la sucursal '" + t + "'. Por favor verifica que esté en línea.", "OK");

                // The button is restored before returning, so the user can correct the codes and
                // retry.
                BtnIngresar.IsVisible = true;
                SpinnerLogin.IsRunning = false;
                SpinnerLogin.IsVisible = false;
                return;
            }
        }

        // Any failed branch has already returned, so this is reached only when no tag survives
        // trimming, for example with the input ",;".
        if (validUrls.Count == 0)
        {
            await DisplayAlert("Error", "No se pudo conectar a ninguna de las sucursales ingresadas.", "OK");
            BtnIngresar.IsVisible = true;
            SpinnerLogin.IsRunning = false;
            SpinnerLogin.IsVisible = false;
            return;
        }

        // Credenciales fijas de administrador
        if (usuario.Equals("DOMI", StringComparison.OrdinalIgnoreCase) && clave == "<ADMIN_PASSWORD>")
        {
            Preferences.Default.Set("AdminLoggedIn", true);
            Preferences.Default.Set("AdminUserName", "DOMI");
            // The raw input is stored, so the constructor shows exactly what was typed.
            Preferences.Default.Set("AdminFarmaciaCodes", farmacia);
            // The values are joined with ';', which is also one of the separators the split
            // accepts.
            Preferences.Default.Set("AdminBaseUrls", string.Join(";", validUrls));
            Preferences.Default.Set("AdminBranchTags", string.Join(";", validCodes));

            if (Application.Current != null)
            {
                // Replacing MainPage drops the login page instead of pushing onto it.
                Application.Current.MainPage = new AppShell();
            }
        }
        else
        {
            // Connectivity is checked before the credentials, so a wrong password is reported only
            // after every branch has answered.
            await DisplayAlert("Acceso Denegado", "Usuario o clave incorrectos.", "OK");
            BtnIngresar.IsVisible = true;
            SpinnerLogin.IsRunning = false;
            SpinnerLogin.IsVisible = false;
        }
    }
}
