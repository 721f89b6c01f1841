using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Velsalio.Services;
using GSPro;
using UnityEngine;

public class GSProConnector : ISocketMessageHandler
{
    public readonly string k_host = "127.0.0.1";
    public readonly int k_port = 921;

    public readonly string k_DeviceID = "DorvoRix";
    public readonly string k_Units = "Yards";
    public readonly string k_APIversion = "1";

    /// <summary>
    /// Created on the first AddHandler; every dispatch checks for null, so having no handlers is
    /// valid.
    /// </summary>
    private List<IGSProMessageHandler> m_Handlers;

    private SocketManager m_SocketManager;

    private bool m_IsConnected;
    public bool IsConnected { get { return m_IsConnected; } }

    public GSProConnector()
    {
        m_SocketManager = new SocketManager();
        m_SocketManager.AddHandler(this);
    }

    /// <summary>
    /// Duplicates are allowed, so adding the same handler twice makes it receive every event twice.
    /// </summary>
    public void AddHandler(IGSProMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IGSProMessageHandler>();
        }

        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IGSProMessageHandler handler)
    {
        if (m_Handlers != null && m_Handlers.Contains(handler))
        {
            m_Handlers.Remove(handler);
        }
    }

    public void ConnectToGSPro()
    {
        m_SocketManager.StartClient(k_host, k_port);
    }

    public void Disconnect()
    {
        m_SocketManager.Disconnect();
    }

    /// <summary>
    /// Serialization and socket exceptions are logged and swallowed, so the caller never sees a
    /// failed send. ASCII encoding replaces any non-ASCII character with a question mark.
    /// </summary>
    public void SendMessage(ShotData shotData)
    {
        try
        {
            string json = JsonConvert.SerializeObject(shotData);
            byte[] bytes = Encoding.ASCII.GetBytes(json);
            m_SocketManager.SendMessage(bytes);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnTCPConnectStateChanged(bool isConnect)
    {
        m_IsConnected = isConnect;

        if (m_Handlers != null)
        {
            for (int i = 0; i < m_Handlers.Count; i++)
            {
                m_Handlers[i].OnTCPConnectionStateChanged(isConnect);
            }
        }
    }

    /// <summary>
    /// Parse and handler exceptions are logged and swallowed, and a throwing handler stops delivery
    /// to the handlers after it. A message that deserializes to null is ignored.
    /// </summary>
    public void OnReceivedMessage(string message, int length)
    {
        try
        {
            var response = JsonConvert.DeserializeObject<ResponseData>(message);
            if ( response != null )
            {
                switch (response.Code)
                {
                    case 200:
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnResponseMessage(200, response.Message);
                            }
                        }
                        break;
                    // Player info is forwarded only when the Player object is present; otherwise
                    // the message is dropped.
                    case 201:
                        if (response.Player != null && m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnPlayerInfoMessage(response.Player);
                            }
                        }
                        break;
                    case 202:
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnReadySignal();
                            }
                        }
                        break;
                    case 203:
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnRoundEndedSignal();
                            }
                        }
                        break;
                    // Any other code, including unknown ones, goes to OnResponseMessage with its
                    // own code and message.
                    default:
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnResponseMessage(response.Code, response.Message);
                            }
                        }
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
