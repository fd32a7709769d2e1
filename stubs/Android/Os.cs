// Stand-in for Android's Android.OS, Android.Media, Android.Runtime and Android.Resource API: a
// recent API level, wake locks, and a media player whose playback goes to DeviceOutput.
namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 34 in this stub; Android reports the running device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public enum BuildVersionCodes { O = 26, Q = 29, Tiramisu = 33, UpsideDownCake = 34 }

    public class Bundle
    {
    }

    public interface IBinder
    {
    }

    public class PowerManager
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new();

        public class WakeLock
        {
            public bool IsHeld { get; private set; }

            /// <summary>
            /// Only a flag here, so one Release undoes any number of Acquire calls, unlike Android,
            /// whose wake locks are reference-counted by default.
            /// </summary>
            public void Acquire() => IsHeld = true;

            public void Release()
            {
                if (!IsHeld) throw new InvalidOperationException("WakeLock under-locked");
                IsHeld = false;
            }
        }
    }

    public enum WakeLockFlags { Partial = 1 }
}

namespace Android.Media
{
    public class MediaPlayer
    {
        string? source;

        public event EventHandler? Completion;

        public void SetDataSource(string fileDescriptor, long offset, long length) => source = fileDescriptor;
        public void SetAudioAttributes(AudioAttributes attributes) { }
        public void SetAudioStreamType(Stream streamType) { }
        public void Prepare() { }

        /// <summary>Plays at once and completes shortly after, on another thread.</summary>
        public void Start()
        {
            DeviceOutput.Show($"🔊 Sonido: {Path.GetFileName(source)}");
            Task.Delay(100).ContinueWith(_ => Completion?.Invoke(this, EventArgs.Empty));
        }

        public void Release() { }
    }

    public class AudioAttributes
    {
        public class Builder
        {
            public Builder SetUsage(AudioUsageKind usage) => this;
            public Builder SetContentType(AudioContentType contentType) => this;
            public AudioAttributes Build() => new();
        }
    }

    public enum AudioUsageKind { Notification = 5 }

    public enum AudioContentType { Sonification = 4 }

    public enum Stream { Notification = 5 }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace Android
{
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcDialogInfo = 17301659;
            public const int IcMenuMylocation = 17301575;
        }
    }
}
