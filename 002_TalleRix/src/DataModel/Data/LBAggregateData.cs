/*
 * Holds one aggregate row in memory as a sensor id string plus a sorted map from column name to
 * int value. The cursor constructor copies every non-null column of the reader's current row into
 * the map. The named properties then read from the map and mostly return -1 when a column is
 * absent, while the indexer returns 0. Only the indexer setter checks names against
 * AggIntColumnNames. The calorie and posture-hours setters write keys directly, so the map can
 * hold names that are not table columns. ColumnNames and ColumnValues both come from the same
 * sorted map, so their positions line up.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using TalleRix.DataModel.Core;
using log4net;
using System.Collections.Generic;
using System.Data.SQLite;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.Utils;

namespace TalleRix.DataModel.Data {
    /**
     * This is the in-memory representation of one aggregate data object.
     * 
     */
    public class LBAggregateData {

        //////////// DATA /////////////

        //The sensor id for this activity
        private StringBuilder sensorID;

        //logger
        private log4net.ILog AggDataLogger;

        //a representation of each column name and activity count.  This will require adding a column to add a new activity.
        private SortedDictionary<string, int> data;

        /// <summary>
        /// Starts with an empty map, so every lookup property reports its absent value until values
        /// are set.
        /// </summary>
        public LBAggregateData() {
            AggDataLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            Clear();
        }

        /// <summary>
        /// The reader must already be positioned on a row by Read. Every non-null column except
        /// sensorid is stored through GetInt32 under its own name, including _id when the query
        /// selects it.
        /// </summary>
        public LBAggregateData(SQLiteDataReader cursor) {
            AggDataLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            Clear();
            int count = cursor.FieldCount;
            try {
                for (int i = 0; i < count; i++) {
                    string columnName = cursor.GetName(i);
                    if (!cursor.IsDBNull(i)) {
                        if (LBAggregateDatabase.AggColumnSensorID.Equals(columnName)) {
                            sensorID.Append(cursor.GetString(i));
                        } else {
                            // A column whose value is not an integer makes GetInt32 throw. The
                            // loop then stops, so columns after it in the row are never stored.
                            data[columnName] = cursor.GetInt32(i);
                        }
                    }
                }
            }
            catch (InvalidCastException ice) {
                // The cast error is logged, and the object keeps whatever columns were copied
                // before the failure.
                AggDataLogger.Error(ice.Message, ice);
            }
        }

        //Clear out the data
        private void Clear() {
            sensorID = new StringBuilder(32);
            // The sorted map makes ToString, ColumnNames and ColumnValues list the entries in key
            // order.
            data = new SortedDictionary<string,int>();
        }

        //IMPLEMENTATION

        //Return a pretty description of this activity
        public override string ToString() {
            string outStr = "{\n" + "sensor id: " + sensorID + "\n";
            foreach (var col in data) {
                outStr += col.Key + ": " + col.Value + "\n";
            }
            outStr += "}\n";
            return outStr;
        }

        //ACCESSORS

        //Access to the values by column name
        public int this[string columnName] {
            // An absent column reads as 0 here, while most named properties below return -1 for
            // the same case.
            get {
                int outVal = 0;
                if (data.TryGetValue(columnName, out outVal)) {
                    return outVal;
                }
                return 0;
            }
            set {
                // Names outside AggIntColumnNames are dropped without notice; "sensorid",
                // "deltaWall" and the calculated keys cannot be set this way.
                if (LBAggregateDatabase.AggIntColumnNames.Contains(columnName)) {
                    data[columnName] = value;
                }
            }
        }

        //The unique ID for the sensor (16 bit hex string)
        public string SensorID {
            get {
                return sensorID.ToString();
            }
            set {
                sensorID.Clear();
                sensorID.Append(value);
            }
        }

        //The date
        public DateTime Date {
            // An absent tlocal is passed to ToDateTime as -1 instead of throwing.
            get {
                int outVal = 0;
                DateTime date;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnTLocal, out outVal)) {
                    date = LBDataSourceUtils.ToDateTime(outVal);
                } else {
                    date = LBDataSourceUtils.ToDateTime(-1);
                }
                return date;
            }
        }

        //The delta between recorded activities (seconds)
        public int Delta {
            // Absent reads as 0 rather than -1, which makes TotalPostureTime add 0 for every
            // column when no delta was loaded.
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnDelta, out outVal)) {
                    return outVal;
                }
                return 0;
            }
        }

        //The total number of steps
        public int TotalSteps {
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnTotalSteps, out outVal)) {
                    return outVal;
                }
                // -1 means the total_steps column was not loaded; 0 is a real stored count.
                return -1;
            }
        }

        //The total number of calories
        public int TotalCalories {
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnTotalCalories, out outVal)) {
                    return outVal;
                }
                return -1;
            }
            // Writes straight into the map and skips the AggIntColumnNames check.
            set {
                data[LBAggregateDatabase.AggColumnTotalCalories] = value;
            }
        }

        //The sum of run and walk calories
        public int TotalActiveCalories {
            // Returns -1 only when both run and walk calories are absent. With run_calories 120
            // and walk_calories absent, the result is 120.
            get {
                bool any = false;
                int count = 0;
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnRunCalories, out outVal)) {
                    any = true;
                    count += outVal;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnWalkCalories, out outVal)) {
                    any = true;
                    count += outVal;
                }
                if (!any) {
                    count = -1;
                }
                return count;
            }
        }

        //The total distance
        public int TotalDistance {
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnTotalDistance, out outVal)) {
                    return outVal;
                }
                return -1;
            }
        }

        //The calculated number of hours from converting the true count of "good" seconds from LBPostureAnalyzer
        static readonly string TotalGoodPostureHoursStr = "TotalGoodPostureHours";
        /// <summary>
        /// The key "TotalGoodPostureHours" is not a table column, so it is filled only through this
        /// setter and reads -1 until then.
        /// </summary>
        public int TotalGoodPostureHours {
            get {
                int outVal = 0;
                if (data.TryGetValue(TotalGoodPostureHoursStr, out outVal)) {
                    return outVal;
                }
                return -1;
            }
            set {
                data[TotalGoodPostureHoursStr] = value;
            }
        }

        //The subjective good posture time
        public int TotalGoodPostureTime {
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnSubjectiveGood, out outVal)) {
                    return outVal;
                }
                return -1;
            }
        }

        //The total time spent sitting, standing or in the car (seconds)
        public int TotalPostureTime {
            // Sums nine columns: the three car columns plus the good, forward and slouch columns
            // for standing and for sitting. Each one adds count * Delta / 100.0. For example, with
            // sit_good 40, stand_good 25 and Delta 60, the result is 40*60/100 + 25*60/100 = 24 +
            // 15 = 39. The sum is rounded, and the result is -1 only if none of the nine columns
            // is present.
            get {
                double outVal = 0;
                int count = 0;
                bool any = false;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnCarGood, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnCarBadForward, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnCarBadBackward, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnStandGood, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnStandBadForward, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnStandBadSlouch, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnSitGood, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnSitBadForward, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }
                if (data.TryGetValue(LBAggregateDatabase.AggColumnSitBadSlouch, out count)) {
                    outVal += count * Delta / 100.0;
                    any = true;
                }

                if (any) {
                    return (int)Math.Round(outVal);
                }
                return -1;
            }
        }

        //The wall clock delta
        public int DeltaWall {
            // Filled only when a query returns a column named deltaWall, since the indexer setter
            // does not accept that name.
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnDeltaWall, out outVal)) {
                    return outVal;
                }
                return -1;
            }
        }

        //The number of slots
        public int NSlots {
            get {
                int outVal = 0;
                if (data.TryGetValue(LBAggregateDatabase.AggColumnNSlots, out outVal)) {
                    return outVal;
                }
                return -1;
            }
        }

        //The calculated number of adjusted calories.  This number can differ between sensors in the same pack.
        static readonly string TotalAdjustedCaloriesStr = "TotalAdjustedCalories";
        /// <summary>
        /// Like TotalGoodPostureHours, this key exists only after the setter has written it, and it
        /// then shows up in ColumnNames and ColumnValues.
        /// </summary>
        public int TotalAdjustedCalories {
            get {
                int outVal = 0;
                if (data.TryGetValue(TotalAdjustedCaloriesStr, out outVal)) {
                    return outVal;
                }
                return -1;
            }
            set {
                data[TotalAdjustedCaloriesStr] = value;
            }
        }

        //Get an array of the column names
        public string[] ColumnNames {
            // Keys come out in the map's sorted order, so index i here matches index i of
            // ColumnValues.
            get {
                return data.Keys.ToArray<string>();
            }
        }

        //Get an array of the column values
        public int[] ColumnValues {
            // Values come out in the same key order as ColumnNames, including any calculated
            // entries added by the setters.
            get {
                return data.Values.ToArray<int>();
            }
        }

    }  // class LBAggregateData

}  // namespace TalleRix.DataModel.Data
