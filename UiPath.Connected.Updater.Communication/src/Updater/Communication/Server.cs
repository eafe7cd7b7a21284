/*
 * Listens on a named pipe and hands each accepted client to a PipeConnection, whose messages go to
 * the single MessageReceived handler. In single mode one connection is served at a time: after it
 * disconnects the server listens again, and Send and SendAndWait target that connection. In
 * concurrent mode a background loop creates a new pipe instance for every client, and
 * server-initiated sends are refused. Stop cancels pending accepts and stops every tracked
 * connection. On Windows the pipe gets an access list; elsewhere a machine-wide pipe's socket is
 * opened to all users.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication;

public class Server : IPipeServer, INamedPipeComponent
{
    /// <summary>
    /// Follows the same single-handler rule: a second add throws, and null is ignored.
    /// </summary>
    public event TaskEventHandler<MessageEventArgs> MessageReceived
    {
        add
        {
            if (value == null)
            {
                return;
            }

            if (_messageEventHandler == null)
            {
                _messageEventHandler = value;
                return;
            }

            throw new InvalidOperationException("MessageReceived can have a single handler");
        }
        remove
        {
            if (value == null)
            {
                return;
            }

            if (_messageEventHandler != value)
            {
                return;
            }

            _messageEventHandler = null;
        }
    }

    /// <summary>
    /// False before the first client and between clients in single mode. Always false in concurrent
    /// mode, where _singleConnection is never set.
    /// </summary>
    public bool CanSend => _singleConnection?.CanSend ?? false;

    public async Task Start(string pipeName, bool perUser, bool acceptConcurrentConnections = false)
    {
        _pipeName = pipeName;
        _perUser = perUser;
        _concurrent = acceptConcurrentConnections;
        _stopped = false;

        if (_concurrent)
        {
            // The loop runs in the background. Start waits only until the first pipe instance
            // exists, or until creating it fails.
            _ = Task.Run(AcceptLoop);
            await _listening.Task;
        }
        else
        {
            // In single mode Start completes only once a client has connected.
            await AcceptOne();
        }
    }

    private async Task AcceptOne()
    {
        if (_stopped)
        {
            return;
        }

        // The connection is tracked and published before the wait, so Stop can reach it while no
        // client has connected yet.
        var stream = CreateServerStream(_pipeName, _perUser);
        var connection = WireConnection(stream);
        connection.Disconnected += OnSingleConnectionDisconnected;
        _singleConnection = connection;
        // Throws OperationCanceledException when Stop cancels _acceptCts. From Start this reaches
        // the caller, and during a re-listen it is caught below.
        await stream.WaitForConnectionAsync(_acceptCts.Token);

        // Stop() may have been requested while waiting for the connection. Tear the
        // freshly-accepted connection down instead of starting it.
        if (_stopped)
        {
            connection.Stop();
            return;
        }

        // Reading starts only now. When this client disconnects, OnSingleConnectionDisconnected
        // calls AcceptOne for the next one.
        connection.Start();
    }

    /// <summary>
    /// This is async void and runs from the connection's continuation. Nothing awaits it, so every
    /// exception must be handled here.
    /// </summary>
    private async void OnSingleConnectionDisconnected(PipeConnection connection)
    {
        // This clears _singleConnection, so sends made between clients throw until the next client
        // connects.
        RemoveConnection(connection);
        if (_stopped)
        {
            return;
        }

        try
        {
            await AcceptOne();
        }
        catch (Exception e) when (_stopped || e is OperationCanceledException || e is ObjectDisposedException)
        {
            // Expected when Stop() cancels _acceptCts while this re-listen waits for
            // WaitForConnectionAsync. This is the shutdown path, not a fault, so it is
            // only written to the trace rather than reported as a warning.
            Trace.WriteLine($"Pipe server stopped while re-listening for the next connection ({e.GetType().Name}).");
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Pipe server re-listen failed: {e}");
        }
    }

    private async Task AcceptLoop()
    {
        while (!_stopped)
        {
            // Create the instance before releasing _listening, so waiters that use it as a
            // "pipe is ready" barrier only proceed once the pipe already exists. Pre-creating
            // one instance per loop iteration is what lets a burst of concurrent connects
            // find an instance instead of hitting ERROR_PIPE_BUSY (231).
            NamedPipeServerStream stream;
            try
            {
                stream = CreateServerStream(_pipeName, _perUser);
            }
            catch (Exception e)
            {
                Trace.TraceWarning($"Pipe server failed to create stream: {e}");
                _listening.TrySetResult(true);  // unblock Start() if the very first listen fails
                break;
            }
            // Only the first iteration releases Start. Later calls to TrySetResult have no effect.
            _listening.TrySetResult(true);

            try
            {
                await stream.WaitForConnectionAsync(_acceptCts.Token);
            }
            catch (OperationCanceledException)
            {
                stream.Dispose();  // Stop() requested
                break;
            }
            catch (Exception e)
            {
                // Any other accept error drops this instance, and the loop creates a fresh one.
                Trace.TraceWarning($"Pipe server WaitForConnection failed: {e}");
                stream.Dispose();
                continue;
            }

            var connection = WireConnection(stream);
            // A concurrent connection is only dropped when it disconnects. No re-listen is needed,
            // because the loop is already waiting for the next client.
            connection.Disconnected += RemoveConnection;
            connection.Start();
        }
    }

    /// <summary>
    /// Each connection reads the handler when a message arrives, so swapping the handler affects
    /// live connections. Every connection, single or concurrent, is tracked in _connections so that
    /// Stop can reach it.
    /// </summary>
    private PipeConnection WireConnection(PipeStream stream)
    {
        var connection = new PipeConnection(stream)
        {
            MessageReceived = (sender, args) => _messageEventHandler?.Invoke(sender, args) ?? Task.CompletedTask
        };
        lock (_connectionsLock)
        {
            _connections.Add(connection);
        }
        return connection;
    }

    private void RemoveConnection(PipeConnection connection)
    {
        lock (_connectionsLock)
        {
            _connections.Remove(connection);
        }
        // Cleared only if the field still refers to this connection, so a newer connection
        // published by AcceptOne is kept.
        if (ReferenceEquals(_singleConnection, connection))
        {
            _singleConnection = null;
        }
        // Stopping the connection disposes its stream.
        connection.Stop();
    }

    private static NamedPipeServerStream CreateServerStream(string pipeName, bool perUser)
    {
        // Windows pipes use message mode and an explicit access list. Other platforms use byte
        // mode, and in both cases framing comes from PipeConnection's length prefix.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, CreatePipeSecurity(perUser));
        }

        var pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0);

        if (!perUser)
        {
            // .NET maps a non-rooted name to a "CoreFxPipe_" socket in the temp directory. A
            // rooted name, such as the macOS service path, is used as given.
            var socketPath = Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
            // A machine-wide pipe's socket is made readable and writable by every user so that
            // processes under other accounts can connect. Per-user pipes keep the default mode.
            File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        }

        return pipeStream;
    }

    public Task Send(Message message)
    {
        if (_concurrent)
        {
            throw new NotSupportedException("Server-initiated Send is not supported in concurrent mode.");
        }

        // Copied to a local so that RemoveConnection clearing the field between the check and the
        // call cannot cause a null dereference.
        var connection = _singleConnection;
        if (connection == null)
        {
            throw new InvalidOperationException("call start first");
        }
        return connection.Send(message);
    }

    public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken)
    {
        return SendAndWait(message, cancellationToken, -1);
    }

    public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken, int timeoutMiliseconds)
    {
        if (_concurrent)
        {
            throw new NotSupportedException("Server-initiated SendAndWait is not supported in concurrent mode.");
        }

        var connection = _singleConnection;
        if (connection == null)
        {
            throw new InvalidOperationException("call start first");
        }
        return connection.SendAndWait(message, cancellationToken, timeoutMiliseconds);
    }

    public Task Stop()
    {
        // Set before cancelling, so the re-listen path and AcceptOne see it and exit instead of
        // listening again.
        _stopped = true;
        _acceptCts.Cancel();
        // Release any waiter that Start()/AcceptOne() is still blocked on (e.g. when Stop is
        // invoked before the first accept completes), so callers can never hang forever.
        _listening.TrySetResult(true);
        PipeConnection[] connections;
        lock (_connectionsLock)
        {
            // The list is copied under the lock and the connections are stopped after it is
            // released, which keeps the lock held only briefly; RemoveConnection takes the same
            // lock.
            connections = _connections.ToArray();
            _connections.Clear();
        }
        foreach (var connection in connections)
        {
            connection.Stop();
        }
        _singleConnection = null;
        return Task.CompletedTask;
    }

    private static PipeSecurity CreatePipeSecurity(bool perUser)
    {
        var pipeSecurity = new PipeSecurity();
        if (perUser)
        {
            // Only operations intended for the user running the client are allowed on the pipe. 
            AddAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
        }
        else
        {
            // Built-in users may read and write the pipe but not change its security. The local
            // system account gets full control.
            var sddlSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var sddlBuiltinUsersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            AddAccessRule(sddlBuiltinUsersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
            AddAccessRule(sddlSystemSid, PipeAccessRights.FullControl, AccessControlType.Allow);
        }

        return pipeSecurity;

        // Traces the identity and rights that failed before rethrowing, so the reason the pipe
        // could not be created is recorded.
        void AddAccessRule(IdentityReference identity, PipeAccessRights rights, AccessControlType type)
        {
            try
            {
                pipeSecurity.AddAccessRule(new PipeAccessRule(identity, rights, type));
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Failed to add access rule: SID={identity?.Value}, Rights={rights}, Type={type}. Exception: {ex}");
                throw;
            }
        }
    }


    string _pipeName;
    bool _perUser;
    bool _concurrent;
    bool _stopped;
    /// <summary>
    /// Set only in single mode, by AcceptOne. It is cleared by RemoveConnection and Stop.
    /// </summary>
    PipeConnection _singleConnection;
    readonly object _connectionsLock = new object();
    readonly List<PipeConnection> _connections = new List<PipeConnection>();
    /// <summary>
    /// Cancelled by Stop and never recreated.
    /// </summary>
    CancellationTokenSource _acceptCts = new CancellationTokenSource();
    /// <summary>
    /// Completed by the first concurrent listen, by a failed listen, or by Stop.
    /// </summary>
    readonly TaskCompletionSource<bool> _listening = new TaskCompletionSource<bool>();
    TaskEventHandler<MessageEventArgs> _messageEventHandler;
}
