/*
 * Checks ClickSequence's double-click rule: after Complete records a click, TakeDouble accepts a
 * second press only within the time limit and the box, and only once.
 */
using System.Windows;
using Xunit;

namespace FileNyamNyam.Tests;

public class ClickTests
{
    static readonly Point At = new(50, 50);
    static readonly Size Box = new(4, 4);

    [Fact]
    public void ASecondClickWithinTheTimeAndBoxIsADoubleClickOnlyOnce()
    {
        var clicks = new ClickSequence();
        Assert.False(clicks.TakeDouble(At, 10, 500, Box));
        clicks.Complete(At, 20);
        // 520 − 20 = 500 ms with 2 px off on each axis still counts as a double.
        Assert.True(clicks.TakeDouble(new Point(52, 48), 520, 500, Box));
        Assert.False(clicks.TakeDouble(At, 530, 500, Box));
    }

    [Fact]
    public void NoDoubleClickAfterResetOrWhenLateFarOrOutOfOrder()
    {
        var clicks = new ClickSequence();
        clicks.Complete(At, 0);
        clicks.Reset();
        Assert.False(clicks.TakeDouble(At, 10, 500, Box));
        clicks.Complete(At, 100);
        // 601 − 100 = 501 ms is over the 500 ms limit.
        Assert.False(clicks.TakeDouble(At, 601, 500, Box));
        clicks.Complete(At, 700);
        // 3 px off in x is outside the 4×4 box, where 2 px was inside.
        Assert.False(clicks.TakeDouble(new Point(53, 50), 710, 500, Box));
        clicks.Complete(At, 800);
        // A press stamped before the recorded click is refused.
        Assert.False(clicks.TakeDouble(At, 790, 500, Box));
    }
}
