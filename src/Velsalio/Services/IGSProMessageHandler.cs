/*
 * Declares callbacks for a player object, ready and round-end signals, TCP connection state, and
 * coded responses.
 */
using UnityEngine;

namespace Velsalio.Services
{
    public interface IGSProMessageHandler
    {
        void OnPlayerInfoMessage(GSPro.Player player);
        void OnReadySignal();
        void OnRoundEndedSignal();

        void OnTCPConnectionStateChanged(bool isConnected);

        void OnResponseMessage(int code, string message);
    }
}
