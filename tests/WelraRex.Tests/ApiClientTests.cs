/*
 * ApiClient against a loopback HttpListener on a free port that answers every request with one
 * fixed status and body: the error code and message, and a body that is not JSON. The envelope's
 * data and a 401 whose refresh fails are reached through the server tests.
 */
using System.Net;
using System.Net.Sockets;
using WelraRex.Core.Api;

namespace WelraRex.Tests;

public sealed class ApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ApiClient _api = new();
    private int _status = 200;
    private string _body = "";

    public sealed record Item(string Name);

    public ApiClientTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _api.BaseUrl = $"http://127.0.0.1:{port}";
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                ctx.Response.StatusCode = _status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(_body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _api.Dispose();
        _listener.Close();
    }

    private void Answer(int status, string body) => (_status, _body) = (status, body);

    [Theory]
    [InlineData("VALIDATION_ERROR", "Tên không được trống.", "Tên không được trống.")]
    [InlineData("NOT_FOUND", "missing", "Không tìm thấy dữ liệu yêu cầu.")]
    public async Task Error_envelope_raises_its_code_and_message(string code, string message, string shown)
    {
        Answer(400, $$$"""{"success":false,"error":{"code":"{{{code}}}","message":"{{{message}}}"}}""");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.PostAsync<Item>("/api/v1/items", new { name = "" }));
        Assert.Equal((code, shown, 400), (ex.Code, ex.Message, ex.StatusCode));
    }

    [Fact]
    public async Task Body_that_is_not_json_is_a_bad_response()
    {
        Answer(502, "<html>Bad Gateway</html>");
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.GetAsync<Item>("/api/v1/items"));
        Assert.Equal(("BAD_RESPONSE", 502), (ex.Code, ex.StatusCode));
    }
}
