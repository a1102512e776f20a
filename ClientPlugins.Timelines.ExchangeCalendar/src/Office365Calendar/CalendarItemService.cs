using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end, converted from the mailbox's zone to local time and clipped to
        /// [from, to]; null when the item does not overlap that range.
        /// </summary>
        public static Office365CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = ToLocalTime(item.Start.DateTime, mailboxTimeZone);
            var end = ToLocalTime(item.End.DateTime, mailboxTimeZone);
            if (end <= from || start >= to)
                return null;

            return new Office365CalendarItemStartEnd
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }

        private static DateTime ToLocalTime(DateTime mailboxTime, TimeZoneInfo mailboxTimeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(mailboxTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
    }
}
