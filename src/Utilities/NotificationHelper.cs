/*
 * Shows an Android alert made of two independent steps: it plays a bundled sound asset through
 * MediaPlayer, then posts a high-priority notification that opens the app when tapped. Each step
 * catches and logs its own exceptions to the console, so a missing sound file does not stop the
 * notification, and a notification error does not stop the sound. The notification channel has its
 * sound turned off, so the only audible alert comes from the MediaPlayer step. A separate entry
 * point asks for the notification permission on Android 13 and later. Two static fields hold a
 * shared set of string IDs and a first-load flag.
 */
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System;
using System.Collections.Generic;

namespace RallaVik.Utilities
{
    public static class NotificationHelper
    {
        /// <summary>
        /// Sound starts first and the notification is posted right after it. Failures in either
        /// step are logged, not thrown, so the caller gets no signal that anything went wrong.
        /// </summary>
        public static void ShowNotificationWithSound(string title, string message)
        {
            PlayCustomSound();
            ShowAndroidNotification(title, message);
        }

        private static void PlayCustomSound()
        {
            try
            {
                // Reproducir "notification_campana.mp3" de uso general en Android
                var context = global::Android.App.Application.Context;
                // OpenFd only works for assets stored uncompressed in the package; otherwise it
                // throws and the catch below logs it. If Assets is null, fd is null and nothing
                // plays.
                var fd = context.Assets?.OpenFd("notification_campana.mp3");
                if (fd != null)
                {
                    var mediaPlayer = new Android.Media.MediaPlayer();
                    // The offset and length are needed because the descriptor points into the
                    // whole package file, not just this asset.
                    mediaPlayer.SetDataSource(fd.FileDescriptor, fd.StartOffset, fd.Length);
                    
                    // Configurar atributos de audio como sonido de notificación
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                    {
                        // From API 26 on, audio attributes mark playback as a notification sound;
                        // older devices fall back to the notification stream. Either way it
                        // follows the notification volume.
                        var audioAttributes = new Android.Media.AudioAttributes.Builder()
                            .SetUsage(Android.Media.AudioUsageKind.Notification)
                            .SetContentType(Android.Media.AudioContentType.Sonification)
                            .Build();
                        mediaPlayer.SetAudioAttributes(audioAttributes);
                    }
                    else
                    {
                        mediaPlayer.SetAudioStreamType(Android.Media.Stream.Notification);
                    }

                    // Prepare runs synchronously on the calling thread and must finish before
                    // Start.
                    mediaPlayer.Prepare();
                    mediaPlayer.Start();
                    // The handler keeps the player and the descriptor referenced until playback
                    // ends, then frees both.
                    mediaPlayer.Completion += (s, e) => {
                        mediaPlayer.Release();
                        fd.Dispose();
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Error al reproducir sonido: " + ex.Message);
            }
        }

        private static void ShowAndroidNotification(string title, string message)
        {
            try
            {
                var context = global::Android.App.Application.Context;
                // The builder below uses the same ID. Once Android has created a channel, calling
                // create again only updates its name and description, so changes to lights,
                // vibration or sound here do not reach devices where the channel already exists.
                string channelId = "gexfardomi_alerts";
                string channelName = "Alertas Domicilios GardalioDomi";

                // Crear canal de notificaciones para Android 8.0+
                var notificationManager = (global::Android.App.NotificationManager?)context.GetSystemService(global::Android.Content.Context.NotificationService);
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                {
                    var channel = new global::Android.App.NotificationChannel(channelId, channelName, global::Android.App.NotificationImportance.High)
                    {
                        Description = "Canal de notificaciones de alta prioridad para domicilios nuevos"
                    };
                    channel.EnableLights(true);
                    channel.EnableVibration(true);
                    channel.SetShowBadge(true);
                    // Desactivamos el sonido en el canal para controlarlo manualmente con MediaPlayer
                    channel.SetSound(null, null);

                    if (notificationManager != null)
                    {
                        notificationManager.CreateNotificationChannel(channel);
                    }
                }

                // Intent para abrir la app al tocar la notificación
                var intent = context.PackageManager?.GetLaunchIntentForPackage(context.PackageName);
                if (intent != null)
                {
                    // ClearTop with SingleTop brings an existing instance of the launch activity
                    // to the front instead of stacking a new one.
                    intent.AddFlags(global::Android.Content.ActivityFlags.ClearTop | global::Android.Content.ActivityFlags.SingleTop);
                }
                // The request code is random in 1000–9998, since Next's upper bound is exclusive.
                // Immutable is required from API 31. UpdateCurrent replaces the extras of a
                // matching pending intent.
                var pendingIntent = global::Android.App.PendingIntent.GetActivity(
                    context, 
                    new Random().Next(1000, 9999), 
                    intent, 
                    global::Android.App.PendingIntentFlags.Immutable | global::Android.App.PendingIntentFlags.UpdateCurrent);

                // Construir la notificación
                var builder = new NotificationCompat.Builder(context, channelId)
                    .SetContentTitle(title)
                    .SetContentText(message)
                    .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo) // Ícono de información predeterminado
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent)
                    .SetPriority(NotificationCompat.PriorityHigh)
                    .SetDefaults(NotificationCompat.DefaultLights | NotificationCompat.DefaultVibrate) // Usar Vibrate y Lights del sistema
                    .SetVisibility(NotificationCompat.VisibilityPublic);

                // Lanzar notificación
                if (notificationManager != null)
                {
                    // The ID is random in 1000–9998, so each call usually adds a separate
                    // notification. If two calls draw the same number, for example 4321, the
                    // second replaces the first.
                    notificationManager.Notify(new Random().Next(1000, 9999), builder.Build());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Error al mostrar notificación Android: " + ex.Message);
            }
        }

        public static void RequestNotificationPermission()
        {
            try
            {
                // POST_NOTIFICATIONS is a runtime permission only from API 33; older versions
                // grant it at install.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Tiramisu)
                {
                    var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                    if (activity != null)
                    {
                        string permission = "android.permission.POST_NOTIFICATIONS";
                        if (ContextCompat.CheckSelfPermission(activity, permission) != Android.Content.PM.Permission.Granted)
                        {
                            // Code 101 is returned to the activity's permission-result callback.
                            // The request is not awaited here, so the result is unknown when this
                            // method returns.
                            ActivityCompat.RequestPermissions(activity, new[] { permission }, 101);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Error al solicitar permisos Android 13+: " + ex.Message);
            }
        }

        // Rastrea los IDs de pedidos conocidos para detectar nuevos domicilios entrantes
        public static readonly HashSet<string> KnownPedidoIds = new HashSet<string>();
        public static bool IsFirstLoad = true;
    }
}
