using System.Runtime.InteropServices;

namespace Velsalio.Services
{
    /// <summary>
    /// Receives scan results, connection changes and decoded ready, shot and club data from the
    /// launch monitor.
    /// </summary>
    public interface IDorvoRixBLEMessageHandler
    {
        void OnScanResult(
            [In][MarshalAs(UnmanagedType.LPWStr)] string addr, int addrLength,
            [In][MarshalAs(UnmanagedType.LPWStr)] string name, int nameLength, int rssi);

        void OnBluetoothConnected();
        void OnBluetoothDisconnected();
        /// <summary>
        /// SQGConnector passes the club flag first, then the golfer flag.
        /// </summary>
        void OnReadyData(bool hasFind, bool isReady);
        /// <summary>
        /// SQGConnector passes speed, vertical angle, horizontal angle, spin, spin axis, backspin,
        /// then sidespin, in that order.
        /// </summary>
        void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside);
        void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft);
    }

}
