using System.Threading.Tasks;

namespace UiPath.Connected.MacOS.Updater.MacOsCli
{
    public interface ICommandDispatcher
    {
        /// <param name="waitTimeout">
        /// How long to wait for the reply, in milliseconds. Only read when <paramref name="wait"/> is set.
        /// </param>
        Task<int> Dispatch(string command, bool wait, int waitTimeout);
        /// <summary>
        /// The CLI treats any non-zero result as a failed connection and exits with that code.
        /// </summary>
        Task<int> ConnectToServer(bool dispatchOnly, bool perUser, bool emitTelemetry = true);
    }
}
