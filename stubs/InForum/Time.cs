// Stand-in for the InForum framework's InForum.Types.Time.DatePoint (the framework cannot be had).
using System;

namespace InForum.Types.Time
{
    /// <summary>
    /// A calendar day that normalises like DateSerial: month 0 is December of the year before,
    /// day 0 the last day of the month before.
    /// </summary>
    public struct DatePoint
    {
        private readonly DateTime date;

        public DatePoint(int year, int month, int day)
        {
            date = new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1);
        }

        public override string ToString()
        {
            return date.ToString("yyyy-MM-dd");
        }
    }
}
