/*
 * Android's launcher activity, which also accepts plain-text shares through its SEND filter and
 * stores the shared text in preferences for a page to read later.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace RallaVik;

/// <summary>
/// SingleTop makes a share arriving while this activity is on top reach OnNewIntent instead of a
/// new activity, so both entry points store the text.
/// </summary>
[Activity(Theme = "@style/Maui.MainTheme.NoActionBar", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "text/plain")]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // The intent that created the activity may itself be a share.
        GuardarTextoCompartido(Intent);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        GuardarTextoCompartido(intent);
    }

    /// <summary>
    /// Text shared into the app (WhatsApp's "Compartir") is kept for RegistroManualPage, which
    /// parses it when it appears.
    /// </summary>
    private static void GuardarTextoCompartido(Intent? intent)
    {
        if (intent?.Action == Intent.ActionSend && intent.Type == "text/plain")
        {
            string? texto = intent.GetStringExtra(Intent.ExtraText);
            if (!string.IsNullOrWhiteSpace(texto))
            {
                // Overwrites any earlier unread share; blank text leaves the stored value as it
                // was.
                Preferences.Default.Set("SharedWhatsAppText", texto);
            }
        }
    }
}
