using UiPath.Connected.Updater.Communication;

namespace UiPath.Connected.Updater.Core.DepedencyInjection;

/// <summary>
/// Hides the base SendAndWait with a fixed longer reply timeout; callers typed as Client still
/// reach the base method.
/// </summary>
internal class TestClient : UiPath.Connected.Updater.Communication.Client
{
    // 10-minute cap for waiting on a reply in the test routing path.
    private const int TEST_DEFAULT_WAIT_TIME = 600_000;

    /// <summary>
    /// Example: 600_000 ms is 10 minutes.
    /// </summary>
    public new Task<Message> SendAndWait(Message message, CancellationToken cancellationToken) =>
        base.SendAndWait(message, cancellationToken, TEST_DEFAULT_WAIT_TIME);
}
