/*
 * Server replacement (stub): start of the stand-in for the back-office REST server that the
 * desktop app talks to (the real one is not part of this project). State lives in memory and
 * starts from seed.json. Settings come from the command line, the environment or appsettings:
 *   --urls               where it listens (default http://localhost:8080, the login window's suggestion)
 *   --AccessTokenMinutes lifetime of an access token (default 30; small values let expiry and refresh be tried)
 *   --UpdatesDir         folder of installers that /api/v1/app-version offers (default ./updates)
 *   --UploadsDir         folder where uploaded images are kept and served from /uploads (default ./uploads)
 *   --SeedFile           the seed (default seed.json beside the server)
 */
using System.Globalization;
using System.Text.Json;
using WelraRex.Server;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:8080");
var app = builder.Build();
var config = app.Configuration;

Store.AccessLifetime = TimeSpan.FromMinutes(double.Parse(config["AccessTokenMinutes"] ?? "30", CultureInfo.InvariantCulture));
Seed.Load(config["SeedFile"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var updatesDir = Path.GetFullPath(config["UpdatesDir"] ?? "updates");
var uploadsDir = Path.GetFullPath(config["UploadsDir"] ?? "uploads");

// Every /api/v1 call runs alone, and every failure leaves as the envelope that ApiClient.Unwrap reads.
app.Use(async (http, next) =>
{
    var serial = http.Request.Path.StartsWithSegments("/api/v1");
    if (serial) await Store.Gate.WaitAsync();
    try { await next(http); }
    catch (ApiError e) { await Api.Fail(e.Status, e.Code, e.Message).ExecuteAsync(http); }
    catch (Exception e) when (e is BadHttpRequestException or JsonException)
    { await Api.Fail(400, "VALIDATION_ERROR", "Dữ liệu gửi lên không hợp lệ.").ExecuteAsync(http); }
    catch (Exception e)
    {
        app.Logger.LogError(e, "{Path}", http.Request.Path);
        await Api.Fail(500, "INTERNAL_ERROR", e.Message).ExecuteAsync(http);
    }
    finally { if (serial) Store.Gate.Release(); }
});

var pub = app.MapGroup("/api/v1");
var api = app.MapGroup("/api/v1").AddEndpointFilter(Ctx.Filter);

AuthEndpoints.Map(pub, api, app.Logger);
AppVersionEndpoints.Map(app, updatesDir);
UploadEndpoints.Map(app, api, uploadsDir);
CatalogueEndpoints.Map(api);
TradeEndpoints.Map(api);
MoneyEndpoints.Map(api);
ReportEndpoints.Map(api);
HrEndpoints.Map(api);
BidaEndpoints.Map(api);
RestaurantEndpoints.Map(api);
PharmacyEndpoints.Map(api);

app.Run();
