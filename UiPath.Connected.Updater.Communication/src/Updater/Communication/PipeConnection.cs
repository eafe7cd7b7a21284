/*
 * Frames messages and exchanges them over one pipe stream. Each message goes out as a 4-byte
 * big-endian length followed by its UTF-8 text. Start runs a background loop that reads frames. If
 * a pending SendAndWait's request id equals a frame's SenderId, that call is completed; otherwise
 * the message goes to MessageReceived, and any Response the handler sets is sent back. Sends are
 * serialized by a semaphore. _cancellationSource is the shared stop signal: it ends the read loop
 * and releases SendAndWait waiters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication;

sealed class PipeConnection : IDisposable
{
    /// <summary>
    /// Caps the first allocation for a message body. Larger bodies grow the buffer by doubling, up
    /// to the declared size.
    /// </summary>
    private const int INITIAL_MESSAGE_BUFFER_SIZE = 4096;

    private readonly PipeStream _stream;
    /// <summary>
    /// Serializes writes so that concurrent sends do not overlap on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

    public event Action<PipeConnection> Disconnected;
    /// <summary>
    /// A plain field, set once by the owner. The handler returns a task, which is awaited before
    /// any response is sent.
    /// </summary>
    public TaskEventHandler<MessageEventArgs> MessageReceived;

    /// <summary>
    /// Pending SendAndWait calls stored as (request id, completion) pairs. All access is guarded by
    /// _waitLock.
    /// </summary>
    private readonly List<(int, TaskCompletionSource<Message>)> _waitQueue =
        new List<(int, TaskCompletionSource<Message>)>();
    private readonly object _waitLock = new object();
    /// <summary>
    /// Completed by Stop, or after the read loop ends on a broken stream. It is never reset, so a
    /// PipeConnection cannot resume reading after that.
    /// </summary>
    private readonly TaskCompletionSource<bool> _cancellationSource =
        new TaskCompletionSource<bool>();

    public PipeConnection(PipeStream stream)
    {
        _stream = stream;
    }

    public bool CanSend => _stream?.IsConnected == true && _stream?.CanWrite == true;

    public async Task Send(Message message)
    {
        if (!CanSend)
        {
            throw new InvalidOperationException(
                $"Named pipe is not available for writing. " +
                $"IsConnected: {_stream.IsConnected}, " +
                $"CanWrite: {_stream.CanWrite}, " +
                $"CanRead: {_stream.CanRead}, " +
                $"TransmissionMode: {_stream.TransmissionMode}, " +
                $"MessageCommand: {message?.Command ?? "null"}, " +
                $"MessageId: {message?.Id.ToString() ?? "null"}");
        }

        byte[] payload = Encoding.UTF8.GetBytes(message.ToString());
        // A 300-byte payload gives a header of 00 00 01 2C once reversed on a little-endian host,
        // which matches the order the reader expects.
        byte[] header = BitConverter.GetBytes(payload.Length);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(header);
        }

        // Header and payload are joined so that each message goes out in a single write.
        byte[] buffer = new byte[header.Length + payload.Length];
        Array.Copy(header, buffer, header.Length);
        Array.Copy(payload, 0, buffer, header.Length, payload.Length);
        await _sendLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(buffer, 0, buffer.Length);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows this waits until the peer has read the bytes. It blocks the calling
                // thread while the send lock is held.
                _stream.WaitForPipeDrain();
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task<Message> SendAndWait(Message message, CancellationToken cancellationToken)
    {
        return SendAndWait(message, cancellationToken, -1);
    }

    public async Task<Message> SendAndWait(Message message, CancellationToken cancellationToken, int timeoutMiliseconds)
    {
        var completionSource = new TaskCompletionSource<Message>();
        // The waiter is registered before sending, so a reply that arrives right after the write
        // is matched here instead of being passed to MessageReceived.
        RegisterForResponse(message.Id, completionSource);
        await Send(message);
        // A timeout of zero or less waits with no time limit, until the reply, the token or Stop.
        var delay = Task.Delay(timeoutMiliseconds > 0 ? timeoutMiliseconds : Timeout.Infinite, cancellationToken);
        // A cancelled token completes the delay as canceled, and WhenAny returns it without
        // throwing. Cancellation therefore leads to null, not an OperationCanceledException.
        var completedResult = await Task.WhenAny(completionSource.Task, delay, _cancellationSource.Task);

        // Returns null on timeout, on cancellation or when the connection is stopped; only a matched
        // reply yields a message.
        return completedResult is Task<Message> response && completedResult.IsCompleted ? response.Result : null;
    }

    public void Start()
    {
        // Shared with the continuation. It is set when the loop ends on end of stream, a negative
        // length or a short body.
        bool restartNeeded = false;

        Task.Run(async () =>
        {
            var readStop = 4;
            byte[] header = new byte[readStop];
            while (true)
            {
                // Racing each read against _cancellationSource lets Stop end the loop without
                // waiting for a read to finish.
                var readResult = await Task.WhenAny(
                    _stream.ReadAsync(header, 0, readStop),
                    _cancellationSource.Task);
                if (readResult == _cancellationSource.Task)
                {
                    return;
                }

                int processBytes = ((Task<int>)readResult).Result;
                // A zero-byte read means end of stream. The exception is Windows while the pipe is
                // still connected, where the loop simply reads again.
                if (processBytes == 0)
                {
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || !_stream.IsConnected)
                    {
                        restartNeeded = true;
                        break;
                    }
                }

                if (processBytes > 0)
                {
                    bool reverseNeeded = BitConverter.IsLittleEndian;
                    if (reverseNeeded)
                    {
                        // Undoes the big-endian order that Send applied.
                        Array.Reverse(header);
                    }

                    var messageSize = BitConverter.ToInt32(header, 0);
                    // Send never writes a negative length, so the stream is treated as corrupt.
                    if (messageSize < 0)
                    {
                        restartNeeded = true;
                        break;
                    }

                    // The buffer grows with the bytes actually received rather than with the declared size.
                    var messageBuffer = new byte[Math.Min(messageSize, INITIAL_MESSAGE_BUFFER_SIZE)];
                    var received = 0;
                    while (received < messageSize)
                    {
                        if (received == messageBuffer.Length)
                        {
                            // For a declared size of 10000 the buffer starts at 4096, grows to
                            // 8192 and then to min(16384, 10000) = 10000. The cast to long keeps
                            // the doubling from overflowing.
                            Array.Resize(ref messageBuffer, (int)Math.Min((long)messageBuffer.Length * 2, messageSize));
                        }

                        readResult = await Task.WhenAny(
                            _stream.ReadAsync(messageBuffer, received, messageBuffer.Length - received),
                            _cancellationSource.Task);
                        if (readResult == _cancellationSource.Task)
                        {
                            return;
                        }

                        int read = ((Task<int>)readResult).Result;
                        if (read == 0)
                        {
                            // The peer closed the pipe mid-body, and the check after this loop
                            // turns that into a disconnect.
                            break;
                        }

                        received += read;
                    }

                    if (received < messageSize)
                    {
                        restartNeeded = true;
                        break;
                    }

                    // The buffer always ends exactly at messageSize here. A zero-length frame
                    // decodes to an empty string, which FromPipeString rejects by throwing, and
                    // that ends the loop.
                    Message message = Message.FromPipeString(Encoding.UTF8.GetString(messageBuffer, 0, messageSize));
                    // Replies to SendAndWait are consumed here and never reach MessageReceived.
                    var handled = TryHandlePendingResponse(message);
                    if (!handled)
                    {
                        OnMessageReceived(message);
                    }
                }
            }
        }).ContinueWith(readLoop =>
        {
            // Disconnected fires only for a lost or corrupt stream, or a message that fails to
            // parse, not when Stop ended the loop.
            if (restartNeeded || (readLoop.IsFaulted && !_cancellationSource.Task.IsCompleted))
            {
                // Nothing reads the stream any more, so a reply can no longer come: pending SendAndWait calls end with null.
                _cancellationSource.TrySetResult(true);
                Disconnected?.Invoke(this);
            }
        });
    }


    /// <summary>
    /// Each message is handled on its own thread-pool task, so handlers can run concurrently and
    /// finish out of arrival order. Handler and send failures are only traced.
    /// </summary>
    private void OnMessageReceived(Message message)
    {
        var handler = MessageReceived;
        if (handler == null)
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                var messageArgs = new MessageEventArgs(message);
                await handler.Invoke(this, messageArgs);

                if (messageArgs.Response != null)
                {
                    var response = messageArgs.Response;
                    //override response message id, to match the reply to the sender
                    response.SenderId = messageArgs.Message.Id;
                    await Send(response);
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning($"Error handling received message or sending response: {e}");
            }
        });
    }

    private void RegisterForResponse(int requestId, TaskCompletionSource<Message> completionSource)
    {
        lock (_waitLock)
        {
            _waitQueue.Add((requestId, completionSource));
        }
    }

    private bool TryHandlePendingResponse(Message message)
    {
        (int, TaskCompletionSource<Message>) pendingResponseWait = default;
        // Only the first waiter whose request id equals the message's SenderId is taken.
        lock (_waitLock)
        {
            foreach (var waiter in _waitQueue)
            {
                if (waiter.Item1 == message.SenderId)
                {
                    pendingResponseWait = waiter;
                    break;
                }
            }

            // The default tuple (0, null) means that no waiter matched. A waiter registered with
            // id 0 is still found, because its completion source is not null.
            if (pendingResponseWait is (var requestId, var sourceResult) && (requestId == 0 && sourceResult == null))
            {
                return false;
            }

            _waitQueue.Remove(pendingResponseWait);
            pendingResponseWait.Item2.SetResult(message);
        }

        return true;
    }

    /// <summary>
    /// TrySetResult makes repeated calls harmless. The signal is set before the stream is disposed,
    /// so a fault the disposal causes in the read loop does not raise Disconnected.
    /// </summary>
    public void Stop()
    {
        _cancellationSource.TrySetResult(true);
        _stream?.Dispose();
    }

    public void Dispose()
    {
        Stop();
    }
}
