/*
 * Public contract that builds a JSON snapshot from two strings, commits it with an acknowledgement
 * and reports pending changes.
 */
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public interface ISignedRuntimeTelemetry
    {
        JObject Prepare(string packageCode, string processorMac);
        bool CommitAcknowledgement(JObject snapshot, JObject acknowledgement);
        bool HasPendingChanges { get; }
    }
}
