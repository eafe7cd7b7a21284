using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication
{
    /* *
     * Keep in mind that the usage from PipeClient must always indicate the User Mode variant pipe Name,
     * for any given operation. Depending on load scenario pipe names will be changed Service Mode and User Mode
     * variants are usually the only ones subscribed to pipe infrastructure, and the Pipe Names will be automatically
     * redirected to the same ZeusMode concept.
     * */
    public interface IPipeNameManager
    {
        /// <summary>
        /// For UpdaterService mode
        /// </summary>
        string ZeusZeusUserMode { get; }

        /// <summary>
        /// For User Mode (likely as standalone service for futur extensions)
        /// </summary>
        string ZeusZeusServiceMode { get; }
    }

    /// <summary>
    /// For Broadcasting (with a concise message body), Sending ( with acknoledgment )
    /// and Sending and waiting by usage of Task abstraction pipeline and cancelation logics
    /// are exposed as a consequence.
    /// </summary>
    public interface INamedPipeComponent
    {
        /// <summary>
        /// Used for Broadcasting (with a concise message body), Sending ( with acknoledgment )
        /// and Sending and waiting by usage of Task abstraction pipeline and cancelation logics.
        /// .... Does not know about Uri pattern, it shims all of them to be encoded in
        /// URI parts of the PipeMessage payload.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        Task Send(Message message);

        /// <summary>
        /// Used for Broadcasting (with a concise message body), Sending ( with acknoledgment )
        /// and Sending and waiting by usage of Task abstraction pipeline and cancellation logics
        /// are exposed as a consequence.
        /// .... Does not know about Uri pattern, it shims all of them to be encoded in
        /// URI parts of the PipeMessage payload.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Message> SendAndWait(Message message, CancellationToken cancellationToken);

        /// <summary>
        /// Used for Broadcasting (with a concise message body), Sending ( with acknoledgment )
        /// and Sending and waiting by usage of Task abstraction pipeline and cancellation logics
        /// are exposed as a consequence. This implementation make use of the given timeout method
        /// as well.
        /// .... Does not know about Uri pattern, it shims all of them to be encoded in
        /// URI parts of the PipeMessage payload.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="timeoutMiliseconds"></param>
        /// <returns></returns>
        Task<Message> SendAndWait(Message message, CancellationToken cancellationToken, int timeoutMiliseconds);

        /// <summary>
        /// The event that brodcasts the Message entances allowing the specialised
        /// implementing classes to imolment a proper turing machine based dispatcher
        /// based on URI pattern state machines.
        /// </summary>
        event TaskEventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Returns a Task for callers to await. Unlike SendAndWait, it takes no cancellation token
        /// or timeout, so it cannot be cut short from here.
        /// </summary>
        Task Stop();
    }
}
