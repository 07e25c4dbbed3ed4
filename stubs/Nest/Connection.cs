/*
 * Stand-in for the transport part of the 1.x search client (Elasticsearch.Net 1.x), which no
 * registry serves. It sends plain HTTP requests with HttpWebRequest to the server address given to
 * the connection settings. A server that can't be reached raises WebException; an HTTP error
 * status is handed back as a response with that status.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Elasticsearch.Net.Connection.Configuration;

namespace Elasticsearch.Net.Connection.Configuration
{
    public class ConnectionConfiguration
    {
        public ConnectionConfiguration(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}

namespace Elasticsearch.Net
{
    public enum SearchType
    {
        Scan
    }

    public class ElasticsearchResponse<T>
    {
        public int? HttpStatusCode { get; internal set; }

        public T Response { get; internal set; }
    }
}

namespace Elasticsearch.Net.Connection
{
    public interface IConnection
    {
        Task<ElasticsearchResponse<Stream>> Get(Uri uri);
    }

    public class HttpConnection : IConnection
    {
        private readonly ConnectionConfiguration settings;

        public HttpConnection(ConnectionConfiguration settings)
        {
            this.settings = settings;
        }

        public Task<ElasticsearchResponse<Stream>> Get(Uri uri)
        {
            return Task.Run(() =>
            {
                var response = Send("GET", uri, null);
                return new ElasticsearchResponse<Stream>
                {
                    HttpStatusCode = response.HttpStatusCode,
                    Response = new MemoryStream(Encoding.UTF8.GetBytes(response.Response))
                };
            });
        }

        /// <summary>
        /// Sends one request to a path of the server and gives back the status and the body.
        /// </summary>
        public ElasticsearchResponse<string> Request(string method, string pathAndQuery, string body)
        {
            return Send(method, new Uri(settings.Uri, pathAndQuery), body);
        }

        private static ElasticsearchResponse<string> Send(string method, Uri uri, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new ElasticsearchResponse<string> { HttpStatusCode = (int)response.StatusCode, Response = reader.ReadToEnd() };
            }
        }
    }
}
