/*
 * Checks that ThresholdManager replaces its default thresholds with those served by a CloudServer
 * under German culture, where the decimal separator is a comma. The culture is set for the current
 * thread and as the default for new threads. The values are sent as text such as "0.3", so reading
 * 0.3 back shows they are parsed independently of the culture. The finally block restores both
 * culture settings.
 */
using System.Globalization;
using System.Threading;
using Cloud;
using QuaveRia.Core.Contracts;
using TalleRix.Core;
using Xunit;

namespace Core.Tests
{
    public class ThresholdTests
    {
        [Fact]
        public void ThresholdsFromTheCloudReplaceTheDefaultsWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The Program is disposed before the cloud server, in reverse order of the using
                // statements.
                using (var cloud = new CloudServer(HostsTests.FreePort()))
                using (var program = new Program())
                {
                    cloud.Start();
                    cloud.Thresholds["posture_lower_threshold"] = "0.3";
                    cloud.Thresholds["posture_upper_threshold"] = "0.7";
                    cloud.Thresholds["movement_lower_threshold"] = "400";
                    cloud.Thresholds["movement_upper_threshold"] = "2000";
                    LBCloud.BaseAddress = cloud.BaseAddress;
                    // Forces the available flag so the manager makes the cloud request.
                    LBSensorManager.GetInstance().CloudMgr.InternetAvailable = true;
                    var thresholds = program.Get<IThresholdManager>();
                    Assert.Equal(0.4, thresholds.PostureLowerThreshold);
                    Assert.Equal(1500, thresholds.StepsUpperThreshold);

                    thresholds.InitThresholds();

                    Program.Until(() => thresholds.StepsUpperThreshold == 2000);
                    Assert.Equal(0.3, thresholds.PostureLowerThreshold);
                    Assert.Equal(0.7, thresholds.PostureUpperThreshold);
                    Assert.Equal(400, thresholds.StepsLowerThreshold);
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
