// Stand-in for MAUI Essentials' Android Platform class: the activity that the stand-in Android layer runs.
// Linked into the app on net10.0, where Essentials has an empty Platform type of its own.
namespace Microsoft.Maui.ApplicationModel;

public static class Platform
{
    public static Android.App.Activity? CurrentActivity => Android.App.Activity.Current;
}
