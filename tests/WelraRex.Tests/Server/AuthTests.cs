/*
 * Sign-in, forgot password, the saved session restored at start, sign-out, business context, staff
 * accounts, token refresh and updates, through SessionService, ApiService and UpdateService against
 * the server replacement.
 */
using WelraRex.Core.Api;
using WelraRex.Core.Services;

namespace WelraRex.Tests.Server;

/// <summary>
/// Joins the xUnit collection named "server", so these tests run one at a time with the other
/// classes in that collection, and xUnit passes the collection's shared fixture in as the
/// constructor parameter.
/// </summary>
[Collection("server")]
public sealed class AuthTests(ServerFixture fx)
{
    [Fact]
    public async Task Owner_signs_in_and_switches_between_businesses()
    {
        // Returns a session already signed in as owner. The business count of 4 and the "r-kds"
        // route are what the restaurant business is expected to show.
        var s = await fx.OwnerAsync("restaurant");
        Assert.Equal("owner", s.Role);
        Assert.Equal(4, s.Businesses.Count);
        Assert.Contains(s.Menus, m => m.Route == "r-kds");

        // Switching business reloads the menus. The "r-kds" route disappears for the pharmacy, so
        // the menu list follows the business type and not the user.
        await s.SwitchBusinessAsync(s.Businesses.First(b => b.BusinessType == "pharmacy"));
        Assert.Equal("pharmacy", s.BusinessType);
        Assert.DoesNotContain(s.Menus, m => m.Route == "r-kds");
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        // Starts from default settings. SignInAsync takes the server URL as an argument, so
        // nothing needs to be set here first.
        var s = new SessionService(new AppSettings());
        var e = await Assert.ThrowsAsync<ApiException>(() => s.SignInAsync(fx.BaseUrl, ServerFixture.OwnerEmail, "sai-mat-khau", false));
        // The failure surfaces as an ApiException carrying ApiErrorCodes.Unauthorized, not as a
        // generic HTTP error.
        Assert.Equal(ApiErrorCodes.Unauthorized, e.Code);
    }

    [Fact]
    public async Task Forgot_password_is_sent_from_the_login_window_without_signing_in()
    {
        // Only ServerUrl is set and no sign-in happens, which shows that Service can call the
        // server before any token exists.
        var s = new SessionService(new AppSettings { ServerUrl = fx.BaseUrl });
        Assert.NotNull(await s.Service.ForgotPasswordAsync(ServerFixture.OwnerEmail));
    }

    [Fact]
    public async Task Saved_session_is_restored_at_start()
    {
        // The sign-in inside OwnerAsync must have written its tokens to the stored settings,
        // because AppSettings.Load alone is enough for the new SessionService to restore the same
        // business and role.
        var s = await fx.OwnerAsync("bida");
        var restored = new SessionService(AppSettings.Load());
        Assert.True(await restored.TryRestoreAsync());
        Assert.Equal((s.Business!.Id, "owner"), (restored.Business!.Id, restored.Role));
    }

    [Fact]
    public async Task Saved_session_is_kept_when_the_server_cannot_be_reached_at_start()
    {
        await fx.OwnerAsync("bida");
        var saved = AppSettings.Load();
        // The loaded settings are pointed at a loopback address the test expects to be
        // unreachable. Restore then returns false rather than throwing, and the refresh token
        // stored on disk stays non-empty, so a later start can still try again.
        saved.ServerUrl = "http://127.0.0.1:1";
        Assert.False(await new SessionService(saved).TryRestoreAsync());
        Assert.NotEqual("", AppSettings.Load().RefreshToken);
    }

    [Fact]
    public async Task Sign_out_clears_the_saved_tokens_and_the_server_drops_the_refresh_token()
    {
        var s = await fx.OwnerAsync("general");
        // The refresh token is captured before sign-out. Reusing it afterwards in a fresh session
        // proves the server revoked it, not just that the client forgot it.
        var refresh = s.Api.RefreshToken;
        await s.SignOutAsync();
        // Both stored tokens must be empty strings after sign-out, re-read from disk each time.
        Assert.Equal(("", ""), (AppSettings.Load().AccessToken, AppSettings.Load().RefreshToken));
        Assert.False(await new SessionService(new AppSettings { ServerUrl = fx.BaseUrl, RefreshToken = refresh }).TryRestoreAsync());
    }

    [Fact]
    public async Task Staff_account_signs_in_and_is_changed_by_the_owner()
    {
        var owner = await fx.OwnerAsync("general");
        // The "N" format gives 32 hex digits with no hyphens, so each run creates a new email on
        // the shared server.
        var email = $"nv{Guid.NewGuid():N}@vanhanh360.vn";
        await owner.Service.CreateStaffAsync("Trần Thị Bình", email, "0911000111", "banhang1", "staff");
        var id = (await owner.Service.ListStaffAsync()).Single(m => m.Email == email).Id;

        var staff = new SessionService(new AppSettings());
        await staff.SignInAsync(fx.BaseUrl, email, "banhang1", staffMode: true);
        // Role and the business list are read only after this load. A staff member sees exactly
        // one business.
        await staff.LoadBusinessContextAsync();
        Assert.Equal("staff", staff.Role);
        Assert.Single(staff.Businesses);
        // Staff may not create staff accounts, and the server answers with
        // ApiErrorCodes.Forbidden.
        var denied = await Assert.ThrowsAsync<ApiException>(() => staff.Service.CreateStaffAsync("X", "x@y.vn", "", "123456", "staff"));
        Assert.Equal(ApiErrorCodes.Forbidden, denied.Code);

        await owner.Service.UpdateStaffRoleAsync(id, "manager");
        await owner.Service.ResetStaffPasswordAsync(id, "banhang2");
        // A brand-new session is used so the old password is tested on its own. It must now fail
        // because the owner reset it.
        await Assert.ThrowsAsync<ApiException>(() => new SessionService(new AppSettings()).SignInAsync(fx.BaseUrl, email, "banhang1", true));
        // The same SessionService signs in again with the new password. After the reload, the
        // promotion to "manager" shows as CanManage.
        await staff.SignInAsync(fx.BaseUrl, email, "banhang2", staffMode: true);
        await staff.LoadBusinessContextAsync();
        Assert.True(staff.CanManage);

        await owner.Service.RemoveStaffAsync(id);
        // After removal, the account can no longer sign in at all.
        await Assert.ThrowsAsync<ApiException>(() => staff.SignInAsync(fx.BaseUrl, email, "banhang2", true));
    }

    [Fact]
    public async Task Refused_access_token_is_refreshed_and_a_failed_refresh_ends_the_session()
    {
        var s = await fx.OwnerAsync("general");
        // The chained assignment plants a bogus access token and keeps it in old. ListStaffAsync
        // still succeeds because the refused token is refreshed, and the new token is also written
        // back into Settings.
        var old = s.Api.AccessToken = "het-han";
        await s.Service.ListStaffAsync();
        Assert.NotEqual(old, s.Api.AccessToken);
        Assert.Equal(s.Api.AccessToken, s.Settings.AccessToken);

        var expired = false;
        // The handler is attached before the failing call so the event raised during it is caught.
        s.SessionExpired += () => expired = true;
        // The refresh token is revoked on the server first. The next refused access token
        // therefore cannot be refreshed, which ends in a 401 ApiException and raises
        // SessionExpired.
        await s.Service.LogoutAsync(s.Api.RefreshToken);
        s.Api.AccessToken = "het-han";
        var e = await Assert.ThrowsAsync<ApiException>(() => s.Service.ListStaffAsync());
        Assert.Equal(401, e.StatusCode);
        Assert.True(expired);
    }

    [Fact]
    public async Task Update_is_offered_downloaded_and_checked()
    {
        var s = await fx.OwnerAsync("general");
        // The file name depends on UpdateService.Platform and carries the version 99.9.1 that the
        // check must report as the latest. Its content is five arbitrary bytes.
        var name = UpdateService.Platform == "windows" ? "WelraRex-Setup-99.9.1.exe" : "WelraRex-99.9.1.AppImage";
        await File.WriteAllBytesAsync(Path.Combine(fx.UpdatesDir, name), new byte[] { 1, 2, 3, 4, 5 });
        var updates = new UpdateService(s);

        var check = await updates.CheckAsync();
        Assert.True(check.HasUpdate);
        Assert.Equal("99.9.1", check.LatestVersion);
        var path = await updates.DownloadAsync(check, new Progress<double>());
        // The downloaded file keeps all five bytes written into the updates folder.
        Assert.Equal(5, new FileInfo(path).Length);

        // After the expected digest in check is replaced, the same download throws
        // InvalidOperationException. This shows the file is verified against check.Sha256 before
        // its path is returned.
        check.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAsync(check, new Progress<double>()));
    }
}
