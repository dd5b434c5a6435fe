/*
 * Wraps one AWS IoT communication client and, when access keys apply, an account client for
 * managing things, policies and certificates. The constructor picks the client from a one-based
 * protocol number (AWSIoTMqttClientWrapper from certificates, HttpClient, or
 * AWSIoTMqttClientWrapper from access keys), checks that a named thing exists, and sets the
 * endpoint host, thing name and QoS defaults. Publish, RegisterSubscribe and UnregisterSubscribe
 * then go through that client after topic checks, and the account methods require IsSetAccessKey.
 * Dispose closes and releases both clients once.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using AWSIoTHttpClient;
using AWSIoTAccountConfiguration;

namespace CaoProv.Amazon.AWSIoT.IoT
{
    public partial class AWSIoTController : IDisposable
    {
        /// <summary>
        /// Only levels 0 and 1 exist; convertQoS maps text onto them and both publish and subscribe
        /// start at QoS0.
        /// </summary>
        public enum QoS
        {
            QoS0 = 0x00,
            QoS1 = 0x01
        }

        /// <summary>
        /// Null until the constructor's last step succeeds, and again after Dispose.
        /// </summary>
        private IAWSIoTCommunicable iotClient = null;
        /// <summary>
        /// Created only when access keys apply; stays null for certificate MQTT without keys.
        /// </summary>
        private AWSIoTConfig awsConfig = null;

        private bool disposed = false;

        /// <summary>
        /// False when no client exists, such as after Dispose.
        /// </summary>
        public bool isSubscribeSupported
        {
            get { return iotClient?.isSubscribeSupported ?? false; }
        }

        public string AwsIoTDeviceSdkCppVersion
        {
            get { return AWSIoTMqttClientWrapper.getVersion; }
        }
        public string AwsIoTSdkVersion
        {
            get { return HttpClient.getVersion; }
        }
        /// <summary>
        /// Holds only the host of the https URI built in the constructor.
        /// </summary>
        public string EndPoint
        {
            get; private set;
        }

        public string ThingName
        {
            get; private set;
        }
        public QoS PublishQoS
        {
            get; set;
        }
        public QoS SubscribeQoS
        {
            get; set;
        }

        /// <summary>
        /// Get-only, so it is fixed in the constructor: false only for protocol 1 with both keys
        /// empty.
        /// </summary>
        public bool IsSetAccessKey
        {
            get;
        }

        private const int QoSMinValue = 0;
        /// <summary>
        /// The highest QoS offered, so the accepted QoS range is 0 to 1.
        /// </summary>
        private const int QoSMaxValue = (int)QoS.QoS1;

        /// <summary>
        /// Reads the policy document named by the PolicyFile setting from the folder holding this
        /// assembly, then asks the account client to create the thing with the given certificate
        /// and key paths, the RootCaURI setting and that policy. A missing policy file fails before
        /// anything is created.
        /// </summary>
        public void createThing(string thingName, string caPath, string certPath, string privateKeyPath, string publicKeyPath)
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            try
            {
                // CodeBase is a file URI, so LocalPath turns it into a disk path; the assembly's
                // folder is used rather than the working directory.
                Uri currentDir = new Uri(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
                string policy = File.ReadAllText(Path.Combine(currentDir.LocalPath, Properties.Settings.Default.PolicyFile));
                awsConfig?.createThing(thingName, caPath, certPath, privateKeyPath, publicKeyPath, Properties.Settings.Default.RootCaURI, policy);
            }
            catch (Exception ex)
            {
                // Failures are traced and rethrown with throw; so the original stack trace
                // survives.
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        public void removeThing(string thingName)
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            try
            {
                awsConfig.removeThing(thingName);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        public System.Collections.Generic.List<string> GetThingList()
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            try
            {
                return awsConfig?.getThingList();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Unlike the thing methods, the list and cleanup methods below have no tracing; their
        /// errors reach the caller directly.
        /// </summary>
        public System.Collections.Generic.List<string> GetPolicyList()
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            return awsConfig?.getPolicyList();
        }

        public System.Collections.Generic.List<string> GetCertList()
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            return awsConfig?.getCertList();
        }

        public void CertGC()
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            awsConfig.AWSIoTCertGC();
        }

        public void PolicyGC()
        {
            if (!IsSetAccessKey)
                throw new ArgumentException("Access key and secret access key are not set.");
            awsConfig.AWSIoTPolicyGC();
        }
    }

    public partial class AWSIoTController
    {
        # region pvariable.methods

        public AWSIoTController(string endpoint, string accessKey, string secretAccessKey, string protocol,
                                string thingName, string rootCAPath, string thingCertPath, string privateKeyPath)
        {
            // Zero-based index of the certificate MQTT factory, i.e. protocol "1".
            const int AWSIOT_MQTT = 0;

            {
                Uri endpointUrl = new Uri(string.Format("https://" + endpoint));

                // The system proxy for the endpoint, or the endpoint itself when none is set; each
                // key-based client receives it.
                var proxy = WebRequest.GetSystemWebProxy().GetProxy(endpointUrl) ?? endpointUrl;

                var httpTimeout = Properties.Settings.Default.HttpReadWriteTimeout;

                // Protocol is one-based: "1" gives 0 (certificate MQTT), "2" gives 1 (HttpClient),
                // "3" gives 2 (MQTT with keys). Parsing sits outside the try, so non-numeric text
                // throws FormatException untraced.
                int protocolId = int.Parse(protocol) - 1;

                // Factories defer construction, so only the chosen client is built and only after
                // the checks below pass.
                var factories = new[]{
                    new Func<IAWSIoTCommunicable>(
                        () =>
                        {
                            return new AWSIoTMqttClientWrapper(endpoint, rootCAPath, thingCertPath, privateKeyPath);
                        }
                    ),
                    new Func<IAWSIoTCommunicable>(
                        () =>
                        {
                            return new HttpClient(accessKey, secretAccessKey, endpointUrl, proxy, httpTimeout);
                        }
                    ),
                    new Func<IAWSIoTCommunicable>(
                        () =>
                        {
                            return new AWSIoTMqttClientWrapper(
                                        accessKey, secretAccessKey, endpointUrl, proxy, rootCAPath, thingCertPath, privateKeyPath);
                        }
                    )
                };

                try
                {
                    // Values such as "0" (index -1) or "4" (index 3) are rejected.
                    if (protocolId < 0 || protocolId >= factories.Length)
                        throw new IndexOutOfRangeException("Argument out of range." +
                            $"Parameter name : {Configuration.AddControllerOptionExtended.ToStr(Configuration.AddControllerOption.Protocol)}");

                    // Only certificate MQTT may run without keys; every other protocol, or
                    // supplied keys, creates the account client.
                    if ((protocolId == AWSIOT_MQTT) && string.IsNullOrEmpty(accessKey) && string.IsNullOrEmpty(secretAccessKey))
                    {
                        IsSetAccessKey = false;
                    }
                    else
                    {
                        awsConfig = new AWSIoTConfig(
                            accessKey, secretAccessKey, endpointUrl, proxy, httpTimeout);
                        IsSetAccessKey = true;
                    }
                    // A named thing must already exist in the account, which costs one list
                    // request; an empty name or the no-key case skips this.
                    if (IsSetAccessKey && !string.IsNullOrEmpty(thingName) && (GetThingList().Contains(thingName) != true))
                        throw new ArgumentException("This Thing does not exist on AWS.", nameof(thingName));

                    iotClient = factories[protocolId]();
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    // No one holds this half-built controller, so its account client is released here.
                    awsConfig?.Dispose();
                    throw;
                }

                // The endpoint host, thing name and QoS defaults are assigned only after the
                // client was created.
                EndPoint = endpointUrl.Host;
            }
            // Without keys the thing name is stored as empty even when one was passed.
            ThingName = IsSetAccessKey ? thingName : string.Empty;
            PublishQoS = QoS.QoS0;
            SubscribeQoS = QoS.QoS0;
        }

        private char[] publishTopicIllegalCharacters = "#+".ToCharArray();

        /// <summary>
        /// Topics with "#" or "+" are refused before the client is touched; sends use the current
        /// PublishQoS as an int.
        /// </summary>
        public void Publish(string msg, string topic)
        {
            if (!canPublish(topic))
                throw new ArgumentException($"Topic name can't any of the following characters : \"{new string(publishTopicIllegalCharacters)}\"");
            try
            {
                iotClient.Publish(msg, topic, (int)PublishQoS);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        public void RegisterSubscribe(Action<int, string, string, DateTime> onSubscribe, string[] topicList)
        {
            // All topics are checked before any registration, so one invalid topic registers none.
            foreach (var topic in topicList)
            {
                if (!canSubscribe(topic))
                    throw new ArgumentException($"Invalid Topic : \"{topic}\"");
            }

            try
            {
                iotClient.registerSubscribe(onSubscribe, topicList, (int)SubscribeQoS);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Topics are passed on without the wildcard check used when registering.
        /// </summary>
        public void UnregisterSubscribe(string[] topicList)
        {
            try
            {
                iotClient.UnregisterSubscribe(topicList);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Parses text into a QoS without assigning it: "1" gives QoS1, "2" or "-1" throws
        /// IndexOutOfRangeException, and non-numeric text throws FormatException.
        /// </summary>
        public AWSIoTController.QoS convertQoS(string str)
        {
            int calcQos = int.Parse(str);
            if (calcQos < QoSMinValue || QoSMaxValue < calcQos)
            {
                throw new IndexOutOfRangeException("Argument out of range.Parameter name : QoS");
            }
            return (AWSIoTController.QoS)Enum.ToObject(typeof(AWSIoTController.QoS), calcQos);
        }

        public bool canPublish(string topic)
        {
            // "a/b" passes, while "a/#" or "a/+/b" fails.
            return !publishTopicIllegalCharacters.Where(c => topic.Contains(c)).Any();
        }

        /// <summary>
        /// Applies the MQTT wildcard placement rules per "/" level: "#" must fill the last level
        /// alone and "+" must fill a level alone. "a/+/c" and "a/#" pass; "a/#/c", "a/b#" and
        /// "a+/b" fail; "" splits into one empty level and passes.
        /// </summary>
        public bool canSubscribe(string topic)
        {
            bool result = true;
            var topicParts = topic.Split('/');
            for (int i = 0; i < topicParts.Length; i++)
            {
                if (topicParts[i].Contains("#"))
                {
                    if (topicParts[i] != "#" || topicParts.Length - 1 != i)
                    {
                        result = false;
                        break;
                    }
                }
            }
            for (int i = 0; i < topicParts.Length; i++)
            {
                if (topicParts[i].Contains("+"))
                {
                    if (topicParts[i] != "+")
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        #endregion

        # region IDisposable.Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path closes and releases the clients; the finalizer path just
        /// marks the object disposed. Repeat calls return at once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                if (iotClient != null)
                {
                    // Close is called before Dispose, and the field is nulled so
                    // isSubscribeSupported reports false afterwards.
                    iotClient.Close();
                    ((IDisposable)iotClient).Dispose();
                    iotClient = null;
                }

                if (awsConfig != null)
                {
                    awsConfig.Dispose();
                    awsConfig = null;
                }
            }

            disposed = true;
        }

        ~AWSIoTController()
        {
            Dispose(false);
        }

        #endregion
    }
}
