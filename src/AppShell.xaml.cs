/*
 * Builds the administrator's Shell from its XAML, then registers the courier maintenance and
 * shipment cancellation pages as named routes for Shell navigation.
 */
namespace RallaVik;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // MantenimientoPage opens these two by name.
        Routing.RegisterRoute(nameof(MensajerosMantenimientoPage), typeof(MensajerosMantenimientoPage));
        Routing.RegisterRoute(nameof(CancelarEnviosPage), typeof(CancelarEnviosPage));
    }
}
