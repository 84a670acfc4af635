using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorviRix.Tests;

/// <summary>
/// A board service on 127.0.0.1 that answers every request with the status and body set on it.
/// </summary>
sealed class BoardServer : IDisposable
{
    readonly HttpListener listener = new();
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";
    public int Status = 200;
    public string Body = BoardTests.Body(BoardTests.Items);
    public int Requests;
    public string? Path, Header;

    public BoardServer()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Serve();
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            Requests++;
            Path = context.Request.Url!.AbsolutePath;
            Header = context.Request.Headers["X-OWF-Request"];
            context.Response.StatusCode = Status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Body));
            context.Response.Close();
        }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

public class BoardStoreTests
{
    [Fact]
    public async Task RefreshLoadsTheBoardOverLoopback()
    {
        using var server = new BoardServer();
        using var store = new BoardStore(server.Url, null);
        var changes = 0;
        store.Changed += () => changes++;

        await store.RefreshAsync();

        Assert.Equal(4, store.Board?.items.Length);
        Assert.Equal(("/api/data", "1"), (server.Path, server.Header));
        Assert.Null(store.Error);
        Assert.Equal("已连接", store.ConnectionText);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task EachFailureLeavesItsOwnError()
    {
        using var server = new BoardServer();
        using var store = new BoardStore(server.Url, null);
        await store.RefreshAsync();

        server.Status = 500;
        await store.RefreshAsync();
        Assert.Equal("看板返回 HTTP 500，请稍后重试。", store.Error);
        // The last board stays, marked as out of date.
        Assert.NotNull(store.Board);
        Assert.Equal("数据已过期", store.ConnectionText);

        server.Status = 401;
        await store.RefreshAsync();
        Assert.StartsWith("此服务需要认证。", store.Error);

        (server.Status, server.Body) = (200, "<html></html>");
        await store.RefreshAsync();
        Assert.Equal("此地址未返回有效的任务看板 v2 数据。", store.Error);

        using var refused = new BoardStore($"http://127.0.0.1:{BoardServer.FreePort()}", null);
        await refused.RefreshAsync();
        Assert.Equal("无法连接本机看板。请确认服务正在运行。", refused.Error);
        Assert.Equal("未连接", refused.ConnectionText);
    }

    [Fact]
    public async Task ConnectKeepsTheBoardOnlyForTheSameAddress()
    {
        using var server = new BoardServer();
        using var store = new BoardStore(server.Url, null);
        await store.RefreshAsync();

        store.Connect(server.Url.TrimEnd('/'));
        Assert.NotNull(store.Board);
        Assert.Throws<FormatException>(() => store.Connect("http://board.invalid:8765"));
        Assert.Equal(new Uri(server.Url), store.Endpoint);
        store.Connect("http://localhost:1");
        Assert.Null(store.Board);
    }

    [Fact]
    public async Task SuspendStopsRefreshesUntilResume()
    {
        using var server = new BoardServer();
        using var store = new BoardStore(server.Url, null);

        store.Suspend();
        await store.RefreshAsync();
        Assert.Equal(0, server.Requests);

        store.Resume();
        await store.RefreshAsync();
        Assert.NotNull(store.Board);
    }

    [Fact]
    public async Task BoardIsStaleAfterTwoIntervalsAndThirtySeconds()
    {
        using var server = new BoardServer { Body = BoardTests.Body(BoardTests.Items, DateTime.UtcNow.AddSeconds(-100).ToString("O")) };
        using var store = new BoardStore(server.Url, null) { Interval = 60 };
        await store.RefreshAsync();
        Assert.False(store.Outdated);

        store.Interval = 30;
        Assert.True(store.Stale);
        Assert.True(store.Outdated);
        Assert.Equal("数据已过期", store.ConnectionText);
    }
}
