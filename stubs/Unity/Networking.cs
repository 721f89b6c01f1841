// Stand-in for the Unity engine: UnityEngine.Networking.UnityWebRequest, making a real HTTP GET
// with System.Net.Http.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient s_Client = new HttpClient();
        private readonly string m_Url;

        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        private UnityWebRequest(string url)
        {
            m_Url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using (var response = await s_Client.GetAsync(m_Url))
                    {
                        downloadHandler.text = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            result = Result.Success;
                        }
                        else
                        {
                            error = string.Format("HTTP/1.1 {0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                            result = Result.ProtocolError;
                        }
                    }
                }
                catch (Exception e)
                {
                    error = e.GetBaseException().Message;
                    result = Result.ConnectionError;
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Dispose does nothing here, while Unity's releases the request and its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
