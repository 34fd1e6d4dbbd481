/*
 * ApiClient against a loopback HttpListener on a free port that answers every request with one
 * fixed status and body, or through a route of the test: the error code and message, a body that
 * is not JSON, and a shared refresh that its first caller gives up on. The envelope's data and a
 * 401 whose refresh fails are reached through the server tests.
 */
using System.Net;
using System.Net.Sockets;
using WelraRex.Core.Api;

namespace WelraRex.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own listener on its own port,
/// its own ApiClient and fresh _status, _body and _route values, and Dispose tears them down after
/// the test.
/// </summary>
public sealed class ApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ApiClient _api = new();
    /// <summary>
    /// Fixed reply used while _route is null. Answer sets it. It starts as 200 with an empty body.
    /// </summary>
    private int _status = 200;
    private string _body = "";
    /// <summary>
    /// Optional handler that takes the request's path and returns the status and body to send. When
    /// set, it replaces the fixed reply for every request.
    /// </summary>
    private Func<string, Task<(int, string)>>? _route;

    public sealed record Item(string Name);

    public ApiClientTests()
    {
        // Binding a TcpListener to port 0 lets the OS pick a free port. The probe is stopped
        // before HttpListener is started so the listener can take that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _api.BaseUrl = $"http://127.0.0.1:{port}";
        // One background loop serves requests one at a time. A route that awaits, as the refresh
        // route does, holds back every later request until it returns.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // Only AbsolutePath reaches the route, so the query string plays no part in
                // choosing a reply.
                var (status, body) = _route is null ? (_status, _body) : await _route(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// The client is disposed before the listener is closed. Closing the listener clears
    /// IsListening, and the loop's while check tests that flag.
    /// </summary>
    public void Dispose()
    {
        _api.Dispose();
        _listener.Close();
    }

    private void Answer(int status, string body) => (_status, _body) = (status, body);

    /// <summary>
    /// The first row expects the server's message back unchanged. The second expects a fixed text
    /// in place of "missing", so for NOT_FOUND the shown message does not come from the body.
    /// </summary>
    [Theory]
    [InlineData("VALIDATION_ERROR", "Tên không được trống.", "Tên không được trống.")]
    [InlineData("NOT_FOUND", "missing", "Không tìm thấy dữ liệu yêu cầu.")]
    public async Task Error_envelope_raises_its_code_and_message(string code, string message, string shown)
    {
        // The $$$ raw string keeps the JSON braces literal. Only {{{ }}} interpolates.
        Answer(400, $$$"""{"success":false,"error":{"code":"{{{code}}}","message":"{{{message}}}"}}""");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.PostAsync<Item>("/api/v1/items", new { name = "" }));
        Assert.Equal((code, shown, 400), (ex.Code, ex.Message, ex.StatusCode));
    }

    [Fact]
    public async Task Body_that_is_not_json_is_a_bad_response()
    {
        // A 502 whose body is HTML must become code BAD_RESPONSE and still carry the HTTP status.
        Answer(502, "<html>Bad Gateway</html>");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.GetAsync<Item>("/api/v1/items"));
        Assert.Equal(("BAD_RESPONSE", 502), (ex.Code, ex.StatusCode));
    }

    [Fact]
    public async Task Refresh_goes_on_when_the_caller_that_started_it_gives_up()
    {
        // refreshStarted tells the test that the refresh request has reached the server.
        // answerRefresh holds the server's reply to it until the test releases it.
        var refreshStarted = new TaskCompletionSource();
        var answerRefresh = new TaskCompletionSource();
        _route = async path =>
        {
            // Every path except the refresh answers 401 with no body, which sends the items call
            // into a refresh.
            if (path != "/api/v1/auth/refresh") return (401, "");
            refreshStarted.SetResult();
            await answerRefresh.Task;
            return (200, """{"success":true,"data":{"tokens":{"access_token":"a2","refresh_token":"r2"}}}""");
        };
        (_api.AccessToken, _api.RefreshToken) = ("a1", "r1");
        var expired = false;
        _api.SessionExpired += () => expired = true;
        using var cts = new CancellationTokenSource();

        var call = _api.GetAsync<Item>("/api/v1/items", cts.Token);
        // The order matters. First wait until the refresh is in flight, then cancel the caller,
        // then let the refresh answer, so the caller gives up while the refresh is still pending.
        await refreshStarted.Task;
        cts.Cancel();
        answerRefresh.SetResult();
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call);

        // The refresh the caller abandoned must still store both new tokens, and must not raise
        // SessionExpired.
        Assert.Equal(("a2", "r2", false), (_api.AccessToken, _api.RefreshToken, expired));
    }
}
