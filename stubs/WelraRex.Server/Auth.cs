/*
 * Server replacement (stub): sign-in, tokens, businesses and staff accounts, as SessionService and
 * StaffAccountsPage call them; the seed that the server starts from; app-version and uploads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using WelraRex.Core.Api;
using WelraRex.Core.Models;

namespace WelraRex.Server;

public static class AuthEndpoints
{
    private static ApiError WrongLogin() => new(401, ApiErrorCodes.Unauthorized, "Sai tài khoản hoặc mật khẩu.");

    public static void Map(RouteGroupBuilder pub, RouteGroupBuilder api, ILogger log)
    {
        pub.MapPost("/auth/login", (JsonElement b) => SignIn(b.Str("email"), b.Str("password"), staff: false));
        pub.MapPost("/auth/staff-login", (JsonElement b) => SignIn(b.Str("username", b.Str("email")), b.Str("password"), staff: true));
        pub.MapPost("/auth/refresh", (JsonElement b) =>
        {
            var token = b.Str("refresh_token");
            if (!Store.RefreshTokens.Remove(token, out var userId) || Store.Users.FirstOrDefault(u => u.Id == userId) is not { } user)
                throw new ApiError(401, ApiErrorCodes.Unauthorized, "Phiên đăng nhập đã hết hạn.");
            return Api.Ok(Store.Issue(user));
        });
        pub.MapPost("/auth/logout", (JsonElement b) =>
        {
            Store.RefreshTokens.Remove(b.Str("refresh_token"));
            return Api.Ok();
        });
        pub.MapPost("/auth/forgot-password", (JsonElement b) =>
        {
            // No mail server here: the request is logged on the console instead.
            log.LogWarning("Forgot password requested for {Email}", b.Str("email"));
            return Api.Ok();
        });

        api.MapGet("/auth/me", (Ctx c) => Api.Ok(c.User.Info()));
        api.MapGet("/businesses", (Ctx c) => Api.Ok(new BusinessesWrap
        {
            Businesses = Store.Memberships.Where(m => m.UserId == c.User.Id)
                .Select(m => Store.WithRole(Store.Businesses.First(b => b.Id == m.BusinessId), m.Role)).ToList(),
        }));
        api.MapGet("/businesses/current", (Ctx c) => Api.Ok(new BusinessWrap { Business = Store.WithRole(c.Business, c.Role) }));

        api.MapGet("/staff", (Ctx c) => Api.Ok(new StaffWrap
        {
            Staff = Store.Memberships.Where(m => m.BusinessId == c.Business.Id)
                .Join(Store.Users, m => m.UserId, u => u.Id, (m, u) => new StaffMember
                { Id = u.Id, FullName = u.FullName, Email = u.Email, Phone = u.Phone, Role = m.Role }).ToList(),
        }));
        api.MapPost("/staff", (Ctx c, JsonElement b) =>
        {
            c.RequireManager();
            var email = b.Str("email").Trim();
            if (email.Length == 0 || b.Str("full_name").Trim().Length == 0) throw Api.Invalid("Vui lòng nhập họ tên và email.");
            if (b.Str("password").Length < 6) throw Api.Invalid("Mật khẩu phải có ít nhất 6 ký tự.");
            if (Store.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                throw Api.Conflict("Email này đã có tài khoản.");
            var user = new UserAccount
            {
                Email = email, Password = b.Str("password"), FullName = b.Str("full_name").Trim(),
                Phone = b.Str("phone").Trim(), IsStaff = true,
            };
            Store.Users.Add(user);
            Store.Memberships.Add(new Membership { UserId = user.Id, BusinessId = c.Business.Id, Role = b.Str("role", "staff") });
            return Api.Ok(new { id = user.Id });
        });
        api.MapPut("/staff/{id}/role", (Ctx c, string id, JsonElement b) =>
        {
            Staff(c, id).Role = b.Str("role", "staff");
            return Api.Ok();
        });
        api.MapPut("/staff/{id}/password", (Ctx c, string id, JsonElement b) =>
        {
            Staff(c, id);
            if (b.Str("password").Length < 6) throw Api.Invalid("Mật khẩu phải có ít nhất 6 ký tự.");
            Store.Users.First(u => u.Id == id).Password = b.Str("password");
            return Api.Ok();
        });
        api.MapDelete("/staff/{id}", (Ctx c, string id) =>
        {
            Store.Memberships.Remove(Staff(c, id));
            if (!Store.Memberships.Any(m => m.UserId == id)) Store.Users.RemoveAll(u => u.Id == id);
            return Api.Ok();
        });
    }

    private static IResult SignIn(string email, string password, bool staff)
    {
        var user = Store.Users.FirstOrDefault(u => u.IsStaff == staff
            && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Password != password) throw WrongLogin();
        return Api.Ok(Store.Issue(user));
    }

    /// <summary>A member of the caller's business that a manager may change: not the owner, not oneself.</summary>
    private static Membership Staff(Ctx c, string id)
    {
        c.RequireManager();
        var m = Store.Memberships.FirstOrDefault(x => x.UserId == id && x.BusinessId == c.Business.Id) ?? throw Api.NotFound("Không tìm thấy nhân viên.");
        if (m.Role == "owner" || id == c.User.Id) throw Api.Forbidden("Không thể thay đổi tài khoản chủ cơ sở hoặc chính mình.");
        return m;
    }
}

/// <summary>seed.json: the owner account and its businesses, loaded at start.</summary>
public static class Seed
{
    private sealed class SeedFile
    {
        [JsonPropertyName("owner")] public SeedUser Owner { get; set; } = new();
        [JsonPropertyName("businesses")] public List<BusinessInfo> Businesses { get; set; } = new();
    }

    private sealed class SeedUser
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
        [JsonPropertyName("full_name")] public string FullName { get; set; } = "";
        [JsonPropertyName("phone")] public string Phone { get; set; } = "";
    }

    public static void Load(string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), Api.Json) ?? new SeedFile();
        var owner = new UserAccount
        {
            Email = seed.Owner.Email, Password = seed.Owner.Password, FullName = seed.Owner.FullName, Phone = seed.Owner.Phone,
        };
        Store.Users.Add(owner);
        foreach (var b in seed.Businesses)
        {
            if (string.IsNullOrEmpty(b.Id)) b.Id = Api.NewId();
            b.Role = null;
            Store.Businesses.Add(b);
            Store.Memberships.Add(new Membership { UserId = owner.Id, BusinessId = b.Id, Role = "owner" });
        }
    }
}

/// <summary>
/// GET /api/v1/app-version, without envelope and sign-in, as UpdateService reads it: the newest
/// installer per platform in the updates folder, its version from the file name, its size and
/// SHA-256 from the file; the files themselves under /downloads.
/// </summary>
public static class AppVersionEndpoints
{
    private static readonly Regex VersionInName = new(@"(\d+(?:\.\d+)+)");

    public static void Map(WebApplication app, string dir)
    {
        app.MapGet("/api/v1/app-version", () => Results.Json(new AppVersionResponse
        {
            Windows = Newest(dir, "*.exe"),
            Linux = Newest(dir, "*.AppImage") ?? Newest(dir, "*.deb"),
        }, Api.Json));
        app.MapGet("/downloads/{name}", (string name) =>
        {
            var path = Path.Combine(dir, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
        });
    }

    private static AppRelease? Newest(string dir, string pattern)
    {
        if (!Directory.Exists(dir)) return null;
        var best = Directory.GetFiles(dir, pattern)
            .Select(f => (File: f, Match: VersionInName.Match(Path.GetFileName(f))))
            .Where(x => x.Match.Success)
            .OrderByDescending(x => new Version(x.Match.Value.Split('.').Take(4).Aggregate((a, n) => a + "." + n)))
            .FirstOrDefault();
        if (best.File is null) return null;
        using var fs = File.OpenRead(best.File);
        var notes = Path.ChangeExtension(best.File, ".txt");
        return new AppRelease
        {
            Version = best.Match.Value,
            FileName = Path.GetFileName(best.File),
            FileSize = fs.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(),
            DownloadPath = "/downloads/" + Uri.EscapeDataString(Path.GetFileName(best.File)),
            ReleaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null,
            HasFile = true,
        };
    }
}

/// <summary>POST /api/v1/pharmacy/upload-image keeps the file and answers the URL it is served at.</summary>
public static class UploadEndpoints
{
    public static void Map(WebApplication app, RouteGroupBuilder api, string dir)
    {
        api.MapPost("/pharmacy/upload-image", async (Ctx c, HttpRequest req) =>
        {
            var file = (await req.ReadFormAsync()).Files["file"] ?? throw Api.Invalid("Chưa chọn ảnh.");
            Directory.CreateDirectory(dir);
            var name = Api.NewId() + Path.GetExtension(file.FileName).ToLowerInvariant();
            await using (var fs = File.Create(Path.Combine(dir, name))) await file.CopyToAsync(fs);
            return Api.Ok(new UploadedImage { Url = "/uploads/" + name });
        }).DisableAntiforgery();
        app.MapGet("/uploads/{name}", (string name) =>
        {
            var path = Path.Combine(dir, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, ContentTypes(path)) : Results.NotFound();
        });
    }

    private static string ContentTypes(string path) => Path.GetExtension(path) switch
    {
        ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".bmp" => "image/bmp", _ => "image/jpeg",
    };
}
