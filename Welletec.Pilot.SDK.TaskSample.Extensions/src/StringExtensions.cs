/*
 * Removes every character that is not a letter or digit, so "Task-Name 1" becomes "TaskName1".
 */
using System.Linq;

namespace Welletec.Pilot.SDK.TaskSample.Extensions
{
    internal static class StringExtensions
    {
        public static string GetXamlName(this string value) =>
            new string(value.Where(char.IsLetterOrDigit).ToArray());
    }
}
