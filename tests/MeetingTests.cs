/*
 * Checks the HTTP meeting endpoints of a running server: health and port choice, the LAN address,
 * the join QR code, and creating, joining, reading and deleting meetings. Each test makes its own
 * rooms and compares JSON fields and status codes, with ServerFixture asserting the status and
 * parsing the body. The QR test rebuilds the expected PNG itself with QRCoder and compares the
 * bytes.
 */
using System.Net;
using System.Text.Json;
using QRCoder;
using Xunit;

namespace PresentSync.Tests;

public class MeetingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Health_AnswersItsPort_AndASecondServerSkipsTheBusyPort()
    {
        var health = await server.SendAsync(HttpMethod.Get, "/health", null);
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.Equal(server.Server.Port, health.GetProperty("port").GetInt32());

        // A second server, started while the fixture's server holds its port, must answer on a
        // different port.
        using var second = new BackendServer();
        var port = await second.StartAsync();
        Assert.NotEqual(server.Server.Port, port);
        using var http = new HttpClient();
        // The body is compared as exact text, so property order and spacing in the health answer
        // matter.
        Assert.Equal($"{{\"ok\":true,\"port\":{port}}}", await http.GetStringAsync($"http://127.0.0.1:{port}/health"));
    }

    [Fact]
    public async Task CreateMeeting_TakesGivenFields_AndDefaultsForBlankOrMissingBody()
    {
        // The room name comes back trimmed, roomCode is four digits and meetingId is a GUID.
        var meeting = await server.PostAsync("/v1/meetings", new { roomName = " Demo ", hostUserId = "alice" });
        Assert.Matches("^[0-9]{4}$", meeting.GetProperty("roomCode").GetString());
        Assert.Equal("Demo", meeting.GetProperty("roomName").GetString());
        Assert.Equal("alice", meeting.GetProperty("hostUserId").GetString());
        Assert.True(Guid.TryParse(meeting.GetProperty("meetingId").GetString(), out _));

        // A blank name and host, and a request with no body at all, both get the defaults: host-
        // plus eight hex digits, and a fixed prefix plus four digits.
        foreach (var body in new object?[] { new { roomName = " ", hostUserId = "" }, null })
        {
            var defaults = await server.PostAsync("/v1/meetings", body);
            Assert.Matches("^host-[0-9a-f]{8}$", defaults.GetProperty("hostUserId").GetString());
            Assert.Matches("^会议室-[0-9]{4}$", defaults.GetProperty("roomName").GetString());
        }
    }

    [Fact]
    public async Task Qr_HoldsJoinPayloadFromServerUrlOrLanAddress_AndRejectsMissingFieldsOrUnknownRoom()
    {
        var roomCode = await server.CreateMeetingAsync();
        var lan = await server.Http.GetAsync("/v1/network/lan");
        // If the LAN lookup fails, the expected host for the second case falls back to 127.0.0.1.
        var lanHost = lan.IsSuccessStatusCode ? JsonDocument.Parse(await lan.Content.ReadAsStringAsync()).RootElement.GetProperty("ip").GetString() : "127.0.0.1";

        // A valid serverUrl supplies the host and port in the payload. An unparseable one falls
        // back to the LAN host and this server's own port.
        foreach (var (serverUrl, host, port) in new[] { ("http://192.168.1.5:3005", "192.168.1.5", 3005), ("not a url", lanHost, server.Server.Port) })
        {
            var qr = await server.PostAsync("/v1/meetings/qr", new { roomCode, serverUrl });
            var dataUrl = qr.GetProperty("dataUrl").GetString()!;
            Assert.StartsWith("data:image/png;base64,", dataUrl);
            var payload = $"{{\"ver\":1,\"host\":\"{host}\",\"port\":{port},\"joinCode\":\"{roomCode}\"}}";
            // The expected image is rebuilt from the exact payload text with error correction
            // level M and 8 pixels per module. Any change to field order, spacing or these
            // settings breaks the byte comparison.
            var expected = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)).GetGraphic(8, true);
            Assert.Equal(expected, Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]));
        }

        // Without serverUrl the request is refused as missing_roomCode_or_serverUrl.
        var missing = await server.PostAsync("/v1/meetings/qr", new { roomCode }, HttpStatusCode.BadRequest);
        Assert.Equal("missing_roomCode_or_serverUrl", missing.GetProperty("error").GetString());
        var unknown = await server.PostAsync("/v1/meetings/qr", new { roomCode = "0000", serverUrl = "http://h:1" }, HttpStatusCode.NotFound);
        Assert.Equal("meeting_not_found", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Lan_AnswersFirstNonLoopbackIPv4_OrNotFound()
    {
        using var response = await server.Http.GetAsync("/v1/network/lan");
        var lan = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // A machine with no usable address answers 404, which this test accepts as a pass.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            Assert.Equal("lan_ip_not_found", lan.GetProperty("error").GetString());
            return;
        }
        var ip = IPAddress.Parse(lan.GetProperty("ip").GetString()!);
        Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, ip.AddressFamily);
        Assert.False(IPAddress.IsLoopback(ip));
        Assert.Equal(server.Server.Port, lan.GetProperty("port").GetInt32());
        // The url field joins the reported IPv4 address and the server port.
        Assert.Equal($"http://{ip}:{server.Server.Port}", lan.GetProperty("url").GetString());
    }

    [Fact]
    public async Task Join_ReturnsMeeting_OrMissingCodeOrNotFound()
    {
        var roomCode = await server.CreateMeetingAsync();
        // The code is sent with spaces around it, so join must trim it.
        var joined = await server.PostAsync("/v1/meetings/join", new { roomCode = $" {roomCode} " });
        Assert.Equal(roomCode, joined.GetProperty("roomCode").GetString());
        Assert.Equal(JsonValueKind.Array, joined.GetProperty("participants").ValueKind);

        var missing = await server.PostAsync("/v1/meetings/join", new { }, HttpStatusCode.BadRequest);
        Assert.Equal("missing_room_code", missing.GetProperty("error").GetString());
        var unknown = await server.PostAsync("/v1/meetings/join", new { roomCode = "0000" }, HttpStatusCode.NotFound);
        Assert.Equal("meeting_not_found", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task GetMeeting_ListsParticipants_Or404()
    {
        var roomCode = await server.CreateMeetingAsync();
        using var ws = await server.ConnectAsync(roomCode, "ann");
        await ServerFixture.ReceiveAsync(ws);

        var meeting = await server.SendAsync(HttpMethod.Get, $"/v1/meetings/{roomCode}", null);
        Assert.Equal("ann", Assert.Single(meeting.GetProperty("participants").EnumerateArray()).GetProperty("userId").GetString());
        await server.SendAsync(HttpMethod.Get, "/v1/meetings/0000", null, HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task DeleteMeeting_ByItsHost_ClosesItsSocketsWithMeetingEnded_AndRemovesTheRoom()
    {
        // The host is set at creation so that delete can be checked against it.
        var roomCode = (await server.PostAsync("/v1/meetings", new { hostUserId = "alice" })).GetProperty("roomCode").GetString();
        using var ws = await server.ConnectAsync(roomCode!, "ann");
        await ServerFixture.ReceiveAsync(ws);

        // Deleting with no hostUserId, or with another user's id, gets 403.
        foreach (var query in new[] { "", "?hostUserId=ann" })
            await server.SendAsync(HttpMethod.Delete, $"/v1/meetings/{roomCode}{query}", null, HttpStatusCode.Forbidden);
        var deleted = await server.SendAsync(HttpMethod.Delete, $"/v1/meetings/{roomCode}?hostUserId=alice", null);
        Assert.True(deleted.GetProperty("ok").GetBoolean());
        // The connected socket must then be closed with reason meeting_ended, and the room must be
        // gone.
        var close = await ServerFixture.ReceiveAsync(ws);
        Assert.Equal("close", close.GetProperty("type").GetString());
        Assert.Equal("meeting_ended", close.GetProperty("reason").GetString());
        await server.SendAsync(HttpMethod.Get, $"/v1/meetings/{roomCode}", null, HttpStatusCode.NotFound);
    }
}
