using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using RallaVik.Server;
using RallaVik.Utilities;

// The phone and the app keep MAUI's static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaVik.Tests;

/// <summary>A branch server on a loopback port, with calls to set up its data.</summary>
public sealed class Branch : IAsyncDisposable
{
    // Its own connection, outside the phone's network, which `offline` cuts.
    static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false });
    readonly WebApplication app;

    Branch(WebApplication app)
    {
        this.app = app;
        Url = app.Urls.First();
        Code = "localhost:" + new Uri(Url).Port;
    }

    public string Url { get; }
    /// <summary>What the administrator types for this branch, and its tag.</summary>
    public string Code { get; }

    public static async Task<Branch> StartAsync()
    {
        var app = BranchServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await app.StartAsync();
        return new Branch(app);
    }

    public async Task<JsonElement> Get(string path) => await Http.GetFromJsonAsync<JsonElement>(Url + path);

    public async Task<string> Post(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(Url + path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<int> Courier(string name, string clave = "1", string telefono = "8095550101") =>
        JsonDocument.Parse(await Post("/api/mensajerosapi/crear", new { vendName = name, clave, telefono })).RootElement.GetProperty("vendCode").GetInt32();

    public async Task<int> Order(int vendCode, string cliente, decimal monto = 100) =>
        JsonDocument.Parse(await Post("/api/domiciliosapi/crear-manual-json", new { cliente, urllocation = "https://maps.app.goo.gl/" + cliente, monto_total = monto, tipo_pago = "Efectivo", codigo_mensajero = vendCode })).RootElement.GetProperty("id").GetInt32();

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

public static class Device
{
    static readonly string Data = Path.Combine(Path.GetTempPath(), "rallavik-tests-" + Environment.ProcessId);

    /// <summary>
    /// A phone with a newly installed app, or, with keepData, the same phone started again. Each
    /// start is a new process of the app, so its static state starts anew.
    /// </summary>
    public static Phone.Phone Start(bool keepData = false, bool boot = false)
    {
        if (!keepData && Directory.Exists(Data)) Directory.Delete(Data, true);
        NotificationHelper.KnownPedidoIds.Clear();
        NotificationHelper.IsFirstLoad = true;
        return new Phone.Phone(Data, boot);
    }

    public static string Do(this Phone.Phone phone, params string[] commands) => string.Concat(commands.Select(phone.Run));

    public static string SignInCourier(this Phone.Phone phone, Branch branch, string user, string clave = "1") =>
        phone.Do("click Modo Mensajero", $"type EntryFarmacia http://{branch.Code}", $"type EntryUsuario {user}", $"type EntryClave {clave}", "click Ingresar");

    public static string SignInAdmin(this Phone.Phone phone, params Branch[] branches) =>
        phone.Do("click Modo Administrador", "type EntryFarmacia " + string.Join("; ", branches.Select(b => b.Code)),
            "type EntryUsuario domi", "type EntryClave <ADMIN_PASSWORD>", "click Ingresar");

    /// <summary>The screen that the last command of the list left.</summary>
    public static string Last(this Phone.Phone phone, params string[] commands)
    {
        string screen = "";
        foreach (var command in commands) screen = phone.Run(command);
        return screen;
    }
}
