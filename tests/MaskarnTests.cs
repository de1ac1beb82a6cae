using Xunit;

namespace MonsterLure.Tests;

public class MaskarnTests
{
    // The poison total grows with time held, is capped at 15 s (half the health), and is 0 without health.
    [Theory]
    [InlineData(100, 9d, 30)]
    [InlineData(100, 20d, 50)]
    [InlineData(100, -1d, 0)]
    [InlineData(0, 9d, 0)]
    public void PoisonBudget_IsCappedAtHalfTheHealth(int health, double seconds, int expected)
        => Assert.Equal(expected, PoisonBudget.Total(health, seconds));
}
