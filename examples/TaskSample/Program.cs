using System;
using Welletec.Pilot.SDK.TaskSample.Extensions;

namespace TaskSample
{
    /// <summary>
    /// Example for the task library: parses a "split*offset" text and prints the deadline it gives from now.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            var text = args.Length > 0 ? args[0] : null;
            var split = DeadlineSplit.Parse(text);
            if (split == null)
            {
                Console.WriteLine($"'{text}' is not a deadline split (expected \"split*offset\", e.g. 09:00:00*03:00:00)");
                return;
            }

            Console.WriteLine($"Split: {split.Split}, time zone offset: {split.TimeZoneSplit}");
            Console.WriteLine($"As text: {DeadlineSplit.ToString(split.Split, split.TimeZoneSplit)}");
            Console.WriteLine($"New deadline from now (UTC): {split.GetNewDeadlineFromNow():yyyy-MM-dd HH:mm:ss}");
        }
    }
}
