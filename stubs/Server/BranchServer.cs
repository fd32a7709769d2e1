// Stand-in for one pharmacy branch's server: the HTTP/JSON API that the app calls, kept in memory.
// Start it with `dotnet run --project stubs/Server -- --urls http://localhost:5080`, or in-process
// through BranchServer.Create.
using System.Net;
using System.Text;
using System.Text.Json.Serialization;

namespace RallaVik.Server;

public static class BranchServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var branch = new Branch();

        app.MapGet("/api/mensajerosapi/list", () => branch.Run(() => Results.Ok(branch.Couriers.Select(Listed))));

        app.MapPost("/api/mensajerosapi/login", (LoginRequest req) => branch.Run(() =>
        {
            var c = branch.Couriers.FirstOrDefault(c => c.VendEstatus == 1 && c.Clave == req.Clave
                && string.Equals(c.VendName, req.Usuario, StringComparison.OrdinalIgnoreCase));
            return Results.Ok(new { success = c != null, vendCode = c?.VendCode ?? 0, vendName = c?.VendName ?? "" });
        }));

        app.MapPost("/api/mensajerosapi/crear", (CourierRequest req) => branch.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(req.VendName) || string.IsNullOrWhiteSpace(req.Clave))
                return Error(400, "El nombre y la clave son requeridos.");
            if (branch.FindByName(req.VendName) != null)
                return Error(400, $"Ya existe un mensajero llamado {req.VendName}.");
            var c = new Courier { VendCode = branch.Couriers.Count == 0 ? 1 : branch.Couriers.Max(x => x.VendCode) + 1,
                VendName = req.VendName.Trim(), Clave = req.Clave, Telefono = req.Telefono ?? "" };
            branch.Couriers.Add(c);
            return Results.Ok(Listed(c));
        }));

        app.MapPost("/api/mensajerosapi/actualizar", (CourierRequest req) => branch.Run(() =>
        {
            var c = branch.Couriers.FirstOrDefault(x => x.VendCode == req.VendCode);
            if (c == null) return Error(404, "Mensajero no encontrado.");
            if (string.IsNullOrWhiteSpace(req.VendName)) return Error(400, "El nombre es requerido.");
            c.VendName = req.VendName.Trim();
            if (!string.IsNullOrEmpty(req.Clave)) c.Clave = req.Clave;
            c.Telefono = req.Telefono ?? "";
            c.VendEstatus = req.VendEstatus;
            return Results.Ok();
        }));

        app.MapPost("/api/mensajerosapi/eliminar", (CourierRequest req) => branch.Run(() =>
            branch.Couriers.RemoveAll(x => x.VendCode == req.VendCode) > 0 ? Results.Ok() : Error(404, "Mensajero no encontrado.")));

        app.MapPost("/api/mensajerosapi/actualizar-gps", (GpsRequest req) => branch.Run(() =>
        {
            var c = branch.Couriers.FirstOrDefault(x => x.VendCode == req.MensajeroId);
            if (c == null) return Error(404, "Mensajero no encontrado.");
            if (c.Latitude != req.Latitud || c.Longitude != req.Longitud) c.StoppedSince = DateTime.Now;
            c.Latitude = req.Latitud;
            c.Longitude = req.Longitud;
            return Results.Ok();
        }));

        app.MapGet("/api/mensajerosapi/pedidos", (int vend_code) => branch.Run(() => Results.Ok(
            branch.Pending().Where(o => o.CodigoMensajero == vend_code).Select(o => new
            {
                id = o.Id.ToString(), tipo = "MANUAL", clienteNombre = o.Cliente, direccion = o.Direccion, telefono = o.Telefono,
                montoTotal = o.MontoTotal, tipoPago = o.TipoPago, vueltoDe = o.VueltoDe, observaciones = o.Observaciones, urlLocation = o.UrlLocation
            }))));

        app.MapPost("/api/mensajerosapi/entregar", (DeliverRequest req) => branch.Run(() =>
        {
            var o = branch.Orders.FirstOrDefault(x => x.Id.ToString() == req.PedidoId);
            if (o == null) return Error(404, "Pedido no encontrado.");
            if (o.Estatus == 3) return Error(409, "El pedido fue cancelado.");
            if (o.Estatus == 1)
            {
                o.Estatus = 2;
                o.EntregadoEn = DateTime.Now;
                o.MontoEntregado = req.MontoEntregado;
                o.ObservacionesEntrega = req.Observaciones;
            }
            return Results.Ok();
        }));

        app.MapPost("/api/domiciliosapi/crear-manual-json", (ManualOrderRequest req) => branch.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(req.Cliente) || string.IsNullOrWhiteSpace(req.UrlLocation))
                return Error(400, "El cliente y la URL de localización son requeridos.");
            if (!branch.Couriers.Any(c => c.VendCode == req.CodigoMensajero))
                return Error(400, $"El mensajero {req.CodigoMensajero} no existe.");
            var o = new Order { Id = branch.Orders.Count + 1, Cliente = req.Cliente, Direccion = req.Direccion ?? "", Telefono = req.Telefono ?? "",
                MontoTotal = req.MontoTotal, VueltoDe = req.VueltoDe, Observaciones = req.Observaciones ?? "", UrlLocation = req.UrlLocation,
                TipoPago = req.TipoPago ?? "", CodigoMensajero = req.CodigoMensajero, Fecha = DateTime.Now };
            branch.Orders.Add(o);
            return Results.Ok(new { id = o.Id });
        }));

        app.MapGet("/api/domiciliosapi/pedidos-manuales-activos", () => branch.Run(() => Results.Ok(branch.Pending().Select(o => new
        {
            idDomicilio = o.Id, clienteNombre = o.Cliente, direccion = o.Direccion, telefono = o.Telefono,
            nombreMensaj = branch.Couriers.FirstOrDefault(c => c.VendCode == o.CodigoMensajero)?.VendName ?? "",
            montoTotal = o.MontoTotal, domiEstatus = o.Estatus, domiDate = o.Fecha
        }))));

        app.MapPost("/api/domiciliosapi/cancelar-domicilio-manual", (CancelRequest req) => branch.Run(() =>
        {
            var o = branch.Orders.FirstOrDefault(x => x.Id == req.Id);
            if (o == null) return Error(404, "Pedido no encontrado.");
            if (o.Estatus != 1) return Error(409, o.Estatus == 2 ? "El pedido ya fue entregado." : "El pedido ya fue cancelado.");
            o.Estatus = 3;
            return Results.Ok();
        }));

        app.MapGet("/api/domiciliosapi/resumen-entregados-dias", () => branch.Run(() => Results.Ok(branch.Orders
            .Where(o => o.Estatus == 2).GroupBy(o => o.EntregadoEn!.Value.Date).OrderByDescending(g => g.Key)
            .Select(g => new { fecha = g.Key.ToString("yyyy-MM-dd"), cantidad = g.Count(), total = g.Sum(o => o.MontoTotal) }))));

        app.MapGet("/api/mapa/mensajeros", () => branch.Run(() => Results.Ok(branch.Tracked())));

        app.MapGet("/Mapa", () => branch.Run(() =>
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Mapa</title></head><body><h1>Mensajeros</h1><ul>");
            foreach (var t in branch.Tracked())
                html.Append($"<li>{WebUtility.HtmlEncode(t.vendName)}: {t.lastLatitude}, {t.lastLongitude} ({t.activeDeliveries} activos)</li>");
            return Results.Content(html.Append("</ul></body></html>").ToString(), "text/html");
        }));

        return app;
    }

    static IResult Error(int status, string text) => Results.Text(text, statusCode: status);

    static object Listed(Courier c) => new { vendCode = c.VendCode, vendName = c.VendName, telefono = c.Telefono, vendEstatus = c.VendEstatus };

    class Branch
    {
        public readonly List<Courier> Couriers = new();
        public readonly List<Order> Orders = new();

        public IResult Run(Func<IResult> call)
        {
            lock (this) return call();
        }

        public Courier? FindByName(string name) =>
            Couriers.FirstOrDefault(c => string.Equals(c.VendName, name.Trim(), StringComparison.OrdinalIgnoreCase));

        public IEnumerable<Order> Pending() => Orders.Where(o => o.Estatus == 1);

        public List<Tracked> Tracked() => Couriers.Where(c => c.StoppedSince != null).Select(c => new Tracked(
            c.VendCode, c.VendName, c.Telefono, c.Latitude, c.Longitude, Pending().Count(o => o.CodigoMensajero == c.VendCode),
            (int)(DateTime.Now - c.StoppedSince!.Value).TotalMinutes)).ToList();
    }

    record Tracked(int vendCode, string vendName, string telefono, decimal lastLatitude, decimal lastLongitude, int activeDeliveries, int minutesStopped);

    class Courier
    {
        public int VendCode, VendEstatus = 1;
        public string VendName = "", Clave = "", Telefono = "";
        public decimal Latitude, Longitude;
        public DateTime? StoppedSince;
    }

    class Order
    {
        public int Id, CodigoMensajero, Estatus = 1;
        public string Cliente = "", Direccion = "", Telefono = "", Observaciones = "", UrlLocation = "", TipoPago = "";
        public string? ObservacionesEntrega;
        public decimal MontoTotal, MontoEntregado;
        public decimal? VueltoDe;
        public DateTime Fecha;
        public DateTime? EntregadoEn;
    }

    record LoginRequest(string? Usuario, string? Clave);
    record CourierRequest(int VendCode, string? VendName, string? Clave, string? Telefono, int VendEstatus);
    record GpsRequest(int MensajeroId, decimal Latitud, decimal Longitud);
    record DeliverRequest(string? PedidoId, string? Tipo, string? Observaciones, decimal MontoEntregado);
    record CancelRequest(int Id);
    record ManualOrderRequest(string? Cliente, string? Direccion, string? Telefono,
        [property: JsonPropertyName("monto_total")] decimal MontoTotal,
        [property: JsonPropertyName("vuelto_de")] decimal? VueltoDe, string? Observaciones,
        [property: JsonPropertyName("urllocation")] string? UrlLocation,
        [property: JsonPropertyName("tipo_pago")] string? TipoPago,
        [property: JsonPropertyName("codigo_mensajero")] int CodigoMensajero);
}
