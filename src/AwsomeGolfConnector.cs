/*
 * Links the app to the simulator through a SocketManager client: it registers itself as the
 * socket's handler, so connection changes and received text come back here, and it passes each of
 * them on to the registered IDorvoRixMessageHandler list. Outgoing JSON goes through SendMessage
 * as ASCII bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Velsalio.Services;
using UnityEngine;

/// <summary>
/// The AwsomeGolf simulator link: sends JSON messages and hands each received one to the handlers
/// by its "Command".
/// </summary>
public class AwsomeGolfConnector : ISocketMessageHandler
{
    public readonly string k_host = "127.0.0.1";
    public readonly int k_port = 922;

    /// <summary>
    /// Created on the first AddHandler; until then every use checks it for null.
    /// </summary>
    private List<IDorvoRixMessageHandler> m_Handlers;

    private SocketManager m_SocketManager;

    private bool m_IsConnected;
    public bool IsConnected { get { return m_IsConnected; } }

    public AwsomeGolfConnector()
    {
        m_SocketManager = new SocketManager();
        m_SocketManager.AddHandler(this);
    }

    public void AddHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IDorvoRixMessageHandler>();
        }

        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers != null && m_Handlers.Contains(handler))
        {
            m_Handlers.Remove(handler);
        }
    }

    public void ConnectToAwsomeGolf()
    {
        m_SocketManager.StartClient(k_host, k_port);
    }

    public void Disconnect()
    {
        m_SocketManager.Disconnect();
    }

    public void SendMessage(string json)
    {
        try
        {
            // Encoding.ASCII turns any non-ASCII character into "?"; send failures are logged, not
            // thrown.
            m_SocketManager.SendMessage(Encoding.ASCII.GetBytes(json));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnTCPConnectStateChanged(bool isConnect)
    {
        // Stored before the handlers run, so a handler reading IsConnected sees the new state.
        m_IsConnected = isConnect;

        if (m_Handlers != null)
        {
            for (int i = 0; i < m_Handlers.Count; i++)
            {
                m_Handlers[i].OnTCPConnectionStateChanged(isConnect);
            }
        }
    }

    public void OnReceivedMessage(string message, int length)
    {
        try
        {
            JObject json = JObject.Parse(message);
            // The JSON is parsed once and each handler gets the call its Command names:
            // {"Command":"Arm"} calls OnArmMessage(true) on every handler. An unknown or missing
            // Command calls nothing. Because the try encloses the loop, a handler that throws
            // stops delivery to the handlers after it.
            for (int i = 0; m_Handlers != null && i < m_Handlers.Count; i++)
            {
                switch ((string)json["Command"])
                {
                    case "PlayerData":
                        m_Handlers[i].OnPlayerDataMessage((string)json["Handed"], (string)json["ClubType"]);
                        break;
                    case "Arm":
                        m_Handlers[i].OnArmMessage(true);
                        break;
                    case "Disarm":
                        m_Handlers[i].OnArmMessage(false);
                        break;
                    case "ShotComplete":
                        m_Handlers[i].OnShotCompleteMessage();
                        break;
                    case "Disconnect":
                        m_Handlers[i].OnDisconnectMessage();
                        break;
                    case "GetDeviceInfo":
                        m_Handlers[i].OnGetDeviceInfoMessage();
                        break;
                    case "Ack":
                        m_Handlers[i].OnAckMessage((string)json["Received"], (string)json["Status"]);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnSendMessage(byte[] message, int length)
    {
        // nothing to do
    }
}
