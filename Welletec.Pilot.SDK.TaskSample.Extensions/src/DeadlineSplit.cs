/*
 * Holds a pair of time spans and converts them to and from one text form joined by an asterisk.
 * Parse returns null instead of throwing on any malformed input.
 */
using System;

namespace Welletec.Pilot.SDK.TaskSample.Extensions
{
    public class DeadlineSplit
    {
        private DeadlineSplit(TimeSpan split, TimeSpan timeZoneSplit)
        {
            Split = split;
            TimeZoneSplit = timeZoneSplit;
        }

        public TimeSpan Split { get; }
        public TimeSpan TimeZoneSplit { get; }

        public static string ToString(TimeSpan split, TimeSpan timeZoneSplit) => $"{split}*{timeZoneSplit}";

        public static DeadlineSplit Parse(string splitStr)
        {
            if (string.IsNullOrEmpty(splitStr))
                return null;

            // Exactly one asterisk is allowed. "09:00*03:00" splits into two parts, while
            // "09:00*03:00*1" splits into three and returns null.
            var parts = splitStr.Split('*');
            if (parts.Length != 2)
                return null;

            if (!TimeSpan.TryParse(parts[0], out var dayDurationSplit))
                return null;

            if (!TimeSpan.TryParse(parts[1], out var timeZoneDurationSplit))
                return null;

            return new DeadlineSplit(dayDurationSplit, timeZoneDurationSplit);
        }
    }
}
