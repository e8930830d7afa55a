using System;
using System.Net.Sockets;
using Xunit;

namespace GalteNex.Tests
{
    public class LicensingTests
    {
        internal static bool PageAnswers()
        {
            try { using (TcpClient client = new TcpClient("127.0.0.1", 48191)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
