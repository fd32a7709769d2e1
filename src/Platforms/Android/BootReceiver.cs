/*
 * Once the device finishes booting, this opens the app's own launch activity. Any failure is
 * logged, so the exception does not escape the receiver.
 */
using Android.App;
using Android.Content;

namespace RallaVik.Platforms.Android
{
    [BroadcastReceiver(Enabled = true, Exported = true, DirectBootAware = true)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionBootCompleted })]
    public class BootReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // The receiver is exported, so other intents can reach it. Only the boot-completed
            // action goes on, and a null intent compares as null and is ignored.
            if (intent?.Action == global::Android.Content.Intent.ActionBootCompleted)
            {
                try
                {
                    // Reiniciar la aplicación de forma silenciosa al iniciar el Android
                    var packageName = context.PackageName;
                    var launchIntent = context.PackageManager?.GetLaunchIntentForPackage(packageName);
                    if (launchIntent != null)
                    {
                        // NewTask is required because a receiver context has no task of its own.
                        // ClearTop and SingleTop reuse a running instance of the activity rather
                        // than stacking another.
                        launchIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                        context.StartActivity(launchIntent);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine($"⚠️ Error autostarting GardalioDomi app on boot: {ex.Message}");
                }
            }
        }
    }
}
