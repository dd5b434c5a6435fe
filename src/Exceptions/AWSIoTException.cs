/*
 * Declares OpenSSLException and SocketException, internal Win32Exception subclasses that pass a
 * native error code and message unchanged to the base constructor.
 */
using System.ComponentModel;

namespace CaoProv.Amazon.AWSIoT.Exceptions
{
    /// <summary>
    /// OpenSSLException
    /// </summary>
    internal class OpenSSLException : Win32Exception
    {
        public OpenSSLException(int error, string message) : base(error, message)
        {
        }
    }

    internal class SocketException : Win32Exception
    {
        public SocketException(int error, string message) : base(error, message)
        {
        }
    }
}
