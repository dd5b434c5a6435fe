using System;
using CaoProv.Amazon.AWSIoT;
using Xunit;

// The controller keeps its client in static fields, as the provider does, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaoProv.Amazon.AWSIoT.Tests
{
    /// <summary>
    /// Drives CaoManagedProvController as the host stand-in does, and disconnects it after each test.
    /// </summary>
    public abstract class ControllerTestBase : IDisposable
    {
        protected const string CertificateOptions = "CA=ca.pem, Certificate=c.pem, PrivateKey=k.pem";
        protected CaoManagedProvController controller;

        protected static string Env(string name)
        {
            return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests inside stubs/services.sh");
        }

        protected CaoManagedProvController Connect(string option)
        {
            var connecting = new CaoManagedProvController();
            connecting.Connect("", option);
            controller = connecting;
            return connecting;
        }

        protected T ConnectFails<T>(string option) where T : Exception
        {
            return Assert.ThrowsAny<T>(() => new CaoManagedProvController().Connect("", option));
        }

        public virtual void Dispose()
        {
            controller?.Disconnect();
        }
    }
}
