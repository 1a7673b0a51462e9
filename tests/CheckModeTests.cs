namespace Zalveno.Tests;

/// <summary>The check modes, each run as the built program with its flag.</summary>
public class CheckModeTests
{
    // Job 18: --briefing-check
    [Fact]
    public void BriefingCheckPassesEveryCheck()
    {
        var (code, output) = Kit.Run("--briefing-check", Kit.NewHome());
        Assert.Equal(0, code);
        Assert.Matches(@"\n\d+ passed, 0 failed", output);
    }
}
