/*
 * Keeps deliveries that could not be sent in a JSON file under app data and replays them to the
 * server later. Every read and write of the file goes through one lock object. Enqueue and
 * RemoveFromQueue hold that lock around their own call to GetQueue, which takes it again; C# locks
 * are reentrant, so the nested lock does not block. SincronizarColaAsync reads a snapshot, posts
 * each entry, and removes only the entries the server accepts, rewriting the file once per
 * removal.
 */
using System;
using System.Text.Json;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.IO;

namespace RallaVik.Utilities
{
    /// <summary>
    /// One pending delivery as stored in the file. The pair Id and Tipo identifies it, both for the
    /// duplicate check and for removal.
    /// </summary>
    public class QueuedDelivery
    {
        public string Id { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Observaciones { get; set; } = string.Empty;
        public decimal MontoEntregado { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public static class OfflineQueueHelper
    {
        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        private static readonly string QueueFilePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "pending_deliveries.json");
        private static readonly object FileLock = new object();

        /// <summary>
        /// An unreadable file reads as an empty queue; Enqueue and RemoveFromQueue ask for the
        /// error instead, so they never overwrite a file they could not read.
        /// </summary>
        public static List<QueuedDelivery> GetQueue(bool throwOnError = false)
        {
            lock (FileLock)
            {
                try
                {
                    // A missing file is a normal empty queue, not an error.
                    if (!File.Exists(QueueFilePath))
                        return new List<QueuedDelivery>();
                    
                    var json = File.ReadAllText(QueueFilePath);
                    // A file whose JSON is the literal null reads as an empty list.
                    return JsonSerializer.Deserialize<List<QueuedDelivery>>(json) ?? new List<QueuedDelivery>();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Error reading offline queue: {ex.Message}");
                    if (throwOnError) throw;
                    return new List<QueuedDelivery>();
                }
            }
        }

        public static void Enqueue(string id, string tipo, string observaciones, decimal montoEntregado)
        {
            lock (FileLock)
            {
                try
                {
                    List<QueuedDelivery> queue;
                    try
                    {
                        // Reading with throwOnError stops a corrupt file from being replaced by a
                        // queue holding only the new entry.
                        queue = GetQueue(throwOnError: true);
                    }
                    catch (Exception)
                    {
                        // An unreadable file is kept aside with its deliveries, and a new queue starts.
                        File.Move(QueueFilePath, $"{QueueFilePath}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
                        queue = new List<QueuedDelivery>();
                    }
                    // If the same Id and Tipo is already queued, nothing is written, so the first
                    // entry's observations and amount are kept.
                    if (queue.Exists(q => q.Id == id && q.Tipo == tipo))
                        return; // prevent duplicates

                    queue.Add(new QueuedDelivery
                    {
                        Id = id,
                        Tipo = tipo,
                        Observaciones = observaciones,
                        MontoEntregado = montoEntregado,
                        Timestamp = DateTime.Now
                    });

                    var json = JsonSerializer.Serialize(queue);
                    // The whole list is rewritten on each call. A failed write is only logged by
                    // the outer catch.
                    File.WriteAllText(QueueFilePath, json);
                    Console.WriteLine($"✅ Enqueued offline delivery #{id} successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Error enqueuing delivery: {ex.Message}");
                }
            }
        }

        public static void RemoveFromQueue(string id, string tipo)
        {
            lock (FileLock)
            {
                try
                {
                    // If the file cannot be read, the catch logs the error and leaves the file
                    // untouched rather than writing an empty list over it.
                    var queue = GetQueue(throwOnError: true);
                    // Removes every entry with this pair, or none if nothing matches.
                    queue.RemoveAll(q => q.Id == id && q.Tipo == tipo);
                    
                    var json = JsonSerializer.Serialize(queue);
                    File.WriteAllText(QueueFilePath, json);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Error removing from queue: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Intenta sincronizar la cola pendiente con el servidor de forma silenciosa y transparente.
        /// Retorna true si se sincronizó al menos una entrega o la cola ya estaba vacía.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> SincronizarColaAsync(string serverBaseUrl)
        {
            // Without internet access the queue is not read, and false is returned.
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
                return false;

            var queue = GetQueue();
            if (queue.Count == 0)
                return true;

            Console.WriteLine($"📡 Sincronizando cola offline... ({queue.Count} entregas pendientes)");
            bool anySuccess = false;

            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            var url = $"{serverBaseUrl}/api/mensajerosapi/entregar";

            // Intentar entregar cada elemento en cola
            foreach (var item in new List<QueuedDelivery>(queue))
            {
                try
                {
                    var req = new
                    {
                        PedidoId = item.Id,
                        Tipo = item.Tipo,
                        Observaciones = item.Observaciones,
                        MontoEntregado = item.MontoEntregado
                    };

                    var response = await client.PostAsJsonAsync(url, req);
                    // A rejected entry stays queued and the loop moves on to the next one. Only an
                    // exception, such as a network failure or timeout, stops the loop.
                    if (response.IsSuccessStatusCode)
                    {
                        RemoveFromQueue(item.Id, item.Tipo);
                        anySuccess = true;
                        Console.WriteLine($"✅ Sincronizado exitosamente: Domicilio #{item.Id}");
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ El servidor rechazó la entrega #{item.Id} (HTTP {response.StatusCode})");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Error de comunicación al sincronizar #{item.Id}: {ex.Message}");
                    break; // ante error de red, abortar inmediatamente para al menos intentarlo más tarde
                }
            }

            // Example: with three entries where the first is rejected, the second accepted and the
            // third throws, this returns true and the file keeps the first and third.
            return anySuccess;
        }
    }
}
