using System;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication
{
    /// <summary>
    /// Holds values shared by the pipe contracts. DEFAULT_WAIT_TIME is the timeout
    /// IPipeClient.Start uses when none is passed.
    /// </summary>
    public static class PipeConstants
    {
        /// <summary>
        /// Milliseconds, so 30000 is 30 seconds. Because a const default argument is compiled into
        /// each calling assembly, a change reaches callers only when they are rebuilt.
        /// </summary>
        public const int DEFAULT_WAIT_TIME = 30000;
    }

    /// <summary>
    /// For Broadcasting (with a concise message body), Sending ( with acknoledgment )
    /// and Sending and waiting by usage of Task abstraction pipeline and cancelation logics
    /// are exposed as a consequence.
    /// </summary>
    public interface IPipeClient : INamedPipeComponent
    {
        /// <summary>
        /// Starts the pipe client..and the pipeline
        /// </summary>
        /// <param name="pipename"></param>
        /// <param name="dispatchOnly"></param>
        /// <param name="timeoutMiliseconds"></param>
        /// <exception cref="FaultException"></exception>
        /// <exception cref="TimeoutException"></exception>
        /// <returns></returns>
        Task Start(string pipename, bool dispatchOnly, int timeoutMiliseconds = PipeConstants.DEFAULT_WAIT_TIME);

        /// <summary>
        /// Due to usage of timeouts for PipeClient see Start method, (e.g. 30 sec ) move
        /// the functionality of RisingEvent.PubSub whenever IsConnected is done previously
        /// than the Timeout is effectively met.
        /// .... The estimated time span for this operation is MUCH smaller that the Timeout of 30 s
        /// </summary>
        event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Check if the client is connected the server.
        /// </summary>
        bool IsConnected { get; }
    }
}
