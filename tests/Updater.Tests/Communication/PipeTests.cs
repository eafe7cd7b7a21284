/*
 * Tests that drive the named-pipe Client against the Server and against raw NamedPipeServerStream
 * instances: a request answered by the server's MessageReceived handler, a reconnect after four
 * zero bytes, a cancelled wait with no timeout, and a connect attempt with no server. Each test
 * builds a random pipe name so tests never share a pipe, and stops the client before the server in
 * finally.
 */
using System.IO.Pipes;
using UiPath.Connected.Updater.Communication;
using Xunit;

namespace Updater.Tests.Communication;

public class PipeTests
{
    [Fact]
    public async Task ClientReceivesTheServersReply()
    {
        var name = "updater-test-" + Guid.NewGuid().ToString("N")[..8];
        var server = new Server();
        server.MessageReceived += (_, e) =>
        {
            // The reply joins command and arguments with a space, so "get_channel" with "-wait"
            // comes back as "get_channel -wait", and it carries the incoming Id back.
            e.Response = Message.FromCommand("reply", e.Message.Command + " " + e.Message.Arguments, e.Message.Id);
            return Task.CompletedTask;
        };
        await server.Start(name, perUser: true, acceptConcurrentConnections: true);
        var client = new Client();
        try
        {
            await client.Start(name, false, 5000);
            var reply = await client.SendAndWait(Message.FromCommand("get_channel", "-wait", 1), CancellationToken.None, 5000);
            Assert.Equal("reply", reply.Command);
            Assert.Equal("get_channel -wait", reply.Arguments);
        }
        finally
        {
            await client.Stop();
            await server.Stop();
        }
    }

    [Fact]
    public async Task ClientReconnectsAfterAnEmptyMessage()
    {
        var name = "updater-test-" + Guid.NewGuid().ToString("N")[..8];
        // Two instances of one name, with at most two allowed: the client takes the first, and the
        // second stays listening for the reconnect.
        using var first = new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var second = new NamedPipeServerStream(name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new Client();
        try
        {
            var accepted = first.WaitForConnectionAsync();
            await client.Start(name, false, 5000);
            await accepted;
            var reconnected = second.WaitForConnectionAsync();
            // Four zero bytes on the first link should make the client connect again; if the
            // second instance sees no connection within five seconds, WaitAsync throws and the
            // test fails.
            await first.WriteAsync(new byte[4]);
            await reconnected.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            await client.Stop();
        }
    }

    [Fact]
    public async Task ACancelledWaitWithoutATimeoutEnds()
    {
        var name = "updater-test-" + Guid.NewGuid().ToString("N")[..8];
        var server = new Server();
        // This handler sets no Response, so the request is never answered.
        server.MessageReceived += (_, _) => Task.CompletedTask;
        await server.Start(name, perUser: true, acceptConcurrentConnections: true);
        var client = new Client();
        try
        {
            await client.Start(name, false, 5000);
            using var cancellation = new CancellationTokenSource(200);
            // No timeout is passed, so only the 200 ms token can end the wait; the outer
            // five-second WaitAsync turns a hang into a failure.
            var reply = await client.SendAndWait(Message.FromCommand("get_channel", "", 1), cancellation.Token).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Null(reply);
        }
        finally
        {
            await client.Stop();
            await server.Stop();
        }
    }

    [Fact]
    public async Task ClientWithNoServerTimesOut()
    {
        var client = new Client();
        // No server listens under this fresh name, so Start must give up after 300 ms.
        await Assert.ThrowsAsync<TimeoutException>(() => client.Start("updater-test-none-" + Guid.NewGuid().ToString("N")[..8], false, 300));
    }
}
