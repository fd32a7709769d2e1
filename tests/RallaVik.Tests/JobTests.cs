/*
 * Each test drives a simulated phone running the app through text commands (click, type, pick,
 * tab, yes, ok, wait, gps, offline, online) against one or two branch servers started on loopback
 * ports. It then checks both the screen text the phone returns and the servers' JSON endpoints.
 * Server data is seeded through Branch.Courier, Order and Post before the phone starts, so the app
 * sees it at sign-in. Device.Start wipes the app's data, while keepData: true relaunches the same
 * phone with its saved session.
 */
namespace RallaVik.Tests;

/// <summary>One test for each job of DESIGN.md, run on the phone against branch servers.</summary>
public class JobTests
{
    /// <summary>
    /// Three launches share one data directory: a fresh install signs in a courier, a relaunch must
    /// reopen that courier's screen and then switch to admin, and a final relaunch must reopen the
    /// admin registration screen.
    /// </summary>
    [Fact]
    public async Task Start_OpensRoleSelection_AndResumesSavedSessions()
    {
        await using var branch = await Branch.StartAsync();
        await branch.Courier("Ana");

        // Each using block disposes its phone before the next Device.Start reuses the saved data.
        using (var phone = Device.Start())
        {
            Assert.Contains("══ Selección de Modo ══", phone.Run("screen"));
            phone.SignInCourier(branch, "ana");
        }
        using (var phone = Device.Start(keepData: true))
        {
            var screen = phone.Run("screen");
            Assert.Contains("══ Mis Domicilios ══", screen);
            Assert.Contains("🏍️ Ana", screen);
            // "yes" confirms the logout, so the session saved for the next launch is the admin one
            // signed in right after.
            phone.Do("click Cerrar Sesión", "yes");
            phone.SignInAdmin(branch);
        }
        using (var phone = Device.Start(keepData: true))
            Assert.Contains("══ Registrar Domicilio ══", phone.Run("screen"));
    }

    [Fact]
    public async Task CourierSignIn_RejectsWrongPassword_ThenOpensCourierScreen()
    {
        await using var branch = await Branch.StartAsync();
        // The courier is created as "Ana" but signed in as "ana"; the test expects that to match.
        await branch.Courier("Ana", "secreta");
        using var phone = Device.Start();

        Assert.Contains("Login Fallido: Usuario o clave incorrectos.", phone.SignInCourier(branch, "ana", "otra"));
        // "ok" dismisses the failure alert; only the password is retyped, so the test relies on
        // the branch and user entries keeping their values.
        var screen = phone.Last("ok", "type EntryClave secreta", "click Ingresar");
        Assert.Contains("══ Mis Domicilios ══", screen);
        Assert.Contains("🏍️ Ana", screen);
    }

    [Fact]
    public async Task AdminSignIn_ToTwoBranches_OpensShellWithCouriersOfBoth()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        await norte.Courier("Ana");
        await sur.Courier("Beto");
        using var phone = Device.Start();

        // One branch and a wrong password give "Acceso Denegado". The retry joins the two codes
        // with ";" and no space, while SignInAdmin uses "; ", so both separators get exercised.
        Assert.Contains("Acceso Denegado", phone.Last("click Modo Administrador", $"type EntryFarmacia {norte.Code}", "type EntryUsuario domi", "type EntryClave mala", "click Ingresar"));
        phone.Do("ok", "type EntryFarmacia " + norte.Code + ";" + sur.Code, "type EntryClave <ADMIN_PASSWORD>", "click Ingresar");
        // Picker entries read "name (branch code)". Beto from the second branch can only be picked
        // if the couriers of both branches were loaded.
        var screen = phone.Last("pick PickerMensajero Beto (" + sur.Code + ")");
        Assert.Contains("Pestañas: <Registro> | Mensajeros | Mapa | Panel", screen);
        Assert.Contains($"Selecciona un mensajero...: Beto ({sur.Code})", screen);
    }

    [Fact]
    public async Task CourierScreen_ListsOrders_DeliversOne_OpensLocation_LogsOut()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        // Juan's order is 150 and Pedro's takes the default 100, so the amount shown on delivery
        // tells which order was opened.
        await branch.Order(ana, "Juan", 150);
        await branch.Order(ana, "Pedro");
        using var phone = Device.Start();

        var screen = phone.SignInCourier(branch, "ana");
        Assert.Contains("│ Juan", screen);
        Assert.Contains("│ Pedro", screen);
        // The first order is Juan's, and Branch.Order built its location as the maps prefix plus
        // the client name.
        Assert.Contains("🌐 Navegador: https://maps.app.goo.gl/Juan", phone.Run("click Ver Ubicación"));
        Assert.Contains("«150.00»", phone.Run("click Entregar"));
        Assert.Contains("✅ Entregado", phone.Last("answer 150", "answer Sin novedad"));
        Assert.DoesNotContain("│ Juan", phone.Run("ok"));
        // The daily summary's first entry must total 150, the only delivered amount.
        var resumen = await branch.Get("/api/domiciliosapi/resumen-entregados-dias");
        Assert.Equal(150m, resumen[0].GetProperty("total").GetDecimal());

        Assert.Contains("══ Selección de Modo ══", phone.Last("click Cerrar Sesión", "yes"));
    }

    [Fact]
    public async Task BackgroundTracking_ReportsGps_NotifiesNewOrders_SyncsOfflineDeliveries_StopsOnLogout()
    {
        await using var branch = await Branch.StartAsync();
        int ana = await branch.Courier("Ana");
        await branch.Order(ana, "Juan");
        using var phone = Device.Start();

        var output = phone.SignInCourier(branch, "ana");
        Assert.Contains("🔐 Permiso solicitado: android.permission.POST_NOTIFICATIONS", output);
        Assert.Contains("📌 Notificación fija: Ruta de Mensajería Activa", output);
        // The GPS fix comes before going offline. The delivery of Juan (100) is then made offline,
        // and "cancel" closes the observations prompt, yet the entry is still saved locally.
        output += phone.Do("gps 18.47 -69.91", "offline", "click Entregar", "answer 100", "cancel");
        Assert.Contains("📡 Entrega Guardada", output);
        // Marta is assigned while the phone is offline, so only the background loop can discover
        // her.
        await branch.Order(ana, "Marta");
        // After reconnecting, 11 simulated seconds must let the loop send the queued delivery and
        // the GPS fix and poll for new orders. Juan was known at first load, so only Marta
        // notifies.
        output += phone.Do("ok", "online", "wait 11");
        Assert.Contains("🔊 Sonido: notification_campana.mp3", output);
        Assert.Contains("🔔 Notificación: 📋 Nuevo Domicilio Asignado — Nuevo Domicilio: Marta", output);
        Assert.DoesNotContain("Nuevo Domicilio: Juan", output);

        var mapa = await branch.Get("/api/mapa/mensajeros");
        Assert.Equal(18.47m, mapa[0].GetProperty("lastLatitude").GetDecimal());
        // Juan missing from the courier's pending list shows the offline delivery reached the
        // server.
        Assert.Equal(0, (await branch.Get("/api/mensajerosapi/pedidos?vend_code=" + ana)).EnumerateArray().Count(p => p.GetProperty("clienteNombre").GetString() == "Juan"));

        // After logout a new fix and another wait must not reach the server, so the latitude stays
        // 18.47.
        phone.Do("click Cerrar Sesión", "yes", "gps 18.50 -69.95", "wait 11");
        Assert.Equal(18.47m, (await branch.Get("/api/mapa/mensajeros"))[0].GetProperty("lastLatitude").GetDecimal());
    }

    [Fact]
    public async Task Boot_LaunchesTheAppAndResumesTheCourierWithTracking()
    {
        await using var branch = await Branch.StartAsync();
        await branch.Courier("Ana");
        using (var phone = Device.Start())
            phone.SignInCourier(branch, "ana");

        // boot: true starts the saved phone as on device startup. With no sign-in, the courier's
        // tracking notification and screen must come back.
        using var booted = Device.Start(keepData: true, boot: true);
        var screen = booted.Run("screen");
        Assert.Contains("📌 Notificación fija: Ruta de Mensajería Activa", screen);
        Assert.Contains("══ Mis Domicilios ══", screen);
    }

    [Fact]
    public async Task ManualRegistration_PostsToTheCouriersBranch_ParsesSharedText_ResetsTheForm()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        await norte.Courier("Ana");
        int beto = await sur.Courier("Beto");
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        // The shared text yields the phone digits with dashes dropped and the first maps URL. The
        // client name is not filled from it, which the next step relies on.
        var shared = phone.Run("share Juan, Calle 5, tel 809-555-7788 https://maps.app.goo.gl/abc123 gracias");
        Assert.Contains("Lector Inteligente", shared);
        Assert.Contains("809-555-0199: 8095557788", shared);
        Assert.Contains("https://maps.app.goo.gl/...: https://maps.app.goo.gl/abc123", shared);
        Assert.Contains("[Texto Compartido WhatsApp]:", shared);

        // Registering with the name still empty gives the validation alert.
        Assert.Contains("El nombre del cliente y la URL", phone.Last("ok", "click Registrar"));
        // Beto belongs to sur, so the order must be posted there, and norte must get none.
        var done = phone.Last("ok", "type EntryCliente Juan", $"pick PickerMensajero Beto ({sur.Code})", "click Registrar");
        Assert.Contains("✅ Éxito", done);
        var reset = phone.Run("ok");
        // After success each field label is followed by an empty value, showing the entry and
        // picker were reset.
        Assert.Contains("Ej. Juan Pérez: \n", reset);
        Assert.Contains("Selecciona un mensajero...: \n", reset);

        var pedidos = await sur.Get("/api/mensajerosapi/pedidos?vend_code=" + beto);
        Assert.Equal("8095557788", pedidos[0].GetProperty("telefono").GetString());
        Assert.Empty((await norte.Get("/api/domiciliosapi/pedidos-manuales-activos")).EnumerateArray());

        Assert.Contains("══ Selección de Modo ══", phone.Last("click Cerrar Sesión", "yes"));
    }

    [Fact]
    public async Task Monitoring_ShowsCouriersOfEveryBranch_OpensMapAndDialer()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        int ana = await norte.Courier("Ana");
        // Beto's empty phone is what makes his call button report it is unavailable.
        int beto = await sur.Courier("Beto", telefono: "");
        await norte.Order(ana, "Juan");
        // GPS is posted straight to each server so the monitoring tab has coordinates without a
        // phone signed in as courier.
        await norte.Post("/api/mensajerosapi/actualizar-gps", new { mensajeroId = ana, latitud = 18.47, longitud = -69.91 });
        await sur.Post("/api/mensajerosapi/actualizar-gps", new { mensajeroId = beto, latitud = 18.5, longitud = -69.9 });
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        var screen = phone.Run("tab Mensajeros");
        // Ana has one open order and shows EN RUTA; Beto has none and shows DISPONIBLE.
        Assert.Contains($"│ Ana ({norte.Code})\n│ EN RUTA\n│ 📦 ENTREGAS ACTIVAS\n│ 1 pedido(s)\n│ ⏱️ TIEMPO DETENIDO\n│ 0 min", screen);
        Assert.Contains($"│ Beto ({sur.Code})\n│ DISPONIBLE", screen);
        // Numeric clicks target buttons by position. From the expected outputs, 2 and 3 are Ana's
        // map and call, and 5 is Beto's call.
        Assert.Contains("🌐 Navegador: https://www.google.com/maps/search/?api=1&query=18.47,-69.91", phone.Run("click 2"));
        Assert.Contains("📞 Marcador: 8095550101", phone.Run("click 3"));
        Assert.Contains("Llamada no disponible", phone.Run("click 5"));
        Assert.Contains("══ Mensajeros ══", phone.Last("ok", "refresh"));
    }

    [Fact]
    public async Task Map_ShowsTheBranchMapPage_AndSwitchesBranch()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        // The map tab first loads the /Mapa page of the first branch typed at sign-in.
        Assert.Contains($"🌐 http://{norte.Code}/Mapa", phone.Run("tab Mapa"));
        // The branch chooser lists every signed-in branch code followed by Cancelar.
        Assert.Contains($"[{norte.Code}] [{sur.Code}] [Cancelar]", phone.Run("click Sucursal"));
        var screen = phone.Run("choose " + sur.Code);
        Assert.Contains($"Mapa de Seguimiento ({sur.Code}) 🗺️", screen);
        Assert.Contains($"🌐 http://{sur.Code}/Mapa", phone.Last("click Recargar"));
    }

    [Fact]
    public async Task Maintenance_SavesDefaultAmount_MergesTheDailySummary_OpensItsPages()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        // Each branch gets a courier with one delivered 100 order, so the merged panel row for
        // today must show 2 deliveries and 200.
        foreach (var branch in new[] { norte, sur })
        {
            int id = await branch.Order(await branch.Courier("Ana"), "Juan", 100);
            await branch.Post("/api/mensajerosapi/entregar", new { pedidoId = id.ToString(), tipo = "MANUAL", observaciones = "", montoEntregado = 100 });
        }
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        var panel = phone.Run("tab Panel");
        Assert.Contains($"│ {DateTime.Now:yyyy-MM-dd}\n│ 2\n│ ${200:N2}", panel);
        // The saved default amount must then prefill the registration form as 250.00.
        Assert.Contains("✅ Guardado", phone.Last("type EntryDefaultMonto 250", "click 💾 Guardar"));
        Assert.Contains("] 250.00", phone.Last("ok", "tab Registro"));
        Assert.Contains("══ Gestionar Mensajeros ══", phone.Last("tab Panel", "click Gestionar"));
        Assert.Contains("══ Cancelar Envíos Manuales ══", phone.Last("back", "click Cancelar Envíos"));
    }

    [Fact]
    public async Task CourierManagement_CreatesInEachBranch_EditsDeactivates_Deletes()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);
        // PickerSucursal is left unchanged for Ana, and the test expects her under norte, the
        // first branch.
        phone.Do("tab Panel", "click Gestionar", "type EntryNombre Ana", "type EntryClave 1", "click Guardar", "ok");
        // Switching PickerSucursal to sur sends Beto's creation to that branch.
        var list = phone.Last($"pick PickerSucursal {sur.Code}", "type EntryNombre Beto", "type EntryClave 2", "click Guardar", "ok");
        Assert.Contains($"│ Ana\n│ 🏥 {norte.Code} | ✅ Activo", list);
        Assert.Contains($"│ Beto\n│ 🏥 {sur.Code} | ✅ Activo", list);

        // After a save the form is empty again, so saving now hits the required-fields check.
        Assert.Contains("El nombre y la clave del mensajero son requeridos.", phone.Run("click Guardar"));
        // Click 8 opens Beto for editing. He is renamed and set Inactivo, which the server stores
        // as vendEstatus 0.
        var edited = phone.Last("ok", "click 8", "type EntryNombre Beto B", "pick PickerEstatus Inactivo", "click Guardar", "ok");
        Assert.Contains($"│ Beto B\n│ 🏥 {sur.Code} | ⛔ Inactivo", edited);
        Assert.Equal(0, (await sur.Get("/api/mensajerosapi/list"))[0].GetProperty("vendEstatus").GetInt32());
        // An inactive courier is left out of the registration picker, while the active Ana can
        // still be picked.
        Assert.Contains("no está en la lista", phone.Last("back", "tab Registro", $"pick PickerMensajero Beto B ({sur.Code})"));
        Assert.Contains($"Selecciona un mensajero...: Ana ({norte.Code})", phone.Run($"pick PickerMensajero Ana ({norte.Code})"));
        // Click 7 asks to delete Ana, and after "yes" she must be gone from both the screen and
        // norte's list.
        Assert.Contains("Confirmar Eliminación", phone.Last("tab Panel", "click Gestionar", "click 7"));
        Assert.DoesNotContain("│ Ana", phone.Last("yes", "ok"));
        Assert.Empty((await norte.Get("/api/mensajerosapi/list")).EnumerateArray());
    }

    [Fact]
    public async Task CancelDeliveries_ListsManualOrdersOfEveryBranch_CancelsAfterConfirm()
    {
        await using var norte = await Branch.StartAsync();
        await using var sur = await Branch.StartAsync();
        // Juan's order id is kept to check the confirmation text, which names the order by id,
        // client and branch.
        int juan = await norte.Order(await norte.Courier("Ana"), "Juan");
        await sur.Order(await sur.Courier("Beto"), "Pedro");
        using var phone = Device.Start();
        phone.SignInAdmin(norte, sur);

        var list = phone.Last("tab Panel", "click Cancelar Envíos");
        Assert.Contains($"│ Juan ({norte.Code})", list);
        Assert.Contains($"│ Pedro ({sur.Code})", list);
        // Click 1 picks Juan's row, the first in the merged list.
        Assert.Contains($"#{juan} para Juan ({norte.Code})", phone.Run("click 1"));
        Assert.Contains("✅ Cancelado", phone.Run("yes"));
        Assert.DoesNotContain("Juan", phone.Run("ok"));
        Assert.Empty((await norte.Get("/api/domiciliosapi/pedidos-manuales-activos")).EnumerateArray());
        // Volver returns from the cancel list to the admin panel.
        Assert.Contains("══ Panel Admin ══", phone.Run("click Volver"));
    }
}
