using System;
using System.Reflection;
using System.Text;
using TalleRix.DataModel.Core;
using log4net;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using TalleRix.DataModel.Data;

using TalleRix.DataModel.Intersections;
using TalleRix.DataModel.Utils;

namespace TalleRix.DataModel.Data {
    /**
     * This is the in-memory representation of one lumotrack activity.
     * 
     */
    public class LBActData {

        //////////// DATA /////////////

        //The sensor id for this activity
        private StringBuilder sensorID;

        //json string for this activity
        private StringBuilder json;

        //Checksum for the corresponding json string
        private StringBuilder md5Act;

        //Starting timestamp of this activity
        private int timestamp;

        //The key value of this activity in the database
        private int id;

        // defined in the data table
        //  sensorID: char,
        //  json: varchar,
        //  md5Act: varchar,
        //  timestamp: int
        // also key value for each ticket

        //the logger
        private log4net.ILog ActDataLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LBActData() {
            this.Clear();
        }

        /// <summary>
        /// Fills fields by matching column names, so the select may return any subset of columns in
        /// any order. NULL columns keep their cleared defaults.
        /// </summary>
        public LBActData(SQLiteDataReader cursor) {
            Clear();
            // An InvalidCastException stops the loop, so columns after the bad one are left at
            // their defaults.
            int count = cursor.FieldCount;
            try {
                for (int i = 0; i < count; i++) {
                    string columnName = cursor.GetName(i);
                    if (!cursor.IsDBNull(i)) {
                        if (LBActDatabase.ActColumnID.Equals(columnName)) {
                            id = cursor.GetInt32(i);
                        } else if (LBActDatabase.ActColumnJson.Equals(columnName)) {
                            json.Append(cursor.GetString(i));
                        } else if (LBActDatabase.ActColumnSensorID.Equals(columnName)) {
                            sensorID.Append(cursor.GetString(i));
                        } else if (LBActDatabase.ActColumnTimestamp.Equals(columnName)) {
                            timestamp = cursor.GetInt32(i);
                        } else if (LBActDatabase.ActColumnMd5Act.Equals(columnName)) {
                            md5Act.Append(cursor.GetString(i));
                        }
                    }
                }
            }
            catch (InvalidCastException ice) {
                ActDataLogger.Error(ice.Message, ice);
            }
        }

        //Clear out the data
        private void Clear() {
            // The capacities are only initial sizes. The builders grow as needed.
            sensorID = new StringBuilder(32);
            json = new StringBuilder(250);
            md5Act = new StringBuilder(16);
            // id is not reset here. It stays 0 from the field default unless a cursor supplies it.
            timestamp = 0;
        }

        //IMPLEMENTATION

        //Return a pretty description of this activity
        public override string ToString() {
            return "{\n" + "id: " + id + "\n" +
                "sensor id: " + sensorID + "\n" +
                "timestamp: " + timestamp + "\n" +
                "json: " + json + "\n" +
                "md5Act: " + md5Act + "\n" + "}\n";
        }

        //ACCESSORS

        //The unique value for this data
        public int ID {
            get { return this.id; }
        }

        public string SensorID {
            get {
                return sensorID.ToString();
            }
            set {
                // Reuses the builder instead of replacing it. A null value leaves the string
                // empty.
                sensorID.Clear();
                sensorID.Append(value);
            }
        }

        /**
         * The encoded json string corresponding to the activity.
         * */
        public string Json {
            get {
                return json.ToString();
            }
            set {
                json.Clear();
                json.Append(value);
            }
        }

        /**
         * A checksum of the corresponding json string.
         * */
        public string Md5Act {
            get {
                return md5Act.ToString();
            }
            set {
                md5Act.Clear();
                md5Act.Append(value);
            }
        }

        /**
         * The time of the first point of this activity.
         * */
        public int Timestamp {
            get {
                return timestamp;
            }
            set {
                timestamp = value;
            }
        }
    }  // class LBActData

}  // namespace TalleRix.DataModel.Data
