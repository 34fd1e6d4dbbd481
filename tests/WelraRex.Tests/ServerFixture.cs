/*
 * Starts the server replacement (stubs/WelraRex.Server) inside the test process on a free loopback
 * port, once for every test in the "server" collection, and signs in through SessionService as the
 * app does. Settings files go to a temporary folder, never to the user's own.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using WelraRex.Core.Models;
using WelraRex.Core.Services;

namespace WelraRex.Tests;

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

public sealed class ServerFixture
{
    public const string OwnerEmail = "chu@vanhanh360.vn";
    public const string OwnerPassword = "matkhau123";

    [ModuleInitializer]
    internal static void KeepSettingsAway()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("welrarex-cfg").FullName);

    public string BaseUrl { get; }
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("welrarex-updates").FullName;

    public ServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        var args = new[] { "--urls", BaseUrl, "--UpdatesDir", UpdatesDir,
            "--UploadsDir", Directory.CreateTempSubdirectory("welrarex-uploads").FullName };
        var entry = typeof(WelraRex.Server.Store).Assembly.EntryPoint!;
        new Thread(() => entry.Invoke(null, new object[] { args })) { IsBackground = true }.Start();

        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { http.GetAsync(BaseUrl + "/api/v1/app-version").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>A short unique tag for names, as the server state is shared by every test.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>A new product with its opening stock in the default warehouse, as the reference lists it.</summary>
    public static async Task<ProductItem> ProductAsync(SessionService s, string name, double price, double cost, double stock, string unit = "")
    {
        await s.Service.CreateProductAsync(new { name, type = "goods", unit_name = unit, default_sale_price = price, default_purchase_price = cost, opening_stock = stock });
        return (await s.Service.ReferenceAsync()).Products.Single(p => p.Name == name);
    }

    /// <summary>A session signed in as the seed owner, working in the seed business of that kind.</summary>
    public async Task<SessionService> OwnerAsync(string businessType)
    {
        var s = new SessionService(new AppSettings());
        await s.SignInAsync(BaseUrl, OwnerEmail, OwnerPassword, staffMode: false);
        await s.LoadBusinessContextAsync();
        await s.SwitchBusinessAsync(s.Businesses.First(b => b.BusinessType == businessType));
        return s;
    }
}
