namespace RallaVik;

public class App : Application
{
    /// <summary>
    /// A saved session resumes where its sign-in left it: a courier on MensajeroPage, an
    /// administrator on the shell. Otherwise the user picks a role.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        if (Preferences.Default.Get("MensajeroLoggedIn", false) && int.TryParse(Preferences.Default.Get("MensajeroVendCode", ""), out int vendCode))
        {
            string baseUrl = Preferences.Default.Get("MensajeroBaseUrl", "");
            string vendName = Preferences.Default.Get("MensajeroUserName", "");
            return new Window(new NavigationPage(new MensajeroPage(baseUrl, vendCode, vendName)));
        }

        if (Preferences.Default.Get("AdminLoggedIn", false))
        {
            return new Window(new AppShell());
        }

        return new Window(new RoleSelectionPage());
    }
}
