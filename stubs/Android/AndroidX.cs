// Stand-in for AndroidX.Core (NotificationCompat, ActivityCompat, ContextCompat) and for MAUI's
// Android base classes (MauiApplication, MauiAppCompatActivity). A permission request is shown on
// DeviceOutput and granted, as a user tapping "Allow".
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const int PriorityHigh = 1;
        public const int DefaultVibrate = 2;
        public const int DefaultLights = 4;
        public const int VisibilityPublic = 1;

        public class Builder
        {
            readonly Notification.Builder builder;

            public Builder(Context context, string channelId) { builder = new Notification.Builder(context, channelId); }

            public Builder SetContentTitle(string? title) { builder.SetContentTitle(title); return this; }
            public Builder SetContentText(string? text) { builder.SetContentText(text); return this; }
            /// <summary>
            /// The icon, auto-cancel, tap intent, priority, defaults and visibility are ignored
            /// here, while AndroidX applies them to the notification; only the title and text reach
            /// it.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetVisibility(int visibility) => this;
            public Notification Build() => builder.Build();
        }
    }

    public static class ActivityCompat
    {
        internal static readonly HashSet<string> Granted = new();

        /// <summary>
        /// Every permission is granted at once with no dialog and no result callback, unlike
        /// Android, where the user may deny it and the activity is told asynchronously.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            foreach (var permission in permissions)
            {
                DeviceOutput.Show($"🔐 Permiso solicitado: {permission} (concedido)");
                Granted.Add(permission);
            }
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            App.ActivityCompat.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace Microsoft.Maui
{
    /// <summary>Builds the MAUI app and its IApplication when the process starts.</summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        IServiceProvider IPlatformApplication.Services => services;
        IApplication IPlatformApplication.Application => application;

        IServiceProvider services = null!;
        IApplication application = null!;

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            services = CreateMauiApp().Services;
            application = services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>Opens the app's window when the activity is created.</summary>
    public class MauiAppCompatActivity : Activity
    {
        protected internal override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var platformApp = IPlatformApplication.Current!;
            platformApp.Application.CreateWindow(new ActivationState(new MauiContext(platformApp.Services)));
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The Android build generates this class; here it is empty.</summary>
    public class ResourceConstant
    {
    }
}
