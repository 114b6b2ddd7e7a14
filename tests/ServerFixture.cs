/*
 * Starts a real server for each test class and gives tests helpers for its HTTP and WebSocket
 * interfaces. InitializeAsync must run before any helper: it starts the server and sets the
 * client's base address from the port it reports. DisposeAsync disposes both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

// One server at a time: servers started side by side race for the same free port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PresentSync.Tests;

/// <summary>A real BackendServer for one test class, reached over HTTP and WebSocket at 127.0.0.1.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    internal BackendServer Server { get; } = new();
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync() => Http.BaseAddress = new Uri($"http://127.0.0.1:{await Server.StartAsync()}");

    public Task DisposeAsync()
    {
        Http.Dispose();
        Server.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asserts the status first, then parses the body as JSON, so every endpoint called through
    /// here must answer with JSON, error statuses included. A null body sends no content.
    /// </summary>
    public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Http.SendAsync(request);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<JsonElement> PostAsync(string path, object? body, HttpStatusCode expected = HttpStatusCode.OK) =>
        SendAsync(HttpMethod.Post, path, body, expected);

    public async Task<string> CreateMeetingAsync() =>
        (await PostAsync("/v1/meetings", new { })).GetProperty("roomCode").GetString()!;

    public async Task<ClientWebSocket> ConnectAsync(string roomCode, string userId, string cursorColor = "#4A90D9")
    {
        var ws = new ClientWebSocket();
        // The colour is escaped because a bare # would begin the URI fragment and drop it from the
        // query. The role is always guest and the display name is the userId.
        var query = $"roomCode={roomCode}&userId={userId}&role=guest&displayName={userId}&cursorColor={Uri.EscapeDataString(cursorColor)}";
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Server.Port}/ws?{query}"), CancellationToken.None);
        return ws;
    }

    public static async Task SendAsync(ClientWebSocket ws, object message) =>
        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message on the socket: its JSON, or for a close, the close status and reason.</summary>
    public static async Task<JsonElement> ReceiveAsync(ClientWebSocket ws)
    {
        // A message that doesn't arrive within five seconds cancels the read and fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        // Frames are gathered until the end of the message, so messages longer than the 16 KB
        // buffer still arrive whole.
        do
        {
            result = await ws.ReceiveAsync(buffer, timeout.Token);
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close)
            return JsonSerializer.SerializeToElement(new { type = "close", status = (int?)result.CloseStatus, reason = result.CloseStatusDescription });
        return JsonSerializer.Deserialize<JsonElement>(Encoding.UTF8.GetString(ms.ToArray()));
    }
}
