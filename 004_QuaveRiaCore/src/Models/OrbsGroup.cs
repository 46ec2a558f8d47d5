/*
 * Keeps one day's posture and activity orbs and is the handler object passed to the sensor
 * manager's requests. Totals up to the last full hour are summed and raised through
 * SensorPropertyValueChanged. Current-hour results set the orb levels, and hourly results become a
 * feed handed to the callback stored by RequestDailyHourlyData. Every handler except
 * onOldestTLocalResults decrements the callbacks monitor, inside a finally wherever there is work,
 * so the count falls even when that work throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Data;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Core.Models
{
    /// <summary>
    /// One day's posture and activity orbs. For today it asks the sensor manager for the totals up
    /// to the last full hour, the current hour's judgements and the hourly feed, and turns the
    /// answers into orb values and levels with the thresholds. Every data callback gives its
    /// request back to the callbacks monitor.
    /// </summary>
    public class OrbsGroup : ILBClientDataHandler
    {
        /// <summary>
        /// Maps hour of day, taken from each result's Date.Hour, to that hour's posture and
        /// activity levels, in hour order.
        /// </summary>
        public delegate void HourlyFeedDelegate(SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>> feed);

        private readonly IThresholdManager _thresholdManager;
        private readonly ISensorManager _sensorManager;
        private readonly ICallbacksMonitor _callbacksMonitor;
        private readonly ILog _log;
        private DateTime _date;
        /// <summary>
        /// Set by RequestDailyHourlyData and read when the hourly results arrive; a later request
        /// replaces it, so only the latest caller gets the feed.
        /// </summary>
        private HourlyFeedDelegate _hourlyFeedCallback;

        public OrbsGroup(DateTime date, IThresholdManager thresholdManager, ISensorManager sensorManager, ICallbacksMonitor callbacksMonitor)
        {
            _thresholdManager = thresholdManager;
            _sensorManager = sensorManager;
            _callbacksMonitor = callbacksMonitor;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            PostureOrb = new PostureOrb();
            ActivityOrb = new ActivityOrb();
            // Set after the orbs exist, because the Date setter writes into both of them.
            Date = date;
        }

        public event EventHandler<SensorPropertyInfo> SensorPropertyValueChanged;

        public PostureOrb PostureOrb { get; private set; }

        public ActivityOrb ActivityOrb { get; private set; }

        /// <summary>
        /// Set from outside; onOrbDataResults passes it to the current hour's activity judgement.
        /// </summary>
        public int StepsUntilLastFullHour { get; set; }

        /// <summary>
        /// The orbs carry the group's date too, so they know whether they are today's.
        /// </summary>
        public DateTime Date
        {
            get { return _date; }
            set
            {
                _date = value;
                PostureOrb.Date = value;
                ActivityOrb.Date = value;
            }
        }

        public void RequestData()
        {
            // Only sends requests; the values come back later through the handlers below.
            RequestQuantitativeValues();
            RequestQualitativeValues();
        }

        /// <summary>
        /// The live levels go back to Initializing until data is requested again.
        /// </summary>
        public void StopRequestData()
        {
            // HoldOn is not a level ToPostureLevel or ToActivityLevel can return. The next
            // onOrbDataResults therefore always sees a change and stamps a fresh since date.
            PostureOrb.PostureLevelType = PostureLevelType.HoldOn;
            ActivityOrb.ActivityLevelType = ActivityLevelType.HoldOn;
        }

        public void RequestQuantitativeValues()
        {
            _sensorManager.RequestQuantitativePostureForToday(this);
        }

        public void RequestQualitativeValues()
        {
            _sensorManager.RequestQualitativePostureForToday(this);
            _sensorManager.RequestQualitativeStepsForToday(this);
        }

        public void RequestDailyHourlyData(HourlyFeedDelegate hourlyFeedCallback)
        {
            // Stored before the request goes out, so it is in place however soon the results come
            // back.
            _hourlyFeedCallback = hourlyFeedCallback;
            _sensorManager.RequestDailyHourlyData(this, Date);
        }

        #region ILBClientDataHandler

        /// <summary>
        /// Today's totals up to the last full hour go out as sensor property values. A good
        /// posture hour is an hour whose good time is above the lower posture threshold.
        /// </summary>
        public void onUptoLastFullHourlyDataResults(int id, LinkedList<LBAggregateData> data)
        {
            try
            {
                // All four stay 0 when data is null and are still raised.
                int goodPostureHours = 0, steps = 0, distance = 0, calories = 0;
                if (data != null)
                    foreach (var hour in data)
                    {
                        // Good time divided by 3600 gives the share of the hour; for example, 2700
                        // gives 0.75. That hour counts only if 0.75 is strictly above the lower
                        // threshold.
                        if (hour.TotalGoodPostureTime / 3600.0 > _thresholdManager.PostureLowerThreshold) goodPostureHours++;
                        // Negative totals count as 0; for example, steps of 120, -1 and 80 sum to
                        // 200.
                        steps += Math.Max(0, hour.TotalSteps);
                        distance += Math.Max(0, hour.TotalDistance);
                        calories += Math.Max(0, hour.TotalCalories);
                    }

                // One event per total, raised in this order, even when every value is 0.
                RaiseSensorPropertyValueChanged(SensorProperty.TotalGoodPostureHours, goodPostureHours);
                RaiseSensorPropertyValueChanged(SensorProperty.TotalSteps, steps);
                RaiseSensorPropertyValueChanged(SensorProperty.TotalDistance, distance);
                RaiseSensorPropertyValueChanged(SensorProperty.TotalCalories, calories);
            }
            finally
            {
                // In a finally, so the monitor's count drops even if a threshold read or an event
                // handler throws.
                _callbacksMonitor.DecrementCallbackCalls();
            }
        }

        /// <summary>
        /// The current hour's levels come from the sensor's hourly judgements.
        /// </summary>
        public void onOrbDataResults(int id, LBAggregateData data, LBOrbType type)
        {
            try
            {
                // Any orb type other than GoodPostureTime is handled as activity.
                if (type == LBOrbType.GoodPostureTime)
                {
                    // For posture the data argument is not used; the level comes from the sensor
                    // manager's judgement for the current hour.
                    var level = ToPostureLevel(_sensorManager.GetPostureJudgementForCurrentHour());
                    // The since date moves only when the level changes, so repeated results with
                    // the same level keep the time that level began.
                    if (level != PostureOrb.PostureLevelType)
                    {
                        PostureOrb.PostureLevelType = level;
                        PostureOrb.PostureSinceDate = DateTime.Now;
                    }
                }
                else
                {
                    // The judgement gets the orb's step count, the steps up to the last full hour,
                    // this result's slot count and both step thresholds.
                    var level = ToActivityLevel(_sensorManager.GetActivityJudgementForCurrentHour(ActivityOrb.StepsCount,
                        StepsUntilLastFullHour, data.NSlots, _thresholdManager.StepsLowerThreshold, _thresholdManager.StepsUpperThreshold));
                    if (level != ActivityOrb.ActivityLevelType)
                    {
                        ActivityOrb.ActivityLevelType = level;
                        ActivityOrb.ActivitySinceDate = DateTime.Now;
                    }
                }
            }
            finally
            {
                _callbacksMonitor.DecrementCallbackCalls();
            }
        }

        /// <summary>
        /// Each hour of the day with data gets a posture level from its share of good time and an
        /// activity level from its steps, both against the thresholds; an hour without slots is
        /// NoData.
        /// </summary>
        public void onHourlyDataResults(int id, LinkedList<LBAggregateData> data)
        {
            try
            {
                var feed = new SortedDictionary<int, Tuple<PostureLevelType, ActivityLevelType>>();
                if (data != null)
                    foreach (var hour in data)
                    {
                        // Zero or negative slots make the hour NoData for both levels, whatever
                        // its totals.
                        if (hour.NSlots <= 0)
                        {
                            feed[hour.Date.Hour] = Tuple.Create(PostureLevelType.NoData, ActivityLevelType.NoData);
                            continue;
                        }

                        var postureRatio = hour.TotalGoodPostureTime / 3600.0;
                        // Each threshold is inclusive upward. With 0.5 and 0.8 as thresholds, 1800
                        // gives 0.5, which is Good, and 2880 gives 0.8, which is Remarkable.
                        var posture = postureRatio < _thresholdManager.PostureLowerThreshold ? PostureLevelType.Slouchy
                            : postureRatio < _thresholdManager.PostureUpperThreshold ? PostureLevelType.Good
                            : PostureLevelType.Remarkable;
                        // Steps are banded the same way. With thresholds 250 and 1000, 249 steps
                        // is AtRest, 250 to 999 is Active, and 1000 is SuperActive.
                        var activity = hour.TotalSteps < _thresholdManager.StepsLowerThreshold ? ActivityLevelType.AtRest
                            : hour.TotalSteps < _thresholdManager.StepsUpperThreshold ? ActivityLevelType.Active
                            : ActivityLevelType.SuperActive;
                        // Keyed by hour alone, so two results for the same hour leave only the
                        // later one.
                        feed[hour.Date.Hour] = Tuple.Create(posture, activity);
                    }

                // Copied so the check and the call use one value; with no callback set, the feed
                // is built and dropped.
                var callback = _hourlyFeedCallback;
                if (callback != null)
                    callback(feed);
            }
            finally
            {
                _callbacksMonitor.DecrementCallbackCalls();
            }
        }

        /// <summary>
        /// Range and goal results build nothing; they only hand their call back to the monitor.
        /// </summary>
        public void onRangeDataResults(int id, LinkedList<LBAggregateData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onGoalResults(int id, LBGoalData data, LBOrbType type)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onGoalRangeResults(int id, LinkedList<LBGoalData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        /// <summary>
        /// Unlike every other handler here, this one leaves the monitor's count unchanged.
        /// </summary>
        public void onOldestTLocalResults(int id, DateTime tlocal)
        {
        }

        #endregion

        private void RaiseSensorPropertyValueChanged(SensorProperty property, int value)
        {
            // Logged even when nobody is subscribed.
            _log.DebugFormat("OrbsGroup {0}: {1}={2}", Date.ToShortDateString(), property, value);
            var handler = SensorPropertyValueChanged;
            if (handler != null)
                handler(this, new SensorPropertyInfo { SensorProperty = property, Value = value });
        }

        /// <summary>
        /// Any other judgement, the activeness constants included, maps to NoData.
        /// </summary>
        private static PostureLevelType ToPostureLevel(LBHourlyJudgements.HourlyJudgementConstant judgement)
        {
            switch (judgement)
            {
                case LBHourlyJudgements.HourlyJudgementConstant.POSTURE_BAD:
                    return PostureLevelType.Slouchy;
                case LBHourlyJudgements.HourlyJudgementConstant.POSTURE_GOOD:
                    return PostureLevelType.Good;
                case LBHourlyJudgements.HourlyJudgementConstant.POSTURE_EXCELLENT:
                    return PostureLevelType.Remarkable;
                default:
                    return PostureLevelType.NoData;
            }
        }

        /// <summary>
        /// Any other judgement, the posture constants included, maps to NoData.
        /// </summary>
        private static ActivityLevelType ToActivityLevel(LBHourlyJudgements.HourlyJudgementConstant judgement)
        {
            switch (judgement)
            {
                case LBHourlyJudgements.HourlyJudgementConstant.ACTIVENESS_BAD:
                    return ActivityLevelType.AtRest;
                case LBHourlyJudgements.HourlyJudgementConstant.ACTIVENESS_GOOD:
                    return ActivityLevelType.Active;
                case LBHourlyJudgements.HourlyJudgementConstant.ACTIVENESS_EXCELLENT:
                    return ActivityLevelType.SuperActive;
                default:
                    return ActivityLevelType.NoData;
            }
        }
    }
}
