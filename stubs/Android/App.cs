// Stand-in for Android's Android.App API (application, activities, services, notifications) and
// the manifest attributes: what the device shows goes to DeviceOutput.
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android
{
    /// <summary>The device's own output, outside the app's pages: notifications, sounds, permission requests.</summary>
    public static class DeviceOutput
    {
        public static Action<string> Show { get; set; } = Console.WriteLine;
    }
}

namespace Android.App
{
    public class Application : ContextWrapper
    {
        /// <summary>
        /// A new application is a new process: no activity or service of an earlier one runs. The
        /// stand-in keeps no install state, so runtime permissions are asked again.
        /// </summary>
        public Application(IntPtr handle, JniHandleOwnership ownership)
        {
            Context = this;
            Activity.Current = null;
            RunningServices.Clear();
            AndroidX.Core.App.ActivityCompat.Granted.Clear();
        }

        public static Context Context { get; private set; } = null!;

        public virtual void OnCreate() { }
    }

    public class Activity : ContextWrapper
    {
        /// <summary>The activity on screen, which Platform.CurrentActivity reports.</summary>
        public static Activity? Current { get; internal set; }

        public Intent? Intent { get; set; }

        protected internal virtual void OnCreate(Bundle? savedInstanceState) { }

        protected internal virtual void OnNewIntent(Intent? intent) { }
    }

    public abstract class Service : ContextWrapper
    {
        public abstract IBinder? OnBind(Intent? intent);

        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public virtual void OnDestroy() { }

        /// <summary>
        /// Only prints the title and text and ignores the id, whereas Android posts the
        /// notification under that id and keeps it while the service stays in the foreground.
        /// </summary>
        public void StartForeground(int id, Notification notification) =>
            DeviceOutput.Show($"📌 Notificación fija: {notification.Title} — {notification.Text}");

        public void StartForeground(int id, Notification notification, Content.PM.ForegroundService foregroundServiceType) =>
            StartForeground(id, notification);

        public void StopForeground(bool removeNotification) => DeviceOutput.Show("📌 Notificación fija retirada");
    }

    public enum StartCommandResult { Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { None = 0 }

    public class Notification
    {
        internal Notification(string? title, string? text) { Title = title; Text = text; }

        public string? Title { get; }
        public string? Text { get; }

        public class Builder
        {
            string? title, text;

            public Builder(Context context, string channelId) { }

            public Builder(Context context) { }

            public Builder SetContentTitle(string? value) { title = value; return this; }
            public Builder SetContentText(string? value) { text = value; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Notification Build() => new(title, text);
        }
    }

    public enum NotificationImportance { Low = 2, High = 4 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }

        public string? Description { get; set; }

        /// <summary>
        /// Lights, vibration, badge and sound settings are dropped here; Android keeps them on the
        /// channel.
        /// </summary>
        public void EnableLights(bool lights) { }
        public void EnableVibration(bool vibration) { }
        public void SetShowBadge(bool showBadge) { }
        public void SetSound(object? sound, Media.AudioAttributes? audioAttributes) { }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Does nothing, and Notify ignores channels, while Android drops notifications whose
        /// channel was never created.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }

        public void Notify(int id, Notification notification) =>
            DeviceOutput.Show($"🔔 Notificación: {notification.Title} — {notification.Text}");
    }

    public class PendingIntent
    {
        /// <summary>
        /// Returns an empty object that launches nothing when tapped, unlike Android's, which opens
        /// the given activity.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent? intent, PendingIntentFlags flags) => new();
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string? Name { get; set; }
        public Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public string[]? Categories { get; set; }
        public string? DataMimeType { get; set; }
    }
}
