using System;
using System.Reflection;
using TalleRix.DataModel.Core;
using log4net;
using System.Data.SQLite;
using TalleRix.DataModel.Intersections;
using TalleRix.DataModel.Utils;

namespace TalleRix.DataModel.Data {
    /// <summary>
    /// This is the in-memory representation of a single User Goal Data definition
    /// </summary>
    public class LBGoalData {

        //////////// DATA /////////////

        // UserID is part of the key for the datum, and is the primary one in the table, but by the time this class is created,
        // it is implicit in the call.  For our local version that is never passed to the database, we just don't encode the UserID here.

        /// The date of this data point, in local time.  This is the first 5 minute slot of the date.
        private int tlocal;

        /// The time of this goal data, in greenwich mean time
        private int t;

        /// The user's goal for the number of seconds of good posture
        private double goodPostureSeconds;

        /// The user's goal for the number of steps in each day
        private double steps;

        //the logger
        private log4net.ILog GoalDataLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constructor: Initialize data to default / empty values
        /// </summary>
        public LBGoalData() {
            this.Clear();
        }

        /// <summary>
        /// Constructor: Create from data base entry
        /// </summary>
        /// <param name="cursor"></param>
        public LBGoalData(SQLiteDataReader cursor) {
            // Columns are matched by name. Unknown or NULL columns are skipped, and t is left at 0
            // if it is missing.
            Clear();
            int count = cursor.FieldCount;
            try {
                for (int i = 0; i < count; i++) {
                    string columnName = cursor.GetName(i);
                    if (!cursor.IsDBNull(i)) {
                        if (LBAggregateDatabase.GoalColumnTLocal.Equals(columnName)) {
                            tlocal = cursor.GetInt32(i);
                        } else if (LBAggregateDatabase.GoalColumnT.Equals(columnName)) {
                            t = cursor.GetInt32(i);
                        } else if (LBAggregateDatabase.GoalColumnGoodPostureSeconds.Equals(columnName)) {
                            goodPostureSeconds = cursor.GetDouble(i);
                        } else if (LBAggregateDatabase.GoalColumnSteps.Equals(columnName)) {
                            steps = cursor.GetDouble(i);
                        }
                    }
                }
            } catch (InvalidCastException ice) {
                GoalDataLogger.Error(ice.Message, ice);
            }
        }

        /// <summary>
        /// Two goals are equal when the day and both targets match. The time the goal was set (t)
        /// is ignored.
        /// </summary>
        public override bool Equals(object obj) {
            bool ret = false;
            LBGoalData objCast = obj as LBGoalData;
            if (objCast != null) {
                ret = this.TLocal == objCast.TLocal
                    && this.GoodPostureSecondsGoal == objCast.GoodPostureSecondsGoal
                    && this.StepsGoal == objCast.StepsGoal;
            }
            return ret;
        }
        public override int GetHashCode() {
            // This hash is based on object identity, so two goals that are Equal usually hash
            // differently. Hash-based collections will not treat them as the same key.
            return base.GetHashCode();
        }

        /// <summary>
        /// Get a convenient string display for this object
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            return "{\n" +
                "goal date: " + LBDataSourceUtils.ToDateTime(tlocal).ToString() + "\n" +
                "gmt set: " + LBDataSourceUtils.ToDateTime(t).ToString() + "\n" +
                "good posture seconds: " + goodPostureSeconds + "\n" +
                "steps: " + steps + "\n" +
                "}\n";
        }

        public string ToJson() {
            // Numbers are formatted with the current culture. In cultures that use a decimal
            // comma, a fractional double produces text that is not valid JSON.
            return "{\"tlocal\" : " + tlocal + ",\"t\" : " + t + ", \"posture\" : " + goodPostureSeconds + ", \"steps\" : " + steps + "}";
        }

        /// <summary>
        /// Reinitialize values to zero data
        /// </summary>
        public void Clear() {
            // t is not reset here, so a reused object keeps its previous set time.
            tlocal = 0;
            goodPostureSeconds = steps = 0;
        }

        public int TLocal {
            get { return tlocal; }
            set { tlocal = value; }
        }

        public int T {
            get { return t; }
            set { t = value; }
        }
        
        public double StepsGoal {
            get { return steps; }
            set { steps = value; }
        }
        
        public double GoodPostureSecondsGoal {
            get { return goodPostureSeconds; }
            set { goodPostureSeconds = value; }
        }
    }  // class LBGoalData

}  // namespace TalleRix.DataModel.Data
