/*
 * Checks MQTT publishing and subscribing end to end. Each test connects the controller with
 * certificate options read from environment variables and registers topic filters through Execute.
 * It publishes by assigning to a variable whose Topic option names the target. Every OnMessage
 * event is formatted as number, source and value and queued in a blocking collection, so
 * assertions take messages in arrival order with a timeout. Other tests call the native module
 * directly to see what a failed connect or an unclosed wrapper leaves behind.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using CaoProv.Amazon.AWSIoT.IoT;
using Xunit;
using Native = CaoProv.Amazon.AWSIoT.IoT.AWSIoTMqttClientWrapper.NativeMethods.AwsMqttClientModule;

namespace CaoProv.Amazon.AWSIoT.Tests
{
    /// <summary>
    /// Publishing and subscribing over MQTT through the native module and the local broker
    /// (stubs/services.sh).
    /// </summary>
    public class MqttTests : ControllerTestBase
    {
        /// <summary>
        /// Built for every test instance; Env throws if any of the three variables is unset, so the
        /// test fails before it connects.
        /// </summary>
        private readonly string certificates = $"CA={Env("AWSIOT_CA")}, Certificate={Env("AWSIOT_CERT")}, PrivateKey={Env("AWSIOT_KEY")}";
        /// <summary>
        /// Written by the OnMessage handler and read by the test thread with a timeout, so the two
        /// sides need no extra locking.
        /// </summary>
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        private CaoManagedProvController ConnectMqtt(string option)
        {
            var connected = Connect(option);
            // For a publish of "moving" to robot/arm1/status, this produces the string "1
            // robot/arm1/status moving".
            connected.OnMessage += (message) => messages.Add($"{message.Number} {message.Source} {message.Value}");
            return connected;
        }

        private void Publish(string topic, string text)
        {
            // Assigning Value is what sends the text, and the topic also serves as the variable
            // name.
            controller.AddVariable(topic, $"Topic={topic}").Value = text;
        }

        private string NextMessage()
        {
            // Waits up to ten seconds, so a lost message fails the test instead of hanging it.
            Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(10)), "no message arrived");
            return message;
        }

        private void AssertNoMessage()
        {
            // One second of silence counts as no message; if a message does arrive, its text
            // becomes the failure message.
            Assert.False(messages.TryTake(out var message, TimeSpan.FromSeconds(1)), message);
        }

        [Theory]
        [InlineData("Protocol=1, QoS=1")]
        [InlineData("Protocol=1, QoS=0")]
        [InlineData("Protocol=3, AccessKeyID=AKIDTEST, SecretAccessKey=secret")]
        public void PublishedMessageComesBackAsOnMessage(string protocol)
        {
            // Runs for QoS 1, for QoS 0, and for Protocol=3 with access keys; each path must
            // deliver through the same subscription.
            ConnectMqtt($"Endpoint=localhost, {protocol}, {certificates}");
            // RegisterTopic returns null on success, and the + filter matches the single level
            // arm1 in the publish below.
            Assert.Null(controller.Execute("RegisterTopic", "robot/+/status"));
            Publish("robot/arm1/status", "moving");
            Assert.Equal("1 robot/arm1/status moving", NextMessage());
        }

        [Fact]
        public void RegisterAndUnregisterTopicArrays()
        {
            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}, QoS=1");
            // A string array registers both filters in one call.
            controller.Execute("RegisterTopic", new[] { "robot/+/status", "factory/#" });
            Publish("factory/line2", "stopped");
            Assert.Equal("1 factory/line2 stopped", NextMessage());
            Publish("robot/arm1/status", "moving");
            Assert.Equal("1 robot/arm1/status moving", NextMessage());

            // Removing one filter leaves the other in force: robot/arm1/status then gets nothing
            // while factory/line2 still does.
            Assert.Null(controller.Execute("UnregisterTopic", "robot/+/status"));
            Publish("robot/arm1/status", "idle");
            AssertNoMessage();
            Publish("factory/line2", "running");
            Assert.Equal("1 factory/line2 running", NextMessage());
        }

        [Fact]
        public void DuplicateAndUnknownTopicsAreRefused()
        {
            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}");
            controller.Execute("RegisterTopic", "robot/#");
            // Registering the same filter twice is refused, as is an array that names one filter
            // twice and unregistering a filter that was never registered; the messages are
            // compared exactly.
            Assert.Equal("Already registered topic exsist.", Assert.Throws<ArgumentException>(() => controller.Execute("RegisterTopic", "robot/#")).Message);
            Assert.Equal("Duplicate Topic.", Assert.Throws<ArgumentException>(() => controller.Execute("UnregisterTopic", new[] { "robot/#", "robot/#" })).Message);
            Assert.Equal("Unregistered topic.", Assert.Throws<ArgumentException>(() => controller.Execute("UnregisterTopic", "factory/#")).Message);
        }

        [Fact]
        public void DisconnectClosesTheClientAndItsSubscriptions()
        {
            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}");
            controller.Execute("RegisterTopic", "robot/#");
            controller.Disconnect();
            // Disconnect must clear the static client, because every later connect in the process
            // shares that field.
            Assert.Null(CaoManagedProvController.awsIoT);

            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}");
            controller.Execute("RegisterTopic", "robot/#");
            Publish("robot/arm1/status", "back");
            Assert.Equal("1 robot/arm1/status back", NextMessage());
            // Exactly one copy arrives after reconnecting and registering again, so the first
            // connection's subscription did not survive the disconnect.
            AssertNoMessage();
        }

        [Fact]
        public void EmptyTextIsNotPublished()
        {
            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}");
            controller.Execute("RegisterTopic", "robot/#");
            // An empty string throws NotImplementedException, and nothing reaches the subscriber.
            Assert.Throws<NotImplementedException>(() => Publish("robot/arm1/status", ""));
            AssertNoMessage();
        }

        [Fact]
        public void DeviceSdkVersionIsRead()
        {
            ConnectMqtt($"Endpoint=localhost, Protocol=1, {certificates}");
            // The version is read from the native client after connect; only the library name
            // inside it is checked.
            Assert.Contains("libmosquitto", (string)controller.AddVariable("@AWSIOT_VERSION", "").Value);
        }

        [Theory]
        [InlineData("AWSIOT_UNTRUSTED_CERT", "AWSIOT_UNTRUSTED_KEY")]
        [InlineData("AWSIOT_CA", "AWSIOT_KEY")]
        public void CertificateTheBrokerDoesNotAcceptFailsTheConnectAsTls(string certificate, string key)
        {
            // Tried with an untrusted certificate and key, and with the CA certificate offered as
            // the device certificate; both must fail as a Win32Exception.
            var ex = ConnectFails<Win32Exception>($"Endpoint=localhost, Protocol=1, CA={Env("AWSIOT_CA")}, Certificate={Env(certificate)}, PrivateKey={Env(key)}");
            // The message starts with the native call and its return code: a TLS failure is
            // expected as -4, and an unreachable host as -3.
            Assert.StartsWith("MqttConnect(-4", ex.Message);
            // The failed client is destroyed, so there is none left to connect.
            Assert.Equal(-2, (int)Native.MqttConnect());
        }

        [Fact]
        public void DisposeWithoutCloseReleasesTheNativeClient()
        {
            using (new AWSIoTMqttClientWrapper("localhost", Env("AWSIOT_CA"), Env("AWSIOT_CERT"), Env("AWSIOT_KEY")))
            {
                // The native flag is true while the wrapper lives and false once Dispose has run
                // with no explicit close.
                Assert.True(Native.isMqttConnected());
            }
            Assert.False(Native.isMqttConnected());
        }

        [Fact]
        public void UnreachableBrokerFailsTheConnectAsTcp()
        {
            var ex = ConnectFails<Win32Exception>($"Endpoint=127.0.0.2, Protocol=1, {certificates}");
            Assert.StartsWith("MqttConnect(-3", ex.Message);
        }
    }
}
