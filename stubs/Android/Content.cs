// Stand-in for Android's Android.Content API (contexts, intents, receivers, packages, assets): the
// activities, services and receivers of the running app's assembly are started here, in process.
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Application = Android.App.Application;

namespace Android.Content
{
    public abstract class Context
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        internal static readonly Dictionary<Type, Service> RunningServices = new();
        static int lastStartId;

        internal static Type[] AppTypes => Application.Context.GetType().Assembly.GetTypes();

        public string PackageName => Application.Context.GetType().Assembly.GetName().Name!;

        public PackageManager PackageManager => new();

        public AssetManager Assets => new();

        public object? GetSystemService(string name) => name switch
        {
            NotificationService => new NotificationManager(),
            PowerService => new PowerManager(),
            _ => null
        };

        /// <summary>
        /// An activity of the class that is already running gets the intent through OnNewIntent;
        /// otherwise a new one is created. Without a component, the activity whose intent filter
        /// names the action is chosen.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            // With no matching filter, First throws InvalidOperationException where Android throws
            // ActivityNotFoundException; and a running activity of the same class always gets
            // OnNewIntent, while Android makes a new instance in the standard launch mode.
            var type = intent.Component ?? AppTypes.First(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)));
            if (Activity.Current?.GetType() == type)
            {
                Activity.Current.OnNewIntent(intent);
                return;
            }
            var activity = (Activity)Activator.CreateInstance(type)!;
            activity.Intent = intent;
            Activity.Current = activity;
            activity.OnCreate(null);
        }

        /// <summary>A second start of a running service calls OnStartCommand again, as Android does.</summary>
        public void StartForegroundService(Intent service)
        {
            var type = service.Component!;
            if (!RunningServices.TryGetValue(type, out var running))
                RunningServices[type] = running = (Service)Activator.CreateInstance(type)!;
            // Nothing checks that the service then calls StartForeground, which Android requires
            // shortly after this call or it stops the app.
            running.OnStartCommand(service, StartCommandFlags.None, Interlocked.Increment(ref lastStartId));
        }

        public bool StopService(Intent service)
        {
            if (!RunningServices.Remove(service.Component!, out var running)) return false;
            running.OnDestroy();
            return true;
        }
    }

    public class ContextWrapper : Context
    {
    }

    public class Intent
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraText = "android.intent.extra.TEXT";

        readonly Dictionary<string, string?> extras = new();

        public Intent(string? action = null) { Action = action; }

        public Intent(Context context, Type type) { Component = type; }

        public string? Action { get; set; }
        public string? Type { get; set; }
        public Type? Component { get; set; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string? value) { extras[name] = value; return this; }

        public string? GetStringExtra(string name) => extras.GetValueOrDefault(name);
    }

    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, SingleTop = 0x20000000, NewTask = 0x10000000 }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public bool DirectBootAware { get; set; }
    }
}

namespace Android.Content.PM
{
    public class PackageManager
    {
        /// <summary>The app's launcher: its activity marked MainLauncher.</summary>
        public Intent? GetLaunchIntentForPackage(string packageName)
        {
            var launcher = Context.AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return launcher == null ? null : new Intent(Intent.ActionMain) { Component = launcher };
        }
    }

    public enum Permission { Denied = -1, Granted = 0 }

    public enum ForegroundService { TypeLocation = 8 }

    public enum LaunchMode { SingleTop = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets are the files copied beside its assembly.</summary>
    public class AssetManager
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            // Reads a file beside the assembly, whereas Android opens it from the assets packed in
            // the APK.
            var path = Path.Combine(Path.GetDirectoryName(Application.Context.GetType().Assembly.Location)!, fileName);
            if (!File.Exists(path)) throw new FileNotFoundException(fileName);
            return new AssetFileDescriptor(path, new FileInfo(path).Length);
        }
    }

    public class AssetFileDescriptor : IDisposable
    {
        internal AssetFileDescriptor(string path, long length) { FileDescriptor = path; Length = length; }

        public string FileDescriptor { get; }
        public long StartOffset => 0;
        public long Length { get; }

        public void Dispose() { }
    }
}
