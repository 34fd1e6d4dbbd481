/*
 * Server replacement (stub): a stand-in for the back-office REST server that the desktop app talks
 * to and that is not part of this project. This file is its frame: the reply envelope that
 * ApiClient.Unwrap reads, the errors it turns into, the in-memory store (accounts, businesses,
 * memberships, tokens) and the per-call context picked by the bearer token and X-Business-ID.
 * Each endpoint file adds its own collections to BizData and maps its routes on the /api/v1 group.
 */
using System.Text.Json;
using WelraRex.Core.Api;
using WelraRex.Core.Models;
using WelraRex.Core.Navigation;

namespace WelraRex.Server;

/// <summary>An error reply: thrown anywhere in a handler, written as the envelope's error.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class Api
{
    /// <summary>The client's own options: its JsonPropertyName names, nulls left out.</summary>
    public static JsonSerializerOptions Json => ApiClient.Json;

    public static IResult Ok(object? data = null) => Results.Json(new { success = true, data = data ?? new { ok = true } }, Json);

    public static IResult Fail(int status, string code, string message)
        => Results.Json(new { success = false, error = new { code, message } }, Json, statusCode: status);

    public static ApiError Invalid(string message) => new(400, ApiErrorCodes.ValidationError, message);
    public static ApiError NotFound(string message = "Không tìm thấy dữ liệu.") => new(404, ApiErrorCodes.NotFound, message);
    public static ApiError Conflict(string message) => new(409, ApiErrorCodes.Conflict, message);
    public static ApiError Forbidden(string message = "Bạn không có quyền thực hiện thao tác này.") => new(403, ApiErrorCodes.Forbidden, message);

    public static string NewId() => Guid.NewGuid().ToString("N")[..16];
}

/// <summary>Reading the snake_case request bodies that ApiService sends (null members are left out).</summary>
public static class Body
{
    public static bool Has(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;

    public static string Str(this JsonElement e, string name, string fallback = "")
    {
        if (!e.Has(name)) return fallback;
        var v = e.GetProperty(name);
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString();
    }

    public static string? StrOrNull(this JsonElement e, string name)
    {
        var s = e.Str(name).Trim();
        return s.Length == 0 ? null : s;
    }

    public static double Num(this JsonElement e, string name, double fallback = 0)
    {
        if (!e.Has(name)) return fallback;
        var v = e.GetProperty(name);
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    public static int Int(this JsonElement e, string name, int fallback = 0) => (int)Math.Round(e.Num(name, fallback));

    public static bool Bool(this JsonElement e, string name, bool fallback = false)
    {
        if (!e.Has(name)) return fallback;
        var v = e.GetProperty(name);
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => bool.TryParse(v.ToString(), out var b) ? b : v.ToString() == "1",
        };
    }

    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name)
        => e.Has(name) && e.GetProperty(name).ValueKind == JsonValueKind.Array
            ? e.GetProperty(name).EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}

public sealed class UserAccount
{
    public string Id { get; set; } = Api.NewId();
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>Created through POST /staff: signs in through auth/staff-login.</summary>
    public bool IsStaff { get; set; }

    public UserInfo Info() => new() { FullName = FullName, Email = Email };
}

public sealed class Membership
{
    public string UserId { get; set; } = "";
    public string BusinessId { get; set; } = "";
    public string Role { get; set; } = "staff";
}

/// <summary>Everything one business holds. Each endpoint file adds its part of this partial class.</summary>
public sealed partial class BizData
{
    /// <summary>Running numbers for invoice and document codes, per prefix.</summary>
    private readonly Dictionary<string, int> _numbers = new();

    /// <summary>Next document number with its prefix, e.g. HD000001.</summary>
    public string NextNumber(string prefix)
    {
        _numbers[prefix] = _numbers.GetValueOrDefault(prefix) + 1;
        return $"{prefix}{_numbers[prefix]:D6}";
    }
}

public static class Store
{
    public static readonly List<UserAccount> Users = new();
    public static readonly List<BusinessInfo> Businesses = new();
    public static readonly List<Membership> Memberships = new();
    public static readonly Dictionary<string, BizData> Data = new();
    /// <summary>Access token → (user, expiry); refresh token → user.</summary>
    public static readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> AccessTokens = new();
    public static readonly Dictionary<string, string> RefreshTokens = new();
    /// <summary>One /api/v1 call at a time (Program.cs): the state is plain lists.</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);
    public static TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(30);

    public static BizData DataOf(string businessId)
    {
        if (!Data.TryGetValue(businessId, out var d)) Data[businessId] = d = new BizData();
        return d;
    }

    public static BusinessInfo WithRole(BusinessInfo b, string role) => new()
    {
        Id = b.Id, Name = b.Name, BusinessType = b.BusinessType, Role = role, Address = b.Address,
        Phone = b.Phone, TaxCode = b.TaxCode, SubscriptionPlan = b.SubscriptionPlan,
        SubscriptionExpiresAt = b.SubscriptionExpiresAt,
    };

    /// <summary>New token pair for the user, with the membership the app starts in.</summary>
    public static AuthResponse Issue(UserAccount user)
    {
        var access = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var refresh = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        AccessTokens[access] = (user.Id, DateTimeOffset.UtcNow + AccessLifetime);
        RefreshTokens[refresh] = user.Id;
        var m = Memberships.FirstOrDefault(x => x.UserId == user.Id);
        return new AuthResponse
        {
            Tokens = new AuthTokens { AccessToken = access, RefreshToken = refresh },
            Membership = new AuthMembership { BusinessId = m?.BusinessId ?? "", Role = m?.Role },
            User = user.Info(),
        };
    }
}

/// <summary>
/// Who calls and for which business. The business is resolved when first asked for, so calls that
/// need none (the list of businesses) do not fail on a stale X-Business-ID.
/// </summary>
public sealed class Ctx
{
    public required UserAccount User { get; init; }
    public string? HeaderBusinessId { get; init; }

    private Membership? _membership;
    public Membership Membership => _membership ??= Store.Memberships.FirstOrDefault(m => m.UserId == User.Id
            && (string.IsNullOrEmpty(HeaderBusinessId) || m.BusinessId == HeaderBusinessId))
        ?? throw new ApiError(403, ApiErrorCodes.BusinessAccessDenied, "Bạn không có quyền trên cơ sở kinh doanh này.");

    public BusinessInfo Business => Store.Businesses.First(b => b.Id == Membership.BusinessId);
    public string Role => Membership.Role;
    public BizData Data => Store.DataOf(Membership.BusinessId);
    public bool IsManager => MenuRegistry.RoleRank(Role) >= 4;

    /// <summary>What the client keeps to managers (SessionService.CanManage) the server keeps to them too.</summary>
    public void RequireManager()
    {
        if (!IsManager) throw new ApiError(403, ApiErrorCodes.Forbidden, "Chỉ chủ cơ sở và quản lý mới làm được việc này.");
    }

    /// <summary>
    /// Bound as a handler parameter: a missing, unknown or expired access token gets 401. Runs
    /// inside the gate that Program.cs holds around every /api/v1 call.
    /// </summary>
    public static ValueTask<Ctx?> BindAsync(HttpContext http) => ValueTask.FromResult<Ctx?>(Of(http));

    /// <summary>The /api/v1 group's filter: no call passes without a valid token, Ctx parameter or not.</summary>
    public static ValueTask<object?> Filter(EndpointFilterInvocationContext ic, EndpointFilterDelegate next)
    {
        Of(ic.HttpContext);
        return next(ic);
    }

    private static Ctx Of(HttpContext http)
    {
        if (http.Items["ctx"] is Ctx known) return known;
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!Store.AccessTokens.TryGetValue(token, out var t) || t.Expires < DateTimeOffset.UtcNow
            || Store.Users.FirstOrDefault(u => u.Id == t.UserId) is not { } user)
            throw new ApiError(401, ApiErrorCodes.Unauthorized, "Phiên đăng nhập đã hết hạn.");
        var ctx = new Ctx { User = user, HeaderBusinessId = http.Request.Headers["X-Business-ID"].ToString() };
        http.Items["ctx"] = ctx;
        return ctx;
    }
}
