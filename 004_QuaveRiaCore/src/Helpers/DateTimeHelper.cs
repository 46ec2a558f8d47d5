/*
 * Finds the date closest to a reference date among a sequence, strictly after it or strictly
 * before it, and returns null when no date qualifies or the sequence is empty.
 */
using System;
using System.Collections.Generic;

namespace QuaveRia.Core.Helpers
{
    public static class DateTimeHelper
    {
        public static DateTime? FindNearestAfter(DateTime currentDate, IEnumerable<DateTime> dates)
        {
            DateTime? newDate = null;

            foreach (var date in dates)
            {
                // A date equal to currentDate is skipped, so an exact match never counts as the
                // nearest date.
                if (date <= currentDate) continue;

                if (newDate == null || date < newDate.Value)
                    newDate = date;
            }

            return newDate;
        }

        public static DateTime? FindNearestBefore(DateTime currentDate, IEnumerable<DateTime> dates)
        {
            DateTime? newDate = null;

            foreach (var date in dates)
            {
                if (date >= currentDate) continue;

                if (newDate == null || date > newDate.Value)
                    newDate = date;
            }

            return newDate;
        }
    }
}
