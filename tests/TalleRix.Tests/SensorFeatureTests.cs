/*
 * Checks sensor features over a connected rig: buzzer sessions, settings written and read back,
 * calibration, and live values, battery and erase. Each test registers callbacks that push into
 * BlockingCollections, then uses SensorRig.Next, which waits up to 10 seconds per item in arrival
 * order. When several requests feed one queue, the assertions expect the answers in request order.
 */
using System;
using System.Collections.Concurrent;
using TalleRix.Core;
using Xunit;
using Mode = TalleRix.Core.LBSensor.BuzzerMode;
using Posture = TalleRix.Core.LBSensor.PostureState;
using Calibration = TalleRix.Core.LBSensor.CalibrationStatus;

namespace TalleRix.Tests
{
    public class SensorFeatureTests
    {
        [Fact]
        public void BuzzerSessionsReportTheirStartEndAndPostureChanges()
        {
            using (var rig = new SensorRig())
            {
                rig.Connect();
                LBSensor sensor = rig.Current;
                var started = new BlockingCollection<int>();
                var subscribed = new BlockingCollection<int>();
                var ended = new BlockingCollection<Tuple<int, int>>();
                var postures = new BlockingCollection<Posture>();
                var sessions = new BlockingCollection<Tuple<bool, int, int>>();
                // The start subscription reports the session length, and the session update
                // reports seconds and good-posture time when a session ends.
                sensor.RegisterForBuzzerSessionStartUpdate(seconds => subscribed.Add(seconds));
                sensor.SubscribeForPostureChangeNotifications(posture => postures.Add(posture));
                sensor.RegisterForBuzzerSessionUpdate((seconds, good) => ended.Add(Tuple.Create(seconds, good)));

                sensor.SetBuzzerSessionLengthOnSensor(600);
                // A length of 0 is reported as 600, the length set on the sensor just before.
                sensor.StartBuzzerSession(0, seconds => started.Add(seconds));
                Assert.Equal(600, SensorRig.Next(started));
                Assert.Equal(600, SensorRig.Next(subscribed));
                sensor.GetCurrentBuzzerSession((active, duration, remaining, good) => sessions.Add(Tuple.Create(active, duration, remaining)));
                // Right after the start, the session is active with both duration and remaining at
                // 600.
                Assert.Equal(Tuple.Create(true, 600, 600), SensorRig.Next(sessions));

                // The second argument becomes CalibratedAngle in the calibration test. Here,
                // sit_bad maps to Slouch and sit_good to GoodPosture.
                rig.Sensor.ChangePosture("sit_bad", 60);
                Assert.Equal(Posture.Slouch, SensorRig.Next(postures));
                rig.Sensor.ChangePosture("sit_good", 90);
                Assert.Equal(Posture.GoodPosture, SensorRig.Next(postures));
                Assert.Equal("sit_good", sensor.SensorProperties.CurrentSensorActivity);

                sensor.EndBuzzerSession();
                // Ending the session reports 0 seconds and clears the sensor's session flag.
                Assert.Equal(0, SensorRig.Next(ended).Item1);
                Assert.False(rig.Sensor.InSession);

                // The start callback may be null; the subscription still reports 32000.
                sensor.StartBuzzerSession(32000, null);
                Assert.Equal(32000, SensorRig.Next(subscribed));
                // A killed session reads as inactive with zero duration and remaining, and, unlike
                // ending it, sends no session update.
                sensor.KillBuzzerSession();
                sensor.GetCurrentBuzzerSession((active, duration, remaining, good) => sessions.Add(Tuple.Create(active, duration, remaining)));
                Assert.Equal(Tuple.Create(false, 0, 0), SensorRig.Next(sessions));
                Assert.Equal(0, ended.Count);
            }
        }

        [Fact]
        public void SettingsAreWrittenToTheSensorAndReadBack()
        {
            using (var rig = new SensorRig())
            {
                rig.Connect();
                LBSensor sensor = rig.Current;
                var values = new BlockingCollection<object>();
                // Only BuzzerMode updates are kept, so other property notifications do not disturb
                // the queue's order.
                sensor.SubscribeForSensorPropertyUpdateNotifications((name, value) => { if ((string)name == LBSensorProperties.PropertyName.BuzzerMode) values.Add(value); });
                // The mode written as BuzzerModeCoach is read back as COACHING.
                sensor.SetBuzzerModeOnSensor(Mode.BuzzerModeCoach);
                sensor.GetBuzzerModeFromSensor();
                Assert.Equal(Mode.COACHING, SensorRig.Next(values));

                sensor.SetPostureAlertOnSensor(false);
                sensor.SetPostureAlertLengthOnSensor(45);
                sensor.SetPostureAlertStartAndEndTimeOnSensor(new TimeSpan(8, 30, 0), new TimeSpan(18, 0, 0));
                sensor.SetCoachVibrationsLengthOnSensor(20);
                // All five answers share one queue, so the assertions below depend on answers
                // arriving in request order.
                sensor.GetPostureAlertFromSensor(enabled => values.Add(enabled));
                sensor.GetPostureAlertLengthFromSensor(seconds => values.Add(seconds));
                sensor.GetPostureAlertStartTimeFromSensor(time => values.Add(time));
                sensor.GetPostureAlertEndTimeFromSensor(time => values.Add(time));
                sensor.GetCoachVibrationsLengthFromSensor(seconds => values.Add(seconds));
                Assert.Equal(false, SensorRig.Next(values));
                Assert.Equal(45, SensorRig.Next(values));
                Assert.Equal(new TimeSpan(8, 30, 0), SensorRig.Next(values));
                Assert.Equal(new TimeSpan(18, 0, 0), SensorRig.Next(values));
                Assert.Equal(20, SensorRig.Next(values));

                var metadata = new LBOwnerMetadata();
                metadata.SetAge(41);
                metadata.SetGender("female");
                metadata.SetHeight(1.7);
                metadata.SetWeight(62.5);
                sensor.SendOwnerMetadataToSensor(metadata);
                sensor.BuzzSensor();
                // Waiting for this answer makes sure the metadata write and the buzz have reached
                // the sensor before they are checked.
                sensor.GetCoachVibrationsLengthFromSensor(seconds => values.Add(seconds));
                SensorRig.Next(values);
                // Age, gender, height and weight appear in that order, followed by a 0 the test
                // never sets.
                Assert.Equal("41 female 1.7 62.5 0", rig.Sensor.OwnerMetadata);
                Assert.NotNull(rig.Sensor.LastMotor);
            }
        }

        [Fact]
        public void CalibrationNeedsTheSensorWorn()
        {
            using (var rig = new SensorRig())
            {
                rig.Connect();
                var statuses = new BlockingCollection<Calibration>();
                rig.Sensor.ChangePosture("not_worn", 0);
                // Registering for calibration status appears to start calibration: it fails while
                // the sensor is not worn, and when worn it stores the reported angle.
                rig.Current.RegisterForCalibrationStatusUpdate(status => statuses.Add(status));
                Assert.Equal(Calibration.Failed, SensorRig.Next(statuses));

                rig.Sensor.ChangePosture("sit_good", 84);
                rig.Current.RegisterForCalibrationStatusUpdate(status => statuses.Add(status));
                Assert.Equal(Calibration.Calibrated, SensorRig.Next(statuses));
                Assert.Equal(84, rig.Sensor.CalibratedAngle);
            }
        }

        /// <summary>
        /// Values set on the sensor before connecting come back as property updates after the
        /// connection.
        /// </summary>
        [Fact]
        public void BatteryLiveValuesAndEraseComeFromTheSensor()
        {
            using (var rig = new SensorRig())
            {
                rig.Sensor.Steps = 4321;
                rig.Sensor.Distance = 2900;
                rig.Sensor.Calories = 180;
                rig.Sensor.GoodPostureHours = 3;
                var properties = new ConcurrentDictionary<string, object>();
                rig.Manager.RegisterSensorAutoConnectHandler(result =>
                {
                    if (result == LBSensor.LBConnectionResult.OkConnected)
                        rig.Current.SubscribeForSensorPropertyUpdateNotifications((name, value) => properties[(string)name] = value);
                    rig.Results.Add(result);
                });
                rig.Connect();
                // Only the good-posture hours key is awaited, so the reads below assume the other
                // totals arrived before it.
                SensorRig.Until(() => properties.ContainsKey(LBSensorProperties.PropertyName.TotalGoodPostureHours));
                Assert.Equal(4321, properties[LBSensorProperties.PropertyName.TotalSteps]);
                Assert.Equal(2900, properties[LBSensorProperties.PropertyName.TotalDistance]);
                Assert.Equal(180, properties[LBSensorProperties.PropertyName.TotalCalories]);
                Assert.Equal(LBSensorProperties.State.Connected, properties[LBSensorProperties.PropertyName.SensorState]);

                rig.Sensor.BatteryCharge = 0.42;
                rig.Sensor.Charging = false;
                var battery = new BlockingCollection<Tuple<double, bool>>();
                // Temperature is ignored. The same call also updates the BatteryCharge property
                // checked below.
                rig.Current.GetBatteryState((charge, temperature, charging) => battery.Add(Tuple.Create(charge, charging)));
                Assert.Equal(Tuple.Create(0.42, false), SensorRig.Next(battery));
                Assert.Equal(0.42, properties[LBSensorProperties.PropertyName.BatteryCharge]);

                rig.Current.EraseDataFromSensor();
                // Erasing shows on the sensor as a cleared owner, polled until it appears.
                SensorRig.Until(() => rig.Sensor.Owner == null);
            }
        }
    }
}
