/// <summary>
/// Callbacks for player info, ready and round-end signals, connection state and coded responses.
/// </summary>
public interface IAwsomeGolfMessageHandler
{
    void OnPlayerInfoMessage();
    void OnReadySignal();
    void OnRoundEndedSignal();

    void OnTCPConnectionStateChanged(bool isConnected);

    void OnResponseMessage(int code, string message);
}
