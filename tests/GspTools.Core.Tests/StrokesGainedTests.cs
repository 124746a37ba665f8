using GspTools.Core.Services;
using Lie = GspTools.Core.Services.StrokesGainedBaseline.Lie;

namespace GspTools.Core.Tests;

public class StrokesGainedTests
{
    [Fact]
    public void A_shot_from_the_rough_is_expected_to_take_more_strokes_the_farther_out_it_lies()
    {
        Assert.True(StrokesGainedBaseline.Expected(220, Lie.Rough) < StrokesGainedBaseline.Expected(230, Lie.Rough));
        Assert.True(StrokesGainedBaseline.Expected(230, Lie.Rough) < StrokesGainedBaseline.Expected(240, Lie.Rough));
    }
}
