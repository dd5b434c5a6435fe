/*
 * Covers the provider's start-up, installation, option parsing and the topic and error-code rules
 * that the jobs depend on. Most tests connect through the base class, or expect ConnectFails to
 * throw, and then inspect the static client in CaoManagedProvController.awsIoT. Program.Main is
 * driven through redirected console streams with one command per line, and each line is answered
 * with OK or the exception type and message.
 */
using System;
using System.Collections;
using System.IO;
using CaoProv.Amazon.AWSIoT.IoT;
using ORiN2.ManagedCaoProvBase;
using Xunit;
using Util = CaoProv.Amazon.AWSIoT.IoT.AWSIoTMqttClientWrapper.NativeMethods.AwsMqttClientUtil;

namespace CaoProv.Amazon.AWSIoT.Tests
{
    /// <summary>
    /// Start, registration, options and the rules the jobs rest on; none of these needs a service.
    /// </summary>
    public class ProviderTests : ControllerTestBase
    {
        /// <summary>
        /// Access-key options with Protocol=2; later tests append certificate options or QoS to
        /// this string.
        /// </summary>
        private const string Http = "Endpoint=localhost:5443, AccessKeyID=AKIDTEST, SecretAccessKey=secret, Protocol=2";

        [Fact]
        public void ProgramServesClientCallsFromStandardInput()
        {
            var output = new StringWriter();
            // Three lines feed Main: a connect, an unknown command and a disconnect, and each must
            // produce one line of output, in order.
            Console.SetIn(new StringReader("AddController Endpoint=localhost, Protocol=1\nExecute Frobnicate\nDisconnect\n"));
            Console.SetOut(output);
            try
            {
                Program.Main(new string[0]);
            }
            finally
            {
                // Console.SetOut is process-wide, so a real stdout is restored here; otherwise
                // later output would go into the StringWriter.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
            // An unknown command is answered with the exception's type and message and does not
            // end the loop, so the Disconnect after it still answers OK.
            Assert.Equal(new[] { "OK", "ArgumentException: FROBNICATE command is not supported", "OK" },
                output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void InstallerRegistersAndUnregistersTheProgId()
        {
            var installer = new ProviderInstaller();
            // Commit adds the ProgID to the registered local servers, and both Rollback and
            // Uninstall remove it; committing again checks that Uninstall works on a fresh
            // registration.
            installer.Commit(new Hashtable());
            Assert.Equal(typeof(CaoManagedProvController), CaoManagedProvOutprocessControllerBase.RegisteredLocalServers["CaoProv.Amazon.AWSIoT"]);
            installer.Rollback(new Hashtable());
            Assert.False(CaoManagedProvOutprocessControllerBase.RegisteredLocalServers.ContainsKey("CaoProv.Amazon.AWSIoT"));
            installer.Commit(new Hashtable());
            installer.Uninstall(new Hashtable());
            Assert.False(CaoManagedProvOutprocessControllerBase.RegisteredLocalServers.ContainsKey("CaoProv.Amazon.AWSIoT"));
        }

        [Theory]
        [InlineData("AccessKeyID=AKIDTEST, SecretAccessKey=secret", "Endpoint")]
        [InlineData("Endpoint=localhost", "AccessKeyID")]
        [InlineData("Endpoint=localhost, Protocol=1, AccessKeyID=AKIDTEST", "SecretAccessKey")]
        public void MissingRequiredOptionIsRefusedByName(string option, string missing)
        {
            // In these cases Endpoint is required, AccessKeyID is required when no Protocol is
            // given, and SecretAccessKey is required once AccessKeyID is given with Protocol=1.
            var ex = ConnectFails<ArgumentException>(option);
            Assert.Equal($"This Parameter is required. Parameter Name={missing}", ex.Message);
        }

        [Fact]
        public void KeylessCertificateMqttConnectsInExecuteOnlyMode()
        {
            // Option names match regardless of case; with no keys and no certificates, Protocol=1
            // still connects, but only in execute-only mode.
            var connected = Connect("endpoint=localhost, protocol=1");
            Assert.True(CaoManagedProvController.executeOnlyFlag);
            foreach (var refused in new Action[] {
                () => connected.Execute("RegisterTopic", "a/b"),
                () => connected.Execute("UnregisterTopic", "a/b"),
                () => connected.AddVariable("status", "Topic=a/b"),
                () => connected.get_VariableNames(""),
            })
            {
                // Topic registration, topic variables and the variable list all need the three
                // certificate options, and each refusal names them.
                Assert.Contains("CA, Certificate, PrivateKey", Assert.Throws<InvalidOperationException>(refused).Message);
            }
            // The thing commands need the access keys instead, so in this mode each of them fails
            // with an ArgumentException.
            foreach (var (command, data) in new[] { ("CreateThing", (object)new[] { "robot-arm", "certs" }), ("DeleteThing", "robot-arm"), ("GetThingList", null) })
            {
                Assert.Equal("Access key and secret access key are not set.",
                    Assert.Throws<ArgumentException>(() => connected.Execute(command, data)).Message);
            }
        }

        [Fact]
        public void UnknownCommandIsRefused()
        {
            var connected = Connect($"{Http}, {CertificateOptions}");
            // The message shows the command name in upper case.
            Assert.Equal("FROBNICATE command is not supported", Assert.Throws<ArgumentException>(() => connected.Execute("Frobnicate", null)).Message);
        }

        [Fact]
        public void SystemVariablesAreListedAndRead()
        {
            var connected = Connect($"{Http}, {CertificateOptions}");
            // Only the four system variables are listed; they are sorted ordinally first so the
            // order returned by the controller does not matter.
            Assert.Equal(new[] { "@AWSIOT_VERSION", "@AWSSDK_VERSION", "@ENDPOINT", "@THINGNAME" }, Sorted((string[])connected.get_VariableNames("")));
            // Names match regardless of case, and the value drops the port:
            // Endpoint=localhost:5443 reads back as "localhost".
            Assert.Equal("localhost", connected.AddVariable("@endpoint", "").Value);
            // No Thing option was given, so the name reads as an empty string.
            Assert.Equal("", connected.AddVariable("@THINGNAME", "").Value);
            Assert.Matches(@"^\d+\.\d+", (string)connected.AddVariable("@AWSSDK_VERSION", "").Value);
            // A plain name with no Topic option is refused, and so is an unknown @ name.
            Assert.Throws<ArgumentException>(() => connected.AddVariable("status", ""));
            Assert.Throws<ArgumentException>(() => connected.AddVariable("@UNKNOWN", ""));
        }

        [Fact]
        public void QoSOptionSetsPublishAndSubscribeQoS()
        {
            Connect($"{Http}, {CertificateOptions}, QoS=1");
            // A single QoS option sets both the publish level and the subscribe level on the
            // static client.
            Assert.Equal(AWSIoTController.QoS.QoS1, CaoManagedProvController.awsIoT.PublishQoS);
            Assert.Equal(AWSIoTController.QoS.QoS1, CaoManagedProvController.awsIoT.SubscribeQoS);
        }

        [Theory]
        [InlineData("2")]
        [InlineData("-1")]
        public void QoSOutOfRangeIsRefused(string qos)
        {
            // QoS 2 and QoS -1 fail the connect with IndexOutOfRangeException, not with an
            // ArgumentException.
            ConnectFails<IndexOutOfRangeException>($"{Http}, {CertificateOptions}, QoS={qos}");
        }

        [Fact]
        public void UnknownProtocolIsRefused()
        {
            // A protocol number of 4 fails the same way as an out-of-range QoS.
            ConnectFails<IndexOutOfRangeException>($"Endpoint=localhost, AccessKeyID=AKIDTEST, SecretAccessKey=secret, Protocol=4");
        }

        [Fact]
        public void TopicRulesRefuseWildcardsWhereTheyDoNotBelong()
        {
            var connected = Connect($"{Http}, {CertificateOptions}");
            var iot = CaoManagedProvController.awsIoT;
            // A publish topic must be concrete: any + or # makes canPublish false.
            Assert.True(iot.canPublish("robot/arm1/status"));
            Assert.False(iot.canPublish("robot/+/status"));
            Assert.False(iot.canPublish("robot/#"));
            foreach (var topic in new[] { "robot/+/status", "robot/#", "#", "+" })
            {
                // Wildcards that fill a whole level are allowed in filters, with # only as the
                // last level.
                Assert.True(iot.canSubscribe(topic), topic);
            }
            foreach (var topic in new[] { "robot/#/status", "robot/arm#", "robot/arm+/status" })
            {
                // A # before the last level, or a wildcard sharing a level with other characters,
                // makes canSubscribe false.
                Assert.False(iot.canSubscribe(topic), topic);
            }
            // A variable's Topic is a publish target, so a wildcard there is refused;
            // RegisterTopic quotes the rejected filter in its message.
            Assert.Throws<ArgumentException>(() => connected.AddVariable("status", "Topic=robot/#"));
            Assert.Equal("Invalid Topic : \"robot/#/status\"", Assert.Throws<ArgumentException>(() => connected.Execute("RegisterTopic", "robot/#/status")).Message);
        }

        [Theory]
        [InlineData(-1, Util.ResponseCodeKind.FAILURE)]
        [InlineData(-2, Util.ResponseCodeKind.NULL_VALUE_ERROR)]
        [InlineData(-50, Util.ResponseCodeKind.FAILURE)]
        [InlineData(-301, Util.ResponseCodeKind.NETWORK_TCP_ERROR)]
        [InlineData(-499, Util.ResponseCodeKind.NETWORK_SSL_ERROR)]
        [InlineData(-705, Util.ResponseCodeKind.AWS_MQTT_ERROR)]
        [InlineData(-1500, Util.ResponseCodeKind.FAILURE)]
        public void NativeErrorCodesMapToTheirCategory(int code, object cause)
        {
            // As listed, -2 maps to a null value error, -301 to TCP, -499 to SSL and -705 to MQTT,
            // while -1, -50 and -1500 fall back to FAILURE.
            Assert.Equal(cause, Util.getErrorCause(code));
        }

        private static string[] Sorted(string[] names)
        {
            // Sorts in place and returns the same array, so the array passed in is reordered.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
