/*
 * Checks DeadlineSplit's text form, two time spans joined by '*', and how a deadline is worked out
 * from a UTC time plus the offset.
 */
using System;
using Welletec.Pilot.SDK.TaskSample.Extensions;
using Xunit;

namespace Tests
{
    public class DeadlineSplitTests
    {
        [Fact]
        public void ToString_and_Parse_round_trip_including_a_negative_offset()
        {
            var text = DeadlineSplit.ToString(TimeSpan.FromHours(9), TimeSpan.FromHours(-3));
            // The hours print with leading zeros, and the negative offset keeps its sign.
            Assert.Equal("09:00:00*-03:00:00", text);

            var split = DeadlineSplit.Parse(text);
            Assert.Equal(TimeSpan.FromHours(9), split.Split);
            Assert.Equal(TimeSpan.FromHours(-3), split.TimeZoneSplit);
        }

        /// <summary>
        /// Text with no '*', more than one '*', or a part that is not a time span gives null rather
        /// than an exception.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("09:00:00")]
        [InlineData("09:00:00*03:00:00*01:00:00")]
        [InlineData("nine*03:00:00")]
        [InlineData("09:00:00*three")]
        public void Parse_gives_null_for_malformed_text(string text)
        {
            Assert.Null(DeadlineSplit.Parse(text));
        }

        [Fact]
        public void GetNewDeadlineFrom_moves_to_the_next_day_when_the_offset_crosses_midnight()
        {
            var split = DeadlineSplit.Parse("09:00:00*03:00:00");
            var late = new DateTime(2024, 5, 10, 22, 0, 0, DateTimeKind.Utc);
            var early = new DateTime(2024, 5, 10, 10, 0, 0, DateTimeKind.Utc);

            // 22:00 UTC plus 3 h is 01:00 on the 11th, so the 09:00 split falls on the 11th. 10:00
            // plus 3 h is 13:00 on the 10th, which keeps the 10th. The expected values carry no
            // Kind, and DateTime equality ignores Kind.
            Assert.Equal(new DateTime(2024, 5, 11, 9, 0, 0), split.GetNewDeadlineFrom(late));
            Assert.Equal(new DateTime(2024, 5, 10, 9, 0, 0), split.GetNewDeadlineFrom(early));
        }
    }
}
