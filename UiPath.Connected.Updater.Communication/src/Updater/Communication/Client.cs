/*
 * Connects to a named pipe on the local machine and keeps that connection alive. StartInternal
 * opens the stream and wraps it in a PipeConnection. Its Disconnected event calls StartInternal
 * again unless Stop has run, and each successful connect raises Connected. Start must run before
 * Send or SendAndWait, which otherwise throw. Incoming messages go to the single MessageReceived
 * handler. In dispatch-only mode the read loop is never started, so nothing is read from the pipe.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication;

public class Client : IPipeClient, INamedPipeComponent
{
    public bool IsConnected => _connected;

    private const string SERVER_NAME = ".";
    private PipeConnection _connection;
    private string _pipeName;
    private bool _dispatchOnly;
    /// <summary>
    /// The default of 30 seconds applies only until Start overwrites it.
    /// </summary>
    private int _timeoutMilliseconds = 30000;
    private bool _connected;
    private bool _stopped;
    private TaskEventHandler<MessageEventArgs> _messageEventHandler;

    public event EventHandler<EventArgs> Connected;
    /// <summary>
    /// Accepts one handler. A null add is ignored, a second add throws, and remove clears the
    /// handler only when given the same delegate.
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

    public Task Start(string pipeName, bool dispatchOnly = false, int timeoutMiliseconds = 30000)
    {
        _pipeName = pipeName;
        _dispatchOnly = dispatchOnly;
        _timeoutMilliseconds = timeoutMiliseconds;
        return StartInternal();
    }

    private async Task StartInternal()
    {
        var stream = new NamedPipeClientStream(SERVER_NAME, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // ConnectAsync throws TimeoutException if no server answers within the timeout. From Start
        // this reaches the caller, and on reconnect it is traced in OnDisconnected.
        await stream.ConnectAsync(_timeoutMilliseconds);
        // The handler is read each time a message arrives, so a handler added or removed after
        // Start still takes effect.
        _connection = new PipeConnection(stream)
        {
            MessageReceived = (sender, args) => _messageEventHandler?.Invoke(sender, args) ?? Task.CompletedTask
        };
        _connection.Disconnected += OnDisconnected;
        _connected = true;
        OnConnected();
        // Without the read loop no reply is ever matched, so SendAndWait on a dispatch-only client
        // ends only through its timeout, its token or Stop, and returns null.
        if (!_dispatchOnly)
        {
            _connection.Start();
        }
    }

    /// <summary>
    /// This is async void and runs from the connection's continuation. Nothing awaits it, so
    /// reconnect failures must be caught here.
    /// </summary>
    private async void OnDisconnected(PipeConnection connection)
    {
        _connected = false;
        if (_stopped)
        {
            return;
        }

        try
        {
            await StartInternal();
        }
        catch (Exception e)
        {
            Trace.TraceWarning($"Pipe client reconnect failed: {e}");
        }
    }

    private void OnConnected()
    {
        // Connected handlers run on the thread pool so a slow or throwing handler does not hold up
        // the connect path. Their exceptions are only traced.
        Task.Run(() =>
        {
            try
            {
                Connected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        });
    }

    public Task Send(Message message)
    {
        if (_connection == null)
        {
            throw new InvalidOperationException("call start first");
        }

        return _connection.Send(message);
    }

    public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken)
    {
        return SendAndWait(message, cancellationToken, -1);
    }

    public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken, int timeoutMiliseconds)
    {
        if (_connection == null)
        {
            throw new InvalidOperationException("call start first");
        }

        return _connection.SendAndWait(message, cancellationToken, timeoutMiliseconds);
    }

    public Task Stop()
    {
        // Set before the connection is stopped so that OnDisconnected, if it is still raised,
        // returns instead of reconnecting.
        _stopped = true;
        _connection?.Stop();
        _connection = null;
        _connected = false;
        return Task.CompletedTask;
    }
}
