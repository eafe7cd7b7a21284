using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Communication
{
    /// <summary>
    /// For Broadcasting (with a concise message body), Sending ( with acknoledgment )
    /// and Sending and waiting by usage of Task abstraction pipeline and cancelation logics
    /// are exposed as a consequence.
    /// </summary>
    public interface IPipeServer : INamedPipeComponent
    {
        /// <summary>
        /// Used for setting up the Server to use PIPE infrastructure in service subscribe mode.
        /// </summary>
        /// <param name="pipename"></param>
        /// <param name="perUser"></param>
        /// <param name="acceptConcurrentConnections"></param>
        /// <exception cref="FaultException"></exception>
        /// <exception cref="IOException"></exception>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="TimeoutException"></exception>
        /// <returns></returns>
        Task Start(string pipename, bool perUser, bool acceptConcurrentConnections = false);
    }
}
