/*
 * Loads the embedded LicenseUi.js resource once, when the class is first used, and exposes its
 * text as Script; a missing resource throws while the type initializes.
 */
using System.IO;

namespace PririVio.Licensing
{
    internal static class LicenseDashboardControls
    {
        internal static readonly string Script = Read();

        private static string Read()
        {
            using (var stream = typeof(LicenseDashboardControls).Assembly.GetManifestResourceStream(
                "PririVio.Licensing.LicenseUi.js"))
            {
                if (stream == null)
                    throw new InvalidDataException("Missing PririVio.Licensing.LicenseUi.js embedded resource.");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
