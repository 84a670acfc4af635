/*
 * Polls an HTTP board endpoint and keeps the latest decoded board, an error text and the refresh
 * state, raising Changed when they shift. A generation counter stamps each refresh, and Connect,
 * Suspend and Dispose bump it through Cancel, so replies from superseded requests are dropped.
 * Only one refresh runs at a time, and none while suspended until Resume is called.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO;

namespace NorviRix;

public sealed class BoardStore : IDisposable
{
    readonly HttpClient client;
    CancellationTokenSource? request;
    long generation;
    bool suspended;

    public Board? Board { get; private set; }
    public string? Error { get; private set; }
    public bool Refreshing { get; private set; }
    public Uri Endpoint { get; private set; }
    public int Interval { get; set; } = 60;
    public event Action? Changed;

    /// <summary>
    /// With the default Interval of 60, data counts as stale once it is more than 150 seconds old.
    /// </summary>
    public bool Stale => Board is not null && DateTimeOffset.UtcNow - Board.Generated > TimeSpan.FromSeconds(Interval * 2 + 30);
    public bool Outdated => Error is not null || Stale;
    public string ConnectionText => Error is not null ? Board is null ? "未连接" : "数据已过期" : Stale ? "数据已过期" : Refreshing ? "正在更新" : Board is null ? "等待连接" : "已连接";

    public BoardStore(string endpoint, HttpMessageHandler? handler = null)
    {
        Endpoint = Addresses.Console(endpoint);
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectCallback = async (context, token) =>
            {
                // The host name is never resolved: "::1", with or without brackets, dials IPv6
                // loopback, any other host dials IPv4 loopback, and the requested port is kept.
                var host = context.DnsEndPoint.Host.Trim('[', ']') == "::1" ? IPAddress.IPv6Loopback : IPAddress.Loopback;
                var socket = new Socket(host.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(host, context.DnsEndPoint.Port), token);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // The socket is disposed here because no stream has taken ownership of it yet.
                    socket.Dispose();
                    throw;
                }
            },
        };
        client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 32 * 1024 * 1024,
        };
    }

    void Cancel()
    {
        // Bumping the generation makes an in-flight refresh's id stale, so its result, error and
        // finally block are all skipped.
        generation++;
        request?.Cancel();
        request = null;
        Refreshing = false;
    }

    public void Connect(string raw)
    {
        var endpoint = Addresses.Console(raw);
        Cancel();
        // The old board is cleared only when the address actually changes.
        if (Endpoint != endpoint) Board = null;
        Endpoint = endpoint;
        Error = null;
        Changed?.Invoke();
    }

    public async Task RefreshAsync()
    {
        // Refreshing is false right after Cancel, so a new refresh can start while a cancelled one
        // is still unwinding.
        if (Refreshing || suspended) return;
        Refreshing = true;
        var id = ++generation;
        using var cancel = new CancellationTokenSource();
        request = cancel;
        Changed?.Invoke();
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(Endpoint, "api/data"));
            message.Headers.Add("X-OWF-Request", "1");
            message.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await client.SendAsync(message, cancel.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new HttpRequestException("此服务需要认证。请连接只读看板；带 token 的控制台请在浏览器中打开。");
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException($"看板返回 HTTP {(int)response.StatusCode}，请稍后重试。");
            var board = Board.Decode(await response.Content.ReadAsStringAsync(cancel.Token));
            if (id == generation) { Board = board; Error = null; }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FormatException)
        {
            // The 20-second client timeout and cancellation both arrive as TaskCanceledException.
            // Cancellation by Cancel is ignored, because its id no longer matches.
            if (id == generation) Error = ex is TaskCanceledException ? "连接超时，请检查本机看板服务后重试。" : ex is HttpRequestException && ex.InnerException is not null ? "无法连接本机看板。请确认服务正在运行。" : ex.Message;
        }
        finally
        {
            if (id == generation) { request = null; Refreshing = false; Changed?.Invoke(); }
        }
    }

    public void Suspend()
    {
        suspended = true;
        Cancel();
        Changed?.Invoke();
    }

    /// <summary>
    /// Resume neither starts a refresh nor raises Changed, so the caller must call RefreshAsync
    /// again.
    /// </summary>
    public void Resume() => suspended = false;

    public void Dispose()
    {
        Cancel();
        client.Dispose();
    }
}
