/*
 * Converts between a birth date and an age in whole years, both measured against the local clock.
 */
using System;

namespace QuaveRia.Core.Helpers
{
    public static class CalculateAge
    {
        public static int FromDateTime(DateTime dob)
        {
            var today = DateTime.Now;

            var day = today.Day;
            var month = today.Month;
            var year = today.Year;

            // Year, month and day are subtracted separately, and a year is borrowed when the
            // birthday has not come yet; e.g. today 2024-03-10 with birth 1990-03-15 gives year
            // 34, month 0, day -5, then month -1 and year 33.
            year -= dob.Year;
            month -= dob.Month;
            if (month < 0)
            {
                year--;
                month += 12;
            }
            day -= dob.Day;
            if (day < 0)
            {
                month--;
                if (month < 0)
                {
                    year--;
                }
            }

            var y = year;
            // For example, a computed 214 becomes 14.
            if (y > 120) y %= 200; // common entry error dob > 200 years 
            return y;
        }

        public static DateTime FromAge(int age)
        {
            var now = DateTime.Now;
            var thisMonth = now.Month;
            var thisYear = now.Year;

            var start = thisYear - age;

            // Past June the result is 1 March of the year age years back, otherwise 1 September a
            // year earlier; e.g. age 30 gives 1994-03-01 in July 2024 and 1993-09-01 in March
            // 2024.
            var useMonth = thisMonth > 6 ? 3 : -1;


            if (useMonth < 0)
            {
                start--;
                useMonth = 9;
            }

            // A year below 100 is moved into the 1900s, so 5 becomes 1905.
            if (start < 100) start += 1900;

            return new DateTime(start, useMonth, 1);
        }
    }
}
