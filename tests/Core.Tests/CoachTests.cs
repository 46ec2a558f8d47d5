/*
 * Drives the coaching, vibration and alert managers against the rig's simulated sensor, waiting on
 * their events with Program.Until. The first test starts timed buzzer sessions on the sensor,
 * changes posture twice and stops the session. It then checks the coach texts, the session-change
 * flags and the analytics tracks that resulted. The other two tests write vibration or alert
 * settings to the sensor, clear the local copies and read them back, so the asserted values can
 * only have come from the sensor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using QuaveRia.Core.Models;
using Segment;
using TalleRix.Tests;
using Xunit;
using static TalleRix.Core.LBSensor;

namespace Core.Tests
{
    public class CoachTests
    {
        [Fact]
        public void ACoachingSessionStartedOnTheSensorGetsTextsEveryIntervalPostureSwitchesAndAnEnd()
        {
            using (var program = new Program(openStore: false))
            {
                program.Connect();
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

                // Two 300-second sessions are started back to back; each raises
                // CoachingSessionsChanged with true, which the wait below counts.
                program.Rig.Current.StartBuzzerSession(300, null);
                program.Rig.Current.StartBuzzerSession(300, null);
                Program.Until(() => sessions.Count == 2);
                Assert.True(coach.IsCoachingSessionActive);
                // The end date lies about 300 seconds ahead; the 290 lower bound leaves room for
                // the time the starts took to arrive.
                Assert.InRange((coach.EndSessionDate - DateTime.Now).TotalSeconds, 290, 300);
                program.Rig.Sensor.ChangePosture("sit_bad", 60);
                program.Rig.Sensor.ChangePosture("sit_bad", 50);
                // The session is stopped after about nine seconds, so the completed length checked
                // below is 0 while the original is 5, which is 300 seconds counted in minutes.
                Thread.Sleep(9000);
                program.Sensor.StopCoachingSession(posture => { });
                Program.Until(() => !coach.IsCoachingSessionActive);
                // A short pause lets any notification still on its way land before the texts are
                // copied.
                Thread.Sleep(200);

                List<CoachMessage> shown;
                // The notification handler adds to the list under this lock, so the copy takes it
                // too.
                lock (texts) shown = texts.ToList();
                Assert.Equal(new[] { CoachMessageColorType.Green, CoachMessageColorType.Green, CoachMessageColorType.Red, CoachMessageColorType.Red },
                    shown.Select(m => m.CoachMessageColorType).ToArray());
                // The two red texts come one after another, and bad-posture texts are not repeated
                // twice running.
                Assert.NotEqual(shown[2].Text, shown[3].Text);
                Assert.Equal(new[] { true, true, false }, sessions);
                var tracked = Analytics.Client.Messages.Where(m => m.Type == "track").ToList();
                Assert.Equal(new[] { "Started Coaching Session", "Started Coaching Session", "Ended Coaching Session" }, tracked.Select(m => m.Name));
                Assert.Equal(5, tracked[0].Values["Length"]);
                Assert.Equal(5, tracked[2].Values["Original Length"]);
                Assert.Equal(0, tracked[2].Values["Completed Length"]);
            }
        }

        [Fact]
        public void CoachVibrationsOnOffAndDelayAreSentToTheSensorAndReadBack()
        {
            using (var program = new Program(openStore: false))
            {
                program.Connect();
                var user = new CurrentUser { Email = "coach@example.com" };
                program.Get<ICurrentUserManager>().SetCurrentUser(user);
                var vibrations = program.Get<ICoachVibrationsManager>();
                var changes = new List<bool>();
                vibrations.CoachVibrationsStartedOrEnded += (sender, on) => { lock (changes) changes.Add(on); };
                var read = new ManualResetEventSlim();
                vibrations.RegisterToSensor(read.Set);
                // The action passed to RegisterToSensor is called once the read from the sensor is
                // done; the wait fails the test after ten seconds.
                Assert.True(read.Wait(10000));
                Assert.Equal(program.Rig.Sensor.CoachLength, vibrations.SecondsBeforeVibrate);
                vibrations.IsCoachVibrationsEnabled = true;
                vibrations.SecondsBeforeVibrate = 25;
                vibrations.SendCurrentValuesToSensor();
                // The send counts as done once the sensor holds the 25-second delay and the
                // manager has reported vibrations started.
                Program.Until(() => { lock (changes) return changes.Contains(true) && program.Rig.Sensor.CoachLength == 25; });

                vibrations.IsCoachVibrationsEnabled = false;
                // The local values are cleared before the second read, so the checks below can
                // only pass with values taken from the sensor, which must also be copied onto the
                // current user.
                vibrations.SecondsBeforeVibrate = 0;
                read = new ManualResetEventSlim();
                vibrations.RegisterToSensor(read.Set);
                Assert.True(read.Wait(10000));
                Assert.True(vibrations.IsCoachVibrationsEnabled && user.IsCoachVibrationsEnabled);
                Assert.Equal(25, vibrations.SecondsBeforeVibrate);
                Assert.Equal(25, user.CoachVibrationsDelay);
                // With vibrations enabled, the sensor's buzzer is left in coaching mode.
                Assert.Equal((int)BuzzerMode.COACHING, program.Rig.Sensor.BuzzerMode);
                // The coach manager takes the session on as coaching and listens for its end too.
                var coach = program.Get<ICoachManager>();
                coach.RegisterToSensor(duration => { });
                Program.Until(() => coach.IsCoachingSessionActive);

                // Turning vibrations off ends the coaching session: changes must hold exactly one
                // false, and the sensor must have left its session.
                vibrations.IsCoachVibrationsEnabled = false;
                vibrations.SendCurrentValuesToSensor();
                Program.Until(() => !coach.IsCoachingSessionActive);
                lock (changes) Assert.Single(changes, on => !on);
                Assert.False(program.Rig.Sensor.InSession);
            }
        }

        [Fact]
        public void PostureAlertSettingsAreSentToTheSensorAndReadBack()
        {
            using (var program = new Program(openStore: false))
            {
                program.Connect();
                var alerts = program.Get<IPostureAlertManager>();
                alerts.IsPostureAlertEnabled = true;
                alerts.SecondsBeforeVibrate = 45;
                alerts.StartTime = new TimeSpan(8, 30, 0);
                alerts.EndTime = new TimeSpan(18, 0, 0);
                alerts.SendCurrentValuesToSensor();
                alerts.IsPostureAlertEnabled = false;
                alerts.SecondsBeforeVibrate = 0;
                // The local values are cleared so that the read below has to restore them from the
                // sensor.
                alerts.StartTime = alerts.EndTime = TimeSpan.Zero;

                alerts.GetValuesFromSensor();
                Program.Until(() => alerts.EndTime != TimeSpan.Zero);
                // The wait covers only EndTime, so a short pause comes before the other fields are
                // checked.
                Thread.Sleep(100);
                Assert.True(alerts.IsPostureAlertEnabled);
                Assert.Equal(45, alerts.SecondsBeforeVibrate);
                Assert.Equal(new TimeSpan(8, 30, 0), alerts.StartTime);

                alerts.IsPostureAlertEnabled = false;
                alerts.SecondsBeforeVibrate = 90;
                alerts.SendCurrentValuesToSensor();
                alerts.GetValuesFromSensor();
                // After sending alerts disabled with a 90-second delay, the read-back shows
                // disabled but still 45 seconds, so the delay held by the sensor stays as it was.
                Program.Until(() => !alerts.IsPostureAlertEnabled && alerts.SecondsBeforeVibrate == 45);
            }
        }
    }
}
