/*
 * Runs an embedded ASP.NET Core server on a LAN port that hosts presentation meetings. HTTP routes
 * create, look up, join and delete meetings by a short room code, render a join QR code and store
 * feedback as NDJSON, while /ws keeps one socket per participant. Meetings live in _meetings by
 * id, and _roomCodeIndex maps each room code to that id; GetMeeting needs both entries, so the two
 * maps are written and removed together. Participant messages arrive over a socket or via POST
 * .../send and are re-serialized and fanned out to the other participants by BroadcastAsync.
 * StartAsync must finish before anything is served, and Dispose cancels _cts, which also ends
 * socket read loops and pending room cleanups.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace PresentSync;

/// <summary>
/// All shared state sits in concurrent dictionaries because HTTP handlers, socket read loops and
/// delayed cleanups run on different threads at the same time.
/// </summary>
internal sealed class BackendServer : IDisposable
{
    /// <summary>
    /// Checked against open sockets only, so participants added by an HTTP hello, which have no
    /// socket, never count toward it.
    /// </summary>
    private const int MaxParticipants = 50;

    /// <summary>
    /// Its token goes to the host start, every socket receive and each delayed room cleanup, so one
    /// Cancel in Dispose stops them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by the meeting's GUID string.
    /// </summary>
    private readonly ConcurrentDictionary<string, Meeting> _meetings = new();
    /// <summary>
    /// A meeting can be found by room code only while it has an entry here.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _roomCodeIndex = new();
    /// <summary>
    /// Per client IP: the request count and, in WindowStart, the Unix-millisecond time at which the
    /// current window ends, set to now + 60000 by CheckRateLimit.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, long WindowStart)> _rateLimits = new();
    private WebApplication? _app;
    /// <summary>
    /// Set by FindAvailablePort in StartAsync and 0 until then.
    /// </summary>
    private int _listenPort;

    public int Port => _listenPort;

    /// <summary>
    /// Makes up to three attempts. Each one picks a free port in 3000–3020, builds and starts a
    /// slim host on it, then calls its own /health over loopback. A failure disposes the half-built
    /// app, waits 500 ms and retries; the third failure rethrows. On success it returns the port in
    /// use.
    /// </summary>
    public async Task<int> StartAsync()
    {
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            // The port is picked again on every attempt, so a retry can move off a port that
            // another process took between the probe and the bind.
            _listenPort = FindAvailablePort(3000, 3020);

            try
            {
                var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
                {
                    ContentRootPath = AppContext.BaseDirectory
                });

                // IPAddress.Any accepts IPv4 connections on every interface, which is what lets
                // other devices use the LAN address that the QR code and /v1/network/lan hand out.
                builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Any, _listenPort));
                // With no providers the host writes no log output.
                builder.Logging.ClearProviders();
                builder.Services.AddCors();

                _app = builder.Build();
                // Any origin, method and header is allowed for cross-origin HTTP calls.
                _app.UseCors(p => p.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
                // Idle sockets get a keep-alive ping every 30 seconds.
                _app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

                // Routes have to be mapped before the app starts.
                MapRoutes(_app);

                await _app.StartAsync(_cts.Token);

                // The 3-second timeout turns a host that started but doesn't answer into a failed
                // attempt.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                var health = await http.GetAsync($"http://127.0.0.1:{_listenPort}/health");
                // A non-success status throws into the catch below, which counts it as a failed
                // attempt.
                health.EnsureSuccessStatusCode();
                return _listenPort;
            }
            catch
            {
                // _app is still null when the builder itself threw, so there is nothing to
                // dispose.
                if (_app is not null)
                {
                    try { await _app.DisposeAsync(); } catch { /* best effort */ }
                    _app = null;
                }
                // The bare throw rethrows the last attempt's exception with its original stack
                // trace.
                if (attempt >= 3) throw;
                await Task.Delay(500);
            }
        }

        throw new InvalidOperationException("Backend failed to start after 3 attempts");
    }

    /// <summary>
    /// When the host never started, only the token source is released. Otherwise _cts is cancelled
    /// first so read loops and delayed cleanups end, StopAsync gets up to 3 seconds, and then the
    /// app is disposed. Each step swallows its own errors so that the later steps still run.
    /// </summary>
    public void Dispose()
    {
        if (_app is null)
        {
            try { _cts.Dispose(); } catch { /* best effort */ }
            return;
        }

        _cts.Cancel();
        try
        {
            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Blocks the calling thread until the stop completes or the 3-second token cancels it.
            _app.StopAsync(stopCts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch { }
        try
        {
            var app = _app;
            // Clearing the field before disposing makes a second Dispose call take the early
            // branch.
            _app = null;
            app.DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch { }
        try { _cts.Dispose(); } catch { /* best effort */ }
    }

    /// <summary>
    /// Probes each port from start to end by briefly binding a TcpListener on all interfaces and
    /// returns the first one that binds. If all 21 are busy it returns start anyway, and the
    /// Kestrel bind then fails inside StartAsync's retry loop. The probe releases the port again,
    /// so another process can still take it before Kestrel binds.
    /// </summary>
    private static int FindAvailablePort(int start, int end)
    {
        for (int p = start; p <= end; p++)
        {
            try
            {
                using var listener = new System.Net.Sockets.TcpListener(IPAddress.Any, p);
                listener.Start();
                listener.Stop();
                return p;
            }
            catch (System.Net.Sockets.SocketException)
            {
                continue;
            }
        }

        return start;
    }

    /// <summary>
    /// Handlers that take HttpContext read their JSON bodies themselves. The others get parameters
    /// bound by name: roomCode comes from the route, and hostUserId in HandleDeleteMeeting comes
    /// from the ?hostUserId= query string.
    /// </summary>
    private void MapRoutes(WebApplication app)
    {
        // StartAsync's self-check calls this route.
        app.MapGet("/health", () => Results.Json(new { ok = true, port = _listenPort }, JsonOpts));

        app.MapPost("/v1/meetings", (Delegate)HandleCreateMeeting);
        app.MapPost("/v1/meetings/qr", (Delegate)HandleGenerateQR);
        app.MapGet("/v1/network/lan", HandleGetLanInfo);
        app.MapPost("/v1/meetings/join", (Delegate)HandleJoinMeeting);
        app.MapGet("/v1/meetings/{roomCode}", HandleGetMeeting);
        app.MapDelete("/v1/meetings/{roomCode}", HandleDeleteMeeting);
        app.MapPost("/v1/meetings/{roomCode}/send", HandleSendMessage);
        app.MapPost("/v1/feedback", (Delegate)HandleFeedback);

        // Map accepts any HTTP method; a request that is not a WebSocket upgrade gets 400.
        app.Map("/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }

            var ws = await context.WebSockets.AcceptWebSocketAsync();
            // The request stays open for the whole session, because HandleWebSocket returns only
            // after the participant has been cleaned up.
            await HandleWebSocket(ws, context);
        });
    }

    /// <summary>
    /// Draws a four-digit code from 1000–9999 with the cryptographic RNG and retries up to 100
    /// times to avoid codes already in _roomCodeIndex. If all 100 draws collide, it returns a
    /// six-digit code from 100000–999999 without checking it. A code is reserved only once
    /// HandleCreateMeeting writes it to the index.
    /// </summary>
    private string GenerateRoomCode()
    {
        for (int i = 0; i < 100; i++)
        {
            var code = (1000 + System.Security.Cryptography.RandomNumberGenerator.GetInt32(9000)).ToString();
            if (!_roomCodeIndex.ContainsKey(code)) return code;
        }
        return (100000 + System.Security.Cryptography.RandomNumberGenerator.GetInt32(900000)).ToString();
    }

    /// <summary>
    /// Returns null if either map lacks its entry, for example between the two removals done by
    /// delete or cleanup.
    /// </summary>
    private Meeting? GetMeeting(string roomCode)
    {
        if (_roomCodeIndex.TryGetValue(roomCode, out var meetingId) && _meetings.TryGetValue(meetingId, out var meeting))
            return meeting;
        return null;
    }

    /// <summary>
    /// Fallback colours, tried in this order when a requested colour is taken.
    /// </summary>
    private static readonly string[] CursorPalette =
    {
        "#FF6B35", "#3B82F6", "#22C55E", "#EF4444",
        "#A855F7", "#F59E0B", "#EC4899", "#06B6D4",
    };

    /// <summary>
    /// Returns requested if no current roster entry uses it, compared case-insensitively; otherwise
    /// the first unused palette colour; otherwise a random HSL string, which may repeat. The
    /// caller's own earlier entry counts as used. Example: requesting "#3b82f6" while someone holds
    /// "#3B82F6" yields "#FF6B35" if that one is free.
    /// </summary>
    private static string AssignColor(Meeting meeting, string requested)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in meeting.Participants.Values)
            used.Add(p.CursorColor);
        if (!used.Contains(requested)) return requested;
        foreach (var c in CursorPalette)
            if (!used.Contains(c)) return c;
        return $"hsl({Rng.Next(360)}, 70%, 55%)";
    }

    /// <summary>
    /// Shared by every response and broadcast, so null fields such as a missing seq are left out of
    /// the JSON instead of being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Random.Shared can be used from concurrent handlers.
    /// </summary>
    private static Random Rng => Random.Shared;

    /// <summary>
    /// Builds a roster snapshot as anonymous objects, including HTTP-only participants that have no
    /// socket.
    /// </summary>
    private static List<object> ParticipantList(Meeting meeting)
    {
        return meeting.Participants.Values.Select(p => new
        {
            userId = p.UserId,
            displayName = p.DisplayName,
            cursorColor = p.CursorColor,
            cursorSize = p.CursorSize,
            showName = p.ShowName,
            glowEnabled = p.GlowEnabled,
            role = p.Role
        }).ToList<object>();
    }

    /// <summary>
    /// One roster entry. Ws is null for entries created by an HTTP hello, and SendAsync then does
    /// nothing.
    /// </summary>
    private class Participant
    {
        public string UserId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string CursorColor { get; set; } = "#4A90D9";
        public int CursorSize { get; set; } = 25;
        public bool ShowName { get; set; } = true;
        public bool GlowEnabled { get; set; } = true;
        public string Role { get; set; } = "guest";
        public WebSocket? Ws { get; set; }
        /// <summary>
        /// Unix milliseconds.
        /// </summary>
        public long JoinedAt { get; set; }

        /// <summary>
        /// A WebSocket allows only one send at a time, and broadcasts from different handlers can
        /// reach the same participant at once, so sends go through this lock.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        /// <summary>
        /// Skips a socket that is not open and swallows send errors, so one dead connection does
        /// not fail a broadcast. The state is checked before waiting for the lock, so if the socket
        /// closes in the meantime, the send throws and the error is ignored.
        /// </summary>
        public async Task SendAsync(byte[] data, CancellationToken ct = default)
        {
            if (Ws?.State != WebSocketState.Open) return;
            await _sendLock.WaitAsync(ct);
            try
            {
                await Ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct);
            }
            catch
            {
                // ignore dead connections
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }

    /// <summary>
    /// Participants is keyed by userId, so a later join with the same userId replaces the earlier
    /// entry.
    /// </summary>
    private class Meeting
    {
        public string Id { get; set; } = "";
        public string RoomCode { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string HostUserId { get; set; } = "";
        public long CreatedAt { get; set; }
        public ConcurrentDictionary<string, Participant> Participants { get; } = new();
    }

    /// <summary>
    /// Serializes the message once, then sends the same UTF-8 bytes in parallel to every
    /// participant except excludeUserId and waits for all of them; null excludes nobody. Because
    /// SendAsync swallows errors, this completes even when some sockets are dead.
    /// </summary>
    private async Task BroadcastAsync(Meeting meeting, object message, string? excludeUserId = null)
    {
        var json = JsonSerializer.Serialize(message, JsonOpts);
        var data = Encoding.UTF8.GetBytes(json);
        var allP = meeting.Participants.Values.ToList();
        var targets = allP.Where(p => p.UserId != excludeUserId).ToList();
        var openCount = targets.Count(p => p.Ws?.State == WebSocketState.Open);
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "debug-d2656f.log"), JsonSerializer.Serialize(new{sessionId="d2656f",location="BackendServer.cs:BroadcastAsync",message="broadcast",data=new{totalParticipants=allP.Count,targets=targets.Count,wsOpen=openCount,excludeUserId,msgPreview=json.Length>120?json.Substring(0,120):json},timestamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()})+"\n"); } catch {}
        var sends = new List<Task>();
        foreach (var p in meeting.Participants.Values)
        {
            if (p.UserId == excludeUserId) continue;
            sends.Add(p.SendAsync(data));
        }
        await Task.WhenAll(sends);
    }

    /// <summary>
    /// Returns the first IPv4 address found on an interface that is up, skipping addresses that
    /// start with 127., 169.254 or 198.18. It returns null if there is none or if enumeration
    /// throws. The order follows the system's interface list, so on a machine with several adapters
    /// the result is simply the first match.
    /// </summary>
    private static string? GetLanIP()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        var ip = addr.Address.ToString();
                        if (!ip.StartsWith("127.") && !ip.StartsWith("169.254") && !ip.StartsWith("198.18"))
                            return ip;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    // ---- Rate limiting ----

    private bool CheckRateLimit(string ip, int maxPerMin)
    {
        // Fixed window per IP. The first request, or any request after the stored end time, starts
        // a new 60-second window with count 1; every other request adds one, including rejected
        // ones. Example with max 10: the 11th call inside the window reaches count 11 and is
        // refused.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var entry = _rateLimits.AddOrUpdate(ip,
            _ => (1, now + 60_000),
            (_, old) => now > old.WindowStart ? (1, now + 60_000) : (old.Count + 1, old.WindowStart));
        return entry.Count <= maxPerMin;
    }

    // ---- HTTP handlers ----

    private async Task<IResult> HandleCreateMeeting(HttpContext ctx)
    {
        // All clients behind one address share a count, and a missing address falls into the
        // "unknown" bucket.
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        if (!CheckRateLimit(ip, 10))
            return Results.Json(new { error = "rate_limit_exceeded" }, JsonOpts, statusCode: 429);

        JsonElement body;
        // An unreadable or empty body is treated as an empty object, so both fields fall back to
        // their defaults.
        try { body = await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch { body = JsonSerializer.SerializeToElement(new { }); }

        // A missing, non-string or blank hostUserId becomes "host-" plus the first eight
        // characters of a new GUID. DELETE later compares against this value.
        var hostUserId = body.TryGetProperty("hostUserId", out var h) && h.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(h.GetString()) ? h.GetString()!.Trim() : $"host-{Guid.NewGuid().ToString()[..8]}";
        // The default name makes its own GenerateRoomCode call, so its number differs from the
        // meeting's room code.
        var roomName = body.TryGetProperty("roomName", out var n) && n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()) ? n.GetString()!.Trim() : $"会议室-{GenerateRoomCode()}";
        var id = Guid.NewGuid().ToString();
        var roomCode = GenerateRoomCode();

        var meeting = new Meeting
        {
            Id = id,
            RoomCode = roomCode,
            RoomName = roomName,
            HostUserId = hostUserId,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // The meeting is stored before the index entry, so a lookup by code never finds an id that
        // has no meeting behind it.
        _meetings[id] = meeting;
        _roomCodeIndex[roomCode] = id;

        return Results.Json(new
        {
            meetingId = id,
            roomCode,
            roomName,
            hostUserId
        }, JsonOpts);
    }

    private async Task<IResult> HandleGenerateQR(HttpContext ctx)
    {
        JsonElement body;
        try { body = await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch { return Results.Json(new { error = "invalid_body" }, JsonOpts, statusCode: 400); }

        var roomCode = GetJsonString(body, "roomCode")?.Trim() ?? "";
        var serverUrl = body.TryGetProperty("serverUrl", out var su) ? su.GetString()?.Trim() ?? "" : "";
        if (string.IsNullOrEmpty(roomCode) || string.IsNullOrEmpty(serverUrl))
            return Results.Json(new { error = "missing_roomCode_or_serverUrl" }, JsonOpts, statusCode: 400);

        var meeting = GetMeeting(roomCode);
        if (meeting is null)
            return Results.Json(new { error = "meeting_not_found" }, JsonOpts, statusCode: 404);

        string host = "";
        int port = _listenPort;
        try
        {
            var uri = new Uri(serverUrl);
            host = uri.Host;
            // Uri.Port supplies the scheme's default port (80 for http) when none is written, so
            // the fallback applies only to schemes without a known default.
            port = uri.Port > 0 ? uri.Port : _listenPort;
        }
        catch
        {
            // The exception comes from the Uri constructor before port is reassigned, so port
            // keeps _listenPort.
            host = GetLanIP() ?? "127.0.0.1";
        }

        var qrPayload = JsonSerializer.Serialize(new { ver = 1, host, port, joinCode = roomCode }, JsonOpts);

        try
        {
            var qrGen = new QRCodeGenerator();
            var qrData = qrGen.CreateQrCode(qrPayload, QRCodeGenerator.ECCLevel.M);
            // 8 pixels per module; true draws the quiet-zone border.
            var png = new PngByteQRCode(qrData).GetGraphic(8, true);
            var base64 = Convert.ToBase64String(png);
            return Results.Json(new { dataUrl = $"data:image/png;base64,{base64}" }, JsonOpts);
        }
        catch
        {
            return Results.Json(new { error = "qr_generation_failed" }, JsonOpts, statusCode: 500);
        }
    }

    /// <summary>
    /// Tells clients which address guests should use and answers 404 when no qualifying IPv4
    /// address exists.
    /// </summary>
    private IResult HandleGetLanInfo()
    {
        var ip = GetLanIP();
        if (ip is null)
            return Results.Json(new { error = "lan_ip_not_found" }, JsonOpts, statusCode: 404);
        return Results.Json(new { ip, port = _listenPort, url = $"http://{ip}:{_listenPort}" }, JsonOpts);
    }

    /// <summary>
    /// Only looks the meeting up and returns its roster; the caller joins later, by opening the
    /// socket or posting a hello.
    /// </summary>
    private async Task<IResult> HandleJoinMeeting(HttpContext ctx)
    {
        JsonElement body;
        try { body = await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch { return Results.Json(new { error = "invalid_body" }, JsonOpts, statusCode: 400); }

        var roomCode = GetJsonString(body, "roomCode")?.Trim() ?? "";
        if (string.IsNullOrEmpty(roomCode))
            return Results.Json(new { error = "missing_room_code" }, JsonOpts, statusCode: 400);

        var meeting = GetMeeting(roomCode);
        if (meeting is null)
            return Results.Json(new { error = "meeting_not_found" }, JsonOpts, statusCode: 404);

        return Results.Json(new
        {
            meetingId = meeting.Id,
            roomCode = meeting.RoomCode,
            roomName = meeting.RoomName,
            participants = ParticipantList(meeting)
        }, JsonOpts);
    }

    /// <summary>
    /// Gives the same response as join, with the room code taken from the route.
    /// </summary>
    private IResult HandleGetMeeting(string roomCode)
    {
        var meeting = GetMeeting(roomCode);
        if (meeting is null)
            return Results.Json(new { error = "meeting_not_found" }, JsonOpts, statusCode: 404);

        return Results.Json(new
        {
            meetingId = meeting.Id,
            roomCode = meeting.RoomCode,
            roomName = meeting.RoomName,
            participants = ParticipantList(meeting)
        }, JsonOpts);
    }

    /// <summary>
    /// Only a hostUserId query value that exactly matches the stored host id, case-sensitive and
    /// untrimmed, can end the meeting. Open sockets are sent a close with reason meeting_ended, and
    /// the meeting is then dropped from both maps. Each socket's own read loop removes its
    /// participant afterwards.
    /// </summary>
    private IResult HandleDeleteMeeting(string roomCode, string? hostUserId)
    {
        var meeting = GetMeeting(roomCode);
        if (meeting is null)
            return Results.Json(new { error = "meeting_not_found" }, JsonOpts, statusCode: 404);
        if (hostUserId != meeting.HostUserId)
            return Results.Json(new { error = "not_host" }, JsonOpts, statusCode: 403);

        foreach (var p in meeting.Participants.Values)
        {
            if (p.Ws?.State == WebSocketState.Open)
            {
                try { p.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "meeting_ended", CancellationToken.None); }
                catch { }
            }
        }

        // Once the meeting is gone from _meetings, a pending delayed cleanup finds nothing and
        // does nothing.
        _meetings.TryRemove(meeting.Id, out _);
        _roomCodeIndex.TryRemove(meeting.RoomCode, out _);

        return Results.Json(new { ok = true }, JsonOpts);
    }

    /// <summary>
    /// HTTP path for clients without a socket. userId comes from the body, defaulting to
    /// "anonymous", and each message goes to everyone except that user. Unlike the socket path,
    /// hello can create a roster entry here, slide_nav direction is not restricted, and pointer is
    /// relayed even without coordinates. Unknown types still get ok.
    /// </summary>
    private async Task<IResult> HandleSendMessage(string roomCode, HttpContext ctx)
    {
        var meeting = GetMeeting(roomCode);
        if (meeting is null) return Results.Json(new { error = "meeting_not_found" }, JsonOpts, statusCode: 404);

        JsonElement body;
        try { body = await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch { return Results.Json(new { error = "invalid_message" }, JsonOpts, statusCode: 400); }

        var type = body.TryGetProperty("type", out var t) ? t.GetString() ?? "?" : "?";
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"debug-d2656f.log"), JsonSerializer.Serialize(new{sessionId="d2656f",hypothesisId="H4",location="BackendServer.cs:HandleSendMessage:entry",message="HTTP_MSG_ENTRY",data=new{roomCode,logType=type,participantCount=meeting.Participants.Count},timestamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()})+"\n"); } catch {}
        // A missing or null type becomes an empty string and is answered with 400.
        var msgType = body.TryGetProperty("type", out var mt) ? mt.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(msgType))
            return Results.Json(new { error = "invalid_message" }, JsonOpts, statusCode: 400);

        var fromUserId = body.TryGetProperty("userId", out var fu) ? fu.GetString() ?? "anonymous" : "anonymous";

        if (msgType == "hello")
        {
            // default(JsonElement) has kind Undefined, so every GetJson* call on it returns null
            // and the fallbacks apply.
            var profile = body.TryGetProperty("profile", out var p) ? p : default;
            meeting.Participants.TryGetValue(fromUserId, out var existing);

            // Each field prefers the profile value, then the existing entry's value, then a fixed
            // default.
            var pColor = GetJsonString(profile, "cursorColor") ?? existing?.CursorColor ?? "#4A90D9";
            // Only a new participant goes through AssignColor; an existing one is given the
            // requested colour directly.
            var assignedColor = existing != null ? pColor : AssignColor(meeting, pColor);

            // An existing participant is updated in place, so its socket loop and send lock stay with it.
            var part = existing ?? new Participant { UserId = fromUserId, JoinedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            part.DisplayName = GetJsonString(profile, "cursorName") ?? existing?.DisplayName ?? fromUserId;
            part.CursorColor = assignedColor;
            part.CursorSize = GetJsonInt(profile, "cursorSize") ?? existing?.CursorSize ?? 25;
            part.ShowName = GetJsonBool(profile, "showName") ?? existing?.ShowName ?? true;
            part.GlowEnabled = GetJsonBool(profile, "glowEnabled") ?? existing?.GlowEnabled ?? true;
            // For a new user this adds a socketless entry, which stays until the meeting itself is
            // removed.
            meeting.Participants[fromUserId] = part;

            // The type is participant_joined for a new entry and participant_updated otherwise.
            // The sender is excluded, whereas the socket hello also sends a copy to the sender.
            await BroadcastAsync(meeting, new
            {
                type = existing == null ? "participant_joined" : "participant_updated",
                userId = fromUserId,
                displayName = part.DisplayName,
                cursorColor = part.CursorColor,
                cursorSize = part.CursorSize,
                showName = part.ShowName,
                glowEnabled = part.GlowEnabled,
                role = part.Role,
                participants = ParticipantList(meeting)
            }, fromUserId);
        }
        else if (msgType == "pointer")
        {
            // x, y and seq may be null, and JsonOpts then leaves them out.
            await BroadcastAsync(meeting, new
            {
                type = "pointer",
                userId = fromUserId,
                x = GetJsonDouble(body, "x"),
                y = GetJsonDouble(body, "y"),
                seq = GetJsonInt(body, "seq")
            }, fromUserId);
        }
        else if (msgType == "slide_nav")
        {
            var direction = GetJsonString(body, "direction");

            await BroadcastAsync(meeting, new
            {
                type = "slide_nav",
                userId = fromUserId,
                direction,
                seq = GetJsonInt(body, "seq")
            }, fromUserId);
        }
        else if (msgType == "ink")
        {
            // Ink is relayed only when both coordinates are numbers; the request still gets ok
            // either way.
            var x = GetJsonDouble(body, "x");
            var y = GetJsonDouble(body, "y");
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"debug-d2656f.log"), JsonSerializer.Serialize(new{sessionId="d2656f",hypothesisId="H-A",location="BackendServer.cs:HandleSendMessage",message="HTTP_INK_RECEIVED",data=new{userId=fromUserId,phase=GetJsonString(body,"phase"),strokeId=GetJsonString(body,"strokeId"),x,y},timestamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()})+"\n"); } catch {}
            if (x != null && y != null)
            {
                await BroadcastAsync(meeting, new
                {
                    type = "ink",
                    userId = fromUserId,
                    strokeId = GetJsonString(body, "strokeId"),
                    phase = GetJsonString(body, "phase"),
                    x,
                    y,
                    width = GetJsonDouble(body, "width"),
                    seq = GetJsonInt(body, "seq")
                }, fromUserId);
            }
        }
        else if (msgType == "emphasis")
        {
            // Uses the same coordinate gate as ink.
            var x = GetJsonDouble(body, "x");
            var y = GetJsonDouble(body, "y");
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"debug-d2656f.log"), JsonSerializer.Serialize(new{sessionId="d2656f",hypothesisId="H-A",location="BackendServer.cs:HandleSendMessage",message="HTTP_EMPHASIS_RECEIVED",data=new{userId=fromUserId,kind=GetJsonString(body,"kind"),x,y},timestamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()})+"\n"); } catch {}
            if (x != null && y != null)
            {
                await BroadcastAsync(meeting, new
                {
                    type = "emphasis",
                    userId = fromUserId,
                    kind = GetJsonString(body, "kind"),
                    x,
                    y,
                    seq = GetJsonInt(body, "seq")
                }, fromUserId);
            }
        }

        // Returned for every type that passed the empty-type check, unknown types included.
        return Results.Json(new { ok = true }, JsonOpts);
    }

    // ---- Feedback (NDJSON) ----

    private async Task<IResult> HandleFeedback(HttpContext ctx)
    {
        // Uses the same window table as meeting creation, so one IP's creates and feedback posts
        // share a count. Example: after 5 creates within a minute, a feedback post reaches count 6
        // and is refused.
        var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        if (!CheckRateLimit(ip, 5))
            return Results.Json(new { error = "rate_limit_exceeded" }, JsonOpts, statusCode: 429);

        JsonElement body;
        try { body = await ctx.Request.ReadFromJsonAsync<JsonElement>(); }
        catch { return Results.Json(new { error = "invalid_body" }, JsonOpts, statusCode: 400); }

        // A missing or non-number score becomes 0 and fails the 1–5 check.
        var score = GetJsonInt(body, "score") ?? 0;
        var issue = GetJsonString(body, "biggestIssue") ?? "";
        if (score < 1 || score > 5) return Results.Json(new { error = "invalid_score" }, JsonOpts, statusCode: 400);
        if (string.IsNullOrWhiteSpace(issue)) return Results.Json(new { error = "invalid_biggestIssue" }, JsonOpts, statusCode: 400);

        // Optional fields that are absent stay null and are dropped from the stored line.
        // favoritePart, contact and source get defaults, and timestamp defaults to the server's
        // UTC time in round-trip format.
        var feedbackData = new
        {
            meetingId = GetJsonString(body, "meetingId"),
            roomCode = GetJsonString(body, "roomCode"),
            score,
            scenario = GetJsonString(body, "scenario"),
            biggestIssue = issue,
            favoritePart = GetJsonString(body, "favoritePart") ?? "",
            contact = GetJsonString(body, "contact") ?? "",
            joinFutureTest = GetJsonString(body, "joinFutureTest"),
            source = GetJsonString(body, "source") ?? "unknown",
            userId = GetJsonString(body, "userId"),
            userRole = GetJsonString(body, "userRole"),
            timestamp = GetJsonString(body, "timestamp") ?? DateTime.UtcNow.ToString("o")
        };

        try
        {
            // Placed under the application's base directory and created on first use.
            var dir = Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(dir);
            var filePath = Path.Combine(dir, "feedback.ndjson");
            // Appends one JSON object per line.
            await File.AppendAllTextAsync(filePath, JsonSerializer.Serialize(feedbackData, JsonOpts) + "\n");
        }
        catch { return Results.Json(new { error = "feedback_not_saved" }, JsonOpts, statusCode: 500); }

        return Results.Json(new { ok = true }, JsonOpts);
    }

    // ---- WebSocket connection ----

    private async Task HandleWebSocket(WebSocket ws, HttpContext ctx)
    {
        // Identity and profile come from the query string, for example
        // /ws?roomCode=4821&userId=u1&role=host. Only the exact value "host" gives host role, and
        // a missing userId gets a generated "user-" id.
        var qs = ctx.Request.Query;
        var roomCode = qs["roomCode"].FirstOrDefault() ?? "";
        var userId = qs["userId"].FirstOrDefault() ?? $"user-{Guid.NewGuid().ToString()[..8]}";
        var role = qs["role"].FirstOrDefault() == "host" ? "host" : "guest";
        var displayName = qs["displayName"].FirstOrDefault() ?? userId;
        var cursorColor = qs["cursorColor"].FirstOrDefault() ?? "#4A90D9";

        // 4004 and 4029 lie in the WebSocket protocol's application-defined close-code range, and
        // the reason text tells the client why.
        var meeting = GetMeeting(roomCode);
        if (meeting is null)
        {
            await ws.CloseAsync((WebSocketCloseStatus)4004, "meeting_not_found", CancellationToken.None);
            return;
        }

        // Only open sockets are counted, so stale entries do not fill the room. With 50 open
        // sockets, the next connection is refused.
        if (meeting.Participants.Values.Count(p => p.Ws?.State == WebSocketState.Open) >= MaxParticipants)
        {
            await ws.CloseAsync((WebSocketCloseStatus)4029, "room_full", CancellationToken.None);
            return;
        }

        // A reconnecting user's old entry still holds its colour, so that colour counts as used
        // and the user may get a different one.
        var assignedColor = AssignColor(meeting, cursorColor);

        var participant = new Participant
        {
            UserId = userId,
            DisplayName = displayName,
            CursorColor = assignedColor,
            CursorSize = 25,
            ShowName = true,
            GlowEnabled = true,
            Role = role,
            Ws = ws,
            JoinedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // Replaces any entry with the same userId, whether HTTP-only or from an older socket.
        meeting.Participants[userId] = participant;

        // Send welcome to the new participant
        var welcome = JsonSerializer.Serialize(new
        {
            type = "welcome",
            meetingId = meeting.Id,
            roomCode = meeting.RoomCode,
            roomName = meeting.RoomName,
            userId,
            assignedColor,
            participants = ParticipantList(meeting)
        }, JsonOpts);

        // The newcomer gets the welcome, with a roster that already includes itself, before the
        // others hear about the join.
        await participant.SendAsync(Encoding.UTF8.GetBytes(welcome));

        // Sent to everyone except the newcomer.
        await BroadcastAsync(meeting, new
        {
            type = "participant_joined",
            userId,
            displayName,
            cursorColor = assignedColor,
            cursorSize = participant.CursorSize,
            showName = participant.ShowName,
            glowEnabled = participant.GlowEnabled,
            role,
            participants = ParticipantList(meeting)
        }, userId);

        // Read loop
        var buffer = new byte[1024 * 16];
        // Reads one complete message at a time and dispatches it; a malformed or failing message
        // is skipped without closing the socket. The loop ends on a close frame, an oversized or
        // binary message, a socket error or server shutdown.
        try
        {
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                // Through _cts.Token, Dispose can interrupt a pending receive; the resulting
                // OperationCanceledException ends the loop quietly.
                var msg = await ReadFullMessage(ws, buffer, _cts.Token);
                if (msg is null) break;

                try
                {
                    var el = JsonSerializer.Deserialize<JsonElement>(msg);
                    // role and participant are fixed at connect time, so each message acts on this
                    // socket's own entry.
                    await HandleWsMessage(meeting, userId, role, participant, el);
                }
                catch { /* ignore malformed */ }
            }
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }

        // Cleanup
        if (meeting.Participants.TryRemove(KeyValuePair.Create(userId, participant)))
            await BroadcastAsync(meeting, new
            {
                type = "participant_left",
                userId,
                participants = ParticipantList(meeting)
            }, null);

        // Schedule ghost room cleanup
        if (!meeting.Participants.Values.Any(p => p.Ws?.State == WebSocketState.Open))
        {
            // The removal just above only deletes the entry if it is still this participant
            // object, so an entry replaced by a reconnection is neither removed nor announced as
            // left. When no open socket remains, a task waits 60 s and then removes the meeting
            // from both maps if it still has no open socket; a reconnect within that minute keeps
            // it. Cancelling _cts ends the wait without removing anything.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(60_000, _cts.Token);
                    // The meeting is looked up by id again, so one the host deleted in the
                    // meantime is skipped.
                    if (_meetings.TryGetValue(meeting.Id, out var m) && !m.Participants.Values.Any(p => p.Ws?.State == WebSocketState.Open))
                    {
                        _meetings.TryRemove(m.Id, out _);
                        _roomCodeIndex.TryRemove(m.RoomCode, out _);
                    }
                }
                catch (OperationCanceledException) { }
            }, _cts.Token);
        }
    }

    /// <summary>
    /// Dispatches one socket message by its type and ignores missing or unknown types. Every
    /// broadcast excludes the sender, and a message that lacks a required field is dropped without
    /// a reply.
    /// </summary>
    private async Task HandleWsMessage(Meeting meeting, string userId, string role, Participant participant, JsonElement msg)
    {
        var type = msg.TryGetProperty("type", out var t) ? t.GetString() : null;

        switch (type)
        {
            case "hello":
                // Only the fields present in profile change; a hello without a profile still
                // rebroadcasts the current state.
                if (msg.TryGetProperty("profile", out var profile))
                {
                    var pName = GetJsonString(profile, "cursorName");
                    if (pName != null) participant.DisplayName = pName;
                    var pColor = GetJsonString(profile, "cursorColor");
                    if (pColor != null)
                    {
                        // Collects the colours of everyone except this user, so a user may keep
                        // its own colour. Example: asking for "#22c55e" while another user has
                        // "#22C55E" yields the first palette colour that nobody else uses.
                        var otherUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var kvp in meeting.Participants)
                            if (kvp.Key != userId) otherUsed.Add(kvp.Value.CursorColor);
                        if (otherUsed.Contains(pColor))
                        {
                            var alt = CursorPalette.FirstOrDefault(c => !otherUsed.Contains(c));
                            // FirstOrDefault gives null when all eight palette colours are taken,
                            // which selects a random HSL colour instead.
                            participant.CursorColor = alt ?? $"hsl({Rng.Next(360)}, 70%, 55%)";
                        }
                        else
                            participant.CursorColor = pColor;
                    }
                    var pSize = GetJsonInt(profile, "cursorSize");
                    if (pSize.HasValue) participant.CursorSize = pSize.Value;
                    var pShow = GetJsonBool(profile, "showName");
                    if (pShow.HasValue) participant.ShowName = pShow.Value;
                    var pGlow = GetJsonBool(profile, "glowEnabled");
                    if (pGlow.HasValue) participant.GlowEnabled = pGlow.Value;
                }
                await BroadcastAsync(meeting, new
                {
                    type = "participant_updated",
                    userId,
                    displayName = participant.DisplayName,
                    cursorColor = participant.CursorColor,
                    cursorSize = participant.CursorSize,
                    showName = participant.ShowName,
                    glowEnabled = participant.GlowEnabled,
                    role,
                    participants = ParticipantList(meeting)
                }, userId);
                // Also send to self
                var selfUpdate = JsonSerializer.Serialize(new
                {
                    type = "participant_updated",
                    userId,
                    displayName = participant.DisplayName,
                    cursorColor = participant.CursorColor,
                    cursorSize = participant.CursorSize,
                    showName = participant.ShowName,
                    glowEnabled = participant.GlowEnabled,
                    assignedColor = participant.CursorColor,
                    role,
                    participants = ParticipantList(meeting)
                }, JsonOpts);
                // The sender gets its own copy with assignedColor, which tells it when its
                // requested colour was replaced.
                await participant.SendAsync(Encoding.UTF8.GetBytes(selfUpdate));
                break;

            case "pointer":
                var px = GetJsonDouble(msg, "x");
                var py = GetJsonDouble(msg, "y");
                // A pointer without both numeric coordinates is dropped.
                if (px == null || py == null) break;
                await BroadcastAsync(meeting, new
                {
                    type = "pointer",
                    userId,
                    x = px,
                    y = py,
                    seq = GetJsonInt(msg, "seq")
                }, userId);
                break;

            case "slide_nav":
                var direction = GetJsonString(msg, "direction");
                // Only "next" and "prev" pass; anything else, including null, is dropped.
                if (direction is not ("next" or "prev")) break;
                await BroadcastAsync(meeting, new
                {
                    type = "slide_nav",
                    userId,
                    direction,
                    seq = GetJsonInt(msg, "seq")
                }, userId);
                break;

            case "ink":
                var x = GetJsonDouble(msg, "x");
                var y = GetJsonDouble(msg, "y");
                // Ink needs both coordinates; strokeId, phase, width and seq are optional.
                if (x == null || y == null) break;
                await BroadcastAsync(meeting, new
                {
                    type = "ink",
                    userId,
                    strokeId = GetJsonString(msg, "strokeId"),
                    phase = GetJsonString(msg, "phase"),
                    x,
                    y,
                    width = GetJsonDouble(msg, "width"),
                    seq = GetJsonInt(msg, "seq")
                }, userId);
                break;

            case "emphasis":
                var ex = GetJsonDouble(msg, "x");
                var ey = GetJsonDouble(msg, "y");
                if (ex == null || ey == null) break;
                await BroadcastAsync(meeting, new
                {
                    type = "emphasis",
                    userId,
                    kind = GetJsonString(msg, "kind"),
                    x = ex,
                    y = ey,
                    seq = GetJsonInt(msg, "seq")
                }, userId);
                break;
        }
    }

    /// <summary>
    /// Collects frames until EndOfMessage. Returns null for a close frame, a message over 16 KiB in
    /// total (checked after each frame) or a binary message; otherwise it returns the UTF-8 text.
    /// The same buffer is reused for each receive because its bytes are copied into the stream
    /// right away.
    /// </summary>
    private static async Task<string?> ReadFullMessage(WebSocket ws, byte[] buffer, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
            // Example: two 10 KiB frames reach 20 KiB after the second one, the message is
            // abandoned, and the caller's read loop ends.
            if (ms.Length > 1024 * 16) return null;
        } while (!result.EndOfMessage);

        // GetBuffer avoids a copy, and only the first Length bytes of it are used.
        return result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length) : null;
    }

    /// <summary>
    /// Each of the four readers returns null unless el is an object that holds prop with the
    /// matching JSON kind, so callers can chain ?? defaults.
    /// </summary>
    private static string? GetJsonString(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static int? GetJsonInt(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        // GetInt32 throws for a number that is not whole or is out of int range, such as 2.5; in a
        // socket message the read loop's catch then skips that message.
        return v.GetInt32();
    }

    private static double? GetJsonDouble(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        return v.GetDouble();
    }

    private static bool? GetJsonBool(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(prop, out var v)) return null;
        // Only the JSON literals true and false count; a string such as "true" gives null.
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        return v.GetBoolean();
    }
}
