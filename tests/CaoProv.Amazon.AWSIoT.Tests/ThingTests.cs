/*
 * Runs thing management and HTTPS publishing against the endpoint named in the environment, using
 * fixed test access keys. Each test instance gets its own temporary folder for the files
 * CreateThing writes, and removes that folder after the base class disconnects. Thing names carry
 * a fresh GUID so that tests do not share names. Some assertions bypass the controller and read
 * the static client's certificate and policy lists. Send issues signed control-plane requests
 * directly to create objects that nothing uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Amazon.Runtime;
using Xunit;

namespace CaoProv.Amazon.AWSIoT.Tests
{
    /// <summary>
    /// Thing management and HTTPS publishing against moto (stubs/services.sh).
    /// </summary>
    public class ThingTests : ControllerTestBase
    {
        private readonly string http = $"Endpoint={Env("AWSIOT_ENDPOINT")}, AccessKeyID=AKIDTEST, SecretAccessKey=secret, Protocol=2";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "awsiot-tests-" + Guid.NewGuid().ToString("N"));

        public ThingTests()
        {
            // Set before any connect; the RootCA.pem that CreateThing writes is compared with the
            // AWSIOT_CA file below, so this URL is expected to serve that file.
            Properties.Settings.Default["RootCaURI"] = Env("AWSIOT_ROOTCA_URL");
        }

        public override void Dispose()
        {
            // Disconnects first, then deletes the folder and its contents; the folder exists only
            // if a test created a thing.
            base.Dispose();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static string NewName(string prefix)
        {
            // The N format is 32 hex digits without dashes, so a name reads as "robot-arm-"
            // followed by those digits.
            return $"{prefix}-{Guid.NewGuid():N}";
        }

        private string[] CreateThing(string name)
        {
            // Takes the thing name and the parent folder, and returns the paths of the files it
            // wrote.
            return (string[])controller.Execute("CreateThing", new[] { name, folder });
        }

        [Fact]
        public void CreateThingWritesRootCaCertificateAndKeys()
        {
            Connect(http);
            var name = NewName("robot-arm");
            var files = CreateThing(name);
            var dir = Path.Combine(folder, name);
            // The files sit in a subfolder named after the thing, in the order root CA,
            // certificate, private key, public key.
            Assert.Equal(new[] { "RootCA.pem", "DeviceCert.pem.crt", "private.pem.key", "public.pem.key" }.Select((file) => Path.Combine(dir, file)), files);
            Assert.Equal(File.ReadAllText(Env("AWSIOT_CA")), File.ReadAllText(files[0]));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(files[1]));
            Assert.Contains("PRIVATE KEY-----", File.ReadAllText(files[2]));
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", File.ReadAllText(files[3]));
        }

        [Fact]
        public void CreateThingNeedsNameAndFolder()
        {
            Connect(http);
            // An array holding only the name is refused with IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => controller.Execute("CreateThing", new[] { NewName("robot-arm") }));
        }

        [Fact]
        public void GetThingListListsCreatedThings()
        {
            Connect(http);
            var names = new[] { NewName("robot-arm"), NewName("robot-arm") };
            foreach (var name in names)
            {
                CreateThing(name);
            }
            var things = (string[])controller.Execute("GetThingList", null);
            // Checks only that both new names are listed, since things from other tests may be on
            // the service too.
            Assert.Subset(things.ToHashSet(), names.ToHashSet());
        }

        [Fact]
        public void DeleteThingRemovesItWithItsCertificateAndPolicy()
        {
            Connect(http);
            var name = NewName("robot-arm");
            var before = CaoManagedProvController.awsIoT.GetCertList();
            CreateThing(name);
            // The certificate lists before and after CreateThing differ by exactly one entry,
            // which identifies the thing's certificate.
            var certificate = Assert.Single(CaoManagedProvController.awsIoT.GetCertList().Except(before));
            // DeleteThing returns null and removes the thing, its certificate, and the policy
            // named after it with _Policy appended.
            Assert.Null(controller.Execute("DeleteThing", name));
            Assert.DoesNotContain(name, (string[])controller.Execute("GetThingList", null));
            Assert.DoesNotContain(certificate, CaoManagedProvController.awsIoT.GetCertList());
            Assert.DoesNotContain(name + "_Policy", CaoManagedProvController.awsIoT.GetPolicyList());
        }

        [Fact]
        public void ConnectChecksTheThingExists()
        {
            Connect(http);
            var name = NewName("robot-arm");
            CreateThing(name);
            controller.Disconnect();
            // Cleared so that Dispose does not disconnect this controller a second time if the
            // next Connect fails.
            controller = null;

            // With a Thing option the connect checks the name on the service, and @THINGNAME then
            // returns it.
            Connect($"{http}, Thing={name}, {CertificateOptions}");
            Assert.Equal(name, controller.AddVariable("@THINGNAME", "").Value);
            // A name that was never created fails the connect; only the start of the message is
            // fixed.
            var ex = ConnectFails<ArgumentException>($"{http}, Thing={NewName("ghost")}");
            Assert.StartsWith("This Thing does not exist on AWS.", ex.Message);
        }

        [Fact]
        public void HttpsPublishReachesTheDataPlane()
        {
            Connect($"{http}, {CertificateOptions}");
            var topic = NewName("robot/arm2/status");
            controller.AddVariable("status", $"Topic={topic}").Value = "hello";
            // The service log must show the publish as a POST to the escaped topic path with qos=0
            // and status 200.
            Assert.Contains($"\"POST /topics/{Uri.EscapeDataString(topic)}?qos=0 HTTP/1.1\" 200", File.ReadAllText(Env("AWSIOT_MOTO_LOG")));
            // Over this protocol, publishing works but RegisterTopic throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => controller.Execute("RegisterTopic", "robot/#"));
        }

        [Fact]
        public void CertGCAndPolicyGCDeleteWhatNothingUses()
        {
            Connect(http);
            var iot = CaoManagedProvController.awsIoT;
            var name = NewName("robot-arm");
            CreateThing(name);
            // One unattached policy and one extra active certificate are added, so the certificate
            // count rises by one above what the thing uses.
            var kept = iot.GetCertList();
            var orphanPolicy = NewName("orphan");
            Send(HttpMethod.Post, "/policies/" + orphanPolicy, "{\"policyDocument\":\"{}\"}");
            Send(HttpMethod.Post, "/keys-and-certificate?setAsActive=true", null);
            Assert.Contains(orphanPolicy, iot.GetPolicyList());
            Assert.Equal(kept.Count + 1, iot.GetCertList().Count);

            // After both collections the certificates match the earlier set in any order, the
            // orphan policy is gone, and the thing's policy stays.
            iot.CertGC();
            iot.PolicyGC();
            Assert.Equal(kept.OrderBy((id) => id), iot.GetCertList().OrderBy((id) => id));
            Assert.DoesNotContain(orphanPolicy, iot.GetPolicyList());
            Assert.Contains(name + "_Policy", iot.GetPolicyList());
        }

        /// <summary>
        /// A control-plane call of the test's own, to make a certificate and a policy that nothing uses.
        /// </summary>
        private static void Send(HttpMethod method, string path, string json)
        {
            using (var client = new System.Net.Http.HttpClient())
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(Env("AWS_ENDPOINT_URL_IOT")), path)))
            {
                // A null json sends no body, as for the keys-and-certificate request.
                request.Content = json == null ? null : new StringContent(json);
                // The request is signed for execute-api in us-east-1 with the fixed test keys;
                // EnsureSuccessStatusCode throws on any status outside the success range.
                client.Send(request, "us-east-1", "execute-api", new ImmutableCredentials("AKIDTEST", "secret", null)).EnsureSuccessStatusCode();
            }
        }
    }
}
