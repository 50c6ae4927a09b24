/*
 * Computes a UTC deadline as midnight of the given UTC day plus Split, moved by the number of days
 * the TimeZoneSplit offset crosses.
 */
using System;

namespace Welletec.Pilot.SDK.TaskSample.Extensions
{
    public static class DeadlineSplitCalculator
    {
        public static DateTime GetNewDeadlineFromNow(this DeadlineSplit deadlineSplit)
        {
            var utcNow = DateTime.UtcNow;
            return deadlineSplit.GetNewDeadlineFrom(utcNow);
        }

        public static DateTime GetNewDeadlineFrom(this DeadlineSplit deadlineSplit, DateTime utcNow)
        {
            utcNow = utcNow.ToUniversalTime();
            var from = utcNow.Date;
            var to = utcNow.Add(deadlineSplit.TimeZoneSplit);
            // At 22:00 UTC with TimeZoneSplit 03:00, to lands on the next date, so one day is
            // added. At 10:00 UTC no day is added.
            var daysInterval = to.Date - utcNow.Date;
            var newDeadline = from.Add(deadlineSplit.Split).AddDays(daysInterval.Days);
            return newDeadline;
        }
    }
}
