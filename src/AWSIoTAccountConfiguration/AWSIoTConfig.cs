using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Amazon.Runtime;

namespace AWSIoTAccountConfiguration
{
    /// <summary>
    /// Manages the things, certificates and policies of the AWS IoT account through the control
    /// plane's REST API, signed with the account's access keys (SigV4, service "execute-api"). The
    /// control plane is https://iot.{region}.amazonaws.com, or the URL in AWS_ENDPOINT_URL_IOT.
    /// </summary>
    public class AWSIoTConfig : IDisposable
    {
        private readonly System.Net.Http.HttpClient client;
        private readonly ImmutableCredentials credentials;
        private readonly Uri controlPlaneUrl;
        private readonly string region;

        public AWSIoTConfig(string accessKey, string secretAccessKey, Uri endpointUrl, Uri proxy, TimeSpan timeout)
        {
            region = AWSIoTHttpClient.HttpClient.getRegion(endpointUrl.Host);
            controlPlaneUrl = new Uri(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_IOT") ?? $"https://iot.{region}.amazonaws.com");
            credentials = new ImmutableCredentials(accessKey, secretAccessKey, null);
            client = AWSIoTHttpClient.HttpClient.createClient(endpointUrl, proxy, timeout);
        }

        /// <summary>
        /// Creates the thing with an active certificate and its key pair, creates the policy
        /// "{thing}_Policy" from the policy text, attaches it to the certificate and the certificate to
        /// the thing, then writes the root CA, the certificate and both keys to the given paths.
        /// </summary>
        public void createThing(string thingName, string caPath, string certPath, string privateKeyPath, string publicKeyPath, string rootCaUri, string policy)
        {
            var thing = Uri.EscapeDataString(thingName);
            var policyName = Uri.EscapeDataString(thingName + "_Policy");
            request(HttpMethod.Post, $"/things/{thing}", new { });
            var cert = request(HttpMethod.Post, "/keys-and-certificate?setAsActive=true");
            var certArn = cert.GetProperty("certificateArn").GetString();
            request(HttpMethod.Post, $"/policies/{policyName}", new { policyDocument = policy });
            request(HttpMethod.Put, $"/target-policies/{policyName}", new { target = certArn });
            request(HttpMethod.Put, $"/things/{thing}/principals", principal: certArn);

            var files = new Dictionary<string, string>
            {
                { caPath, client.GetStringAsync(rootCaUri).GetAwaiter().GetResult() },
                { certPath, cert.GetProperty("certificatePem").GetString() },
                { privateKeyPath, cert.GetProperty("keyPair").GetProperty("PrivateKey").GetString() },
                { publicKeyPath, cert.GetProperty("keyPair").GetProperty("PublicKey").GetString() },
            };
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.Key)));
                File.WriteAllText(file.Key, file.Value);
            }
        }

        /// <summary>
        /// Detaches and deletes the thing's certificates and their policies, then deletes the thing.
        /// </summary>
        public void removeThing(string thingName)
        {
            var thing = Uri.EscapeDataString(thingName);
            foreach (var principal in request(HttpMethod.Get, $"/things/{thing}/principals").GetProperty("principals").EnumerateArray().Select((p) => p.GetString()).ToList())
            {
                request(HttpMethod.Delete, $"/things/{thing}/principals", principal: principal);
                foreach (var policyName in detachPolicies(principal))
                {
                    request(HttpMethod.Delete, $"/policies/{Uri.EscapeDataString(policyName)}");
                }
                deleteCertificate(principal.Substring(principal.LastIndexOf('/') + 1));
            }
            request(HttpMethod.Delete, $"/things/{thing}");
        }

        public List<string> getThingList()
        {
            return listAll("/things", "things").Select((thing) => thing.GetProperty("thingName").GetString()).ToList();
        }

        public List<string> getPolicyList()
        {
            return listAll("/policies", "policies").Select((policy) => policy.GetProperty("policyName").GetString()).ToList();
        }

        /// <summary>
        /// The ids of the account's certificates.
        /// </summary>
        public List<string> getCertList()
        {
            return listAll("/certificates", "certificates").Select((cert) => cert.GetProperty("certificateId").GetString()).ToList();
        }

        /// <summary>
        /// Deletes every certificate that is attached to no thing.
        /// </summary>
        public void AWSIoTCertGC()
        {
            foreach (var cert in listAll("/certificates", "certificates"))
            {
                var certArn = cert.GetProperty("certificateArn").GetString();
                if (request(HttpMethod.Get, "/principals/things", principal: certArn).GetProperty("things").GetArrayLength() == 0)
                {
                    detachPolicies(certArn);
                    deleteCertificate(cert.GetProperty("certificateId").GetString());
                }
            }
        }

        /// <summary>
        /// Deletes every policy that is attached to no target.
        /// </summary>
        public void AWSIoTPolicyGC()
        {
            foreach (var policyName in getPolicyList())
            {
                var name = Uri.EscapeDataString(policyName);
                if (request(HttpMethod.Post, $"/policy-targets/{name}").GetProperty("targets").GetArrayLength() == 0)
                {
                    request(HttpMethod.Delete, $"/policies/{name}");
                }
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }

        /// <summary>
        /// Detaches every policy from the certificate and returns their names.
        /// </summary>
        private List<string> detachPolicies(string certArn)
        {
            var policies = request(HttpMethod.Post, $"/attached-policies/{Uri.EscapeDataString(certArn)}").GetProperty("policies")
                .EnumerateArray().Select((policy) => policy.GetProperty("policyName").GetString()).ToList();
            foreach (var policyName in policies)
            {
                request(HttpMethod.Post, $"/target-policies/{Uri.EscapeDataString(policyName)}", new { target = certArn });
            }
            return policies;
        }

        /// <summary>
        /// A certificate must be inactive before it can be deleted.
        /// </summary>
        private void deleteCertificate(string certificateId)
        {
            request(HttpMethod.Put, $"/certificates/{certificateId}?newStatus=INACTIVE");
            request(HttpMethod.Delete, $"/certificates/{certificateId}");
        }

        /// <summary>
        /// Every item of a list, following the service's page tokens.
        /// </summary>
        private List<JsonElement> listAll(string path, string arrayName)
        {
            var items = new List<JsonElement>();
            var query = string.Empty;
            while (query != null)
            {
                var page = request(HttpMethod.Get, path + query);
                items.AddRange(page.GetProperty(arrayName).EnumerateArray());
                query = page.TryGetProperty("nextToken", out var token) && token.ValueKind == JsonValueKind.String ? "?nextToken=" + Uri.EscapeDataString(token.GetString())
                      : page.TryGetProperty("nextMarker", out var marker) && marker.ValueKind == JsonValueKind.String ? "?marker=" + Uri.EscapeDataString(marker.GetString())
                      : null;
            }
            return items;
        }

        private JsonElement request(HttpMethod method, string pathAndQuery, object body = null, string principal = null)
        {
            using (var message = new HttpRequestMessage(method, new Uri(controlPlaneUrl, pathAndQuery)))
            {
                if (body != null)
                {
                    message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                }
                if (principal != null)
                {
                    message.Headers.Add("x-amzn-principal", principal);
                }
                var text = AWSIoTHttpClient.HttpClient.send(client, message, region, "execute-api", credentials);
                using (var json = JsonDocument.Parse(string.IsNullOrEmpty(text) ? "{}" : text))
                {
                    return json.RootElement.Clone();
                }
            }
        }
    }
}
