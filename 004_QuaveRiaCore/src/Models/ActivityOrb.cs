/*
 * Step-counter state whose setters raise a change notification only when the value actually
 * differs, and whose steps and goal setters keep a goal percentage in line with each other. The
 * state round-trips through a pipe-separated text of six fields. GetSerializedString writes that
 * text, SetSerializedString reads it back through the same setters, and ResetValues returns the
 * six stored values to empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using QuaveRia.Core.Enums;

namespace QuaveRia.Core.Models
{
    public class ActivityOrb : Orb, INotifyPropertyChanged
    {
        #region Private Fields

        private int _calories;

        private int _distance;

        private int _goalSteps;

        private int _stepsCount;

        private ActivityLevelType _activityLevelType;

        private DateTime? _activitySinceDate; 

        #endregion

        #region Public Properties

        public ActivityLevelType ActivityLevelType 
        {
            get { return _activityLevelType; }
            set
            {
                // Equal values return early, so assigning the current value raises no
                // notification.
                if (value == _activityLevelType) return;
                _activityLevelType = value;

                OnPropertyChanged("ActivityLevelType");
            } 
        }

        public DateTime? ActivitySinceDate 
        { 
            get { return _activitySinceDate; }
            set 
            {
                if (value == _activitySinceDate) return;
                _activitySinceDate = value;

                OnPropertyChanged("ActivitySinceDate");
            }
        }

        public int StepsCount 
        { 
            get { return _stepsCount; }
            set
            {
                if (value == _stepsCount) return;
                _stepsCount = value;

                if (GoalSteps > 0)
                {
                    // The cast truncates: 7,499 steps against a goal of 10,000 gives 74.99, stored
                    // as 74. With no positive goal, the percentage is left as it was.
                    var goalPercentage = (int)(((double)value / (double)GoalSteps) * 100);
                    // Only the upper end is capped: 12,000 of 10,000 gives 120, stored as 100.
                    GoalPercentage = goalPercentage > 100 ? 100 : goalPercentage;
                }

                OnPropertyChanged("StepsCount");
            }
        }
        
        public int GoalSteps 
        {
            get { return _goalSteps; }
            set
            {
                if (value == _goalSteps) return;
                _goalSteps = value;

                // A zero or negative goal sets the percentage to 0 instead of dividing by it. A
                // positive goal recomputes the percentage from the current step count, so a goal
                // assigned after the steps still yields the right percentage.
                if (value > 0)
                {
                    var goalPercentage = (int)(((double)StepsCount / (double)value) * 100);
                    GoalPercentage = goalPercentage > 100 ? 100 : goalPercentage;
                }
                else GoalPercentage = 0;

                OnPropertyChanged("GoalSteps");
            }
        }

        public int Distance 
        {
            get { return _distance; }
            set
            {
                if (value == _distance) return;
                _distance = value;

                OnPropertyChanged("Distance");
            }
        }

        public int Calories 
        {
            get { return _calories; }
            set
            {
                if (value == _calories) return;
                _calories = value;

                OnPropertyChanged("Calories");
            }
        }
        #endregion

        #region Step Counter - Serialization


        public override string GetSerializedString()
        {
            // Field order is shared with SetSerializedString: level, start time, steps, goal,
            // distance, calories. Invariant culture keeps the numbers free of locale separators; a
            // freshly reset orb writes "NoData||0|0|0|0".
            var rv = new List<string>
                     {
                         ActivityLevelType == ActivityLevelType.NoData ? ActivityLevelType.NoData.ToString() : ActivityLevelType.ToString(),
                         ActivitySinceDate.HasValue ? ActivitySinceDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : string.Empty,
                         StepsCount.ToString(CultureInfo.InvariantCulture),
                         GoalSteps.ToString(CultureInfo.InvariantCulture),
                         Distance.ToString(CultureInfo.InvariantCulture),
                         Calories.ToString(CultureInfo.InvariantCulture),
                     };

            return string.Join("|", rv);
        }

        /// <summary>
        /// Goes through the setters, so listeners hear only about values that were not already
        /// empty. Clearing the steps while the goal is still set drops the percentage to 0 before
        /// the goal is cleared.
        /// </summary>
        public override void ResetValues()
        {
            ActivityLevelType = ActivityLevelType.NoData;
            ActivitySinceDate = null;
            StepsCount = 0;
            GoalSteps = 0;
            Distance = 0;
            Calories = 0;
        }

        public override void SetSerializedString(string data)
        {
            // Text with fewer than six pipe-separated parts leaves the orb untouched; parts after
            // the sixth are ignored.
            if (string.IsNullOrWhiteSpace(data) || data.Split('|').Length < 6)
                return;

            var parsedData = data.Split('|');
            
            ActivityLevelType activityLevelType;
            // Enum.TryParse also accepts a numeric string; an unrecognised value keeps the current
            // level.
            if (Enum.TryParse(parsedData[0], out activityLevelType))
                ActivityLevelType = activityLevelType;

            DateTime activityLevelDateTime;
            // An empty field clears the date, while a field that doesn't match the exact
            // millisecond format keeps the previous date.
            if (string.IsNullOrWhiteSpace(parsedData[1])) ActivitySinceDate = null;

            else if (DateTime.TryParseExact(parsedData[1], "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out activityLevelDateTime))
                ActivitySinceDate = activityLevelDateTime;
            
            int intValue;
            // Steps are applied before the goal, so the goal setter recomputes the percentage from
            // the new count. "1,234" parses as 1234, and an unparsable field keeps the old value.
            if (int.TryParse(parsedData[2], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) StepsCount = intValue;

            if (int.TryParse(parsedData[3], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) GoalSteps = intValue;

            if (int.TryParse(parsedData[4], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) Distance = intValue;
            
            if (int.TryParse(parsedData[5], NumberStyles.Number, CultureInfo.InvariantCulture, out intValue)) Calories = intValue;
        }

        #endregion
    }
}
