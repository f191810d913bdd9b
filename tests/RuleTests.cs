using Xunit;

namespace Anagram.Tests;

/// <summary>
/// The rules that the checks rest on: the error-bound lookup and the pass rule of a test point.
/// </summary>
public class RuleTests
{
    [Theory]
    [InlineData(-0.3, 43.48e-6)]    // sign dropped, between 0 V (31uV) and 0.625 V (57uV) on the 1 V range
    [InlineData(10.25, 570e-6)]     // exactly on the 10 V range's last point
    public void TargetErrorInterpolatesWithinTheSmallestRangeThatHoldsTheValue(double value, double expected)
    {
        Assert.Equal(expected, Program.DCVErrorBounds.TargetError(value), 12);
    }

    [Fact]
    public void TargetErrorRejectsAValueAboveEveryRange()
    {
        var ex = Assert.Throws<AnagramException>(() => Program.DCIErrorBounds.TargetError(0.11));

        Assert.EndsWith("out of range", ex.Message);
    }

    [Fact]
    public void AReadingExactlyOnTheLimitFails()
    {
        var onLimit = new Program.Test(Program.Resolution.HIGH, 1, 1, 0.5) { result = 1.5 };
        var inside = new Program.Test(Program.Resolution.HIGH, 1, 1, 0.5) { result = 1.25 };

        Assert.False(onLimit.IsWithinRange());
        Assert.False(onLimit.IsWithinRange(onLimit.result));
        Assert.True(inside.IsWithinRange());
        Assert.True(inside.IsWithinRange(inside.result));
    }
}
