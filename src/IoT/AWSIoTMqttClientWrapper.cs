/*
 * Wraps a native AWS IoT MQTT client DLL in a managed publish/subscribe class that connects either
 * with TLS certificates or over WebSocket with access keys. A constructor first points the DLL
 * search path at the assembly's folder. If every credential is present, it fills an option struct
 * from Settings and hands it to ConnectMqtt, which creates and connects the native client and
 * keeps its handle. Publish, registerSubscribe and UnregisterSubscribe need that handle, and
 * subscriptions are tracked in a static topic-to-callback dictionary shared by every instance.
 * Each nonzero native return goes to nativeErrorAssert, which classifies it and throws.
 */
using AWSIoTHttpClient;
using CaoProv.Amazon.AWSIoT.Exceptions;
using CaoProv.Amazon.AWSIoT.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace CaoProv.Amazon.AWSIoT.IoT
{
    /// <summary>
    /// Holds at most one native client handle per instance; Publish and both subscription methods
    /// throw InvalidOperationException while that handle is zero.
    /// </summary>
    internal class AWSIoTMqttClientWrapper : IAWSIoTCommunicable, IDisposable
    {
        /// <summary>
        /// Groups the P/Invoke declarations for the MQTT wrapper DLL, OpenSSL, Winsock and
        /// kernel32, plus the classifier for native return codes.
        /// </summary>
        internal class NativeMethods
        {
            /// <summary>
            /// Apart from CreatetMqttClient and DestoryMqttClient these entry points take no handle
            /// argument; this class passes its handle only to DestoryMqttClient.
            /// </summary>
            public class AwsMqttClientModule
            {
                // AWS IoT C++ SDK Mqtt Wrapper (Mqtt Client)
                private const string MqttClientModuleName = "AWSIoTMqttClient.dll";
                /// <summary>
                /// Mirrors the native option struct field for field, so order, types and SizeConst
                /// values must match it; CharSet.Unicode makes each ByValTStr an inline UTF-16
                /// array of SizeConst characters, and a longer string is cut to fit.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                public struct ST_AWSIOT_MQTT_OPTION
                {
                    public Int16 MqttPort;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
                    public string EndPoint;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                    public string RootCAPath;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                    public string ClientCertPath;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                    public string ClientPrivateKey;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                    public string BaseClientID;
                    /// <summary>
                    /// The timeout fields are milliseconds except KeepAliveTimeoutSecond, which is
                    /// seconds; both creation paths copy all of them unchanged from Settings.
                    /// </summary>
                    public Int32 MqttCommandTimeoutMilliSecond;
                    public Int32 TlsReadTimeoutMilliSecond;
                    public Int32 TlsWriteTimeoutMilliSecond;
                    public Int32 TlsHandlshakeTimeoutMilliSecond;
                    public Int32 KeepAliveTimeoutSecond;

                    /// <summary>
                    /// UnmanagedType.U1 marshals the bool as one byte instead of the default
                    /// four-byte Win32 BOOL, so it matches a one-byte native field.
                    /// </summary>
                    [MarshalAs(UnmanagedType.U1)]
                    public bool isMqttCleanSession;
                    /// <summary>
                    /// Region through UseWebSocket are filled only for WebSocket connections; the
                    /// certificate path sets them to empty strings, 0 and false.
                    /// </summary>
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                    public string Region;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                    public string AccessKey;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                    public string SecretAccessKey;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
                    public string SessionToken;
                    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                    public string Proxy;
                    public UInt16 ProxyPort;
                    [MarshalAs(UnmanagedType.U1)]
                    public bool UseWebSocket;
                }

                /// <summary>
                /// Native code calls this with the payload first and the topic second, both as
                /// UTF-16 strings; the delegate must stay reachable while the native side may call
                /// it, or the garbage collector can reclaim it.
                /// </summary>
                [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
                public delegate void SubscribeCallback(
                    [MarshalAs(UnmanagedType.LPWStr)] string payload,
                    [MarshalAs(UnmanagedType.LPWStr)] string topic);

                #region AWS IoT Device Mqtt SDK wrapper
                /// <summary>
                /// Returns IntPtr.Zero when creation fails; ConnectMqtt reports that case as code
                /// -2.
                /// </summary>
                [DllImport(MqttClientModuleName,
                    EntryPoint = "CreatetMqttClient",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr CreatetMqttClient(ref ST_AWSIOT_MQTT_OPTION configurationOption);

                [DllImport(MqttClientModuleName,
                    EntryPoint = "isMqttConnected",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool isMqttConnected();

                /// <summary>
                /// Returns 0 on success; any other value is cast to a signed int and classified by
                /// getErrorCause.
                /// </summary>
                [DllImport(MqttClientModuleName,
                    EntryPoint = "MqttConnect",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern UInt32 MqttConnect();

                /// <summary>
                /// The payload goes as a byte array with an explicit length and the topic as ANSI
                /// text, unlike the Unicode strings of the option struct.
                /// </summary>
                [DllImport(MqttClientModuleName,
                    EntryPoint = "MqttPublish",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern UInt32 MqttPublish(byte[] message, Int32 messageSize, [MarshalAs(UnmanagedType.LPStr)] string topic, Int32 qos);

                /// <summary>
                /// One callback may be registered for several topics; only a 0 result lets
                /// registerSubscribe record the topic.
                /// </summary>
                [DllImport(MqttClientModuleName,
                    EntryPoint = "MqttRegisterSubscribe",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern UInt32 MqttRegisterSubscribe(SubscribeCallback callback, [MarshalAs(UnmanagedType.LPStr)] string topic, Int32 qos);

                [DllImport(MqttClientModuleName,
                    EntryPoint = "MqttUnRegisterSubscribe",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern UInt32 MqttUnRegisterSubscribe([MarshalAs(UnmanagedType.LPStr)] string topic);

                /// <summary>
                /// Close checks this result, while Dispose and the failed-connect path ignore it.
                /// </summary>
                [DllImport(MqttClientModuleName,
                    EntryPoint = "DestoryMqttClient",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern UInt32 DestoryMqttClient(IntPtr mqttHandle);

                [DllImport(MqttClientModuleName,
                    EntryPoint = "GetAwsIoTDeviceSdkVersionString",
                    CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
                public static extern IntPtr GetAwsIoTDeviceSdkVersionString();

                #endregion

                /// <summary>Subscribe Callback - topic, payload</summary>
                public static readonly Dictionary<string, SubscribeCallback> subscriptionList = new Dictionary<string, SubscribeCallback>();

            }

            /// <summary>
            /// Turns a raw native return code into a ResponseCodeKind.
            /// </summary>
            public class AwsMqttClientUtil
            {
                private const Int32 awsErrorCodeFlags = 0x20000000;
                /// <summary>
                /// Values 1 to 10 are cause groups carried in the hundreds of native codes; -1 and
                /// -2 are taken as they are.
                /// </summary>
                public enum ResponseCodeKind
                {
                    FAILURE = -1, NULL_VALUE_ERROR = -2,

                    SUCCESS = 0, IO_ERROR = 1, THREAD_ERROR = 2,
                    NETWORK_TCP_ERROR = 3, NETWORK_SSL_ERROR = 4, NETWORK_GENERIC_ERROR = 5,
                    AWS_CLIENT_CORE_ERROR = 6, AWS_MQTT_ERROR = 7, AWS_JSON_ERROR = 8,
                    AWS_MQTT_SHADOW_ERROR = 9, AWS_WEBSOCKET_ERROR = 10,
                }

                /// <summary>
                /// -1 and -2 map directly. Codes of -100 or lower are divided by -100, so -401
                /// gives 4 (NETWORK_SSL_ERROR), while -1234 gives 12, which is undefined and ends
                /// as FAILURE. Every other code, including positive values and -3 to -99, also ends
                /// as FAILURE.
                /// </summary>
                public static ResponseCodeKind getErrorCause(Int32 nativeErrorCode)
                {
                    ResponseCodeKind? errorCode = null;
                    if (nativeErrorCode == -1 || nativeErrorCode == -2)
                    {
                        errorCode = (ResponseCodeKind)Enum.ToObject(typeof(ResponseCodeKind), nativeErrorCode);
                    }
                    else if (nativeErrorCode <= -100)
                    {
                        // Integer division truncates toward zero, so -401 and -499 both give 4,
                        // and -100 gives 1 (IO_ERROR).
                        var awsCauseflag = nativeErrorCode / -100;

                        errorCode = (ResponseCodeKind)Enum.ToObject(typeof(ResponseCodeKind), awsCauseflag);
                        // Enum.ToObject accepts any integer, so without this check an undefined
                        // group such as 12 would pass on as an unnamed enum value.
                        errorCode = Enum.IsDefined(typeof(ResponseCodeKind), errorCode) ? errorCode : null;
                    }

                    // A null result, from an undefined group or an unmatched code, falls back to
                    // FAILURE.
                    return (errorCode ?? ResponseCodeKind.FAILURE);
                }
            }

            /// <summary>
            /// OpenSSL error-queue functions that getOpenSSLError uses to add a reason string to
            /// SSL failures.
            /// </summary>
            public class OpenSSLModule
            {
                private const string OpenSSLModuleName = "libcrypto-3.dll";
                [DllImport(dllName: OpenSSLModuleName, CallingConvention = CallingConvention.Cdecl)]
                public static extern UInt32 ERR_get_error();
                [DllImport(dllName: OpenSSLModuleName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
                public static extern IntPtr ERR_reason_error_string(UInt32 errorCode);
            }
            /// <summary>
            /// WSAGetLastError reads the calling thread's last Winsock error, so it has to run on
            /// the thread that made the failing native call, before another call resets it.
            /// </summary>
            public class Winsock2Module
            {
                private const string WinsockModuleName = "ws2_32.dll";
                [DllImport(dllName: WinsockModuleName, CallingConvention = CallingConvention.StdCall)]
                public static extern Int32 WSAGetLastError();
            }
            /// <summary>
            /// LoadDll uses SetDllDirectory; getWinsock2Error uses FormatMessage and its flag to
            /// turn a Winsock code into text.
            /// </summary>
            public class Win32API
            {
                [DllImport("kernel32", SetLastError = true)]
                public static extern bool SetDllDirectory(string lpPathName);

                /// <summary>
                /// With CharSet.Ansi the StringBuilder is filled as an ANSI buffer of at most nSize
                /// characters; lpSource and Arguments are passed as IntPtr.Zero.
                /// </summary>
                [DllImport("kernel32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
                public static extern UInt32 FormatMessage(
                    UInt32 dwFlags,
                    IntPtr lpSource,
                    UInt32 dwMessageId,
                    UInt32 dwLanguageId,
                    StringBuilder lpBuffer,
                    Int32 nSize,
                    IntPtr Arguments);

                public const UInt32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

                [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
                public static extern Int32 GetLastError();
            }
        }

        /// <summary>
        /// Both constructors set this to true, and nothing in this class changes it afterwards.
        /// </summary>
        public bool isSubscribeSupported { get; private set; }
        /// <summary>
        /// Makes Dispose(bool) run its cleanup at most once.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// This is static, so it can be read without an instance, but it still calls into the MQTT
        /// DLL, which must be resolvable from the current DLL search path.
        /// </summary>
        public static string getVersion
        {
            get
            {
                return Marshal.PtrToStringAnsi(NativeMethods.AwsMqttClientModule.GetAwsIoTDeviceSdkVersionString());
            }
        }

        /// <summary>
        /// Zero means no native client exists; ConnectMqtt sets it, and Close, Dispose and the
        /// failed-connect path reset it.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Host used by the certificate overload of createMqtt; the WebSocket overload takes its
        /// endpoint as an argument instead.
        /// </summary>
        private string endpoint = "";

        /// <summary>
        /// initialize AWS MqttWrapper with Certificates
        /// </summary>
        /// <param name="endpoint">AWS endpoint</param>
        /// <param name="rootCAPath">Root Certificates Path</param>
        /// <param name="thingCertPath">Client Certificates Path</param>
        /// <param name="privateKeyPath">Private Key Path</param>
        public AWSIoTMqttClientWrapper(string endpoint, string rootCAPath = "", string thingCertPath = "", string privateKeyPath = "")
        {
            // The endpoint is stored before the path check, so a later createMqtt call can still
            // connect when the paths were left empty here.
            this.endpoint = endpoint;
            this.isSubscribeSupported = true;
            // LoadDll has to run before any call into the MQTT DLL so that the DLL is found in
            // this assembly's folder.
            LoadDll();
            // If any path is empty, no native client is created and the handle stays zero, so
            // Publish and the subscription methods throw until createMqtt succeeds.
            if (!string.IsNullOrEmpty(rootCAPath) && !string.IsNullOrEmpty(thingCertPath) && !string.IsNullOrEmpty(privateKeyPath))
                createMqtt(rootCAPath, thingCertPath, privateKeyPath);
        }

        /// <summary>
        /// initialize AWS MqttWrapper for websocket protocol
        /// </summary>
        /// <param name="accessKey">AWS AccessKey</param>
        /// <param name="secretAccessKey">AWS SecretAccessKey</param>
        /// <param name="endpointUrl">AWS endpointurl</param>
        /// <param name="proxy">proxy address. </param>
        /// <param name="rootCAPath">Root Certificates Path</param>
        /// <param name="thingCertPath">Client Certificates Path</param>
        /// <param name="privateKeyPath">Private Key Path</param>
        public AWSIoTMqttClientWrapper(string accessKey, string secretAccessKey, Uri endpointUrl, Uri proxy, string rootCAPath = "", string thingCertPath = "", string privateKeyPath = "")
        {
            // endpointUrl and, further down, proxy are dereferenced, so neither may be null; only
            // the host part of endpointUrl is kept.
            this.endpoint = endpointUrl.Host;
            this.isSubscribeSupported = true;
            LoadDll();
            // Any empty key, host or certificate path leaves the wrapper without a native client,
            // just as in the certificate constructor.
            if (string.IsNullOrEmpty(accessKey) ||
                string.IsNullOrEmpty(secretAccessKey) ||
                string.IsNullOrEmpty(endpointUrl.Host) ||
                string.IsNullOrEmpty(rootCAPath) ||
                string.IsNullOrEmpty(thingCertPath) ||
                string.IsNullOrEmpty(privateKeyPath))
                return;

            Uri proxyInfo = null;
            // A proxy whose host equals the endpoint host is treated as no proxy, so createMqtt
            // gets null and sends empty proxy fields.
            if (endpointUrl.Host != proxy.Host)
                proxyInfo = proxy;

            createMqtt(accessKey, secretAccessKey, endpointUrl.Host, proxyInfo, rootCAPath, thingCertPath, privateKeyPath);
        }
        /// <summary>
        /// SetDllDirectory(null) restores the default DLL search order before the assembly's own
        /// directory is added as the search directory.
        /// </summary>
        private void LoadDll()
        {
            // ensure dll is loaded from this assembly's directory
            NativeMethods.Win32API.SetDllDirectory(null);
            // CodeBase is a file URI; its LocalPath gives the assembly's file path, whose
            // directory is wrapped in another Uri and read back through LocalPath.
            Uri uri = new Uri(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath));
            NativeMethods.Win32API.SetDllDirectory(uri.LocalPath);
        }

        /// <summary>
        /// create Mqtt for AWSIoTCertificate module
        /// </summary>
        /// <param name="rootCAPath">Root Certificates Path</param>
        /// <param name="thingCertPath">Client Certificates Path</param>
        /// <param name="privateKeyPath">Private Key Path</param>
        public void createMqtt(string rootCAPath, string thingCertPath, string privateKeyPath)
        {
            // Each instance allows one native client: a second createMqtt without Close throws and
            // leaves the existing client untouched.
            if (handle != IntPtr.Zero)
                throw new InvalidOperationException("Already Mqtt Instance exsist.");

            // Certificate connection: port from Settings.MqttPort, UseWebSocket false, key, region
            // and proxy fields empty, and a fresh GUID as BaseClientID on every call.
            var mqttOption = new NativeMethods.AwsMqttClientModule.ST_AWSIOT_MQTT_OPTION()
            {
                MqttPort = Settings.Default.MqttPort,
                EndPoint = this.endpoint,
                RootCAPath = rootCAPath,
                ClientCertPath = thingCertPath,
                ClientPrivateKey = privateKeyPath,

                BaseClientID = Guid.NewGuid().ToString(),
                MqttCommandTimeoutMilliSecond = Settings.Default.MqttCommandTimeoutMilliSecond, // command timeout (connect, publish, subscribe.. etc)
                TlsReadTimeoutMilliSecond = Settings.Default.TlsReadTimeoutMilliSecond, // Connection socket read timeout.
                TlsWriteTimeoutMilliSecond = Settings.Default.TlsWriteTimeoutMilliSecond,//Connection socket write timeout.
                TlsHandlshakeTimeoutMilliSecond = Settings.Default.TlsHandlshakeTimeoutMilliSecond,//Connection socket handshake timeout.
                KeepAliveTimeoutSecond = Settings.Default.KeepAliveTimeoutSecond,
                isMqttCleanSession = Settings.Default.isMqttCleanSession,

                Region = string.Empty,
                AccessKey = string.Empty,
                SecretAccessKey = string.Empty,
                SessionToken = string.Empty,
                Proxy = string.Empty,
                ProxyPort = 0x00,
                UseWebSocket = false,
            };

            // ConnectMqtt throws if creation or connection fails, so a normal return from here
            // means the handle is set and connected.
            ConnectMqtt(mqttOption);
        }
        /// <summary>
        /// create Mqtt for AWSIoTApi module
        /// </summary>
        /// <param name="AccessKey">AWS AccessKey</param>
        /// <param name="SecretAccessKey">AWS SecretAccessKey</param>
        /// <param name="endpoint">AWS endpointurl</param>
        /// <param name="proxy">proxy address (nullable) </param>
        /// <param name="rootCAPath">Root Certificates Path</param>
        /// <param name="thingCertPath">Client Certificates Path</param>
        /// <param name="privateKeyPath">Private Key Path</param>
        public void createMqtt(string AccessKey, string SecretAccessKey, string endpoint, Uri proxy, string rootCAPath, string thingCertPath, string privateKeyPath)
        {
            // The same one-client rule as the certificate overload applies.
            if (handle != IntPtr.Zero)
                throw new InvalidOperationException("Already Mqtt Instance exsist.");

            //get proxy information
            string hostName = string.Empty;
            // With no proxy, hostName stays empty and hostPort stays 0, and those are the values
            // the option struct receives.
            UInt16 hostPort = 0;

            if (proxy != null)
            {
                hostName = proxy.Host;
                // Valid port numbers fit in 16 bits, so the cast keeps them unchanged.
                hostPort = (UInt16)proxy.Port;
            }

            //get aws region
            List<string> uri = endpoint.Split('.').ToList();
            // Example: abc-ats.iot.ap-northeast-1.amazonaws.com splits into five labels; amazonaws
            // is at index 3, so the region is the label at index 2, ap-northeast-1.
            string awsRegion = string.Empty;
            // Only the first match counts, and the comparison ignores case; with no amazonaws
            // label the Region is sent as an empty string.
            for (int i = 1; i < uri.Count; i++) //start at 1 to skip sub-domain
            {
                if (uri[i].ToLower() == "amazonaws")
                {
                    awsRegion = uri[i - 1];
                    break;
                }
            }

            // WebSocket connection: port from Settings.WebSocketPort, the derived region, the
            // access keys, an empty session token and UseWebSocket true; the certificate paths are
            // passed along as well.
            var mqttOption = new NativeMethods.AwsMqttClientModule.ST_AWSIOT_MQTT_OPTION()
            {
                MqttPort = Settings.Default.WebSocketPort,  //AWS websocket port
                EndPoint = endpoint,                        // AWS iot endpoint (rest api url host)
                RootCAPath = rootCAPath,
                ClientCertPath = thingCertPath,
                ClientPrivateKey = privateKeyPath,

                BaseClientID = Guid.NewGuid().ToString(),
                MqttCommandTimeoutMilliSecond = Settings.Default.MqttCommandTimeoutMilliSecond, // command timeout (connect, publish, subscribe.. etc)
                TlsReadTimeoutMilliSecond = Settings.Default.TlsReadTimeoutMilliSecond, // Connection socket read timeout.
                TlsWriteTimeoutMilliSecond = Settings.Default.TlsWriteTimeoutMilliSecond,//Connection socket write timeout.
                TlsHandlshakeTimeoutMilliSecond = Settings.Default.TlsHandlshakeTimeoutMilliSecond,//Connection socket handshake timeout.
                KeepAliveTimeoutSecond = Settings.Default.KeepAliveTimeoutSecond,
                isMqttCleanSession = Settings.Default.isMqttCleanSession,

                // for websocket
                Region = awsRegion,                 // AWS Region Name, ie, 'ap-northeast-1'
                AccessKey = AccessKey,
                SecretAccessKey = SecretAccessKey,
                SessionToken = string.Empty,        // optional
                Proxy = hostName,                   // optional argument, you don't need to use it if you use real http proxy.
                ProxyPort = hostPort,
                UseWebSocket = true,
            };

            ConnectMqtt(mqttOption);
        }

        private void ConnectMqtt(NativeMethods.AwsMqttClientModule.ST_AWSIOT_MQTT_OPTION param)
        {
            // The handle is stored before it is checked; a failed connect destroys the client and
            // clears it again, because the throwing constructor leaves no one to call Close.
            handle = NativeMethods.AwsMqttClientModule.CreatetMqttClient(ref param);
            // Code -2 maps to NULL_VALUE_ERROR, so the exception carries the generic
            // unexpected-error text; the handle is still zero, so there is nothing to destroy.
            if (handle == IntPtr.Zero)
            {
                nativeErrorAssert("CreatetMqttClient", -2);     // return handle is null
            }
            // Called right after creation, and it passes no handle.
            var result = NativeMethods.AwsMqttClientModule.MqttConnect();
            if (result != 0)
            {
                try
                {
                    // nativeErrorAssert always throws, so this finally block is what destroys the
                    // client and clears the handle before the exception leaves.
                    nativeErrorAssert("MqttConnect", (int)result);
                }
                finally
                {
                    NativeMethods.AwsMqttClientModule.DestoryMqttClient(handle);
                    handle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Mqtt Publish message
        /// </summary>
        /// <param name="msg">message contents</param>
        /// <param name="topic">message topic</param>
        /// <param name="qos">message qos</param>
        public void Publish(string msg, string topic, int qos)
        {
            // The handle check runs before any encoding; a null msg would throw from GetBytes.
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("No settings Certificate");

            //only always be used utf-8.
            var encoder = new UTF8Encoding(false);
            // The byte count is passed explicitly, so the native side needs no terminator; for
            // example, héllo is 6 bytes because é takes two bytes in UTF-8.
            var payloadByte = encoder.GetBytes(msg);

            // Any nonzero result is turned into an exception by nativeErrorAssert.
            var result = NativeMethods.AwsMqttClientModule.MqttPublish(payloadByte, payloadByte.Length, topic, qos);
            if (result != 0)
            {
                nativeErrorAssert("MqttPublish", (int)result);
            }
        }

        /// <summary>
        ///  Register topic Mqtt Subscribe
        /// </summary>
        /// <param name="onSubscribe">callback, parameter is (int, string, string, DateTime)</param>
        /// <param name="topicList">topic list (string array)</param>
        /// <param name="qos">message qos</param>
        public void registerSubscribe(Action<int, string, string, DateTime> onSubscribe, string[] topicList, int qos)
        {
            // Rejects any topic already in the static list, which spans all instances. Example:
            // for topics [a, b] with b registered, Except leaves [a], and 1 ≠ 2, so it throws.
            // Except also removes repeats, so [a, a] with nothing registered is rejected here with
            // this message.
            if (topicList.Except(NativeMethods.AwsMqttClientModule.subscriptionList.Keys).Count() != topicList.Count())
            {
                // Already registered topic exsist.
                throw new ArgumentException("Already registered topic exsist.");
            }

            // Checked after the topic test, so a registration conflict is reported even when no
            // client exists.
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("No settings Certificate");

            if (topicList.Length != topicList.Distinct().Count())
            {
                //Unverified Arguments 
                throw new ArgumentException("Duplicate Topic.");
            }

            // One delegate is shared by every topic in this call. It is stored in the static
            // subscriptionList, which keeps it reachable while the native side holds it. The first
            // argument passed to onSubscribe is always 1.
            NativeMethods.AwsMqttClientModule.SubscribeCallback cb = (payload, receiveTopic) =>
            {
                // DateTime.Now is read when the callback runs, so it is the local arrival time,
                // not a time sent with the message.
                onSubscribe(1, payload, receiveTopic, DateTime.Now);
            };

            // Topics are registered one at a time; if one fails, nativeErrorAssert throws, and
            // topics already registered in this call stay registered both natively and in the
            // list.
            foreach (string topic in topicList)
            {
                var result = NativeMethods.AwsMqttClientModule.MqttRegisterSubscribe(cb, topic, qos);
                if (result != 0)
                {
                    nativeErrorAssert("MqttRegisterSubscribe", (int)result);
                }
                else
                {
                    // Dictionary.Add throws on a repeated key, which the checks above rule out for
                    // this call.
                    NativeMethods.AwsMqttClientModule.subscriptionList.Add(topic, cb);
                }
            }
        }

        /// <summary>
        /// Mqtt UnSuscribe
        /// </summary>
        /// <param name="topicList">already registered topic (string array)</param>
        public void UnregisterSubscribe(string[] topicList)
        {
            // Any() is true when at least one requested topic is not in the static list. Example:
            // for [a, c] with only a registered, it throws and nothing is unregistered.
            if (topicList.Except(NativeMethods.AwsMqttClientModule.subscriptionList.Keys).Any())
            {
                // unregistered topic exsist.
                throw new ArgumentException("Unregistered topic.");
            }

            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("No settings Certificate");

            // Duplicates can reach this check: [a, a] with a registered passes the first test,
            // because Except leaves nothing.
            if (topicList.Length != topicList.Distinct().Count())
            {
                //Unverified Arguments 
                throw new ArgumentException("Duplicate Topic.");
            }

            // A failure partway through throws and leaves the topics handled earlier in this call
            // already removed.
            foreach (string topic in topicList)
            {
                var result = NativeMethods.AwsMqttClientModule.MqttUnRegisterSubscribe(topic);
                if (result != 0)
                {
                    nativeErrorAssert("MqttUnRegisterSubscribe", (int)result);
                }
                else
                {
                    // A topic leaves the list only after the native call returns 0.
                    NativeMethods.AwsMqttClientModule.subscriptionList.Remove(topic);
                }
            }
        }

        /// <summary>
        /// Always throws. It maps the code to a cause and, for SSL, TCP and generic network causes,
        /// adds OpenSSL or Winsock detail when that library reports an error. SUCCESS, IO_ERROR,
        /// AWS_JSON_ERROR and AWS_WEBSOCKET_ERROR match no case and get only the base text.
        /// </summary>
        private void nativeErrorAssert(string functionName, int nativeErrorCode)
        {
            Exception innerException = null;
            // Example: MqttPublish returning -401 starts the message as "MqttPublish(-401) Error
            // ".
            string callWhere = $"{functionName}({nativeErrorCode}) Error ";
            switch (NativeMethods.AwsMqttClientUtil.getErrorCause(nativeErrorCode))
            {
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.AWS_CLIENT_CORE_ERROR:
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.AWS_MQTT_ERROR:
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.AWS_MQTT_SHADOW_ERROR:
                    // The Mqtt text is kept, then the SSL detail is tried, then the Winsock
                    // detail, the same chain a plain SSL error follows.
                    callWhere += "An error occurred in Mqtt.";
                    // Mqtt error includes NETWORK_SSL_ERROR, NETWORK_TCP_ERROR, so go to next case.
                    goto case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NETWORK_SSL_ERROR;
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NETWORK_SSL_ERROR:
                    // Called straight after the failing native call, while this thread's OpenSSL
                    // error queue still holds the entry; ERR_get_error also removes it from the
                    // queue.
                    var openSSLResult = getOpenSSLError();
                    // No OpenSSL code or no reason text sends the SSL case on to the Winsock
                    // lookup instead of building an OpenSSLException.
                    if (openSSLResult.Item1 == 0 || string.IsNullOrEmpty(openSSLResult.Item2))
                        goto case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NETWORK_TCP_ERROR;

                    callWhere += $", {openSSLResult.Item2}, Error Code = {openSSLResult.Item1.ToString()}";
                    // The OpenSSLException carries the native wrapper code; the OpenSSL code
                    // appears only in the message.
                    innerException = new OpenSSLException(nativeErrorCode, callWhere);
                    break;

                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NETWORK_TCP_ERROR:
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NETWORK_GENERIC_ERROR:
                    var winsock2Result = getWinsock2Error();
                    // If Winsock reports 0 or FormatMessage gives no text, the break leaves
                    // innerException null, and the final throw becomes a Win32Exception with the
                    // native code.
                    if (winsock2Result.Item1 == 0 || string.IsNullOrEmpty(winsock2Result.Item2))
                        break;

                    callWhere += $", Winsock Code = {winsock2Result.Item1.ToString()}, {winsock2Result.Item2}";
                    // Unlike the SSL case, this SocketException, the type declared in Exceptions,
                    // carries the Winsock code itself.
                    innerException = new SocketException(winsock2Result.Item1, callWhere);
                    break;

                // These causes get no library lookup, only the fixed text.
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.FAILURE:
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.NULL_VALUE_ERROR:
                case NativeMethods.AwsMqttClientUtil.ResponseCodeKind.THREAD_ERROR:
                    callWhere += "An unexpected error occurred. Please contact the administrator.";
                    break;
            }
            // innerException, when set, is thrown as it is, not wrapped inside another exception.
            throw innerException ?? new Win32Exception(nativeErrorCode, callWhere ?? "");
        }

        private Tuple<int, string> getOpenSSLError()
        {
            // Returns 0 when the queue is empty; ERR_reason_error_string then gives a null
            // pointer, which PtrToStringAnsi turns into null.
            var errorCode = NativeMethods.OpenSSLModule.ERR_get_error();
            var reason = Marshal.PtrToStringAnsi(NativeMethods.OpenSSLModule.ERR_reason_error_string(errorCode));
            return Tuple.Create((int)errorCode, reason);
        }

        private Tuple<int, string> getWinsock2Error()
        {
            var errorCode = NativeMethods.Winsock2Module.WSAGetLastError();
            StringBuilder errorMessage = new StringBuilder(1024);
            // Looks up the system message for the Winsock code in the current UI culture's
            // language, into a buffer of 1024 characters; if the lookup fails the buffer stays
            // empty, and nativeErrorAssert ignores the result.
            NativeMethods.Win32API.FormatMessage(NativeMethods.Win32API.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, (uint)errorCode, (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID, errorMessage, errorMessage.Capacity, IntPtr.Zero);
            return Tuple.Create((int)errorCode, errorMessage.ToString());
        }

        /// <summary>
        /// Dispose Method. 
        /// </summary>
        public void Dispose()
        {
            // Suppressing finalization after an explicit dispose keeps the finalizer from running
            // the same cleanup again.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // Dispose and the finalizer share this path; the disposing flag is never read, so both
            // destroy the native client the same way.
            if (this.disposed)
                return;

            // A native client that Close did not release is destroyed here, so it is not lost.
            if (handle != IntPtr.Zero)
                NativeMethods.AwsMqttClientModule.DestoryMqttClient(handle);
            // After disposal the handle is zero, so later Publish or subscription calls throw
            // InvalidOperationException; unlike Close, this leaves the static subscription list
            // untouched.
            handle = IntPtr.Zero;
            this.disposed = true;
        }

        /// <summary>
        /// Close AWSIoTClient Handle
        /// </summary>
        public void Close()
        {
            // Close can be called more than once; with no client, it only clears the subscription
            // list.
            if (handle != IntPtr.Zero)
            {
                var result = NativeMethods.AwsMqttClientModule.DestoryMqttClient(handle);
                // The handle is cleared only on success. On failure nativeErrorAssert throws, so
                // the handle stays set for Dispose to try again, and the list is not cleared.
                if (result == 0)
                    handle = IntPtr.Zero;
                else
                    nativeErrorAssert("DestoryMqttClient", (int)result);
            }
            // The list is static, so this drops the subscriptions recorded by every instance, not
            // just this one.
            NativeMethods.AwsMqttClientModule.subscriptionList.Clear();
        }

        /// <summary>
        /// Destructor, releases the client handle reference.
        /// </summary>
        ~AWSIoTMqttClientWrapper()
        {
            // Runs only when Dispose was not called, since Dispose suppresses finalization, and
            // destroys any remaining native client.
            Dispose(false);
        }
    }
}
