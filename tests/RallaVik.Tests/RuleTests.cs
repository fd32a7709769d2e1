using RallaVik.Utilities;

namespace RallaVik.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public async Task AdminBranchCodes_SchemeTagsAndAnUnreachableBranch()
    {
        await using var branch = await Branch.StartAsync();
        using var phone = Device.Start();

        Assert.Contains("Por favor ingresa el código de farmacia", phone.Last("click Modo Administrador", "click Ingresar"));
        // A comma plus space also separates codes. One unreachable branch aborts the whole
        // sign-in, names that branch and returns to the admin access screen.
        var refused = phone.Last("ok", $"type EntryFarmacia localhost:1, {branch.Code}", "type EntryUsuario domi", "type EntryClave <ADMIN_PASSWORD>", "click Ingresar");
        Assert.Contains("No se pudo establecer conexión con la sucursal 'localhost:1'", refused);
        Assert.Contains("══ Acceso Administrador ══", phone.Run("ok"));

        // An explicit scheme and a trailing slash; a host with dots is tagged by its first label.
        phone.Do($"type EntryFarmacia http://127.0.0.1:{new Uri(branch.Url).Port}/; {branch.Code}", "click Ingresar");
        var mapa = phone.Run("tab Mapa");
        Assert.Contains("Mapa de Seguimiento (127) 🗺️", mapa);
        // The trailing slash is dropped, so the map URL has no double slash.
        Assert.Contains($"🌐 {branch.Url}/Mapa", mapa);
        Assert.Contains($"[127] [{branch.Code}]", phone.Run("click Sucursal"));
    }

    [Fact]
    public async Task CourierSignIn_UrlRules_Failures_AndTheRememberedPharmacy()
    {
        await using var branch = await Branch.StartAsync();
        await branch.Courier("Ana");
        using var phone = Device.Start();

        Assert.Contains("Por favor ingresa el código de farmacia, usuario y clave.", phone.Last("click Modo Mensajero", "type EntryUsuario ana", "click Ingresar"));
        // Without a scheme the login goes over https, which the branch does not speak.
        Assert.Contains("Error de Conexión: No se pudo conectar con el servidor central", phone.Last("ok", $"type EntryFarmacia {branch.Code}", "type EntryClave 1", "click Ingresar"));
        // An explicit http scheme, even with a trailing slash, reaches the branch.
        Assert.Contains("══ Mis Domicilios ══", phone.Last("ok", $"type EntryFarmacia http://{branch.Code}/", "click Ingresar"));

        var again = phone.Last("click Cerrar Sesión", "yes", "click Modo Mensajero");
        Assert.Contains("Dispositivo Listo para Conexión", again);
        // The pharmacy is remembered after logout. The user field shows "Ana" although "ana" was
        // typed.
        Assert.Contains("Ej. mensajero1: Ana", again);
        // Reconfiguring clears the remembered pharmacy and its banner.
        var reset = phone.Run("click Reconfigurar dispositivo");
        Assert.Contains("Ej. farmacia1 o dominio.example: \n", reset);
        Assert.DoesNotContain("Dispositivo Listo", reset);
    }

    [Fact]
    public async Task SharedText_ParsesPhoneFormatsAndMapsUrls()
    {
        await using var branch = await Branch.StartAsync();
        using var phone = Device.Start();
        phone.SignInAdmin(branch);

        // A phone number split by spaces is joined into ten digits, and a maps.google.com link is
        // accepted as the location.
        var first = phone.Run("share Pedido: llamar al 829 555 1234 https://maps.google.com/?q=18.4,-69.9 casa azul");
        Assert.Contains("809-555-0199: 8295551234", first);
        Assert.Contains("https://maps.app.goo.gl/...: https://maps.google.com/?q=18.4,-69.9", first);
        var second = phone.Last("ok", "share cliente 8495551234 sin ubicación");
        Assert.Contains("809-555-0199: 8495551234", second);
        // Unformatted digits are accepted. The notes field receives the whole shared text under a
        // header line.
        Assert.Contains("Ej. Entregar en la puerta trasera...: [Texto Compartido WhatsApp]:\ncliente 8495551234 sin ubicación", second);
        // Leaving the tab and coming back drops the parser banner.
        Assert.DoesNotContain("Lector Inteligente", phone.Last("ok", "tab Mapa", "tab Registro"));
    }

    [Fact]
    public async Task ManualRegistration_PaymentAndChangeRules_Validation_ServerErrors()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        using var phone = Device.Start();
        phone.SignInAdmin(branch);
        phone.Do("type EntryCliente Juan", "type EntryUrl https://maps.app.goo.gl/x");

        // Client and URL are filled here, so the courier check is reached, and it comes before the
        // amount check.
        Assert.Contains("Por favor selecciona un mensajero", phone.Run("click Registrar"));
        phone.Do("ok", $"pick PickerMensajero Ana ({branch.Code})");
        Assert.Contains("Monto Inválido", phone.Last("type EntryMonto abc", "click Registrar"));
        // Choosing Sí reveals the "paga con" field, and leaving it empty is refused.
        Assert.Contains("[7] Efectivo\n¿Lleva Cambio?\n[8] Sí\n¿Paga con de?\n[9] RD$ 1000.00: \n", phone.Last("ok", "type EntryMonto 300", "pick PickerCambio Sí"));
        Assert.Contains("Cambio Inválido", phone.Run("click Registrar"));
        phone.Do("ok", "type EntryVueltoDe 500");
        // Tarjeta hides the change fields.
        Assert.Contains("[7] Tarjeta\nMensajero Asignado", phone.Run("pick PickerPago Tarjeta"));
        // Returning to Efectivo resets change to No, so the next step picks Sí and types 500
        // again.
        Assert.Contains("[8] No\nMensajero Asignado", phone.Run("pick PickerPago Efectivo"));
        phone.Do("pick PickerCambio Sí", "type EntryVueltoDe 500", "click Registrar", "ok");
        var pedido = (await branch.Get("/api/mensajerosapi/pedidos?vend_code=" + ana))[0];
        Assert.Equal(500m, pedido.GetProperty("vueltoDe").GetDecimal());
        Assert.Equal("Efectivo", pedido.GetProperty("tipoPago").GetString());

        // The courier is deleted on the server while the phone still lists him. The 400 reply's
        // status and message are shown.
        await branch.Post("/api/mensajerosapi/eliminar", new { vendCode = ana });
        var error = phone.Last("type EntryCliente Pedro", "type EntryUrl https://maps.app.goo.gl/y", $"pick PickerMensajero Ana ({branch.Code})", "click Registrar");
        Assert.Contains($"❌ Error en Servidor: No se pudo guardar el domicilio: BadRequest\nEl mensajero {ana} no existe.", error);
    }

    [Fact]
    public async Task OfflineQueue_NoDuplicates_RejectedKept_NetworkErrorAndOfflineSendNothing()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        int cancelado = await branch.Order(ana, "Juan");
        int pendiente = await branch.Order(ana, "Pedro");
        await branch.Post("/api/domiciliosapi/cancelar-domicilio-manual", new { id = cancelado });
        using var phone = Device.Start();

        OfflineQueueHelper.Enqueue(cancelado.ToString(), "MANUAL", "", 10);
        OfflineQueueHelper.Enqueue(cancelado.ToString(), "MANUAL", "otra", 20);
        OfflineQueueHelper.Enqueue(pendiente.ToString(), "MANUAL", "", 10);
        // Enqueueing the same id and type twice keeps one entry, so three calls leave two.
        Assert.Equal(2, OfflineQueueHelper.GetQueue().Count);

        // An unreachable server makes the sync report false and leaves the queue whole.
        Assert.False(await OfflineQueueHelper.SincronizarColaAsync("http://localhost:1"));
        Assert.Equal(2, OfflineQueueHelper.GetQueue().Count);
        phone.Run("offline");
        // While the device is offline nothing is sent, even to a reachable branch.
        Assert.False(await OfflineQueueHelper.SincronizarColaAsync(branch.Url));
        Assert.Equal(2, OfflineQueueHelper.GetQueue().Count);

        phone.Run("online");
        Assert.True(await OfflineQueueHelper.SincronizarColaAsync(branch.Url));
        // The pending delivery is sent and removed. The one the server rejects for its cancelled
        // order stays queued until RemoveFromQueue.
        Assert.Equal(cancelado.ToString(), Assert.Single(OfflineQueueHelper.GetQueue()).Id);
        Assert.Empty((await branch.Get("/api/mensajerosapi/pedidos?vend_code=" + ana)).EnumerateArray());
        OfflineQueueHelper.RemoveFromQueue(cancelado.ToString(), "MANUAL");
        Assert.Empty(OfflineQueueHelper.GetQueue());

        // A file cut short by an interrupted write is kept aside, not overwritten by the next delivery.
        var file = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "pending_deliveries.json");
        File.WriteAllText(file, "[{\"Id\":\"7\",\"Ti");
        OfflineQueueHelper.Enqueue("8", "MANUAL", "", 10);
        // The cut-short file is moved byte for byte to a *.unreadable file, and the new queue
        // holds only the new delivery.
        Assert.Equal("[{\"Id\":\"7\",\"Ti", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "*.unreadable"))));
        Assert.Equal("8", Assert.Single(OfflineQueueHelper.GetQueue()).Id);
    }

    [Fact]
    public async Task Tracking_SeveralNewOrdersGiveTheirCount()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        using var phone = Device.Start();
        phone.SignInCourier(branch, "ana");
        await branch.Order(ana, "Juan");
        await branch.Order(ana, "Pedro");

        var cycle = phone.Run("wait 11");
        // Two new orders in one cycle give a count, not client names.
        Assert.Contains("🔔 Notificación: 📋 Nuevo Domicilio Asignado — Tienes 2 nuevos domicilios asignados.", cycle);
    }

    [Fact]
    public void TrackingModel_LongStopAlertOnlyWithDeliveries()
    {
        // The stop alert starts at exactly 15 minutes and needs at least one active delivery.
        Assert.True(new MensajeroTrackingModel { ActiveDeliveries = 1, MinutesStopped = 15 }.IsStoppedAlert);
        Assert.False(new MensajeroTrackingModel { ActiveDeliveries = 1, MinutesStopped = 14 }.IsStoppedAlert);
        Assert.False(new MensajeroTrackingModel { ActiveDeliveries = 0, MinutesStopped = 60 }.IsStoppedAlert);
        Assert.Equal("EN RUTA", new MensajeroTrackingModel { ActiveDeliveries = 2 }.StatusText);
        Assert.Equal("DISPONIBLE", new MensajeroTrackingModel().StatusText);
    }

    [Fact]
    public async Task CourierScreen_RefreshFailureAlerts_InvalidAmountSendsNothing()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        await branch.Order(ana, "Juan");
        using var phone = Device.Start();
        phone.SignInCourier(branch, "ana");

        Assert.Contains("Monto Inválido", phone.Last("click Entregar", "answer abc"));
        // A non-numeric amount queues nothing.
        Assert.Empty(OfflineQueueHelper.GetQueue());
        Assert.Contains("❌ Error de Carga: No se pudieron cargar tus domicilios", phone.Last("ok", "offline", "refresh"));
        Assert.Contains("│ Juan", phone.Last("ok", "online", "click Actualizar"));
    }

    [Fact]
    public async Task DefaultAmount_ClearedSavesZero_InvalidOrNegativeRefused()
    {
        await using var branch = await Branch.StartAsync();
        using var phone = Device.Start();
        phone.SignInAdmin(branch);
        phone.Do("tab Panel", "type EntryDefaultMonto 250", "click 💾 Guardar", "ok");

        Assert.Contains("Ingresa un monto numérico válido", phone.Last("type EntryDefaultMonto abc", "click 💾 Guardar"));
        Assert.Contains("Ingresa un monto numérico válido", phone.Last("ok", "type EntryDefaultMonto -5", "click 💾 Guardar"));
        // A cleared field saves zero, shown as 0.00. Text and negatives are refused.
        Assert.Contains("✅ Guardado", phone.Last("ok", "type EntryDefaultMonto", "click 💾 Guardar"));
        Assert.Contains("Ej. 1000.00: 0.00", phone.Last("ok", "tab Mapa", "tab Panel"));
    }

    [Fact]
    public async Task CourierManagement_ServerErrorsShown_AFailingBranchCostsOnlyItsList()
    {
        await using var norte = await Branch.StartAsync();
        // Sur is disposed mid-test to make that branch fail, so it is not declared with await
        // using.
        var sur = await Branch.StartAsync();
        await norte.Courier("Ana");
        await sur.Courier("Beto");
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        // The name check ignores case: "ana" clashes with the existing Ana.
        var duplicate = phone.Last("tab Panel", "click Gestionar", "type EntryNombre ana", "type EntryClave 2", "click Guardar");
        Assert.Contains("❌ Error en Servidor: No se pudo completar la operación: BadRequest\nYa existe un mensajero llamado ana.", duplicate);
        // An edit with an empty password keeps the old one.
        phone.Do("ok", "click 6", "type EntryTelefono 8290001111", "click Guardar", "ok");
        // Signing in with the original password after the edit shows an empty password field keeps
        // it.
        Assert.Contains("\"success\":true", await norte.Post("/api/mensajerosapi/login", new { usuario = "Ana", clave = "1" }));

        await sur.DisposeAsync();
        // With sur down the list still loads norte's couriers and only Beto is missing.
        var list = phone.Last("back", "click Gestionar");
        Assert.Contains("│ Ana", list);
        Assert.DoesNotContain("│ Beto", list);
    }

    [Fact]
    public async Task CancelDeliveries_ServerRefusalIsShown()
    {
        await using var branch = await Branch.StartAsync();
        int id = await branch.Order(await branch.Courier("Ana"), "Juan");
        using var phone = Device.Start();
        phone.SignInAdmin(branch);
        phone.Do("tab Panel", "click Cancelar Envíos");
        // The order is delivered after the list loaded, so the server refuses the cancel and its
        // message is shown.
        await branch.Post("/api/mensajerosapi/entregar", new { pedidoId = id.ToString(), tipo = "MANUAL", observaciones = "", montoEntregado = 100 });

        Assert.Contains("❌ Error: No se pudo cancelar el domicilio:\nEl pedido ya fue entregado.", phone.Last("click 1", "yes"));
    }
}
