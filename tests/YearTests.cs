/*
 * Tests of Program's year, years and special commands loading stored RACE records into the
 * database. Each test writes record files with Program.Write, runs a command with Run, and then
 * checks the exit code, the printed lines, the error stream, the fetch log and SQL queries. The
 * database is shared and persists between runs, so most tests call ResetDatabase first, and later
 * runs in a test see what earlier runs stored.
 */
using System.IO;
using System.Linq;
using Xunit;

// year, years and special: stored RACE data through the stand-in into the database.
public class YearTests
{
    /// <summary>
    /// Three entries are written but only two are counted and stored; the one changed at offset 331
    /// is not among them.
    /// </summary>
    [Fact]
    public void YearLoadsRacesOncePerFileAndHoldsPayoutsUntilTheirRace()
    {
        Program.ResetDatabase();
        var p = new Program();
        // The payout of race 1 comes a file before its race.
        p.Write("RACE", "RAVM20240106120000.txt", Rec.Pay("20240106", "05", 1));
        p.Write("RACE", "RAVM20240107120000.txt",
            Rec.Race("7", "20240106", "05", 1),
            Rec.Entry("20240106", "05", 1, 1, "2020100001", 1),
            Rec.Entry("20240106", "05", 1, 2, "2020100002", 2).Put(331, "X"),
            Rec.Entry("20240106", "05", 1, 3, "2020100003", 3),
            Rec.Weight("20240106", "05", 1, 1, "486"),
            Rec.WinOdds("4", "20240106", "05", 1, 1),
            Rec.Odds("O2", "4", "20240106", "05", 1),
            new Rec("RA", "7", 500));
        // This file's name lies past the end argument of the run, so it is reported as past_limit
        // and never reaches import_file.
        p.Write("RACE", "RAVM20250105120000.txt", Rec.Race("7", "20250105", "05", 1));
        // The arguments are the year and then the end limit that file names are compared against.
        p.Run("year", "2024", "20241231");
        Assert.Equal(0, p.Code);
        Assert.Contains("past_limit\tRAVM20250105120000.txt\t1", p.Lines);
        Assert.Contains("異常区分が表に無い\t1", p.Lines);
        Assert.Contains("レース詳細が短い\t1", p.Lines);
        Assert.Contains("2024\tレース 1\t出走 2\t払戻 1\t単勝複勝 1\tオッズレコード 2", p.Lines);
        Assert.Contains("fetchlog RACE 2024年 書いたレース 1 書いた払戻 1", p.Err);
        // The single loaded race holds three lap rows.
        Assert.Equal("3|1", Program.Sql("SELECT count(*), count(DISTINCT race_id) FROM race_lap;"));
        Assert.Equal("486|1", Program.Sql("SELECT body_weight_kg, count(*) OVER () FROM race_entry WHERE horse_number = 1;"));
        Assert.Equal("枠連\n馬連", Program.Sql("SELECT kind FROM odds_record ORDER BY kind;"));
        Assert.Equal("RAVM20240106120000\nRAVM20240107120000", Program.Sql("SELECT file_token FROM import_file ORDER BY 1;"));

        // Both file tokens are already in import_file, so a rerun of the same files writes nothing
        // and logs zero for the file.
        p.Run("year", "2024", "20241231");
        Assert.Equal(0, p.Code);
        Assert.Contains("fetchlog ファイル RAVM20240107120000.txt 取り込み済み 0件", p.Err);
    }

    /// <summary>
    /// Each year argument gets its own pass, so two files with one race each give two held years
    /// and two import_file rows.
    /// </summary>
    [Fact]
    public void YearsLoadsEachYearItIsGiven()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("RACE", "RAVM20230106120000.txt", Rec.Race("7", "20230105", "06", 1));
        p.Write("RACE", "RAVM20240106120000.txt", Rec.Race("7", "20240105", "06", 1));
        p.Run("years", "2023", "2024");
        Assert.Equal(0, p.Code);
        Assert.Equal("2023\n2024", Program.Sql("SELECT held_year FROM race ORDER BY 1;"));
        Assert.Equal("2", Program.Sql("SELECT count(*) FROM import_file;"));
    }

    /// <summary>
    /// A saved prediction survives a reload whose race fields are identical, but it is deleted once
    /// a stored field changes.
    /// </summary>
    [Fact]
    public void SavedPredictionsGoWhenAnOldRaceChangesAndStayWhenItDoesNot()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("RACE", "RAVM20240106120000.txt", Rec.Race("7", "20240106", "05", 1));
        p.Run("year", "2024", "20241231");
        // Adds one row so the later counts show whether the reload deleted it.
        Program.Sql("INSERT INTO prediction_save DEFAULT VALUES;");
        p.Write("RACE", "RAVM20240107120000.txt", Rec.Race("7", "20240106", "05", 1));
        p.Run("year", "2024", "20241231");
        Assert.Equal("1", Program.Sql("SELECT count(*) FROM prediction_save;"));
        // Writing 1800 at offset 697 changes distance_m from 1600, which is the change that
        // removes prediction_save and is named in the fetch log.
        p.Write("RACE", "RAVM20240108120000.txt", Rec.Race("7", "20240106", "05", 1).Put(697, "1800"));
        p.Run("year", "2024", "20241231");
        Assert.Equal(0, p.Code);
        Assert.Equal("0|1800", Program.Sql("SELECT (SELECT count(*) FROM prediction_save), distance_m FROM race;"));
        Assert.Contains("prediction_save を消した\u3000WriteRaces\u3000race.id=1\u3000distance_m\u30001600→1800", p.FetchLog);
    }

    /// <summary>
    /// The command only updates races that are already in the race table; race 2 is never loaded,
    /// so its special number is not stored.
    /// </summary>
    [Fact]
    public void SpecialFillsSpecialNumbersOfLoadedRaces()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("RACE", "RAVM20240106120000.txt", Rec.Race("7", "20240106", "05", 1));
        p.Run("year", "2024", "20241231");
        p.Write("RACE", "RAVM20240107120000.txt", Rec.Race("7", "20240106", "05", 1).Put(28, "0123"), Rec.Race("7", "20240106", "05", 2).Put(28, "0456"));
        p.Write("RACE", "RAVM20250107120000.txt", Rec.Race("7", "20240106", "05", 1).Put(28, "0999"));
        p.Run("special");
        Assert.Equal(new[] { "読んだファイル\t2", "更新\t1", "0件\t1" }, p.Lines);
        // The value from the later-named file is not what remains in the race table.
        Assert.Equal("0123", Program.Sql("SELECT special_race_number FROM race;"));
    }

    /// <summary>
    /// The record holds a day that does not exist, so the database rejects the insert with an
    /// out-of-range error.
    /// </summary>
    [Fact]
    public void ASqlErrorStopsTheLoadWithTheDatabasesMessageAndMarksNoFile()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("RACE", "RAVM20240301120000.txt", Rec.Race("7", "20240230", "05", 1));
        p.Run("year", "2024", "20241231");
        Assert.Equal(1, p.Code);
        Assert.Matches("^データの時刻 無し\t.*\t.*out of range", p.Lines.Last());
        // The failure leaves no race and no import_file row behind, so the file is not marked as
        // loaded.
        Assert.Equal("0|0", Program.Sql("SELECT count(*), (SELECT count(*) FROM import_file) FROM race;"));
    }

    /// <summary>
    /// This test skips ResetDatabase because every run stops before writing anything.
    /// </summary>
    [Fact]
    public void LoadsStopWithTheReasonWhenCancelledOrWithoutTheSqlProgram()
    {
        var p = new Program();
        p.Write("RACE", "RAVM20240106120000.txt", Rec.Race("7", "20240106", "05", 1));
        // A cancel path naming the file being read stops the load with the reason cancelled.
        p.Env["BOON_FETCH_CANCEL"] = Path.Combine(p.Data, "RACE", "RAVM20240106120000.txt");
        Assert.Matches("^データの時刻 .*\tcancelled$", p.Run("year", "2024", "20241231").Lines[0]);
        Assert.Equal(1, p.Code);
        // Env values carry over between runs on the same Program, so each step clears the previous
        // variable before setting the next.
        p.Env["BOON_FETCH_CANCEL"] = "";
        p.Env["BOON_RUN_SQL_EXE"] = "";
        Assert.EndsWith("\tデータベースへ接続するプログラムが見つかりません", p.Run("year", "2024", "20241231").Lines[0]);
        p.Env.Remove("BOON_RUN_SQL_EXE");
        p.Env["BOON_SCREEN_PORT"] = "";
        Assert.EndsWith("\t画面のポートが渡されていません", p.Run("year", "2024", "20241231").Lines[0]);
    }
}
