using Xunit;

public class ReportTests
{
    [Fact]
    public void DayLimitSkipsFilesAfterTheLimitDay()
    {
        var p = new Program().Run("daylimit", "20201231", "RACE20201231235959", "RACE20210101000000");
        Assert.Equal(new[] { "read\tRACE20201231235959", "skip\tRACE20210101000000" }, p.Lines);
    }
}
