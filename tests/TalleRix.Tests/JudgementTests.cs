/*
 * Walks LBHourlyJudgements through posture and activity judgements for the current hour. A Store
 * supplies the manager, and the test sets the current sensor's properties directly between calls.
 * Posture is judged from the good-posture seconds against the seconds in the hour, and activity
 * from the step figures passed in and the sensor's state.
 */
using TalleRix.Core;
using Xunit;
using Judgement = TalleRix.Core.LBHourlyJudgements.HourlyJudgementConstant;

namespace TalleRix.Tests
{
    public class JudgementTests
    {
        [Fact]
        public void HourlyPostureAndActivityAreJudgedFromTheSensorProperties()
        {
            using (var store = new Store())
            {
                var sensor = new LBSensor(store.Manager);
                store.Manager.CurrentSensor = sensor;
                var judgements = new LBHourlyJudgements(store.Manager);
                // No posture has been reported yet, so there is nothing to judge.
                Assert.Equal(Judgement.NO_DATA, judgements.GetPostureJudgementForCurrentHour());

                judgements.UpdatePostureForSensor("sit_good", 90);
                sensor.SensorProperties.SecondsInCurrentHour = 3600;
                sensor.SensorProperties.GoodPostureSecsInCurrHour = 600;
                // Good posture for 600 of 3600 seconds, a sixth of the hour, is bad. Half the hour
                // is good, and 3000 seconds, five sixths, is excellent.
                Assert.Equal(Judgement.POSTURE_BAD, judgements.GetPostureJudgementForCurrentHour());
                sensor.SensorProperties.GoodPostureSecsInCurrHour = 1800;
                Assert.Equal(Judgement.POSTURE_GOOD, judgements.GetPostureJudgementForCurrentHour());
                sensor.SensorProperties.GoodPostureSecsInCurrHour = 3000;
                Assert.Equal(Judgement.POSTURE_EXCELLENT, judgements.GetPostureJudgementForCurrentHour());

                // Six slots make 30 to 35 minutes of the hour: 500 to 1500 steps an hour is good.
                Assert.Equal(Judgement.ACTIVENESS_BAD, judgements.GetActivityJudgementForCurrentHour(550, 500, 6, 500, 1500));
                // Only the first step figure changes across these three calls: 550, 1100 and 2000
                // give bad, good and excellent.
                Assert.Equal(Judgement.ACTIVENESS_GOOD, judgements.GetActivityJudgementForCurrentHour(1100, 500, 6, 500, 1500));
                Assert.Equal(Judgement.ACTIVENESS_EXCELLENT, judgements.GetActivityJudgementForCurrentHour(2000, 500, 6, 500, 1500));

                // With the sensor's own hour count, a count not yet known gives no judgement.
                sensor.SensorProperties.HasStepsUntilLastFullHour = true;
                sensor.SensorProperties.NewestStepsTLocal = TalleRix.Globals.LBKitUtil.GetNowInSeconds();
                Assert.Equal(Judgement.NO_DATA, judgements.GetActivityJudgementForCurrentHour(2000, 500, 6, 500, 1500));

                // A not_worn report turns both judgements back to no data, even though the step
                // figures are unchanged.
                judgements.UpdatePostureForSensor("not_worn", 0);
                Assert.Equal(Judgement.NO_DATA, judgements.GetPostureJudgementForCurrentHour());
                Assert.Equal(Judgement.NO_DATA, judgements.GetActivityJudgementForCurrentHour(2000, 500, 6, 500, 1500));
            }
        }
    }
}
