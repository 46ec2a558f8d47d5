/*
 * Time conversions between DateTime and Unix seconds, plus a converter that groups activity JSON
 * rows into aggregate records. The day and hour helpers return boundaries in seconds from the
 * epoch. The day helpers build their times as UTC, so a "local" day is treated as a UTC calendar
 * day. PivotActData merges rows sharing a local timestamp into one LBAggregateData, one column per
 * activity code.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.Core;

namespace TalleRix.DataModel.Utils
{
    public class LBDataSourceUtils
    {
        /// <summary>
        /// Uses the offset in force at the current moment, not at the time of any particular
        /// sample.
        /// </summary>
        public static double UtcOffsetSeconds()
        {

            TimeZone localZone = TimeZone.CurrentTimeZone;

            return localZone.GetUtcOffset(DateTime.Now).TotalSeconds;
        }

        /// <summary>
        /// The result has Kind Utc and simply adds the seconds; passing a local timestamp gives a
        /// UTC-kind value showing local wall time.
        /// </summary>
        public static DateTime ToDateTime(int unixSeconds)
        {
            return unixEpoch.AddSeconds(unixSeconds);
        }

        public static int ToUnixTimestamp(DateTime dt)
        {
            return (int)((dt - unixEpoch).TotalSeconds);
        }

        /// <summary>
        /// Five minutes past midnight; for a day starting N seconds after the epoch this returns N
        /// + 300.
        /// </summary>
        public static int GetFirstBlockTimeOfDay(int year, int month, int dom)
        {
            DateTime dt = new DateTime(year, month, dom, 0, 5, 0, DateTimeKind.Utc);
            return (int)((dt - unixEpoch).TotalSeconds);

        }

        public static int GetFirstTimeOfDay(int year, int month, int dom)
        {
            DateTime dt = new DateTime(year, month, dom, 0, 0, 0, DateTimeKind.Utc);
            return (int)((dt - unixEpoch).TotalSeconds);

        }

        /// <summary>
        /// Midnight at the start of the next day, N + 86400 for a day starting at N.
        /// </summary>
        public static int GetLastBlockTimeOfDay(int year, int month, int dom)
        {
            DateTime dt = new DateTime(year, month, dom, 0, 0, 0, DateTimeKind.Utc).AddHours(24);

            TimeSpan ts = dt - unixEpoch;
            return (int)(ts.TotalSeconds);

        }

        /// <summary>
        /// Built without a Kind; subtracting the UTC epoch compares raw ticks, so the hour is read
        /// as UTC wall time. Hour start H gives H + 300.
        /// </summary>
        public static int GetFirstBlockTimeOfHour(int year, int month, int dom, int hour)
        {
            DateTime dt = new DateTime(year, month, dom, hour, 5, 0);
            return (int)((dt - unixEpoch).TotalSeconds);

        }

        /// <summary>
        /// The start of the next hour, H + 3600.
        /// </summary>
        public static int GetLastBlockTimeOfHour(int year, int month, int dom, int hour)
        {
            DateTime dt = new DateTime(year, month, dom, hour, 0, 0).AddHours(1);
            TimeSpan ts = dt - unixEpoch;
            return (int)(ts.TotalSeconds);
        }

        /// <summary>
        /// Returns null for every year.
        /// </summary>
        public static LBGoalData GetDefaultGoal(int year)
        {
            return null;
        }

        /// <summary>
        /// Keys rows by local time. The first row with a known activity code creates the record
        /// with sensor id, tlocal, t and delta; later rows at that time only add their own activity
        /// percentage.
        /// </summary>
        public static LinkedList<LBAggregateData> PivotActData(JArray rawActData, String currentSensorId)
        {
            Dictionary<int, LBAggregateData> ADKeyDictionary = new Dictionary<int, LBAggregateData>();
            int tLocal = 0;
            foreach (JObject o in rawActData) //Converting Json to LBAggregateData
            {
                tLocal = 0;
                JToken token = JToken.FromObject("");
                if (!o.TryGetValue("tlocal", out token))
                {
                    // Rows without tlocal get one derived from t plus the current offset: with t =
                    // 1000 and an offset of 3600, tLocal becomes 4600.
                    int utcOffset = Convert.ToInt32(UtcOffsetSeconds());
                    tLocal = Convert.ToInt32(o["t"]) + utcOffset;
                }
                else
                {
                    tLocal = Convert.ToInt32(o["tlocal"]);    
                }

                if (!ADKeyDictionary.ContainsKey(tLocal))
                {
                    LBAggregateData aggrData = new LBAggregateData();
                    aggrData.SensorID = currentSensorId;
                    aggrData[LBAggregateDatabase.AggColumnTLocal] = tLocal;
                    aggrData[LBAggregateDatabase.AggColumnTimestamp] = Convert.ToInt32(o["t"]);
                    aggrData[LBAggregateDatabase.AggColumnDelta] = Convert.ToInt32(o["delta"]);

                    string actCode = Convert.ToString(o["act"]);
                    int actValue = Convert.ToInt32(o["pct"]);
                    // A first row with an unknown code is not stored, so the next row with that
                    // time creates the record from its own t and delta.
                    if (LBAggregateDatabase.ActCodeToColumnName.ContainsKey(actCode))
                    {
                        aggrData[LBAggregateDatabase.ActCodeToColumnName[actCode]] = actValue;
                        ADKeyDictionary.Add(tLocal, aggrData);
                    }


                }
                else
                {
                    LBAggregateData aggrData = ADKeyDictionary[tLocal];
                    string actCode = Convert.ToString(o["act"]);
                    int actValue = Convert.ToInt32(o["pct"]);
                    if (LBAggregateDatabase.ActCodeToColumnName.ContainsKey(actCode))
                    {
                        aggrData[LBAggregateDatabase.ActCodeToColumnName[actCode]] = actValue;
                    } 
                }
            }
            // Dictionary enumeration order is not specified, so callers should not rely on the
            // result being sorted by time.
            return new LinkedList<LBAggregateData>(ADKeyDictionary.Values);
        }


        // private fields
        private static DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

        // public fields
        public static readonly double defaultStepsGoal = 10000.0;
        public static readonly double defaultPostureSecondsGoal = 14400.0;
        /// <summary>
        /// Seconds in one day, used as the elapsed time for a full day's base calories.
        /// </summary>
        public static readonly int DeltaWallForPreviousDay = 60 * 60 * 24;
    }
}
