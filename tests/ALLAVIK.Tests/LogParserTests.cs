/*
 * Checks FR_LogParser.TryParse on one line that splits into its four fields and on a set of lines
 * that it must refuse by returning false.
 */
using ALLAVIK;
using Xunit;

namespace ALLAVIK.Tests
{
    /// <summary>
    /// FR_LogParser's rules: CHANNEL|LEVEL|TIMESTAMP|MESSAGE, channels 1..32 and 55..63, levels 1..4.
    /// </summary>
    public class LogParserTests
    {
        [Fact]
        public void TryParse_SplitsALineAndKeepsPipesOfTheMessage()
        {
            // Only the first three pipes split fields, so the message keeps its own pipe, and Raw
            // holds the whole input unchanged.
            Assert.True(FR_LogParser.TryParse("57|2|2026/12/14 09:30:00.123|RUN a|b", out LogLine line));

            Assert.Equal(57, line.Channel);
            Assert.Equal(2, line.Level);
            Assert.Equal("2026/12/14 09:30:00.123", line.Timestamp);
            Assert.Equal("RUN a|b", line.Message);
            Assert.Equal("57|2|2026/12/14 09:30:00.123|RUN a|b", line.Raw);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("1|2|no message")]
        [InlineData("x|2|ts|m")]
        [InlineData("33|2|ts|m")]
        [InlineData("64|2|ts|m")]
        [InlineData("0|2|ts|m")]
        [InlineData("1|5|ts|m")]
        [InlineData("1|0|ts|m")]
        [InlineData("1|y|ts|m")]
        public void TryParse_RefusesMalformedLines(string text)
        {
            // The refused cases are null, empty, only three fields, a channel that is not a number
            // or lies out of range (0, 33, 64), and a level of 0, 5 or y.
            Assert.False(FR_LogParser.TryParse(text, out _));
        }
    }
}
