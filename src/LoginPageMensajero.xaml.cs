/*
 * Courier login screen: the constructor restores a saved pharmacy code and user name from
 * Preferences, and the change-pharmacy handler clears the saved server. On submit, the entered
 * code becomes a server base URL and the credentials are posted to it as JSON. A successful reply
 * stores the session in Preferences and swaps the window's root page for the courier page.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace RallaVik;

public partial class LoginPageMensajero : ContentPage
{
    public LoginPageMensajero()
    {
        InitializeComponent();

        // A missing key returns the empty default, so the pharmacy entry stays visible; a saved
        // code hides it and shows the info panel.
        string farmaciaGuardada = Preferences.Default.Get("MensajeroFarmaciaCode", "");
        if (!string.IsNullOrEmpty(farmaciaGuardada))
        {
            EntryFarmacia.Text = farmaciaGuardada;
            ContainerFarmaciaCode.IsVisible = false;
            ContainerInfoFarmacia.IsVisible = true;
        }

        string usuarioGuardado = Preferences.Default.Get("MensajeroUserName", "");
        if (!string.IsNullOrEmpty(usuarioGuardado))
        {
            EntryUsuario.Text = usuarioGuardado;
        }
    }

    private void OnCambiarFarmaciaClicked(object sender, EventArgs e)
    {
        // Only the pharmacy code and base URL are cleared, so the user name stays filled in.
        Preferences.Default.Remove("MensajeroFarmaciaCode");
        Preferences.Default.Remove("MensajeroBaseUrl");
        EntryFarmacia.Text = "";
        ContainerFarmaciaCode.IsVisible = true;
        ContainerInfoFarmacia.IsVisible = false;
    }

    private async void OnIngresarClicked(object sender, EventArgs e)
    {
        string farmacia = EntryFarmacia.Text?.Trim();
        string usuario = EntryUsuario.Text?.Trim();
        string clave = EntryClave.Text?.Trim();

        if (string.IsNullOrEmpty(farmacia) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(clave))
        {
            await DisplayAlert("Error", "Por favor ingresa el código de farmacia, usuario y clave.", "OK");
            return;
        }

        string scheme = "https";
        string host = farmacia;
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            scheme = "http";
            host = host.Substring(7);
        }
        else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            scheme = "https";
            host = host.Substring(8);
        }

        if (host.EndsWith("/"))
        {
            host = host.Substring(0, host.Length - 1);
        }

        string serverHost;
        // A dot or colon is taken as a full host or host:port and used unchanged; a bare code gets
        // the domain suffix.
        if (host.Contains(".") || host.Contains(":"))
        {
            serverHost = host;
        }
        else
        {
            serverHost = host + ".farmacias.example";
        }

        string serverBaseUrl = scheme + "://" + serverHost;

        // Hiding the button blocks a second submit while the request runs; the finally block
        // restores it on every path.
        BtnIngresar.IsVisible = false;
        SpinnerLogin.IsVisible = true;
        SpinnerLogin.IsRunning = true;

        try
        {
            using (var client = new HttpClient())
            {
                // A timeout surfaces as an exception and is reported through the connection-error
                // alert.
                client.Timeout = TimeSpan.FromSeconds(10);
                string loginUrl = serverBaseUrl + "/api/mensajerosapi/login";
                var body = new { Usuario = usuario, Clave = clave };

                HttpResponseMessage response = await client.PostAsJsonAsync(loginUrl, body);

                if (response.IsSuccessStatusCode)
                {
                    var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>();
                    // A 2xx reply with a null body or Success false is reported as wrong
                    // credentials.
                    if (loginResponse != null && loginResponse.Success)
                    {
                        // The code is stored as typed, so the constructor shows it again, while
                        // the derived URL is kept under its own key.
                        Preferences.Default.Set("MensajeroFarmaciaCode", farmacia);
                        Preferences.Default.Set("MensajeroVendCode", loginResponse.VendCode.ToString());
                        Preferences.Default.Set("MensajeroUserName", loginResponse.VendName);
                        Preferences.Default.Set("MensajeroBaseUrl", serverBaseUrl);
                        Preferences.Default.Set("MensajeroLoggedIn", true);

                        var navigationPage = new NavigationPage(new MensajeroPage(serverBaseUrl, loginResponse.VendCode, loginResponse.VendName));
                        // If no application exists, no page is replaced and the login page stays
                        // shown.
                        if (Application.Current != null && Application.Current.Windows.Count > 0)
                        {
                            Application.Current.Windows[0].Page = navigationPage;
                        }
                        else if (Application.Current != null)
                        {
                            Application.Current.MainPage = navigationPage;
                        }
                    }
                    else
                    {
                        await DisplayAlert("Login Fallido", "Usuario o clave incorrectos.", "OK");
                    }
                }
                else
                {
                    // Every non-success status is reported as a credential failure, with the
                    // status code appended.
                    await DisplayAlert("Error", $"Usuario o clave incorrectos. (HTTP {response.StatusCode})", "OK");
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error de Conexión", "No se pudo conectar con el servidor central: " + ex.Message, "OK");
        }
        finally
        {
            BtnIngresar.IsVisible = true;
            SpinnerLogin.IsRunning = false;
            SpinnerLogin.IsVisible = false;
        }
    }
}
