/*
 * Checks that the sensor manager moves what a connected PostureSensor knows into the program:
 * logged records into the aggregate store, a firmware update, and live values behind the hourly
 * judgements. Every test builds a SensorRig, registers its callbacks and then connects. Callbacks
 * run on other threads, so they push into BlockingCollections, and SensorRig.Next takes one item
 * at a time in arrival order, failing after 10 seconds. Disposing the rig stops the manager and
 * closes the databases before the next test begins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldera.Stubs;
using TalleRix.Core;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.DataSource;
using TalleRix.DataModel.Manager;
using TalleRix.DataModel.Utils;
using TalleRix.Globals;
using Xunit;
using Judgement = TalleRix.Core.LBHourlyJudgements.HourlyJudgementConstant;
using Progress = TalleRix.Core.LBSensor.DataSyncProgress;
using Result = TalleRix.Core.LBSensor.LBConnectionResult;
using Status = TalleRix.Globals.LBConstants.StatusCodes;

namespace TalleRix.Tests
{
    public class SensorDataTests
    {
        /// <summary>
        /// Records logged on the sensor before it connects must be read page by page, stored in the
        /// aggregate database and totalled per hour.
        /// </summary>
        [Fact]
        public void SensorRecordsReachTheStoreWithSyncProgress()
        {
            using (var rig = new SensorRig())
            {
                // Yesterday 10:05 to 10:15 local: three slots of three records on three pages of
                // four, so the later two slots each straddle two pages.
                DateTime day = DateTime.Today.AddDays(-1);
                // Subtracting the UTC offset turns local clock times into the epoch seconds the
                // sensor logs. For example, at UTC+1 the offset is 3600, so local 10:05 is logged
                // one hour earlier in UTC.
                int offset = Convert.ToInt32(LBDataSourceUtils.UtcOffsetSeconds());
                for (int slot = 1; slot <= 3; slot++)
                {
                    long t = (long)(day.AddHours(10).AddMinutes(5 * slot) - new DateTime(1970, 1, 1)).TotalSeconds - offset;
                    // Steps per slot are 100, 200 and 300, so the hour should total 600 steps, and
                    // three distances of 70 should total 210.
                    rig.Sensor.Log(PostureSensor.Record(t, 300, "C_STEPS", 100 * slot), PostureSensor.Record(t, 300, "SG", 60),
                        PostureSensor.Record(t, 300, "C_DIST", 70));
                }
                // Each item pairs the sync stage with the number of pages the callback reports.
                // The assertions expect 2, then 1, then 0 at completion.
                var progress = new BlockingCollection<Tuple<Progress, int>>();
                var arrived = new ManualResetEventSlim();
                // The arrival callback writes this on another thread. It is only read after
                // arrived.Wait succeeds, and that wait orders the write before the read.
                LinkedList<LBAggregateData> hours = null;
                var properties = new ConcurrentDictionary<string, object>();
                // Connect waits on rig.Results for OkConnected, so this handler must still add
                // every result. The per-sensor callbacks are registered here, as soon as
                // rig.Current exists.
                rig.Manager.RegisterSensorAutoConnectHandler(result =>
                {
                    if (result == Result.OkConnected)
                    {
                        rig.Current.RegisterForDataSyncProgressUpdate((p, pages) =>
                        {
                            // Older summaries keep the aggregate worker busy, as a cloud recovery
                            // does, while the last page comes in.
                            if (pages == 1)
                            {
                                // Adds 5000 rows at five-minute steps after midnight of
                                // Store.Slot's day, which spans about 17 days. The later
                                // hours.Single() only holds while none of these rows land in the
                                // fetched day.
                                LBAggregateDatabaseManager.Instance.InsertAggregateData(new LinkedList<LBAggregateData>(Enumerable.Range(1, 5000).Select(i =>
                                    new LBAggregateData { [LBAggregateDatabase.AggColumnTimestamp] = Store.Slot(0, 0) + 300 * i })));
                            }
                            // This item is queued only after the bulk insert returns, so the
                            // page-1 report follows the extra work.
                            progress.Add(Tuple.Create(p, pages));
                        });
                        // The totals are read the moment the program hears the records arrived.
                        rig.Current.RegisterForRecArrivalNotification(() =>
                        {
                            // Reads one day's hourly rows, from its first block to its last, with
                            // the posture and steps columns.
                            hours = LBAggregateDatabaseManager.Instance.FetchHourlyAggregatedRows(LBDataSourceUtils.GetFirstBlockTimeOfDay(day.Year, day.Month, day.Day),
                                LBDataSourceUtils.GetLastBlockTimeOfDay(day.Year, day.Month, day.Day), LBDataSource.postureColumns.Concat(LBDataSource.stepsColumns).ToArray());
                            arrived.Set();
                        });
                        rig.Current.SubscribeForSensorPropertyUpdateNotifications((name, value) => properties[(string)name] = value);
                    }
                    rig.Results.Add(result);
                });
                rig.Connect();

                Assert.Equal(Tuple.Create(Progress.AcquiringData, 2), SensorRig.Next(progress));
                Assert.Equal(Tuple.Create(Progress.AcquiringData, 1), SensorRig.Next(progress));
                Assert.Equal(Tuple.Create(Progress.DataSyncCompleted, 0), SensorRig.Next(progress));
                Assert.True(arrived.Wait(10000));
                // A finished sync leaves the sensor with no records and its flash reported empty.
                Assert.Empty(rig.Sensor.Records);
                Assert.True(rig.Current.SensorProperties.FlashEmpty);
                Assert.True(properties.ContainsKey(LBSensorProperties.PropertyName.LastSynced));

                // All three slots fall in the 10:00 hour, so exactly one row is expected, with 3
                // slots.
                LBAggregateData hour = hours.Single();
                Assert.Equal(600, hour.TotalSteps);
                Assert.Equal(210, hour.TotalDistance);
                Assert.Equal(3, hour.NSlots);
            }
        }

        [Fact]
        public void FirmwareIsCheckedAndUpdatedWithProgress()
        {
            using (var rig = new SensorRig())
            {
                // With revision 0 the first download answers SensorIsRebooting. After the update
                // the revision reads 1 and the same call answers success.
                rig.Sensor.Metadatas[0].revision = 0;
                rig.Connect();
                var codes = new BlockingCollection<Status>();
                rig.Current.DownloadFirmware(code => codes.Add(code));
                Assert.Equal(Status.SensorIsRebooting, SensorRig.Next(codes));

                var progress = new BlockingCollection<double>();
                rig.Current.UpdateFirmware(code => codes.Add(code), percent => progress.Add(percent));
                Assert.Equal(Status.kLBStatusSuccess, SensorRig.Next(codes));
                // Last() only sees values already queued, so this relies on every progress report
                // arriving before the success code.
                Assert.Equal(100.0, progress.Last());
                Assert.Equal(1u, rig.Sensor.Metadatas[0].revision);
                // The restarted sensor is connected again.
                Assert.Equal(Result.OkConnected, SensorRig.Next(rig.Results));
                rig.Current.DownloadFirmware(code => codes.Add(code));
                Assert.Equal(Status.kLBStatusSuccess, SensorRig.Next(codes));
            }
        }

        /// <summary>
        /// The judgement for the current hour uses the sensor's live counters, and it reads them
        /// again once the stored hourly count belongs to an earlier hour.
        /// </summary>
        [Fact]
        public void HourlyJudgementsUseLiveValuesFetchedFromTheSensor()
        {
            using (var rig = new SensorRig())
            {
                // 1500 good seconds out of 1800 are judged excellent posture.
                rig.Sensor.GoodSecondsThisHour = 1500;
                rig.Sensor.SecondsThisHour = 1800;
                rig.Sensor.Steps = 5000;
                // 5000 minus 4950 leaves 50 steps in this hour, which is judged bad.
                rig.Sensor.StepsUntilLastFullHour = 4950;
                rig.Connect();
                LBSensorProperties properties = rig.Current.SensorProperties;
                SensorRig.Until(() => properties.StepsUntilLastFullHour == 4950);
                LBHourlyJudgements judgements = rig.Manager.DataJudgementMgr;
                Assert.Equal(Judgement.POSTURE_EXCELLENT, judgements.GetPostureJudgementForCurrentHour());
                Assert.Equal(Judgement.ACTIVENESS_BAD, judgements.GetActivityJudgementForCurrentHour(5000, 0, 0, 500, 1500));

                // Once the stored count is from an earlier hour, the judgement reads the sensor
                // again; the new hour began at 0 steps, so 5000 live steps are excellent.
                while (LBKitUtil.GetNowInSeconds() % 3600 < 60) Thread.Sleep(1000);
                rig.Sensor.StepsUntilLastFullHour = 0;
                // Moving the newest steps time back one hour makes the stored count look stale.
                properties.NewestStepsTLocal -= 3600;
                // This call only triggers the fresh read from the sensor. Its result is ignored
                // until the property shows the new value.
                judgements.GetActivityJudgementForCurrentHour(5000, 0, 0, 500, 1500);
                SensorRig.Until(() => properties.StepsUntilLastFullHour == 0);
                Assert.Equal(Judgement.ACTIVENESS_EXCELLENT, judgements.GetActivityJudgementForCurrentHour(5000, 0, 0, 500, 1500));

                // A not-worn activity gives no posture judgement.
                rig.Sensor.ChangePosture("not_worn", 0);
                SensorRig.Until(() => properties.CurrentSensorActivity == "not_worn");
                Assert.Equal(Judgement.NO_DATA, judgements.GetPostureJudgementForCurrentHour());
            }
        }
    }
}
