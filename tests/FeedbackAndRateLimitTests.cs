/*
 * Checks the feedback and meeting-creation endpoints against their limits, with each test class on
 * its own ServerFixture server. Feedback must be stored as one JSON line in a file. Bad scores and
 * blank issues are refused, and requests past the limit get 429.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace PresentSync.Tests;

public class FeedbackTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Feedback_AppendsOneLine_RejectsBadScoreOrIssue_AndAllowsFiveAMinute()
    {
        // A fresh issue text lets the last line of the file be matched to this very request.
        var issue = $"lag-{Guid.NewGuid()}";
        Assert.True((await server.PostAsync("/v1/feedback", new { score = 4, biggestIssue = issue, source = "test" })).GetProperty("ok").GetBoolean());
        var line = JsonDocument.Parse(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "data", "feedback.ndjson")).Last()).RootElement;
        Assert.Equal((4, issue, "test"), (line.GetProperty("score").GetInt32(), line.GetProperty("biggestIssue").GetString(), line.GetProperty("source").GetString()));

        foreach (var (body, error) in new (object, string)[] { (new { score = 6, biggestIssue = "x" }, "invalid_score"), (new { score = 0, biggestIssue = "x" }, "invalid_score"), (new { score = 3, biggestIssue = " " }, "invalid_biggestIssue") })
            Assert.Equal(error, (await server.PostAsync("/v1/feedback", body, HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        // This is the fifth feedback request, counting the three refused ones, so refused requests
        // count toward the limit and the sixth gets 429.
        await server.PostAsync("/v1/feedback", new { score = 5, biggestIssue = "x" });
        var limited = await server.PostAsync("/v1/feedback", new { score = 5, biggestIssue = "x" }, (HttpStatusCode)429);
        Assert.Equal("rate_limit_exceeded", limited.GetProperty("error").GetString());
    }
}

public class CreateMeetingRateLimitTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task CreateMeeting_AllowsTenAMinuteFromOneAddress()
    {
        for (int i = 0; i < 10; i++) await server.CreateMeetingAsync();
        var limited = await server.PostAsync("/v1/meetings", new { }, (HttpStatusCode)429);
        Assert.Equal("rate_limit_exceeded", limited.GetProperty("error").GetString());
    }
}
