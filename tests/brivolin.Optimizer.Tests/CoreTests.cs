using brivolin.Optimizer.Core;
using Xunit;

namespace brivolin.Optimizer.Tests;

public class CoreTests
{
    [Theory]
    [InlineData(599, true)]
    [InlineData(600, false)]
    public void StackSplit_stacks_only_when_both_panes_and_gap_do_not_fit(double width, bool stacked)
        => Assert.Equal(stacked, LayoutBreakpoints.StackSplit(width, 300, 280, 20));

    [Fact]
    public void Fail_keeps_error_code_and_current_state_as_before_state()
    {
        var r = OptimizationResult.Fail("x", "denied", errorCode: "E_ACCESS", currentState: "On");
        Assert.False(r.Succeeded);
        Assert.Equal("E_ACCESS", r.ErrorCode);
        Assert.Equal("On", r.BeforeState);
    }
}
