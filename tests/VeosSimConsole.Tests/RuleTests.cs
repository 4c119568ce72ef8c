/*
 * Checks TimeParser, which turns a duration string into nanoseconds, with long.MaxValue for
 * infinity. Also checks AsciiTable, which lays out text rows as padded columns. Parser failures
 * surface as VeosCoreException messages that name the property passed in.
 */
using torneTec.Veos.Applications.VeosSimConsole.Internal;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace VeosSimConsole.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// A bare number counts as seconds, ',' may stand for '.', and units ignore case and may follow
    /// a space. 1y is 365 days, and fractional nanoseconds are dropped, so 1.5ns gives 1.
    /// </summary>
    [Theory]
    [InlineData("2.5", 2_500_000_000L)]
    [InlineData("2,5 ms", 2_500_000L)]
    [InlineData("3 S", 3_000_000_000L)]
    [InlineData("7ns", 7L)]
    [InlineData("1.5ns", 1L)]
    [InlineData("4us", 4_000L)]
    [InlineData("1.5m", 90_000_000_000L)]
    [InlineData("2h", 7_200_000_000_000L)]
    [InlineData("1d", 86_400_000_000_000L)]
    [InlineData("1y", 31_536_000_000_000_000L)]
    public void TimeParserReadsEachUnitAndSecondsWithoutOne(string input, long nanoseconds)
    {
        Assert.Equal(nanoseconds, TimeParser.Parse(input, "time"));
    }

    /// <summary>
    /// Any prefix of infinity or maximum counts, so a lone m means maximum while 1.5m means
    /// minutes.
    /// </summary>
    [Theory]
    [InlineData("i")]
    [InlineData("inf")]
    [InlineData("Infinity")]
    [InlineData("m")]
    [InlineData("MAX")]
    public void TimeParserTakesEveryPrefixOfInfinityOrMaximumAsInfinity(string input)
    {
        Assert.Equal(long.MaxValue, TimeParser.Parse(input, "time"));
    }

    /// <summary>
    /// 300y is 300 × 31,536,000,000,000,000 ns, about 9.46e18, which is above long.MaxValue.
    /// Whitespace alone counts as empty.
    /// </summary>
    [Theory]
    [InlineData("-1s", "The following property must not be negative: time.")]
    [InlineData("300y", "The following property is larger than the maximum of 9223372036854775807: time.")]
    [InlineData("soon", "The following property is not a valid number: time.")]
    [InlineData(" ", "The following property must not be empty: time.")]
    public void TimeParserRejectsNegativeTooLargeAndInvalidValues(string input, string message)
    {
        Assert.Equal(message, Assert.Throws<VeosCoreException>(() => TimeParser.Parse(input, "time")).Message);
    }

    [Fact]
    public void AsciiTableDrawsARuleUnderTheHeaderAndPadsEachColumn()
    {
        var table = new AsciiTable();
        table.AddRow("Name", "IP");
        table.AddRow("a", "127.0.0.1");

        // Each column is its longest cell plus one space on each side: 6 for Name and 11 for
        // 127.0.0.1. With the '|', that gives the 18-dash rule.
        Assert.Equal(
            " Name | IP        \n" +
            "------------------\n" +
            " a    | 127.0.0.1 \n",
            table.GetFormattedOutput().Replace("\r\n", "\n"));
        // A table with no rows prints nothing, not even the rule.
        Assert.Equal(string.Empty, new AsciiTable().GetFormattedOutput());
    }
}
