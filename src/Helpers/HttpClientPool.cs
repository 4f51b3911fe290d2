namespace Think.Service.Registry.Helpers;
using System;
using System.Collections.Concurrent;
using System.Net.Http;

internal class HttpClientPool
{
    // Connection pool config
    private const int _capacity = 32;

    private ConcurrentQueue<HttpClient> _queue = new ConcurrentQueue<HttpClient>();

    public HttpClientHolder GetHttpClient()
    {
        // Get an HttpClient either reusing the existing one or if one doesn't exist, create one.
        if (_queue.IsEmpty || !_queue.TryDequeue(out var httpClient) || httpClient == null)
        {
            // Runs only when no idle client could be taken from the queue.
            httpClient = new HttpClient();
        }

        return new HttpClientHolder(httpClient, this);
    }

    internal class HttpClientHolder : IDisposable
    {
        private HttpClientPool _httpClientPool;
        public HttpClient HttpClient { get; }

        public HttpClientHolder(HttpClient httpClient, HttpClientPool httpClientPool)
        {
            HttpClient = httpClient;
            _httpClientPool = httpClientPool;
        }
        /// <summary>
        /// Use the holder in a using block. Once it is disposed, the client is either queued for
        /// another borrower or disposed, so it must not be touched again.
        /// </summary>
        public void Dispose()
        {
            // Release HttpClient to the pool

            // Max capacity reached - Get rid of the client
            if (_httpClientPool._queue.Count >= _capacity)
            {
                HttpClient.Dispose();
            }
            else
            {
                // Below 32 idle clients the client is kept open for reuse rather than disposed.
                _httpClientPool._queue.Enqueue(HttpClient);
            }
        }
    }
}
