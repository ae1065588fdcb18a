using SytaRio.Core.Text;
using Xunit;

namespace SytaRio.Tests.Core;

public class DurationTextTests
{
    [Theory]
    [InlineData(754_000L, "12:34")]         // under an hour: minutes unpadded
    [InlineData(5_000L, "0:05")]
    [InlineData(3_600_000L, "1:00:00")]     // from one hour on: hours shown
    [InlineData(94_003_000L, "26:06:43")]   // hours do not wrap at 24
    [InlineData(-5_000L, "0:00")]           // negative spans clamp to zero
    public void Format_prints_spans_culture_independently(long milliseconds, string expected)
    {
        Assert.Equal(expected, DurationText.Format(milliseconds));
    }
}
