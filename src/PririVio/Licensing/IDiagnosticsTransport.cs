/*
 * Two internal contracts: one exposes a millisecond interval and a changes check; the other
 * prepares a JSON payload, supplies a credential and accepts a status with a JSON response.
 */
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    internal interface IDiagnosticsCadence
    {
        long AcceptedIntervalMilliseconds { get; }
        bool HasReportableChanges();
    }

    internal interface IDiagnosticsExchange
    {
        JObject Prepare();
        PririVioDiagnosticsReporter.TelemetryCredential Credential();
        bool Accept(int status, JObject response);
        bool LastDeliveryAccepted { get; }
    }
}
