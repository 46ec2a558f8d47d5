/*
 * Checks the analytics wrapper against the messages recorded by the Segment client. A Track made
 * after Init but before Identify sends nothing. After Identify, each call is recorded in order,
 * and every message carries the user's hashed email as its id. The test also checks the traits
 * Identify derives from the user (age from birth date, spelled-out gender, app version), the
 * display names the event enums map to, and the properties passed through. Finally it checks that
 * Flush accounts for every message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Impls;
using Segment;
using Xunit;

namespace Core.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public void IdentifyTrackPageAndScreenReachTheServiceUnderTheirDescriptionNamesAfterInit()
        {
            using (var program = new Program(openStore: false))
            {
                var user = new CurrentUser { Email = "Walker@Example.com", CoachVibrationsDelay = 20 };
                // The birth date is exactly 30 years before today in yyyy-MM-dd form, so the age
                // asserted below is 30 whatever day the test runs.
                user.OwnerMetadata.SetBirthDate(DateTime.Today.AddYears(-30).ToString("yyyy-MM-dd"));
                user.OwnerMetadata.SetGender("m");
                program.Get<ICurrentUserManager>().SetCurrentUser(user);
                var analytics = program.Get<IAnalytics>();

                analytics.Init();
                analytics.Track(AnalyticsTrackEventsType.CoachChange, new Dictionary<string, object> { { "Time", 5 } });
                Assert.Empty(Analytics.Client.Messages);

                analytics.Identify();
                analytics.Track(AnalyticsTrackEventsType.CoachChange, new Dictionary<string, object> { { "Time", 5 } });
                analytics.Track(AnalyticsTrackEventsType.LiftPromotionViewed);
                analytics.Page(AnalyticsPageEventsType.Pairing1);
                analytics.Screen(AnalyticsPageEventsType.LearnSit, new Dictionary<string, object> { { "From", "Menu" } });
                analytics.Track(AnalyticsTrackEventsType.SignIn, null);
                analytics.Flush();

                var sent = Analytics.Client.Messages;
                Assert.Equal(new[] { "identify", "track", "track", "page", "screen", "track" }, sent.Select(m => m.Type));
                // The user's email is mixed case but the expected id hashes the lower-cased form,
                // so the id must not depend on the case of the address.
                Assert.All(sent, m => Assert.Equal(AnalyticsHelper.HashEmailForAnalytics("walker@example.com"), m.UserId));
                Assert.NotEqual(user.Email, sent[0].UserId);
                // Identify turns the birth date into the whole-year age 30 and the stored "m" into
                // "male".
                Assert.Equal(30, sent[0].Values["age"]);
                Assert.Equal("male", sent[0].Values["gender"]);
                Assert.Equal("1.9.0.0", sent[0].Values["appVersion"]);
                Assert.Equal(new[] { "Changed Coaching Time", "ReferAFriend", "OB_WakeUp", "LEARN_Sit", "ExistingUserSignIn" }, sent.Skip(1).Select(m => m.Name));
                Assert.Equal(5, sent[1].Values["Time"]);
                // LiftPromotionViewed was tracked without properties, so its message carries an
                // empty set of values.
                Assert.Empty(sent[2].Values);
                Assert.Equal("Menu", sent[4].Values["From"]);
                // SignIn was tracked with null properties, yet its message still holds the email
                // exactly as the user's email property has it, neither lower-cased nor hashed.
                Assert.Equal(user.Email, sent[5].Values["email"]);
                Assert.Equal(sent.Count, Analytics.Client.Flushed);
            }
        }
    }
}
