/*
 * Shows a role choice and swaps the app's root page for that role's login page inside a new
 * NavigationPage, so this page can't be reached by going back.
 */
namespace RallaVik;

public partial class RoleSelectionPage : ContentPage
{
    public RoleSelectionPage()
    {
        InitializeComponent();
    }

    private void OnMensajeroClicked(object sender, EventArgs e)
    {
        // With no current Application, the tap does nothing.
        if (Application.Current != null)
        {
            Application.Current.MainPage = new NavigationPage(new LoginPageMensajero());
        }
    }

    private void OnAdminClicked(object sender, EventArgs e)
    {
        if (Application.Current != null)
        {
            Application.Current.MainPage = new NavigationPage(new LoginPageAdmin());
        }
    }
}
