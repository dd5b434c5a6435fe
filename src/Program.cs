/*
 * Registers CaoManagedProvController with ExeCOMServer, then runs that server instance;
 * initialization must come first.
 */
using ORiN2.ManagedCaoProvBase;

namespace CaoProv.Amazon.AWSIoT
{
    internal class Program
    {
        internal static void Main(string[] args)
        {
            ORiN2.ManagedCaoProvBase.ExeCOMServer.Initialize(typeof(CaoManagedProvController));
            ORiN2.ManagedCaoProvBase.ExeCOMServer.Instance.Run();
        }
    }
}
