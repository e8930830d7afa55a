/*
 * Checks the licensing page's request guards and the argument checks of `PackageDefinition` and
 * `PackageInstance`. The page tests send raw HTTP through the `LicensingTests` helpers while a
 * `DriverHost` keeps the page running on 48191, and they compare only each reply's status line.
 */
using System;
using GALTENEX;
using PririVio.Licensing;
using Xunit;

namespace GalteNex.Tests
{
    /// <summary>The rules the licensing jobs rest on: the page's request checks and the package identity.</summary>
    public class LicensingRuleTests
    {
        /// <summary>
        /// A Host header for another name, or one without the port, gets 403, and so does an Origin
        /// that is foreign or "null". A check request without the page token, or with the wrong
        /// one, also gets 403. The final plain GET shows that the page still answers after all the
        /// refusals.
        /// </summary>
        [Fact]
        public void ThePageRefusesForeignHostsMissingTokensOtherMethodsAndOversizedRequests()
        {
            using (DriverHost host = DriverHost.Create())
            {
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Get("/Licensing", "evil.example:48191"));
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Get("/Licensing", "127.0.0.1"));
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Get("/api/license", "127.0.0.1:48191", "Origin: http://evil.example:48191\r\n"));
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Get("/api/license", "127.0.0.1:48191", "Origin: null\r\n"));
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Check(null));
                Assert.StartsWith("HTTP/1.1 403", LicensingTests.Check("not-the-page-token"));
                Assert.StartsWith("HTTP/1.1 405", LicensingTests.Send("PUT /Licensing HTTP/1.1\r\nHost: 127.0.0.1:48191\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 405", LicensingTests.Send("POST /api/license/other HTTP/1.1\r\nHost: 127.0.0.1:48191\r\nContent-Length: 0\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 411", LicensingTests.Send("POST /api/license/check HTTP/1.1\r\nHost: 127.0.0.1:48191\r\n\r\n"));
                // A chunked request body is refused with 501 rather than parsed, so a check must
                // send `Content-Length`.
                Assert.StartsWith("HTTP/1.1 501", LicensingTests.Send("POST /api/license/check HTTP/1.1\r\nHost: 127.0.0.1:48191\r\nTransfer-Encoding: chunked\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 413", LicensingTests.Send("POST /api/license/check HTTP/1.1\r\nHost: 127.0.0.1:48191\r\nContent-Length: 5000\r\n\r\n"));
                // The request has no closing blank line. The 413 must come from the header block
                // growing past the size limit, not from waiting for the end.
                Assert.StartsWith("HTTP/1.1 413", LicensingTests.Send("GET /Licensing HTTP/1.1\r\nHost: 127.0.0.1:48191\r\nX-Filler: " + new string('a', 17000)));
                // A request line with no HTTP version is malformed and gets 400.
                Assert.StartsWith("HTTP/1.1 400", LicensingTests.Send("GET /Licensing\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 200", LicensingTests.Get("/Licensing"));
            }
        }

        /// <summary>
        /// Each case breaks exactly one rule: a lower-case code, port 80, or an interval of 3600.
        /// `ThrowsAny` also accepts subclasses such as `ArgumentOutOfRangeException`.
        /// </summary>
        [Theory]
        [InlineData("lamp", 48195, 604800)]
        [InlineData("LAMP", 80, 604800)]
        [InlineData("LAMP", 48195, 3600)]
        public void APackageDefinitionNeedsAnUpperCaseCodeADedicatedPortAndAnAcceptedInterval(string code, int port, int interval)
        {
            Assert.ThrowsAny<ArgumentException>(() => new PackageDefinition(code, "Lamp", "1.0", "b1", "CH", port, false,
                TelemetryTransport.Compatibility, null, null, null, interval));
        }

        [Fact]
        public void APackageInstanceNeedsAStableSourceId()
        {
            // A source id containing a space is refused, and so is one of 81 characters. `Throws`
            // requires exactly `ArgumentException` here.
            Assert.Throws<ArgumentException>(() => new PackageInstance("two words", () => null, a => true));
            Assert.Throws<ArgumentException>(() => new PackageInstance(new string('1', 81), () => null, a => true));
        }
    }
}
