/// <summary>
/// Callbacks for player handedness and club, arming, shot completion, disconnect, device-info
/// requests, acknowledgements and TCP connection state.
/// </summary>
public interface IDorvoRixMessageHandler
{
    void OnPlayerDataMessage(string handed, string clubType);
    void OnArmMessage(bool isArm);
    void OnShotCompleteMessage();
    void OnDisconnectMessage();
    void OnGetDeviceInfoMessage();
    void OnAckMessage(string received, string status);
    void OnTCPConnectionStateChanged(bool isConnected);
}
