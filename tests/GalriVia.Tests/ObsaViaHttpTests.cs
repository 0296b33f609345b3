/*
 * These xUnit tests drive ObsaViaHttp against an in-process HttpListener on a free loopback port.
 * Each test builds a Server with one body and a list of statuses, calls the client, and then
 * checks both the returned response and what the server recorded. The tests cover plain success,
 * JSON bodies for POST, PUT and PATCH, and DELETE. They also cover saving to a file, a non-success
 * status, a refused connection, a 429 retry and an exception that reaches the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace GalriVia;

public class ObsaViaHttpTests
{
    private readonly ObsaViaHttp _http = new();

    [Fact]
    public void Get_ReturnsTheServersAnswer()
    {
        // The non-ASCII "é" checks that Content holds UTF-8 bytes and that ContentString decodes
        // them back.
        using var server = new Server("héllo", 200);

        var response = _http.Get(server.Url);

        Assert.Equal(200, response.StatusCode);
        Assert.True(response.IsSuccess);
        Assert.Equal(Encoding.UTF8.GetBytes("héllo"), response.Content);
        Assert.Equal("héllo", response.ContentString);
        Assert.Equal("OK", response.ErrorMessage);
        Assert.Equal("GET", server.Received[0].Method);
    }

    [Theory]
    [InlineData("POST")]
    [InlineData("PUT")]
    [InlineData("PATCH")]
    public void BodyVerbs_SendTheBodyAsJson(string verb)
    {
        using var server = new Server("", 200);
        var body = new { name = "a", count = 1 };

        var response = verb switch
        {
            "POST" => _http.Post(server.Url, body),
            "PUT" => _http.Put(server.Url, body),
            _ => _http.Patch(server.Url, body)
        };

        Assert.True(response.IsSuccess);
        var (method, contentType, received) = server.Received[0];
        Assert.Equal(verb, method);
        Assert.StartsWith("application/json", contentType);
        // The client must send compact JSON that keeps the anonymous type's property names and
        // order as declared.
        Assert.Equal("{\"name\":\"a\",\"count\":1}", received);
    }

    [Fact]
    public void Delete_SendsDelete()
    {
        using var server = new Server("", 200);

        Assert.True(_http.Delete(server.Url).IsSuccess);
        Assert.Equal("DELETE", server.Received[0].Method);
    }

    [Fact]
    public void SaveToFile_ReplacesTheFileWithTheContent()
    {
        using var server = new Server("saved", 200);
        var path = Path.GetTempFileName();
        // The old text is longer than "saved", so any leftover tail would show that the file was
        // overwritten in place rather than replaced.
        File.WriteAllText(path, "an older and longer file");

        _http.Get(server.Url).SaveToFile(path);

        Assert.Equal(Encoding.UTF8.GetBytes("saved"), File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public void NonSuccessStatus_ComesBackAsStatusZeroWithStatusAndBodyInTheMessage()
    {
        using var server = new Server("no such item", 404);

        var response = _http.Get(server.Url);

        // A 404 must not surface as 404. The status becomes 0, Content is empty, and the message
        // carries the verb and URL, the status name and the server's body.
        Assert.Equal(0, response.StatusCode);
        Assert.False(response.IsSuccess);
        Assert.Empty(response.Content);
        Assert.Contains($"GET {server.Url}", response.ErrorMessage);
        Assert.Contains("NotFound", response.ErrorMessage);
        Assert.Contains("no such item", response.ErrorMessage);
    }

    [Fact]
    public void NothingListening_ComesBackAsStatusZeroWithAMessage()
    {
        // FreePort releases its port before returning, so nothing listens there and the connection
        // fails.
        var response = _http.Get($"http://127.0.0.1:{FreePort()}/");

        Assert.Equal(0, response.StatusCode);
        Assert.False(response.IsSuccess);
        Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
    }

    [Fact]
    public void TooManyRequests_IsRetried()
    {
        // The server answers 429 first and 200 second, so exactly two recorded requests show one
        // retry.
        using var server = new Server("done", 429, 200);

        var response = _http.Get(server.Url);

        Assert.Equal(200, response.StatusCode);
        Assert.Equal("done", response.ContentString);
        Assert.Equal(2, server.Received.Count);
    }

    [Fact]
    public void OtherExceptions_ReachTheCaller()
    {
        // A URL without a scheme must throw, arriving as an AggregateException whose inner
        // exception is InvalidOperationException.
        var error = Assert.Throws<AggregateException>(() => _http.Get("no-scheme"));

        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port, which is read back and then freed by Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Answers one request per given status with the body, recording what each request sent.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; }
        public List<(string Method, string? ContentType, string Body)> Received { get; } = [];

        public Server(string body, params int[] statuses)
        {
            // HttpListener prefixes must end in "/"; the "item" path is added only to the URL the
            // client calls.
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            Url = prefix + "item";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            // The background loop answers exactly one request per status, in order, and then ends.
            Task.Run(async () =>
            {
                foreach (var status in statuses)
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    // The request is recorded before the response is sent, so the entry exists
                    // once the client has its answer.
                    Received.Add((context.Request.HttpMethod, context.Request.ContentType, await reader.ReadToEndAsync()));
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
