/*
 * Runs the report commands, which compute without the client. They choose files by limit day and
 * year, record read tokens in import_file, give the resume time, hold payouts until their race,
 * log pass counts, keep pace data, count short race records, retry the open and format stop lines.
 * Each test compares the printed lines, and bad arguments print 操作が不正 and exit 1.
 */
using System.Linq;
using Xunit;

// The report commands: they never create the client.
public class ReportTests
{
    [Fact]
    public void DayLimitSkipsFilesAfterTheLimitDay()
    {
        // The limit day is inclusive: 23:59:59 on it is read, and midnight after it is skipped.
        var p = new Program().Run("daylimit", "20201231", "RACE20201231235959", "RACE20210101000000");
        Assert.Equal(new[] { "read\tRACE20201231235959", "skip\tRACE20210101000000" }, p.Lines);
    }

    [Fact]
    public void ProgressCountsOnlyFilesOfTheLimitYearUpToTheLimit()
    {
        // The 2019 file prints nothing and is not counted; the 0320 file is past the limit, so the
        // total is 2.
        var p = new Program().Run("progress", "20200315", "RACE20191231120000", "RACE20200105120000", "RACE20200320120000", "RACE20200310120000");
        Assert.Equal(new[] { "file\t1/2", "skip\tRACE20200320120000", "file\t2/2", "total\t2" }, p.Lines);
    }

    [Fact]
    public void SkipFilesPassHonoursReadTokensAndTheLimitWhichLatestIgnores()
    {
        string[] names = { "RACE20200105120000", "RACE20200106120000", "RACE20210106120000", "noname" };
        // The file equal to the head token prints head, a later one is recorded in import_file
        // with its time from the name, one past the limit is skipped, and a name without a time is
        // unread.
        var pass = new Program().Run(new[] { "skipfiles", "pass", "20201231", "RACE20200105120000" }.Concat(names).ToArray());
        Assert.Equal(new[] { "head\tRACE20200105120000", "exec\tINSERT INTO import_file (file_token, loaded_through) VALUES ('RACE20200106120000', TIMESTAMP '2020-01-06 12:00:00') ON CONFLICT (file_token) DO NOTHING;", "save\tRACE20200106120000", "skip\tRACE20210106120000", "unread\tnoname" }, pass.Lines);
        var latest = new Program().Run(new[] { "skipfiles", "latest", "20201231", "RACE20200105120000" }.Concat(names).ToArray());
        // latest saves every timed file, ignoring both the head token and the limit.
        Assert.Equal(new[] { "save\tRACE20200105120000", "save\tRACE20200106120000", "save\tRACE20210106120000", "unread\tnoname" }, latest.Lines.Where(l => !l.StartsWith("exec")));
    }

    [Fact]
    public void SkipFilesFromGivesTheResumeTimeOrNeedInitial()
    {
        // A date gives its midnight as yyyyMMddHHmmss, while "-" gives an empty time and
        // need_initial.
        Assert.Equal(new[] { "from\t20240105000000" }, new Program().Run("skipfiles", "from", "2024-01-05").Lines);
        Assert.Equal(new[] { "from\t", "need_initial" }, new Program().Run("skipfiles", "from", "-").Lines);
    }

    [Fact]
    public void ForgetGateWritesPredictionDeletesOnlyWhenSavedPredictionsExist()
    {
        Assert.Equal(new[] { "forget\t0", "delete\t0" }, new Program().Run("skipfiles", "forgetgate", "0").Lines);
        Assert.Equal(new[] { "forget\t1", "delete\t1" }, new Program().Run("skipfiles", "forgetgate", "1").Lines);
    }

    [Fact]
    public void PayFirstHoldsAPayoutUntilItsRaceArrives()
    {
        var p = new Program().Run("skipfiles", "payfirst", "-");
        // One payout arrives before its race, is held, and is written once the race comes, leaving
        // nothing pending.
        Assert.Equal(new[] { "pending\t1", "held\t0", "early_pay\t0", "wrote_pay\t1", "pending_left\t0", "held_after\t0", "reread\t0", "local\t0", "unmatched\t1" }, p.Lines);
    }

    [Fact]
    public void FetchMeasureLogsPassCountsAndFetchTimes()
    {
        var p = new Program().Run("skipfiles", "fetchmeasure", "-");
        Assert.Equal(0, p.Code);
        Assert.Contains("fetchlog RACE 1回目 結んだ払戻 1 書いた払戻 1 戻したファイル 1 捨てた払戻 1 払戻だけのファイル 1 保留が残った 0 読み直し 1", p.Err);
        Assert.Contains("fetchlog RACE 2020年 書いたレース 0 書いた払戻 1", p.Err);
        // The times vary from run to run, so only their numeric form is matched.
        Assert.Matches("fetchlog RACE JVGets [0-9.]+秒 コピー [0-9.]+秒 保存 0回 [0-9.]+秒 予想の確認 0回 [0-9.]+秒 GC 1回 [0-9.]+秒", p.Err);
    }

    [Fact]
    public void PayRereadKeepsOnlySavedFiles()
    {
        Assert.Equal(new[] { "held reread", "empty reread", "saved keep", "again reread" }, new Program().Run("payreread").Lines);
    }

    [Fact]
    public void PaceKeepKeepsPaceOfAnEmptyRecord()
    {
        Assert.Equal(new[] { "kept\t345\t120\t1", "replaced\t360\t130\t2", "empty_lap_delete\t0", "empty_corner_delete\t0", "filled_lap_delete\t1", "filled_corner_delete\t1" }, new Program().Run("pacekeep").Lines);
    }

    [Fact]
    public void ShortRaCountsShortRaceRecordsPerFile()
    {
        // Arguments come as file and length pairs, counted per file; an odd count is rejected.
        Assert.Equal(new[] { "short_ra\ta\t1", "short_ra\tb\t1" }, new Program().Run("shortra", "a", "900", "a", "1000", "b", "891").Lines);
        var unpaired = new Program().Run("shortra", "a", "900", "b");
        Assert.Equal(new[] { "操作が不正" }, unpaired.Lines);
        Assert.Equal(1, unpaired.Code);
    }

    [Fact]
    public void AuthOpenRetriesAuthFailuresTwiceWithAWaitEach()
    {
        // The open results are given in order. The expected output shows two retries, each after a
        // wait of 1, before opening with 0.
        var ok = new Program().Run("authopen", "-111", "-308", "0");
        Assert.Equal("opened\t0", ok.Lines[0]);
        Assert.Equal("waits\t1,1", ok.Lines[1]);
        Assert.Equal(0, ok.Code);
        // A third failing code exits 1.
        Assert.Equal(1, new Program().Run("authopen", "-111", "-308", "-402").Code);
        var bad = new Program().Run("authopen", "x");
        Assert.Equal(new[] { "コードが不正" }, bad.Lines);
        Assert.Equal(1, bad.Code);
    }

    [Fact]
    public void PrintStopShowsTheDataTimeAndTheReason()
    {
        Assert.Matches("^データの時刻 2024-01-05 12:00:00\t失敗した時刻 [0-9-]+ [0-9:]+\t理由$", new Program().Run("printstop", "2024-01-05 12:00:00", "理由").Lines.Single());
        // Without arguments the data time is 無し, and the default reason is printed.
        Assert.Matches("^データの時刻 無し\t.*\tRACE を開けない -301$", new Program().Run("printstop").Lines.Single());
    }

    [Fact]
    public void WrongOperationsPrintTheirMessageAndExitOne()
    {
        foreach (var args in new[] { new[] { "skipfiles", "nothing", "x" }, new[] { "skipfiles", "sample", "workfile", "A", "B" } })
        {
            var p = new Program().Run(args);
            Assert.Equal(new[] { "操作が不正" }, p.Lines);
            Assert.Equal(1, p.Code);
        }
    }
}
