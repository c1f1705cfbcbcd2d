/*
 * Orders UploadInfo objects by CachedDateTime, oldest first in an ascending sort. The text must be
 * three space-separated tokens: year-month-day with dashes, hour:minute:second with colons, and a
 * third token that is ignored. Anything else yields DateTime's default value, which sorts before
 * every parsed date.
 */
using System;
using System.Collections.Generic;
using FileCacheServiceAgent.Update.Objects;

namespace FileCacheServiceAgent.Update
{
    public class UploadInfoComparer : IComparer<UploadInfo>
    {
        public int Compare(UploadInfo x, UploadInfo y)
        {
            var aDateTime = StringToDateTime(x.CachedDateTime);
            var bDateTime = StringToDateTime(y.CachedDateTime);
            return DateTime.Compare(aDateTime, bDateTime);
        }

        private DateTime StringToDateTime(string inDate)
        {
            inDate = inDate.Trim();
            if (string.IsNullOrEmpty(inDate))
            {
                return new DateTime();
            }
            var dateArray = inDate.Split(' ');
            // Exactly three tokens are required: a value with only a date and time, or with a
            // double space (which produces an empty token), returns the default.
            if (dateArray.Length != 3)
            {
                return new DateTime();
            }
            var datePart = dateArray[0];
            var timePart = dateArray[1];

            var year_month_day = datePart.Split('-');
            if (year_month_day.Length != 3)
            {
                return new DateTime();
            }

            var hours_minutes_seconds = timePart.Split(':');
            if (hours_minutes_seconds.Length != 3)
            {
                return new DateTime();
            }

            DateTime result;
            try
            {
                // Convert.ToInt32 throws on non-numeric parts, and the DateTime constructor throws
                // on out-of-range fields such as month 13 or minute 60. Both land in the catch and
                // give the default.
                result = new DateTime(Convert.ToInt32(year_month_day[0]),
                    Convert.ToInt32(year_month_day[1]),
                    Convert.ToInt32(year_month_day[2]),
                    Convert.ToInt32(hours_minutes_seconds[0]),
                    Convert.ToInt32(hours_minutes_seconds[1]),
                    Convert.ToInt32(hours_minutes_seconds[2]));
            }
            catch (Exception e)
            {
                result = new DateTime();
            }

            return result;
        }
    }
}
