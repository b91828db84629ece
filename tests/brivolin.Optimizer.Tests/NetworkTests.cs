/*
 * Pins the grade thresholds and the jitter formula in SpeedTestMath, with rows placed on the
 * boundaries.
 */
using brivolin.Optimizer.Network;
using Xunit;

namespace brivolin.Optimizer.Tests;

public class NetworkTests
{
    /// <summary>
    /// Download and upload grades switch exactly at their thresholds, and a missing rate reads "Not
    /// available".
    /// </summary>
    [Theory]
    [InlineData(100.0, "Excellent")]
    [InlineData(25.0, "Good")]
    [InlineData(24.9, "Fair")]
    [InlineData(null, "Not available")]
    public void DownloadGrade_bounds_are_inclusive(double? mbps, string grade) => Assert.Equal(grade, SpeedTestMath.DownloadGrade(mbps));

    [Theory]
    [InlineData(20.0, "Excellent")]
    [InlineData(5.0, "Good")]
    [InlineData(4.9, "Fair")]
    public void UploadGrade_bounds_are_inclusive(double mbps, string grade) => Assert.Equal(grade, SpeedTestMath.UploadGrade(mbps));

    /// <summary>
    /// Latency is graded in the other direction: a value equal to a bound already falls in the
    /// next, worse grade.
    /// </summary>
    [Theory]
    [InlineData(29.9, "Low latency")]
    [InlineData(30.0, "Moderate latency")]
    [InlineData(80.0, "High latency")]
    public void LatencyGrade_upper_bounds_are_exclusive(double ms, string grade) => Assert.Equal(grade, SpeedTestMath.LatencyGrade(ms));

    [Fact]
    public void Jitter_is_mean_successive_difference_and_needs_two_samples()
    {
        // Successive differences are |30-20| = 10 and |25-30| = 5, and their mean is 7.5; a single
        // sample has no difference, so the result is null.
        Assert.Equal(7.5, SpeedTestMath.MeanSuccessiveJitter([20, 30, 25]));
        Assert.Null(SpeedTestMath.MeanSuccessiveJitter([20]));
    }
}
