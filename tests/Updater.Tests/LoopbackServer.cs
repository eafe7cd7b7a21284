/*
 * Serves HTTP for the download tests. The constructor starts the listener and a background loop
 * that takes one request at a time, counts it, runs the handler and closes the response. Dispose
 * closes the listener, which ends the loop.
 */
using System.Net;

namespace Updater.Tests;

/// <summary>An HttpListener on 127.0.0.1 and a free port, answering each request with the given handler.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Prefix { get; }
    /// <summary>
    /// A public field rather than a property so Interlocked.Increment can take it by ref; read it
    /// only after the requests being counted have finished.
    /// </summary>
    public int Requests;

    public LoopbackServer(Action<HttpListenerContext> handle)
    {
        Prefix = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        _listener.Prefixes.Add(Prefix);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that exception ends the
                // loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Requests);
                // The response is closed even when the handler throws, so the client is not left
                // waiting for a reply.
                try { handle(context); } finally { context.Response.Close(); }
            }
        });
    }

    public void Dispose() => _listener.Close();
}
