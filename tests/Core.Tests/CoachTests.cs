using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using QuaveRia.Core.Models;
using Segment;
using Xunit;
using static TalleRix.Core.LBSensor;

namespace Core.Tests
{
    public class CoachTests
    {
        [Fact]
        public void C6_ACoachingSessionStartedOnTheSensorGetsTextsEveryIntervalPostureSwitchesAndAnEnd()
        {
            using (var program = new Program(openStore: false))
            using (var sensor = new SensorStandIn())
            {
                var user = new CurrentUser { Email = "coach@example.com" };
                program.Get<ICurrentUserManager>().SetCurrentUser(user);
                var analytics = program.Get<IAnalytics>();
                analytics.Init();
                analytics.Identify();
                var coach = program.Get<ICoachManager>();
                var sessions = new List<bool>();
                var texts = new List<CoachMessage>();
                coach.CoachingSessionsChanged += (sender, active) => sessions.Add(active);
                coach.CoachingPostureNotification += (sender, message) => { lock (texts) texts.Add(message); };
                coach.RegisterToSensor(duration => { });

                sensor.Raise("sessionStartHandler", 300);
                sensor.Raise("sessionStartHandler", 300);
                Assert.True(coach.IsCoachingSessionActive);
                Assert.InRange((coach.EndSessionDate - DateTime.Now).TotalSeconds, 290, 300);
                sensor.Raise("postureChangeHandler", PostureState.Bad);
                sensor.Raise("postureChangeHandler", PostureState.Bad);
                Thread.Sleep(9000);
                sensor.Raise("sessionEndHandler", 280, 200);
                Thread.Sleep(200);

                List<CoachMessage> shown;
                lock (texts) shown = texts.ToList();
                Assert.Equal(new[] { CoachMessageColorType.Green, CoachMessageColorType.Green, CoachMessageColorType.Red, CoachMessageColorType.Red },
                    shown.Select(m => m.CoachMessageColorType).ToArray());
                Assert.NotEqual(shown[2].Text, shown[3].Text);
                Assert.Equal(new[] { true, true, false }, sessions);
                Assert.False(coach.IsCoachingSessionActive);
                var tracked = Analytics.Client.Messages.Where(m => m.Type == "track").ToList();
                Assert.Equal(new[] { "Started Coaching Session", "Started Coaching Session", "Ended Coaching Session" }, tracked.Select(m => m.Name));
                Assert.Equal(5, tracked[0].Values["Length"]);
                Assert.Equal(4, tracked[2].Values["Completed Length"]);
            }
        }
    }
}
