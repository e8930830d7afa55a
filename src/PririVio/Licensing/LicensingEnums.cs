/*
 * Two public enums, a package health state and a telemetry transport choice, each with explicitly
 * numbered values.
 */
namespace PririVio.Licensing
{
    public enum PackageHealth
    {
        Unknown = 0,
        Starting = 1,
        Ready = 2,
        Offline = 3,
        Failed = 4
    }

    public enum TelemetryTransport
    {
        Compatibility = 0,
        AuthenticatedV2 = 1
    }
}
