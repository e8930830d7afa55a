/*
 * A newly created driver host starts licensed under the commissioning trial and reports its status
 * as "CommissioningTrial".
 */
using GALTENEX;
using Xunit;

namespace GalteNex.Tests
{
    public class LicensingAttachTests
    {
        [Fact]
        public void InitializedDriverRunsInsideTheCommissioningTrial()
        {
            using (DriverHost host = DriverHost.Create())
            {
                Assert.True(host.Device.IsPririVioLicensed);
                Assert.True(host.Device.PririVioLicenseStatus.CommissioningTrialActive);
                Assert.Equal("CommissioningTrial", host.Device.PririVioLicenseStatus.Status);
            }
        }
    }
}
