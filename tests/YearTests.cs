using Xunit;

public class YearTests
{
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
        p.Write("RACE", "RAVM20250105120000.txt", Rec.Race("7", "20250105", "05", 1));
        p.Run("year", "2024", "20241231");
        Assert.Equal(0, p.Code);
        Assert.Contains("past_limit\tRAVM20250105120000.txt\t1", p.Lines);
        Assert.Contains("異常区分が表に無い\t1", p.Lines);
        Assert.Contains("レース詳細が短い\t1", p.Lines);
        Assert.Contains("2024\tレース 1\t出走 2\t払戻 1\t単勝複勝 1\tオッズレコード 2", p.Lines);
        Assert.Equal("3|1", Program.Sql("SELECT count(*), count(DISTINCT race_id) FROM race_lap;"));
        Assert.Equal("486|1", Program.Sql("SELECT body_weight_kg, count(*) OVER () FROM race_entry WHERE horse_number = 1;"));
        Assert.Equal("枠連\n馬連", Program.Sql("SELECT kind FROM odds_record ORDER BY kind;"));
        Assert.Equal("RAVM20240106120000\nRAVM20240107120000", Program.Sql("SELECT file_token FROM import_file ORDER BY 1;"));

        p.Run("year", "2024", "20241231");
        Assert.Equal(0, p.Code);
        Assert.Contains("fetchlog ファイル RAVM20240107120000.txt 取り込み済み 0件", p.Err);
    }
}
