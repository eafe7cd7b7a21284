namespace UiPath.Connected.Updater.Client.Communication;

/// <summary>
/// The pipe client the updater registers: it connects with the default wait (PipeConstants.DEFAULT_WAIT_TIME).
/// </summary>
public class DefaultWaitPipeClient : UiPath.Connected.Updater.Communication.Client
{
}
