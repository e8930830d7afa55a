/*
 * Covers two rules the driver relies on: how a zone number becomes a zone key, and that the driver
 * reads the controller's reply to getSystemData whatever its HTTP framing. For each framing the
 * test runs its own `TcpListener` on port 2025 at a separate loopback address. The listener serves
 * the default snapshot file through `Serve`, and the test checks that the driver shows the unit
 * name from it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GALTENEX;
using MyAirStandIn;
using Xunit;

namespace GalteNex.Tests
{
    /// <summary>The rules the driver jobs rest on.</summary>
    public class DriverRuleTests
    {
        /// <summary>
        /// "3" is zero-padded to z03 and "12" is lowered to z10. Both "0" and the non-number "x"
        /// give z01.
        /// </summary>
        [Theory]
        [InlineData("3", "z03")]
        [InlineData("10", "z10")]
        [InlineData("12", "z10")]
        [InlineData("0", "z01")]
        [InlineData("x", "z01")]
        public void ZoneKeysAreTwoDigitsWithinOneToTen(string zone, string key)
        {
            Assert.Equal(key, new Device_Name { Zone_Number = zone }.GetZoneKey());
        }

        /// <summary>A controller that frames its reply to getSystemData in the given way.</summary>
        [Theory]
        [InlineData("chunked")]
        [InlineData("length")]
        [InlineData("close")]
        public void TheReplyBodyIsReadWhateverItsFraming(string framing)
        {
            string address = "127.0.0." + (200 + Array.IndexOf(new[] { "chunked", "length", "close" }, framing));
            byte[] body = File.ReadAllBytes(MyAirController.DefaultSnapshotPath);
            TcpListener listener = new TcpListener(IPAddress.Parse(address), 2025);
            // `ReuseAddress` lets the bind succeed while a socket from an earlier run on the same
            // address and port is still closing.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // The thread is a background thread, so it cannot keep the test process alive. It ends
            // when `listener.Stop` in `finally` makes `AcceptTcpClient` throw.
            Thread server = new Thread(() => Serve(listener, body, framing)) { IsBackground = true };
            server.Start();
            try
            {
                using (DriverHost host = DriverHost.Create(address).ConnectLive())
                    Assert.Equal("Main AC", host.Text("thermostatName"));
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// Answers each connection with one complete reply built in memory, then sends it in two
        /// timed writes. This continues until the listener is stopped.
        /// </summary>
        private static void Serve(TcpListener listener, byte[] body, string framing)
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] request = new byte[4096];
                        // A single `Read` takes whatever part of the request has arrived. The
                        // request is never parsed, because every connection gets the same reply.
                        stream.Read(request, 0, request.Length);
                        MemoryStream reply = new MemoryStream();
                        Action<string> text = s => { byte[] b = Encoding.ASCII.GetBytes(s); reply.Write(b, 0, b.Length); };
                        // The body goes out as two chunks. The first size is in upper-case hex
                        // with a `;part=1` extension, and the second is in lower-case hex. For a
                        // 1001-byte body that gives "1F4;part=1" for 500 bytes, then "1f5" for
                        // 501, then the zero chunk.
                        if (framing == "chunked")
                        {
                            int half = body.Length / 2;
                            text("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + half.ToString("X") + ";part=1\r\n");
                            reply.Write(body, 0, half);
                            text("\r\n" + (body.Length - half).ToString("x") + "\r\n");
                            reply.Write(body, half, body.Length - half);
                            text("\r\n0\r\n\r\n");
                        }
                        else if (framing == "length")
                        {
                            text("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
                            reply.Write(body, 0, body.Length);
                            // The extra text after `Content-Length` bytes would make the JSON
                            // invalid, so the driver must stop reading at the stated length.
                            text("trailing bytes past the length");
                        }
                        else
                        {
                            // With no length and no chunking, the body ends only when the `using`
                            // block closes the connection.
                            text("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n");
                            reply.Write(body, 0, body.Length);
                        }
                        // Sent in two writes so the driver reads the reply in more than one piece.
                        byte[] all = reply.ToArray();
                        // The first 40 bytes end inside the header block for the chunked reply and
                        // 2 bytes past it for the close reply. The 50 ms pause makes the two parts
                        // arrive separately.
                        stream.Write(all, 0, 40);
                        stream.Flush();
                        Thread.Sleep(50);
                        stream.Write(all, 40, all.Length - 40);
                    }
                }
            }
            // The test ends: the listener stops, or the driver leaves in the middle of a reply.
            catch (Exception e) when (e is SocketException || e is InvalidOperationException || e is IOException) { }
        }
    }
}
