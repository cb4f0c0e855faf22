// Stand-in for the Unity engine's web requests, which can't be had here: real HTTP through HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly string url;
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private long received;
        private volatile bool done;

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public ulong downloadedBytes
        {
            get { return (ulong)Interlocked.Read(ref received); }
        }

        public bool isDone
        {
            get { return done; }
        }

        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        /// <summary>
        /// The setting URL_REWRITE, "FROM=TO", points a URL that starts with FROM at TO instead,
        /// e.g. https://updates.example/=http://127.0.0.1:8123/.
        /// </summary>
        public static UnityWebRequest Get(string uri)
        {
            string[] rewrite = (Environment.GetEnvironmentVariable("URL_REWRITE") ?? "").Split('=', 2);
            if (rewrite.Length == 2 && uri.StartsWith(rewrite[0]))
            {
                uri = rewrite[1] + uri.Substring(rewrite[0].Length);
            }
            return new UnityWebRequest(uri);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Nothing stops a second call here from starting another download, unlike Unity, which
            // throws an InvalidOperationException once a request has been sent.
            Task.Run(Receive);
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Abort()
        {
            abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
        }

        private async Task Receive()
        {
            try
            {
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, abort.Token);
                using var body = await response.Content.ReadAsStreamAsync(abort.Token);
                var data = new MemoryStream();
                var buffer = new byte[16384];
                int count;
                while ((count = await body.ReadAsync(buffer, abort.Token)) > 0)
                {
                    data.Write(buffer, 0, count);
                    Interlocked.Add(ref received, count);
                }
                downloadHandler.data = data.ToArray();
                if ((int)response.StatusCode >= 400)
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (OperationCanceledException) when (abort.IsCancellationRequested)
            {
                error = "Request aborted";
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            done = true;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone
        {
            get { return request.isDone; }
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get { return data == null ? null : Encoding.UTF8.GetString(data); }
        }
    }
}
