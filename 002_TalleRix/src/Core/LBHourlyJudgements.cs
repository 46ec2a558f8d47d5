/*
 * Rates the current hour's posture and step activity for the sensor held by the LBSensorManager
 * passed in, returning an HourlyJudgementConstant. UpdatePostureForSensor is fed one activity and
 * angle sample at a time. It sets the worn flag, and both judgement methods return NO_DATA while
 * that flag is false. For active samples it also tallies good versus bad posture, resetting the
 * tallies each five-minute slot. The posture judgement ranks the sensor's good-posture seconds
 * against its seconds in the hour. The activity judgement turns steps since the hour began into
 * steps per minute and compares them with per-hour thresholds scaled to minutes.
 */
using TalleRix.Globals;
using System;
using System.Diagnostics;
using System.Threading;

namespace TalleRix.Core
{

    public class LBHourlyJudgements
    {
        public LBHourlyJudgements(LBSensorManager manager)
        {
            this.sensorMgr = manager;
        }

        /// <summary>
        /// Per-slot tallies of posture samples: UpdatePostureForSensor increments one per active
        /// sample and zeroes both when a five-minute boundary passes.
        /// </summary>
        private int goodPostureTimeinCurrentTimeslot = 0;
        private int badPostureTimeinCurrentTimeslot = 0;
        /// <summary>
        /// Set by the most recent UpdatePostureForSensor call; false until then, which makes both
        /// judgements return NO_DATA.
        /// </summary>
        private Boolean isSensorWorn;
        /// <summary>
        /// Seconds into the five-minute slot at the previous active sample; starts at 0, and a
        /// smaller new value marks entry into a new slot.
        /// </summary>
        private int prevTInSeconds;
        /// <summary>
        /// Activities that mark the sensor as worn and also have their angle tallied as good or bad
        /// posture.
        /// </summary>
        private System.Collections.Generic.HashSet<String> activeConstants =
            new System.Collections.Generic.HashSet<string>(){"sit_bad", "sit_good", "stand", "car"};
        /// <summary>
        /// Activities that mark the sensor as not worn; any other non-null activity outside both
        /// sets still counts as worn but tallies no posture.
        /// </summary>
        private System.Collections.Generic.HashSet<String> inactiveConstants =
            new System.Collections.Generic.HashSet<string>(){"not_worn", "inactive"};
        LBSensorManager sensorMgr;

        /// <summary>
        /// Clears both tallies and the worn flag, so both judgements report NO_DATA until the next
        /// worn sample arrives.
        /// </summary>
        private void reset()
        {
            goodPostureTimeinCurrentTimeslot = 0;
            badPostureTimeinCurrentTimeslot = 0;
            isSensorWorn = false;
        }

        /// <summary>
        /// Returns NO_DATA when not worn; otherwise score = good-posture seconds / seconds in the
        /// hour, e.g. 1800 / 3600 = 0.5, which with thresholds 0.4 and 0.7 gives POSTURE_GOOD. A
        /// score equal to a threshold falls into the higher band.
        /// </summary>
        public HourlyJudgementConstant GetPostureJudgementForCurrentHour()
        {
            HourlyJudgementConstant judgement = HourlyJudgementConstant.ACTIVENESS_GOOD;

            double score = 0;
            double postureBadLim = sensorMgr.DefaultPostureLowerThreshold;
            double postureExcLim = sensorMgr.DefaultPostureUpperThreshold;

            if (!isSensorWorn)
            {
                return HourlyJudgementConstant.NO_DATA;
            }

            int goodSecsCurrHour = sensorMgr.CurrentSensor.SensorProperties.GoodPostureSecsInCurrHour;
            int secsCurrHour = sensorMgr.CurrentSensor.SensorProperties.SecondsInCurrentHour;

            Console.WriteLine("GoodPostureSecsInCurrHr = " + goodSecsCurrHour);
            Console.WriteLine("SecondsInCurrentHour = " + secsCurrHour);

            // Zero or negative seconds would divide by zero or flip the sign, so the score drops
            // to 0, which ranks as POSTURE_BAD whenever the lower threshold is above 0.
            if (secsCurrHour <= 0)
            {
                score = 0;
            }
            else
            { 
                // Multiplying by 1.0 forces floating-point division; integer division would give 0
                // for any partial hour.
                score = (1.0 * goodSecsCurrHour) / secsCurrHour;
            }

            Console.WriteLine("Posture Score = " + score);

          if (score < postureBadLim)
            {
                judgement = HourlyJudgementConstant.POSTURE_BAD;
            }
            else if (score < postureExcLim)
            {
                judgement = HourlyJudgementConstant.POSTURE_GOOD;
            }
            else
            {
                judgement = HourlyJudgementConstant.POSTURE_EXCELLENT;
            }

            return judgement;
        }

        /// <summary>
        /// liveSteps is the current running step total; stepsUntilHour and numberOfSlots are used
        /// only when the sensor has no StepsUntilLastFullHour value. Thresholds are per hour and
        /// are compared as steps per minute. Returns NO_DATA when not worn, when the sensor's
        /// baseline is negative, or when a threshold is 0.
        /// </summary>
        public HourlyJudgementConstant GetActivityJudgementForCurrentHour(
            int liveSteps,
            int stepsUntilHour,
            int numberOfSlots,
            double stepsLowerThreshold,
            double stepsUpperThreshold)
        {
            HourlyJudgementConstant judgement = HourlyJudgementConstant.ACTIVENESS_GOOD;

            DateTime date = DateTime.Now;

            int year = date.Year;
            int month = date.Month;
            int currentHr = date.Hour;
            int currentMin = date.Minute;

            int stepCurrentHr = 0;
            double stepRate = 0;
            double lv_stepsLowerThreshold, lv_stepsUpperThreshold;
            bool dataStale;

            if (!isSensorWorn)
            {
                return HourlyJudgementConstant.NO_DATA;
            }

            if (numberOfSlots <= 0 && !isSensorWorn)
            {
                return HourlyJudgementConstant.NO_DATA;
            }

            // With a sensor-provided baseline, steps this hour = liveSteps -
            // StepsUntilLastFullHour.
            if (sensorMgr.CurrentSensor.SensorProperties.HasStepsUntilLastFullHour)
            {
                dataStale = false;

                // Integer division by 3600 buckets seconds into hours. If the newest step reading
                // lies in a different hour, a GET_LIVE request is sent on a new thread and this
                // call does not wait for it. stepCurrentHr then stays 0, so the result is
                // ACTIVENESS_BAD unless the baseline is negative or a threshold is 0.
                if (sensorMgr.CurrentSensor.SensorProperties.NewestStepsTLocal / 3600 !=
                    LBKitUtil.GetNowInSeconds() / 3600)
                {
                    // old data!  launch badge read...
                    dataStale = true;
                    ThreadStart myThreadStart =
                        delegate
                    {
                        //launch steps read
                        sensorMgr.CurrentSensor.SendCommandToSensor(
                            "GET_LIVE",
                            null);
                    };

                    Thread myThread = new Thread(myThreadStart);
                    myThread.Start();
                }

                // A negative baseline, such as the -1 a new LBSensorProperties holds, means no
                // hourly baseline yet.
                if (sensorMgr.CurrentSensor.SensorProperties.StepsUntilLastFullHour < 0)
                {
                    return HourlyJudgementConstant.NO_DATA;
                }

                if (!dataStale)
                {
                    // step count per hour (partial past hours)
                    stepCurrentHr = liveSteps -
                        sensorMgr.CurrentSensor.SensorProperties.StepsUntilLastFullHour;

                    // steps rate
                    double mins = (LBKitUtil.GetNowInSeconds() % 3600) / 60.0; // total minutes elapsed in this hour

                    // Minutes come from now % 3600; e.g. 1200 steps at 20 minutes gives 60
                    // steps/min. Within the first half minute the rate is forced to 0 rather than
                    // dividing by a near-zero time.
                    stepRate = (mins > 0.5) ? stepCurrentHr / mins : 0;
                }
            } 
            else 
            {
                // update current Activity Time Slot
              	double elapsedMinInCurrentHour = 0.5 + (5 * numberOfSlots) +
                    (Convert.ToInt32(LBKitUtil.GetNowInSeconds()) % 300) / 60.0;

                if (elapsedMinInCurrentHour == 0)
                {
                    elapsedMinInCurrentHour = 1;
                }

                // Without a sensor baseline, elapsed minutes are estimated as 0.5 + 5 per slot +
                // minutes into the current five-minute slot. For example, 3 slots and now % 300 =
                // 120 give 0.5 + 15 + 2 = 17.5 minutes, and 1400 steps since stepsUntilHour then
                // give 80 steps/min.
                stepCurrentHr = liveSteps - stepsUntilHour;
                stepRate = stepCurrentHr / elapsedMinInCurrentHour;
            }

            // A live total below the baseline is clamped to 0 steps, which lands in ACTIVENESS_BAD
            // through the 100-step floor.
            if (stepCurrentHr < 0)
            {
                stepCurrentHr = 0;
            }

            // Per-hour thresholds become per-minute; e.g. 250 steps/hour is about 4.17 steps/min.
            lv_stepsLowerThreshold = stepsLowerThreshold / 60.0;
            lv_stepsUpperThreshold = stepsUpperThreshold / 60.0;

            if (0.0 == lv_stepsLowerThreshold || 0.0 == lv_stepsUpperThreshold)
            {
                judgement = HourlyJudgementConstant.NO_DATA;
            }
            else if (stepCurrentHr < 100)
            {
                // Fewer than 100 steps this hour is rated bad whatever the rate.
                judgement = HourlyJudgementConstant.ACTIVENESS_BAD;
            }
            else
            {
                // Bands: below the lower threshold is bad, from lower up to below upper is good,
                // and upper or more is excellent.
                if (stepRate < lv_stepsLowerThreshold)
                {
                    judgement = HourlyJudgementConstant.ACTIVENESS_BAD;
                }
                else if (stepRate < lv_stepsUpperThreshold)
                {
                    judgement = HourlyJudgementConstant.ACTIVENESS_GOOD;
                }
                else
                {
                    judgement = HourlyJudgementConstant.ACTIVENESS_EXCELLENT;
                }
            }
            return judgement;
        }

        /// <summary>
        /// NA is an alias with the same value 0 as NO_DATA, so the two compare equal; the remaining
        /// members follow as 1 to 6.
        /// </summary>
        public enum HourlyJudgementConstant
        {
            NO_DATA = 0,
            NA = NO_DATA,
            POSTURE_BAD,
            POSTURE_GOOD,
            POSTURE_EXCELLENT,
            ACTIVENESS_BAD,
            ACTIVENESS_GOOD,
            ACTIVENESS_EXCELLENT
        }

        /// <summary>
        /// Records one sample. The activity decides the worn flag, and for active activities the
        /// angle counts as good when it lies within 90 minus the forward tolerance to 90 plus the
        /// backward tolerance, inclusive. For example, tolerances 20 and 15 give 70 to 105, so
        /// angle 65 counts as bad.
        /// </summary>
        internal void UpdatePostureForSensor(string activity, int angle)
        {
            isSensorWorn = false;
            // A null or inactive activity leaves the sensor marked not worn.
            if (null != activity && !inactiveConstants.Contains(activity))
            {
                isSensorWorn = true;
            }
            if (activeConstants.Contains(activity))
            {
                double fwd = 90.0 -  Convert.ToDouble(sensorMgr.CurrentSensor.SensorProperties.CurrentSitForwardTolerance);
                double bwd = 90.0 + Convert.ToDouble(sensorMgr.CurrentSensor.SensorProperties.CurrentSitBackwardTolerance);
                if (angle < fwd || angle > bwd)
                {
                    badPostureTimeinCurrentTimeslot++;
                }
                else
                {
                    goodPostureTimeinCurrentTimeslot++;
                }
                long ltime = LBKitUtil.GetNowInSeconds();
                // Seconds into the current five-minute slot. When this is smaller than at the
                // previous active sample, a slot boundary has passed and both tallies are zeroed,
                // including the sample just counted.
                int currTInSeconds = Convert.ToInt32(ltime) % 300;
                if (currTInSeconds < prevTInSeconds)
                {
                    //reset sensor posture counts
                    badPostureTimeinCurrentTimeslot = 0;
                    goodPostureTimeinCurrentTimeslot = 0;
                }
                prevTInSeconds = currTInSeconds;
            }
        }
    }
}
