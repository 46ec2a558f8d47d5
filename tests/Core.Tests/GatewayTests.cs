/*
 * Exercises the client data source through program.Sensor, using HeldHandler, whose answers can be
 * kept blocked. Alongside it runs the callbacks monitor, which counts requests still awaiting an
 * answer. The tests check that a range request returns steps ingested into the store, and that
 * terminate waits for a held answer before calling back. They also check that the monitor flips
 * between outstanding and all returned, and that requests made on a program built with openStore
 * false leave nothing outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Data;
using Xunit;
using static TalleRix.Globals.LBConstants;

namespace Core.Tests
{
    public class GatewayTests
    {
        [Fact]
        public void InitAnswersDataRequestsAndTerminateWaitsForOutstandingCallbacks()
        {
            using (var program = new Program())
            {
                // The program has already initialised the data source, so a second init reports
                // AlreadyInit.
                Assert.Equal(StatusCodes.AlreadyInit, program.Sensor.InitAsync(false).Result);
                var yesterday = DateTime.Today.AddDays(-1);
                // 700 steps at 10:05 yesterday, expected back in yesterday's aggregate.
                program.Ingest(Program.Act(yesterday.AddHours(10).AddMinutes(5), "C_STEPS", 700));

                var handler = new HeldHandler(program.Monitor);
                program.Sensor.RequestRangeData(DateTime.Now.AddDays(-3), DateTime.Now, handler);
                Program.Until(() => handler.Arrived);

                var terminated = false;
                // Terminate is called while the handler still holds its answer; 200 ms later its
                // callback must not have run.
                program.Sensor.ClientDataSourceTerminate(() => terminated = true);
                Thread.Sleep(200);
                Assert.False(terminated);

                handler.Release.Set();
                Program.Until(() => terminated);
                var day = ((LinkedList<LBAggregateData>)handler.Answers.Single()).Single(d => d.Date.Date == yesterday);
                Assert.Equal(700, day.TotalSteps);
            }
        }

        [Fact]
        public void MonitorCountsOutstandingRequestsAndReportsAllReturned()
        {
            using (var program = new Program())
            {
                var changes = new List<bool>();
                program.Monitor.AllCallbacksReturnedChanged += (sender, allReturned) => changes.Add(allReturned);
                var held = new HeldHandler(program.Monitor);
                program.Sensor.RequestDailyHourlyData(held, DateTime.Today);
                Program.Until(() => held.Arrived);
                Assert.False(program.Monitor.HaveAllCallbacksReturned);

                held.Release.Set();
                Program.Until(() => program.Monitor.HaveAllCallbacksReturned);
                var free = new HeldHandler(program.Monitor, held: false);
                // The data source's lock is held so that neither answer comes back before both are out.
                lock (typeof(LBClientDataSource).GetField("accessLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                {
                    program.Sensor.RequestRangeData(DateTime.Now.AddDays(-1), DateTime.Now, free);
                    program.Sensor.RequestQuantitativePostureForToday(free);
                }
                Program.Until(() => free.Answers.Count == 2 && program.Monitor.HaveAllCallbacksReturned);
                // The first request flips the monitor to outstanding and back; the two sent
                // together behind the lock flip it once more each way, giving four changes rather
                // than six.
                Assert.Equal(new[] { false, true, false, true }, changes);
            }
        }

        [Fact]
        public void RequestsThatGetNoTicketAreNotLeftOutstanding()
        {
            using (var program = new Program(openStore: false))
            {
                var handler = new HeldHandler(program.Monitor, held: false);
                program.Sensor.RequestRangeData(DateTime.Now.AddDays(-1), DateTime.Now, handler);
                program.Sensor.RequestDailyHourlyData(handler, DateTime.Today);
                program.Sensor.RequestQuantitativePostureForToday(handler);
                program.Sensor.RequestQualitativePostureForToday(handler);
                program.Sensor.RequestQualitativeStepsForToday(handler);

                // No answer is awaited here: the monitor already reports all returned once the
                // request calls come back.
                Assert.True(program.Monitor.HaveAllCallbacksReturned);
            }
        }
    }
}
