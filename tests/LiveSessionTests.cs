/*
 * Drives live rooms over real WebSockets and over the HTTP send endpoint, checking the messages
 * each socket reads, in order. Each test creates its own room on the class's shared server and
 * connects users through ServerFixture. Reads use ServerFixture.ReceiveAsync, which gives up after
 * five seconds, so a missing message fails the test instead of hanging it. The socket path and the
 * HTTP path are both checked against the same four messages in Relayed.
 */
using System.Net;
using System.Net.WebSockets;
using Xunit;
using static PresentSync.Tests.ServerFixture;

namespace PresentSync.Tests;

public class LiveSessionTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// One message of each relayed type; AssertRelayedAsync expects them back in this order.
    /// </summary>
    private static readonly Dictionary<string, object>[] Relayed =
    {
        new() { ["type"] = "pointer", ["x"] = 0.5, ["y"] = 0.25, ["seq"] = 1 },
        new() { ["type"] = "slide_nav", ["direction"] = "next" },
        new() { ["type"] = "ink", ["strokeId"] = "s1", ["phase"] = "move", ["x"] = 0.1, ["y"] = 0.2, ["width"] = 3 },
        new() { ["type"] = "emphasis", ["kind"] = "circle", ["x"] = 0.3, ["y"] = 0.4 },
    };

    /// <summary>
    /// Reads four messages and expects them in the order of Relayed, each stamped with the sender's
    /// userId, which the socket messages in Relayed don't carry.
    /// </summary>
    private static async Task AssertRelayedAsync(ClientWebSocket receiver, string fromUserId)
    {
        foreach (var type in new[] { "pointer", "slide_nav", "ink", "emphasis" })
        {
            var message = await ReceiveAsync(receiver);
            Assert.Equal(type, message.GetProperty("type").GetString());
            Assert.Equal(fromUserId, message.GetProperty("userId").GetString());
            if (type == "slide_nav") Assert.Equal("next", message.GetProperty("direction").GetString());
        }
    }

    [Fact]
    public async Task LiveSession_WelcomesAnnouncesUpdatesRelaysAndSaysWhoLeft()
    {
        var roomCode = await server.CreateMeetingAsync();
        using var ann = await server.ConnectAsync(roomCode, "ann");
        // Each read takes the next message in order, so Ann's welcome is consumed here, before her
        // joined notice.
        Assert.Equal("welcome", (await ReceiveAsync(ann)).GetProperty("type").GetString());
        using var bob = await server.ConnectAsync(roomCode, "bob");
        var welcome = await ReceiveAsync(bob);
        Assert.Equal("welcome", welcome.GetProperty("type").GetString());
        // The participants list in Bob's welcome already holds both Ann and Bob.
        Assert.Equal(2, welcome.GetProperty("participants").GetArrayLength());
        var joined = await ReceiveAsync(ann);
        Assert.Equal(("participant_joined", "bob"), (joined.GetProperty("type").GetString(), joined.GetProperty("userId").GetString()));

        // The hello's cursorName comes back as displayName, and both sockets, the sender's
        // included, get the participant_updated message.
        await SendAsync(bob, new { type = "hello", profile = new { cursorName = "Bob", cursorSize = 40 } });
        foreach (var socket in new[] { ann, bob })
        {
            var updated = await ReceiveAsync(socket);
            Assert.Equal("participant_updated", updated.GetProperty("type").GetString());
            Assert.Equal("Bob", updated.GetProperty("displayName").GetString());
            Assert.Equal(40, updated.GetProperty("cursorSize").GetInt32());
        }

        // AssertRelayedAsync expects a pointer first, so this slide_nav with direction first must
        // not reach Ann.
        await SendAsync(bob, new { type = "slide_nav", direction = "first" });
        foreach (var message in Relayed) await SendAsync(bob, message);
        await AssertRelayedAsync(ann, "bob");

        // Only Bob's output side is closed; Ann then gets participant_left with a participants
        // list of one.
        await bob.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        var left = await ReceiveAsync(ann);
        Assert.Equal(("participant_left", "bob"), (left.GetProperty("type").GetString(), left.GetProperty("userId").GetString()));
        Assert.Equal(1, left.GetProperty("participants").GetArrayLength());
    }

    [Fact]
    public async Task TakenCursorColour_GivesTheNextFreePaletteColour()
    {
        var roomCode = await server.CreateMeetingAsync();
        // Bob asks for the same colour in lower case, so the taken check ignores case and he gets
        // the next free colour instead.
        using var ann = await server.ConnectAsync(roomCode, "ann", "#FF6B35");
        Assert.Equal("#FF6B35", (await ReceiveAsync(ann)).GetProperty("assignedColor").GetString());
        using var bob = await server.ConnectAsync(roomCode, "bob", "#ff6b35");
        Assert.Equal("#3B82F6", (await ReceiveAsync(bob)).GetProperty("assignedColor").GetString());
    }

    [Fact]
    public async Task Socket_IsRefusedForUnknownOrFullRoomOrPlainHttp()
    {
        // The upgrade itself succeeds for an unknown room; the refusal arrives as a close status,
        // which ReceiveAsync turns into JSON.
        using var unknown = await server.ConnectAsync("0000", "ann");
        Assert.Equal(4004, (await ReceiveAsync(unknown)).GetProperty("status").GetInt32());

        // Participants added over HTTP hold no socket and take no place.
        var roomCode = await server.CreateMeetingAsync();
        var sockets = new List<ClientWebSocket>();
        // Each round adds one HTTP participant and one socket. After 50 of each, the 51st socket
        // is refused with 4029, so only sockets count toward the room's limit of 50.
        for (int i = 0; i < 50; i++)
        {
            await server.PostAsync($"/v1/meetings/{roomCode}/send", new { type = "hello", userId = $"http-{i}" });
            sockets.Add(await server.ConnectAsync(roomCode, $"guest-{i}"));
            Assert.Equal("welcome", (await ReceiveAsync(sockets[i])).GetProperty("type").GetString());
        }
        using var full = await server.ConnectAsync(roomCode, "late");
        Assert.Equal(4029, (await ReceiveAsync(full)).GetProperty("status").GetInt32());
        sockets.ForEach(socket => socket.Dispose());

        // A plain GET to the socket path, without an upgrade request, gets 400.
        using var plain = await server.Http.GetAsync($"/ws?roomCode={roomCode}");
        Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);
    }

    [Fact]
    public async Task SameUser_HttpHelloUpdatesTheLiveEntry_AndAnOlderSocketLeavingKeepsIt()
    {
        var roomCode = await server.CreateMeetingAsync();
        using var older = await server.ConnectAsync(roomCode, "ann");
        await ReceiveAsync(older);
        using var ann = await server.ConnectAsync(roomCode, "ann");
        await ReceiveAsync(ann);

        // The HTTP hello names Ann and the socket hello sets the size. The message read must carry
        // both, so both hellos reach the one entry for ann.
        await server.PostAsync($"/v1/meetings/{roomCode}/send", new { type = "hello", userId = "ann", profile = new { cursorName = "Ann" } });
        await SendAsync(ann, new { type = "hello", profile = new { cursorSize = 40 } });
        var updated = await ReceiveAsync(ann);
        Assert.Equal(("Ann", 40), (updated.GetProperty("displayName").GetString(), updated.GetProperty("cursorSize").GetInt32()));

        // Closing the older of Ann's two sockets must leave her single entry in place, with the
        // name set earlier.
        try { await older.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
        catch (WebSocketException) { /* the server ends the connection without answering the close */ }
        var meeting = await server.SendAsync(HttpMethod.Get, $"/v1/meetings/{roomCode}", null);
        Assert.Equal("Ann", Assert.Single(meeting.GetProperty("participants").EnumerateArray()).GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task SendOverHttp_AddsThenUpdatesParticipant_RelaysToSockets_AndRejectsBadInput()
    {
        var roomCode = await server.CreateMeetingAsync();
        using var ann = await server.ConnectAsync(roomCode, "ann");
        await ReceiveAsync(ann);
        var send = $"/v1/meetings/{roomCode}/send";

        // The first HTTP hello for bob adds him as participant_joined; the second renames him as
        // participant_updated.
        foreach (var (name, expected) in new[] { ("Bob", "participant_joined"), ("Bobby", "participant_updated") })
        {
            await server.PostAsync(send, new { type = "hello", userId = "bob", profile = new { cursorName = name } });
            var message = await ReceiveAsync(ann);
            Assert.Equal((expected, name), (message.GetProperty("type").GetString(), message.GetProperty("displayName").GetString()));
        }

        foreach (var message in Relayed)
            await server.PostAsync(send, new Dictionary<string, object>(message) { ["userId"] = "bob" });
        await AssertRelayedAsync(ann, "bob");

        // A body without a type is refused as invalid_message.
        var invalid = await server.PostAsync(send, new { userId = "bob" }, HttpStatusCode.BadRequest);
        Assert.Equal("invalid_message", invalid.GetProperty("error").GetString());
        await server.PostAsync("/v1/meetings/0000/send", new { type = "pointer" }, HttpStatusCode.NotFound);
    }
}
