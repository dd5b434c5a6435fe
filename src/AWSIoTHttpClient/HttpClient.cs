using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Amazon.Runtime;

namespace AWSIoTHttpClient
{
    /// <summary>
    /// Publishes to AWS IoT over HTTPS with the account's access keys (Protocol=2): each message is
    /// a SigV4-signed POST to the data plane. Subscribing needs a connection that HTTPS does not
    /// keep, so it is not supported.
    /// </summary>
    public class HttpClient : IAWSIoTCommunicable, IDisposable
    {
        private readonly System.Net.Http.HttpClient client;
        private readonly ImmutableCredentials credentials;
        private readonly Uri endpointUrl;
        private readonly string region;

        /// <summary>
        /// The version of the AWS SDK core that signs the requests.
        /// </summary>
        public static string getVersion
        {
            get { return typeof(ImmutableCredentials).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version; }
        }

        public bool isSubscribeSupported
        {
            get { return false; }
        }

        public HttpClient(string accessKey, string secretAccessKey, Uri endpointUrl, Uri proxy, TimeSpan timeout)
        {
            this.endpointUrl = endpointUrl;
            this.region = getRegion(endpointUrl.Host);
            this.credentials = new ImmutableCredentials(accessKey, secretAccessKey, null);
            this.client = createClient(endpointUrl, proxy, timeout);
        }

        public void Publish(string msg, string topic, int qos)
        {
            var uri = new Uri(endpointUrl, $"/topics/{Uri.EscapeDataString(topic)}?qos={qos}");
            using (var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(msg, Encoding.UTF8) })
            {
                send(client, request, region, "iotdata", credentials);
            }
        }

        public void registerSubscribe(Action<int, string, string, DateTime> onSubscribe, string[] topicList, int qos)
        {
            throw new NotSupportedException("Subscribing is not supported over HTTPS.");
        }

        public void UnregisterSubscribe(string[] topicList)
        {
            throw new NotSupportedException("Subscribing is not supported over HTTPS.");
        }

        /// <summary>
        /// Every publish is a request of its own, so there is no connection to close.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>
        /// The region is the host label before "amazonaws", for example "ap-northeast-1" in
        /// "xxx.iot.ap-northeast-1.amazonaws.com"; any other host gives "us-east-1".
        /// </summary>
        internal static string getRegion(string host)
        {
            var labels = host.Split('.');
            var index = Array.FindIndex(labels, 1, (label) => label.ToLower() == "amazonaws");
            return index > 0 ? labels[index - 1] : "us-east-1";
        }

        /// <summary>
        /// The proxy is used only when its host differs from the endpoint's.
        /// </summary>
        internal static System.Net.Http.HttpClient createClient(Uri endpointUrl, Uri proxy, TimeSpan timeout)
        {
            var handler = new HttpClientHandler();
            handler.UseProxy = proxy != null && proxy.Host != endpointUrl.Host;
            if (handler.UseProxy)
            {
                handler.Proxy = new WebProxy(proxy);
            }
            return new System.Net.Http.HttpClient(handler) { Timeout = timeout };
        }

        /// <summary>
        /// Signs and sends the request; returns the response text, or throws with the service's
        /// answer when the request failed.
        /// </summary>
        internal static string send(System.Net.Http.HttpClient client, HttpRequestMessage request, string region, string service, ImmutableCredentials credentials)
        {
            using (var response = client.Send(request, region, service, credentials))
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"{request.Method} {request.RequestUri.AbsolutePath}: {(int)response.StatusCode} {response.ReasonPhrase} {text}", null, response.StatusCode);
                }
                return text;
            }
        }
    }
}
