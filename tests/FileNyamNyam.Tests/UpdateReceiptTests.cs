/*
 * Checks that Check reports each attempt started by UpdateReceipt.Begin exactly once, with a
 * different message for a target above the running version than for one the running version has
 * reached.
 */
using Xunit;

namespace FileNyamNyam.Tests;

public class UpdateReceiptTests
{
    [Fact]
    public void AnAttemptIsReportedOnceAndAsDoneOnlyWhenTheRunningVersionReachedIt()
    {
        UpdateReceipt.Begin("9.0.0");
        Assert.Contains("완료되지", UpdateReceipt.Check(new Version(0, 2, 14)));
        Assert.Null(UpdateReceipt.Check(new Version(0, 2, 14)));
        UpdateReceipt.Begin("0.2.14");
        Assert.Equal("v0.2.14로 업데이트됐어요.", UpdateReceipt.Check(new Version(0, 2, 14)));
        Assert.Null(UpdateReceipt.Check(new Version(0, 2, 14)));
    }
}
