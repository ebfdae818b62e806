using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace PomocZdalna.Nauczyciel.Tests;

public class SignalClientTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public async Task JoinGivesASessionWithLessonAccessAndRelaysSignalsBothWays()
    {
        using var student = await server.StudentAsync();
        await using var client = await SignalClient.ConnectAsync(student.Code, "Ala");

        // The student side must learn of the teacher with the same session id and name the client
        // holds.
        var joined = await student.ReceiveAsync("teacher-joined");
        Assert.Equal(client.SessionId, joined.GetProperty("sessionId").GetString());
        Assert.Equal("Ala", joined.GetProperty("name").GetString());
        var access = client.GetLessonAccess();
        Assert.NotNull(access);
        Assert.Equal((student.Code, client.SessionId), (access.Code, access.SessionId));

        // The object sent arrives at the student as the data of a "signal" message.
        await client.SendSignalAsync(new { description = new { type = "offer", sdp = "v=0" } });
        var offer = await student.ReceiveAsync("signal");
        Assert.Equal("offer", offer.GetProperty("data").GetProperty("description").GetProperty("type").GetString());

        var received = new TaskCompletionSource<JsonElement>();
        // TrySetResult keeps any later signal from throwing once the first has completed the task.
        client.SignalReceived += data => received.TrySetResult(data);
        await student.SendAsync(new { type = "signal", data = new { candidate = new { candidate = "c1", sdpMid = "0", sdpMLineIndex = 0 } } });
        var candidate = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("c1", candidate.GetProperty("candidate").GetProperty("candidate").GetString());
    }

    [Fact]
    public async Task ALessonChangeMovesThePushState()
    {
        using var student = await server.StudentAsync();
        await using var client = await SignalClient.ConnectAsync(student.Code, "Bartek");
        // The revision is read before the change and then polled every 20 ms for up to 10 seconds,
        // because the push arrives asynchronously after the message is sent.
        var before = client.GetLessonPushState();
        Assert.True(before.Active);

        await LessonClient.MessageAsync(client.GetLessonAccess()!, "Zadanie 1", default);

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (client.GetLessonPushState().Revision <= before.Revision && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(client.GetLessonPushState().Revision > before.Revision);
    }

    [Fact]
    public async Task RefusedJoinsThrowTheServersErrorWithItsRetryDelay()
    {
        var unknown = await Assert.ThrowsAsync<SignalClientException>(() => SignalClient.ConnectAsync("ZZZ999", "Celina"));
        // An unknown code gives the error code "unknown-code" and no retry delay.
        Assert.Equal(("unknown-code", null), (unknown.ErrorCode, unknown.RetryAfterSeconds));
        Assert.False(string.IsNullOrWhiteSpace(unknown.Message));

        using var student = await server.StudentAsync();
        await using var first = await SignalClient.ConnectAsync(student.Code, "Darek");
        // A second join to a code already held by a teacher is refused as "busy" and comes with a
        // retry delay.
        var busy = await Assert.ThrowsAsync<SignalClientException>(() => SignalClient.ConnectAsync(student.Code, "Darek"));
        Assert.Equal("busy", busy.ErrorCode);
        Assert.NotNull(busy.RetryAfterSeconds);
    }

    [Fact]
    public async Task TheStudentLeavingEndsTheSession()
    {
        using var student = await server.StudentAsync();
        await using var client = await SignalClient.ConnectAsync(student.Code, "Ewa");
        var ended = new TaskCompletionSource<SessionEndedInfo>();
        client.SessionEnded += info => ended.TrySetResult(info);

        // A normal close from the student must end the session with reason "student-left", clear
        // IsJoined and drop the lesson access.
        await student.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);

        Assert.Equal("student-left", (await ended.Task.WaitAsync(TimeSpan.FromSeconds(10))).Reason);
        Assert.False(client.IsJoined);
        Assert.Null(client.GetLessonAccess());
    }
}
