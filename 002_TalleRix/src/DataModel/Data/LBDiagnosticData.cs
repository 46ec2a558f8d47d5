/*
 * Holds one diagnostic record with a sensor id, an integer timestamp and JSON text, and can fill
 * it from the current row of an SQLite reader. Columns are matched by name against the
 * LBActDatabase column constants, and null columns keep the defaults set by Clear.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Text;
using TalleRix.DataModel.Core;

namespace TalleRix.DataModel.Data
{
	public class LBDiagnosticData
	{
		//
		// methods
		//
		public LBDiagnosticData()
		{
			this.Clear();
		}

		public LBDiagnosticData(SQLiteDataReader cursor)
		{
			// Clear must run first, because the builders start out null and the Append calls below
			// would throw on them.
			this.Clear();

			int numCols = cursor.FieldCount;

			for(int i = 0; i < numCols; ++i)
			{
				// Null columns are skipped, so an empty builder or a zero timestamp can mean that
				// the value was missing.
				if(!cursor.IsDBNull(i))
				{
					String colName = cursor.GetName(i);

					if(LBActDatabase.DiagColumnJson.Equals(colName))
					{
						this.json.Append(cursor.GetString(i));
					}
					else if(LBActDatabase.DiagColumnSensorID.Equals(colName))
					{
						this.sensorID.Append(cursor.GetString(i));
					}
					else if(LBActDatabase.DiagColumnTimestamp.Equals(colName))
					{
						this.timestamp = cursor.GetInt32(i);
					}
				}
			}
		}

		/// <summary>
		/// Fresh builders are created rather than emptied, so builders handed out earlier through
		/// the properties keep their text.
		/// </summary>
		private void Clear()
		{
			this.sensorID = new StringBuilder(32);
			this.json = new StringBuilder(1024);
			this.timestamp = 0;
		}

		public override String ToString()
		{
			return "{\n" +
				"sensor id: "  + sensorID + '\n' +
				"timestamp: "  + timestamp + '\n' +
				"json: "  + json + '\n' +
				"}\n";
		}

		//
		// accessors and mutators
		//
		public StringBuilder SensorID
		{
			get { return sensorID; }
			set { sensorID = value; }
		}

		public StringBuilder Json
		{
			get { return json; }
			set { json = value; }
		}

		public int Timestamp
		{
			get { return timestamp; }
			set { timestamp = value; }
		}

		//
		// class members
		//
		private StringBuilder sensorID;
		private StringBuilder json;
		private int timestamp;
	}
}
