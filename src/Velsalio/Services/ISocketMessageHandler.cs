/*
 * Declares callbacks for TCP connection state, each received text message, and each sent buffer.
 */
using UnityEngine;

namespace Velsalio.Services
{
    public interface ISocketMessageHandler
    {
        void OnTCPConnectStateChanged(bool isConnected);
        void OnReceivedMessage(string message, int length);
        void OnSendMessage(byte[] message, int length);
    }
}
