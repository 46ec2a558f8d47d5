/*
 * Abstract base for a dated item with a goal percentage that announces its changes. Each setter
 * returns early when the value is unchanged; otherwise it stores the value and raises
 * PropertyChanged. GoalPercentage then also raises PercentageChanged with the new value.
 * Subclasses supply conversion to and from a string and a reset.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaveRia.Core.Models
{
    public abstract class Orb : INotifyPropertyChanged
    {
        private DateTime _date;
        private int _goalPercentage;

        #region Events

        public event EventHandler<int> PercentageChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Protected Members

        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Public Members

        public DateTime Date
        {
            get { return _date; }
            set
            {
                if (value == _date)
                {
                    return;
                }

                _date = value;
                OnPropertyChanged("Date");
            }
        }

        public int GoalPercentage
        {
            get
            {
                return _goalPercentage;
            }

            set
            {
                if (value == _goalPercentage)
                {
                    return;
                }

                _goalPercentage = value;
                OnPropertyChanged("GoalPercentage");

                // Runs after PropertyChanged, so moving from 40 to 75 notifies "GoalPercentage"
                // first, then passes 75.
                if (PercentageChanged != null)
                {
                    PercentageChanged(this, value);
                }
            }
        }

        public bool IsTodayOrb
        {
            get
            {
                var date = Date;
                // Only calendar days against the local clock are compared, so any time today is
                // true, and yesterday at 23:59 is false.
                return date.Date == DateTime.Now.Date;
            }
        }

        public abstract string GetSerializedString();
        public abstract void SetSerializedString(string data);
        public abstract void ResetValues();

        #endregion
    }
}
