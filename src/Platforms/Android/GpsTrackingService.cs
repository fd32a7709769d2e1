/*
 * Runs as a foreground location service that, every ten seconds while started, reads the device
 * position and posts it to the server named in preferences. It also polls the courier's active
 * orders to notify about ones not seen before, and retries the offline delivery queue.
 * OnStartCommand shows the persistent notification, takes a partial wake lock and starts the
 * timer, and OnDestroy releases them. The server address and courier code are read from
 * preferences on every cycle, so a change takes effect without restarting the service. The known
 * order ids and the first-load flag are static members of NotificationHelper, so they outlast any
 * single instance of this service.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using RallaVik.Utilities;

namespace RallaVik.Platforms.Android
{
    [Service(Name = "com.companyname.rallavik.GpsTrackingService", ForegroundServiceType = ForegroundService.TypeLocation)]
    public class GpsTrackingService : Service
    {
        /// <summary>
        /// A fixed id means a repeated StartForeground updates the same notification rather than
        /// adding a second one.
        /// </summary>
        private const int NotificationId = 9876;
        /// <summary>
        /// On Android 8 and later the notification builder refers to this id, so the channel must
        /// be registered under it first.
        /// </summary>
        private const string ChannelId = "gps_tracking_channel";
        private PowerManager.WakeLock? _wakeLock;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Set while a cycle runs, so a tick that fires before the previous cycle ends returns at
        /// once. One cycle can take well over ten seconds, because the location request and each
        /// HTTP call have their own ten-second timeouts.
        /// </summary>
        private bool _isReporting = false;

        /// <summary>
        /// Returning null means no client can bind, so the service is only ever started.
        /// </summary>
        public override IBinder? OnBind(Intent? intent) => null;

        /// <summary>
        /// A repeated start command (the screen opening again, a resumed session) releases the
        /// earlier wake lock and timer before making new ones.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
        {
            // The channel is registered before the notification is shown, because Android 8 and
            // later drops a notification whose channel does not exist.
            RegisterNotificationChannel();
            var notification = BuildNotification();

            // From Android 10 the location type is passed explicitly, matching the type declared
            // on the service attribute.
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                StartForeground(NotificationId, notification, ForegroundService.TypeLocation);
            }
            else
            {
                StartForeground(NotificationId, notification);
            }

            // Disposing the previous timer keeps a second start from leaving two timers ticking
            // side by side.
            _timer?.Dispose();
            if (_wakeLock != null && _wakeLock.IsHeld)
            {
                _wakeLock.Release();
            }

            // Wake lock para evitar sueño del procesador
            var powerManager = (PowerManager?)GetSystemService(Context.PowerService);
            // A partial wake lock keeps the CPU running with the screen off, so the timer still
            // fires. The tag only names the lock in system diagnostics.
            _wakeLock = powerManager?.NewWakeLock(WakeLockFlags.Partial, "GardalioDomi:GpsWakeLock");
            _wakeLock?.Acquire();

            // Iniciar el timer de rastreo y pedidos cada 10 segundos
            _timer = new System.Threading.Timer(async (state) =>
            {
                // Timer takes a void callback, so this async lambda is fire-and-forget, and this
                // catch is where any exception escaping the cycle ends up.
                try
                {
                    await EjecutarCicloRastreoAsync();
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine($"[ForegroundService] Error en timer callback: {ex.Message}");
                }
            }, null, 0, 10000);

            // Sticky asks Android to recreate the service after it is killed. It calls
            // OnStartCommand again, possibly with a null intent, which this method never reads.
            return StartCommandResult.Sticky;
        }

        private void RegisterNotificationChannel()
        {
            // Channels exist only from Android 8. Older versions skip registration and use the
            // channel-less builder below.
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channelName = "Rastreo de Mensajeros";
                var channelDesc = "Mantiene el rastreo de ubicación activo para las entregas.";
                var importance = NotificationImportance.Low; // Silencioso, no suena ni vibra constantemente
                var channel = new NotificationChannel(ChannelId, channelName, importance)
                {
                    Description = channelDesc
                };
                var manager = (NotificationManager?)GetSystemService(Context.NotificationService);
                manager?.CreateNotificationChannel(channel);
            }
        }

        private Notification BuildNotification()
        {
            string title = "Ruta de Mensajería Activa";
            string text = "Tu ubicación se está reportando a la central en segundo plano.";

            // Tapping the notification opens the app's launch activity.
            var intent = PackageManager?.GetLaunchIntentForPackage(PackageName);
            var pendingIntent = PendingIntent.GetActivity(
                this,
                0,
                intent,
                PendingIntentFlags.Immutable // Requerido desde API 31 para PendingIntents
            );

            Notification.Builder builder;
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                builder = new Notification.Builder(this, ChannelId);
            }
            else
            {
#pragma warning disable CA1422
                builder = new Notification.Builder(this);
#pragma warning restore CA1422
            }

            // Ongoing stops the user from swiping the notification away while the service runs.
            builder.SetContentTitle(title)
                   .SetContentText(text)
                   .SetSmallIcon(global::Android.Resource.Drawable.IcMenuMylocation)
                   .SetContentIntent(pendingIntent)
                   .SetOngoing(true);

            return builder.Build()!;
        }

        private async Task EjecutarCicloRastreoAsync()
        {
            if (_isReporting) return;
            _isReporting = true;

            try
            {
                // 1. Obtener geolocalización rápida
                var request = new Microsoft.Maui.Devices.Sensors.GeolocationRequest(
                    Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.Medium,
                    TimeSpan.FromSeconds(10));
                
                // Medium accuracy is requested with a ten-second limit. A null result skips the
                // report but not the order poll or the queue sync below.
                var location = await Microsoft.Maui.Devices.Sensors.Geolocation.Default.GetLocationAsync(request);

                if (location != null)
                {
                    string serverBaseUrl = Preferences.Default.Get("MensajeroBaseUrl", "");
                    string vendCodeStr = Preferences.Default.Get("MensajeroVendCode", "");

                    // The position is sent only when there is a server address and a courier code
                    // that parses as an integer.
                    if (!string.IsNullOrEmpty(serverBaseUrl) && int.TryParse(vendCodeStr, out int vendCode))
                    {
                        // 2. Reportar al endpoint actualizar-gps de la central
                        using var client = new System.Net.Http.HttpClient();
                        client.Timeout = TimeSpan.FromSeconds(10);

                        string url = $"{serverBaseUrl}/api/mensajerosapi/actualizar-gps";
                        // The double coordinates are cast to decimal for the JSON body, which
                        // keeps about fifteen significant digits.
                        var payload = new
                        {
                            MensajeroId = vendCode,
                            Latitud = (decimal)location.Latitude,
                            Longitud = (decimal)location.Longitude
                        };

                        // The success log is written only when the server accepts the post; a
                        // rejection is logged with its status.
                        var response = await client.PostAsJsonAsync(url, payload);
                        if (response.IsSuccessStatusCode)
                            System.Console.WriteLine($"[ForegroundService] Coordenadas enviadas con éxito: {location.Latitude}, {location.Longitude}");
                        else
                            System.Console.WriteLine($"[ForegroundService] El servidor rechazó las coordenadas (HTTP {response.StatusCode})");
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ForegroundService] Error en reporte GPS: {ex.Message}");
            }

            // 3. Consultar pedidos activos y disparar notificaciones nativas de Android
            try
            {
                // Settings are read again because this step runs even when the location step threw
                // or found no fix.
                string serverBaseUrl = Preferences.Default.Get("MensajeroBaseUrl", "");
                string vendCodeStr = Preferences.Default.Get("MensajeroVendCode", "");

                if (!string.IsNullOrEmpty(serverBaseUrl) && int.TryParse(vendCodeStr, out int vendCode))
                {
                    using var pedidosClient = new System.Net.Http.HttpClient();
                    pedidosClient.Timeout = TimeSpan.FromSeconds(10);

                    string pedidosUrl = $"{serverBaseUrl}/api/mensajerosapi/pedidos?vend_code={vendCode}";
                    var pedidosResponse = await pedidosClient.GetAsync(pedidosUrl);

                    if (pedidosResponse.IsSuccessStatusCode)
                    {
                        var activos = await pedidosResponse.Content.ReadFromJsonAsync<List<DomicilioMensajeroModel>>();
                        if (activos != null)
                        {
                            bool hasNew = false;
                            string? firstClientName = null;
                            int newCount = 0;

                            // The set is locked while it is compared and changed, because it is
                            // static and the same object on every tick.
                            lock (NotificationHelper.KnownPedidoIds)
                            {
                                foreach (var p in activos)
                                {
                                    if (!NotificationHelper.KnownPedidoIds.Contains(p.Id))
                                    {
                                        NotificationHelper.KnownPedidoIds.Add(p.Id);
                                        // On the first successful poll all current ids are
                                        // recorded silently, so orders already assigned when
                                        // tracking starts raise no notification.
                                        if (!NotificationHelper.IsFirstLoad)
                                        {
                                            hasNew = true;
                                            newCount++;
                                            if (firstClientName == null)
                                                firstClientName = p.ClienteNombre;
                                        }
                                    }
                                }

                                var currentIds = new HashSet<string>();
                                foreach (var p in activos) currentIds.Add(p.Id);
                                // Ids no longer returned are dropped, so the set mirrors the
                                // current list, and an order that disappears and returns counts as
                                // new again. Example: known {A, B} and the server returns [B, C,
                                // D], so C and D are new, newCount is 2, and the set becomes {B,
                                // C, D}.
                                NotificationHelper.KnownPedidoIds.RemoveWhere(id => !currentIds.Contains(id));
                                
                                NotificationHelper.IsFirstLoad = false;
                            }

                            if (hasNew)
                            {
                                string title = "📋 Nuevo Domicilio Asignado";
                                // With one new order the message names that order's client. With
                                // several it shows only the count.
                                string msg = newCount == 1
                                    ? $"Nuevo Domicilio: {firstClientName}"
                                    : $"Tienes {newCount} nuevos domicilios asignados.";

                                NotificationHelper.ShowNotificationWithSound(title, msg);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ForegroundService] Error al consultar pedidos en segundo plano: {ex.Message}");
            }

            // 4. Intentar sincronizar cola offline pendiente en segundo plano
            try
            {
                string serverBaseUrl = Preferences.Default.Get("MensajeroBaseUrl", "");
                if (!string.IsNullOrEmpty(serverBaseUrl))
                {
                    // This runs on every tick, even without a location fix or a courier code. The
                    // helper itself returns early when there is no internet access.
                    await OfflineQueueHelper.SincronizarColaAsync(serverBaseUrl);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ForegroundService] Error al sincronizar cola: {ex.Message}");
            }

            // Cleared only after all three steps. Each step catches its own errors, so the flag is
            // always reached and the next tick can start a cycle.
            _isReporting = false;
        }

        public override void OnDestroy()
        {
            // Stops further ticks. A cycle that is already running finishes on its own.
            _timer?.Dispose();
            if (_wakeLock != null && _wakeLock.IsHeld)
            {
                _wakeLock.Release();
            }
            // Passing true also removes the ongoing notification.
            StopForeground(true);
            base.OnDestroy();
        }
    }
}
