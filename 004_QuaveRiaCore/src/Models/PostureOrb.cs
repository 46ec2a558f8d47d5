/*
 * Keeps one day's posture state (level, the time since that level, good hours and goal hours) and
 * raises PropertyChanged only when a setter receives a new value. The two hour setters also
 * recompute GoalPercentage, so it follows whichever of the two changed last. GetSerializedString
 * writes the four fields as pipe-separated text. SetSerializedString reads them back in the same
 * order and leaves any field whose text fails to parse as it was.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using QuaveRia.Core.Enums;

namespace QuaveRia.Core.Models
{
    /// <summary>
    /// Daily posture state that raises change notifications and round-trips to a pipe-separated
    /// string, the posture counterpart of ActivityOrb.
    /// </summary>
    public class PostureOrb : Orb, INotifyPropertyChanged
    {
        #region Private Fields

        private int _goodPostureHours;

        private int _goalPostureHours;

        private PostureLevelType _postureLevelType;

        private DateTime? _postureSinceDate;

        #endregion

        #region Public Properties

        public PostureLevelType PostureLevelType
        {
            get { return _postureLevelType; }
            set
            {
                if (value == _postureLevelType) return;
                _postureLevelType = value;

                OnPropertyChanged("PostureLevelType");
            }
        }

        public DateTime? PostureSinceDate
        {
            get { return _postureSinceDate; }
            set
            {
                if (value == _postureSinceDate) return;
                _postureSinceDate = value;

                OnPropertyChanged("PostureSinceDate");
            }
        }

        public int GoodPostureHours
        {
            get { return _goodPostureHours; }
            set
            {
                if (value == _goodPostureHours) return;
                _goodPostureHours = value;

                if (GoalPostureHours > 0)
                {
                    // The division truncates toward zero and is capped at 100, so 3 of 8 hours
                    // gives 37 and 10 of 8 gives 100; with no positive goal, GoalPercentage is
                    // left unchanged.
                    var goalPercentage = (int)(((double)value / (double)GoalPostureHours) * 100);
                    GoalPercentage = goalPercentage > 100 ? 100 : goalPercentage;
                }

                OnPropertyChanged("GoodPostureHours");
            }
        }

        public int GoalPostureHours
        {
            get { return _goalPostureHours; }
            set
            {
                if (value == _goalPostureHours) return;
                _goalPostureHours = value;

                if (value > 0)
                {
                    var goalPercentage = (int)(((double)GoodPostureHours / (double)value) * 100);
                    GoalPercentage = goalPercentage > 100 ? 100 : goalPercentage;
                }
                else GoalPercentage = 0;

                OnPropertyChanged("GoalPostureHours");
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Field order is the format: level, date, hours, goal.
        /// </summary>
        public override string GetSerializedString()
        {
            var rv = new List<string>
                     {
                         PostureLevelType.ToString(),
                         PostureSinceDate.HasValue ? PostureSinceDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : string.Empty,
                         GoodPostureHours.ToString(CultureInfo.InvariantCulture),
                         GoalPostureHours.ToString(CultureInfo.InvariantCulture),
                     };

            return string.Join("|", rv);
        }

        public override void ResetValues()
        {
            PostureLevelType = PostureLevelType.NoData;
            PostureSinceDate = null;
            // Going through the setters fires a notification for every field that changes, and
            // setting the goal to 0 last forces GoalPercentage to 0.
            GoodPostureHours = 0;
            GoalPostureHours = 0;
        }

        public override void SetSerializedString(string data)
        {
            // Input with fewer than four parts changes nothing, and parts after the fourth are
            // ignored.
            if (string.IsNullOrWhiteSpace(data) || data.Split('|').Length < 4)
                return;

            var parsedData = data.Split('|');

            PostureLevelType postureLevelType;
            if (Enum.TryParse(parsedData[0], out postureLevelType))
                PostureLevelType = postureLevelType;

            DateTime postureLevelDateTime;
            // A blank date clears the value, but a date in any other format keeps the previous
            // one.
            if (string.IsNullOrWhiteSpace(parsedData[1])) PostureSinceDate = null;

            else if (DateTime.TryParseExact(parsedData[1], "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out postureLevelDateTime))
                PostureSinceDate = postureLevelDateTime;

            int intValue;
            if (int.TryParse(parsedData[2], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) GoodPostureHours = intValue;

            // The goal is set after the hours, so its setter recomputes the percentage from the
            // newly read hours. With NumberStyles.Number, text such as "1,000" parses as 1000.
            if (int.TryParse(parsedData[3], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) GoalPostureHours = intValue;
        }

        #endregion
    }
}
