/*
 * Drives OrbsManager, built by Program over the real sensor manager, through today's orbs,
 * day-by-day history, the hourly feed, goals and handler setup. Most tests first write raw acts
 * into the store with Program.Ingest. They then call a manager method and poll with Program.Until
 * for the events or callbacks it raises, because these answers arrive on other threads. Tests that
 * call Init wait in HistoryLoaded for its month requests to finish before the Program is disposed.
 * Several tests also wait for the callbacks monitor to report that every store callback has
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Models;
using Peldera.Stubs;
using TalleRix.Core;
using Xunit;

namespace Core.Tests
{
    public class OrbsTests
    {
        [Fact]
        public void TodaysOrbsGetTheTotalsUpToTheLastFullHourFromTheRecords()
        {
            if (DateTime.Now.Hour == 0) return; // no full hour yet today
            using (var program = new Program())
            {
                // Every act sits in the first hour of today, so they count once the clock is past
                // one o'clock. The 1200 + 300 steps give 1500, and 1800 of C_BGSEC is expected to
                // read as one good-posture hour.
                var slot = DateTime.Today.AddMinutes(5);
                program.Ingest(Program.Act(slot, "C_BGSEC", 1800), Program.Act(slot, "C_STEPS", 1200), Program.Act(slot, "C_DIST", 900), Program.Act(slot, "C_CALS", 60),
                    Program.Act(slot.AddMinutes(5), "C_STEPS", 300));
                var orbs = program.Get<IOrbsManager>();
                var values = new Dictionary<SensorProperty, int>();
                // The event is raised off the test thread, so the dictionary is locked on both
                // sides. Four distinct keys show that every total has arrived.
                orbs.SensorPropertyValueChanged += (sender, info) => { lock (values) values[info.SensorProperty] = info.Value; };

                orbs.StartTodayOrbs();

                Program.Until(() => { lock (values) return values.Count == 4; });
                Assert.Equal(1, values[SensorProperty.GoodPostureHours]);
                Assert.Equal(1500, values[SensorProperty.StepsCount]);
                Assert.Equal(900, values[SensorProperty.Distance]);
                Assert.Equal(60, values[SensorProperty.Calories]);
                // The posture level is read only after every store callback has returned, so it
                // reflects the finished reads.
                Program.Until(() => program.Monitor.HaveAllCallbacksReturned);
                Assert.Equal(PostureLevelType.NoData, orbs.TodayOrbs.PostureOrb.PostureLevelType);

                orbs.StopTodayOrbs();
                Assert.Equal(PostureLevelType.Initializing, orbs.TodayOrbs.PostureOrb.PostureLevelType);
                Assert.Equal(ActivityLevelType.Initializing, orbs.TodayOrbs.ActivityOrb.ActivityLevelType);
            }
        }

        [Fact]
        public void TodaysOrbsFollowTheSensorsLivePropertiesAndRecordArrivals()
        {
            // No store is opened here, so the values asserted come from the connected sensor's
            // properties.
            using (var program = new Program(openStore: false))
            {
                var orbs = program.Get<IOrbsManager>();
                var values = new List<SensorPropertyInfo>();
                var battery = -1;
                DateTime? synced = null;
                orbs.SensorPropertyValueChanged += (sender, info) => { lock (values) values.Add(info); };
                orbs.BatteryValueChanged += (sender, percent) => battery = percent;
                orbs.LastSyncedTimeChanged += (sender, date) => synced = date;
                program.Rig.Sensor.Steps = 4321;
                // The -1 set here shows up as the 0 asserted on the second event.
                program.Rig.Sensor.GoodPostureHours = -1;
                program.Rig.Sensor.StepsUntilLastFullHour = 4000;
                // RegisterSensor runs inside the connect handler, and only on OkConnected, before
                // the rig records the result.
                program.Connect(result => { if (result == LBSensor.LBConnectionResult.OkConnected) orbs.RegisterSensor(); });

                Program.Until(() => { lock (values) return values.Count == 2; });
                Assert.Equal(SensorProperty.StepsCount, values[0].SensorProperty);
                Assert.Equal(4321, values[0].Value);
                Assert.Equal(0, values[1].Value);
                // A charge of 0.874 is expected as the percentage 87. The request's own callback
                // is left empty, and the orbs see the reading through BatteryValueChanged.
                program.Rig.Sensor.BatteryCharge = 0.874;
                program.Sensor.GetBatteryState((charge, temperature, charging) => { });
                Program.Until(() => battery != -1);
                Assert.Equal(87, battery);
                Assert.Equal(87, orbs.BatteryValue);
                Assert.Equal(4000, orbs.TodayOrbs.StepsUntilLastFullHour);
                // Only the date of the last sync is checked, since its time depends on when the
                // connection ran.
                Assert.Equal(DateTime.Today, synced.Value.Date);

                orbs.StopTodayOrbs();
                // After the stop, the sensor reports not worn and logs a step record from two days
                // ago (2 * 86400 seconds back). Both orbs must then settle on NoData.
                program.Rig.Sensor.ChangePosture("not_worn", 0);
                program.Rig.Sensor.Log(PostureSensor.Record(TalleRix.Globals.LBKitUtil.GetNowInSeconds() - 2 * 86400, 300, "C_STEPS", 10));
                Program.Until(() => orbs.TodayOrbs.PostureOrb.PostureLevelType == PostureLevelType.NoData
                    && orbs.TodayOrbs.ActivityOrb.ActivityLevelType == ActivityLevelType.NoData && program.Monitor.HaveAllCallbacksReturned);
            }
        }

        [Fact]
        public void HistoryPagesByDayWithLevelsAgainstEachDaysGoals()
        {
            using (var program = new Program())
            {
                var yesterday = DateTime.Today.AddDays(-1);
                var threeDaysAgo = DateTime.Today.AddDays(-3);
                var acts = new List<Newtonsoft.Json.Linq.JObject>();
                // Yesterday gets four hours of 3000 C_BGSEC from 9:05 and 12000 steps at 14:05.
                // Three days ago gets one such hour and 6000 steps. Two days ago gets no acts,
                // only a goal of 8 hours (8 * 3600 seconds) and 20000 steps.
                for (var hour = 9; hour < 13; hour++)
                    acts.Add(Program.Act(yesterday.AddHours(hour).AddMinutes(5), "C_BGSEC", 3000));
                acts.Add(Program.Act(yesterday.AddHours(14).AddMinutes(5), "C_STEPS", 12000));
                acts.Add(Program.Act(threeDaysAgo.AddHours(9).AddMinutes(5), "C_BGSEC", 3000));
                acts.Add(Program.Act(threeDaysAgo.AddHours(10).AddMinutes(5), "C_STEPS", 6000));
                program.Ingest(acts.ToArray());
                var twoDaysAgo = DateTime.Today.AddDays(-2);
                TalleRix.Core.LBSensorManager.GetInstance().ClientDataSource.UpdateDailyGoal(twoDaysAgo.Year, twoDaysAgo.Month, twoDaysAgo.Day, 8 * 3600, 20000);
                // The goal is written asynchronously; this wait makes sure it is stored before
                // Init reads the goals.
                Program.Until(() => program.Sensor.RequestGoals().Any());

                // As on a reconnect: the goals read by the first Init rate the days loaded again.
                var orbs = program.Get<IOrbsManager>();
                orbs.Init();
                program.HistoryLoaded();
                orbs.RefreshAllData();
                program.HistoryLoaded();
                // From today there are earlier days to page back to, and nothing after today.
                Assert.True(orbs.IsPreviousOrbAvailable);
                Assert.False(orbs.IsNextOrbAvailable);

                // Yesterday is rated against the goal dated two days ago: 4 of 8 hours gives the
                // 50 percent and the Good level asserted below.
                var day = orbs.GetPreviousOrbsGroup();
                Assert.Equal(yesterday, day.Date);
                Assert.True(day.PostureOrb.Date == yesterday && !day.PostureOrb.IsTodayOrb);
                Assert.Equal(4, day.PostureOrb.GoodPostureHours);
                Assert.Equal(8, day.PostureOrb.GoalPostureHours);
                Assert.Equal(PostureLevelType.Good, day.PostureOrb.PostureLevelType);
                Assert.Equal(12000, day.ActivityOrb.StepsCount);
                Assert.Equal(ActivityLevelType.Active, day.ActivityOrb.ActivityLevelType);
                Assert.Equal(50, day.PostureOrb.GoalPercentage);
                Assert.True(orbs.IsNextOrbAvailable);

                // Two days ago has no acts and is skipped. Three days ago is earlier than the
                // stored goal and is rated against a goal of 4 hours, against which its one hour
                // is Slouchy.
                day = orbs.GetPreviousOrbsGroup();
                Assert.Equal(threeDaysAgo, day.Date);
                Assert.Equal(4, day.PostureOrb.GoalPostureHours);
                Assert.Equal(PostureLevelType.Slouchy, day.PostureOrb.PostureLevelType);
                Assert.Equal(ActivityLevelType.Active, day.ActivityOrb.ActivityLevelType);
                Assert.False(orbs.IsPreviousOrbAvailable);
                // Paging past the oldest day returns null and keeps the position, so the next step
                // forward lands on yesterday.
                Assert.Null(orbs.GetPreviousOrbsGroup());

                Assert.Equal(yesterday, orbs.GetNextOrbsGroup().Date);
                // GetTodayOrbsGroup returns the same TodayOrbs instance and moves the position
                // back to today.
                Assert.Same(orbs.TodayOrbs, orbs.GetTodayOrbsGroup());
                Assert.False(orbs.IsNextOrbAvailable);
                Assert.True(orbs.IsPreviousOrbAvailable);
            }
        }

        [Fact]
        public void HourlyFeedRatesEachHourOfTheCurrentDay()
        {
            using (var program = new Program())
            {
                var today = DateTime.Today;
                // Hour 9 has 2400 C_BGSEC and 800 steps, hour 10 has 600 and 100, and hour 11 has
                // 1800 and 1600. The steps at 11:10 still fall in hour 11.
                program.Ingest(Program.Act(today.AddHours(9).AddMinutes(5), "C_BGSEC", 2400), Program.Act(today.AddHours(9).AddMinutes(5), "C_STEPS", 800),
                    Program.Act(today.AddHours(10).AddMinutes(5), "C_BGSEC", 600), Program.Act(today.AddHours(10).AddMinutes(5), "C_STEPS", 100),
                    Program.Act(today.AddHours(11).AddMinutes(5), "C_BGSEC", 1800), Program.Act(today.AddHours(11).AddMinutes(10), "C_STEPS", 1600));
                var orbs = program.Get<IOrbsManager>();

                // The feed is keyed by hour of day. As a SortedDictionary its keys come out in
                // ascending order, which the comparison with 9, 10, 11 relies on.
                SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>> feed = null;
                orbs.RequestDailyHourlyDataForCurrentOrbs(hours => feed = hours);

                Program.Until(() => feed != null);
                Assert.Equal(new[] { 9, 10, 11 }, feed.Keys);
                Assert.Equal(Tuple.Create(PostureLevelType.Remarkable, ActivityLevelType.Active), feed[9]);
                Assert.Equal(Tuple.Create(PostureLevelType.Slouchy, ActivityLevelType.AtRest), feed[10]);
                Assert.Equal(Tuple.Create(PostureLevelType.Good, ActivityLevelType.SuperActive), feed[11]);
                Program.Until(() => program.Monitor.HaveAllCallbacksReturned);
            }
        }

        [Fact]
        public void GoalsAreReadFromTheStoreAndCustomGoalsWrittenBack()
        {
            using (var program = new Program())
            {
                // Goals go to the sensor manager in seconds, 5 * 3600 = 18000, and the orbs see
                // them in hours, so Init raises GoalsChanged with (5, 9000) before it returns.
                program.Sensor.SetCustomGoals(5 * 3600, 9000);
                Program.Until(() => program.Sensor.RequestGoals().Any());
                var orbs = program.Get<IOrbsManager>();
                Tuple<int, int> changed = null;
                orbs.GoalsChanged += (sender, goals) => changed = goals;

                orbs.Init();
                Assert.Equal(Tuple.Create(5, 9000), changed);
                Assert.Equal(5, orbs.TodayOrbs.PostureOrb.GoalPostureHours);
                Assert.Equal(9000, orbs.TodayOrbs.ActivityOrb.GoalSteps);
                program.HistoryLoaded();

                var set = false;
                // The callback runs before SetCustomGoals returns. The store write of 6 * 3600 =
                // 21600 seconds lands later, which is why the test waits for a 12000-step goal;
                // the newest goal must be dated today.
                orbs.SetCustomGoals(6, 12000, () => set = true);
                Assert.True(set);
                Assert.Equal(6, orbs.TodayOrbs.PostureOrb.GoalPostureHours);
                Assert.Equal(12000, orbs.TodayOrbs.ActivityOrb.GoalSteps);
                Program.Until(() => program.Sensor.RequestGoals().Any(g => g.StepsGoal == 12000));
                var goal = program.Sensor.RequestGoals().OrderByDescending(g => g.Date).First();
                Assert.Equal(6 * 3600, goal.GoodPostureSecondsGoal);
                Assert.Equal(DateTime.Today, goal.Date.Date);
            }
        }

        [Fact]
        public void InitAttachesTheSyncAndRecoveryHandlersOnce()
        {
            using (var program = new Program())
            {
                var orbs = program.Get<IOrbsManager>();
                // The second Init must not attach the sync and recovery handlers again.
                orbs.Init();
                orbs.Init();
                program.HistoryLoaded();

                var sensor = program.Sensor;
                foreach (var name in new[] { "DataSyncProgressUpdated", "DataRecoveryCompleted" })
                {
                    // Reads the private backing field of each event on the concrete sensor object;
                    // its invocation list counts the attached handlers.
                    var handlers = (Delegate)sensor.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sensor);
                    Assert.Single(handlers.GetInvocationList());
                }
            }
        }
    }
}
