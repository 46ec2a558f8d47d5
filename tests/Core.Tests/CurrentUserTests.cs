/*
 * Fills a user with account fields and owner details, stores it through the user manager,
 * serializes what the manager returns and reads it back. Serializing the read copy must give the
 * same string, so a field lost or changed in the round trip fails the test. A few fields, among
 * them the fractional height and the birth date string, are also checked directly.
 */
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Impls;
using Xunit;

namespace Core.Tests
{
    public class CurrentUserTests
    {
        [Fact]
        public void CurrentUserIsSerializedAndReadBack()
        {
            using (var program = new Program(openStore: false))
            {
                var user = new CurrentUser
                {
                    Email = "ann@example.com", Password = "pw", SensorId = "sensor-7", HardwareId = "00:11:22",
                    IsPostureAlertEnabled = true, PostureAlertDelay = 45, IsCoachVibrationsEnabled = true, CoachVibrationsDelay = 12
                };
                user.OwnerMetadata.SetAge(41);
                user.OwnerMetadata.SetBirthDate("1985-04-02");
                user.OwnerMetadata.SetFname("Ann");
                user.OwnerMetadata.SetLname("Lee");
                user.OwnerMetadata.SetGender("f");
                // Non-integer height and weight check that fractions survive the round trip.
                user.OwnerMetadata.SetHeight(171.5);
                user.OwnerMetadata.SetWeight(64.25);
                user.OwnerMetadata.SetStandingDesk(1);
                program.Get<ICurrentUserManager>().SetCurrentUser(user);

                var data = CurrentUser.ToSerializedString(program.Get<ICurrentUserManager>().GetCurrentUser());
                var read = CurrentUser.FromSerializedString(data);

                Assert.Equal(data, CurrentUser.ToSerializedString(read));
                Assert.Equal("sensor-7", read.SensorId);
                Assert.Equal(171.5, read.OwnerMetadata.GetHeight());
                Assert.Equal("1985-04-02", read.OwnerMetadata.GetBirthDate());
                Assert.True(read.IsCoachVibrationsEnabled);
                Assert.Equal(12, read.CoachVibrationsDelay);
                Assert.Equal(45, read.PostureAlertDelay);
            }
        }
    }
}
