using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using UnityEngine;

using System.IO;
using System.Net.Sockets;

namespace Velsalio.Services
{
    /// <summary>
    /// Keeps one TCP connection to a simulator, splits incoming text into top-level JSON objects
    /// and fans them out to registered handlers.
    /// </summary>
    public class SocketManager
    {
        private List<ISocketMessageHandler> m_Handlers;

        private TcpClient m_Client = null;
        private NetworkStream m_Stream = null;

        private bool m_IsConnected = false;

        StringBuilder m_buffer = new StringBuilder();
        private Decoder m_Decoder = Encoding.UTF8.GetDecoder();
        private byte[] responseData = new byte[256];

        public void AddHandler(ISocketMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<ISocketMessageHandler>();
            }
            m_Handlers.Add(handler);
        }

        public void RemoveHandler(ISocketMessageHandler handler)
        {
            
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Runs until the peer closes the connection, a read fails or Disconnect clears the flag;
        /// any other exception, including a bad host string or a refused connection, is logged and
        /// handlers are told the connection is down.
        /// </summary>
        public async Task StartClient(string host, int port)
        {
            try
            {
                // The using block disposes the client when the read loop ends, so m_Client and
                // m_Stream must not be reused after this method returns.
                using (m_Client = new TcpClient())
                {
                    await m_Client.ConnectAsync(System.Net.IPAddress.Parse(host), port);

                    m_Stream = m_Client.GetStream();
                    // Nothing of an earlier connection's partial data carries over.
                    m_buffer.Clear();
                    m_Decoder.Reset();

                    if (m_Handlers != null)
                    {
                        for (int i = 0; i < m_Handlers.Count; i++)
                            m_Handlers[i].OnTCPConnectStateChanged(true);
                    }       
        
                    // Set after handlers hear "connected", so a handler that calls Disconnect
                    // inside that callback is overwritten here.
                    m_IsConnected = true;
                    try
                    {
                        while (m_IsConnected)
                        {
                            // Read data from the server
                            int bytesRead = await m_Stream.ReadAsync(responseData, 0, responseData.Length);

                            // A zero-byte read means the server closed the connection.
                            if (bytesRead == 0)
                            {
                                Disconnect();
                                break;
                            }

                            // The decoder keeps the first bytes of a multi-byte UTF-8 character
                            // split across two reads until the rest arrives.
                            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
                            m_buffer.Append(chars, 0, m_Decoder.GetChars(responseData, 0, bytesRead, chars, 0));

                            string message;
                            // Drains every complete object now in the buffer; a partial object
                            // stays buffered until later reads close it.
                            while ((message = GetJsonResponse(m_buffer)) != string.Empty)
                            {
                                if (m_Handlers != null)
                                {
                                    for (int i = 0; i < m_Handlers.Count; i++)
                                        m_Handlers[i].OnReceivedMessage(message, bytesRead);
                                }

                                // Blocks the calling thread for 100 ms per dispatched message.
                                Thread.Sleep(100);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        Debug.LogException(e);
                        Disconnect();
                    }                    
                }
             

            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                Disconnect();
            }
            
        }

        public void Disconnect()
        {
            if (m_Client != null)
            {
                m_Client.Close();
            }

            m_IsConnected = false;
            m_Stream = null;

            if (m_Handlers != null)
            {
                for (int i = 0; i < m_Handlers.Count; i++)
                    m_Handlers[i].OnTCPConnectStateChanged(false);
            }
        }

        public async Task SendMessage(byte[] data)
        {
            if (m_Stream != null)
            {
                // Send the message to the connected TcpServer. 
                await m_Stream.WriteAsync(data, 0, data.Length);

                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                        m_Handlers[i].OnSendMessage(data, data.Length);
                }
            }
        }

        /// <summary>
        /// Extracts the first balanced {...} object and removes it from the buffer; returns empty
        /// when there is no '{' or the braces do not close yet.
        /// </summary>
        public string GetJsonResponse(StringBuilder buffer)
        {
            string str = buffer.ToString();

            // Text before the first '{' is separator text: dropped with the object, or alone when
            // there is no '{'.
            int start = str.IndexOf('{');
            if (start == -1)
            {
                buffer.Clear();
                return string.Empty;
            }

            int end = -1;
            int braceCount = 0;
            bool inString = false;
            // Braces inside JSON string values, and escaped quotes in them, are skipped.
            for (int i = start; i < str.Length; i++)
            {
                if (str[i] == '"')
                    inString = !inString;
                if (inString && str[i] == '\\')
                    i++;
                if (inString)
                    continue;
                if (str[i] == '{')
                    braceCount++;
                if (str[i] == '}')
                    braceCount--;

                if (braceCount == 0)
                {
                    end = i;
                    break;
                }
            }

            if (end == -1)
                return string.Empty;

            string json = str.Substring(start, end - start + 1);

            // Example: buffer "x{a}{b" yields "{a}" and leaves "{b".
            buffer.Remove(0, end + 1);

            return json;
        }
    }
}
