/*
 * Takes the exec lines printed by the report commands and runs them on the test database, as a SQL
 * script would. Rows for race, horse, entry, weight, odds, pace, workout, import_file and special
 * race numbers are checked in their tables, so each command's SQL must run against the schema in
 * this order.
 */
using System.Linq;
using Xunit;

// The exec lines of the report commands, run on db/schema.sql as the SQL program would run them.
public class SampleTests
{
    private static void Exec(Program p)
    {
        Assert.Equal(0, p.Code);
        // Asserts exit 0 first, then strips the five-character "exec\t" prefix and runs all lines
        // as one script.
        Program.Sql(string.Join("\n", p.Lines.Where(l => l.StartsWith("exec\t")).Select(l => l.Substring(5))));
    }

    private static Rec Work()
    {
        // A workout record 1104 long, with times 00523 at 1025 and 3891 at 1030.
        return new Rec("HC", "1", 1104).Put(7, "1").Put(8, "20200105").Put(16, "0630").Put(23, "2020100001").Put(1025, "00523").Put(1030, "3891");
    }

    [Fact]
    public void RaceAndSampleRowsLandInTheirTables()
    {
        Program.ResetDatabase();
        var p = new Program();
        Exec(p.Run("skipfiles", "race", "2020", "0101", "05", "1", "1", "1"));
        Assert.Equal("1|2|1600", Program.Sql("SELECT count(*), max(data_kubun), max(distance_m) FROM race;"));
        Exec(p.Run("skipfiles", "sample", "horse", "2020100001", "1", "2020-04-01", "BR00000001"));
        Exec(p.Run("skipfiles", "sample", "entry", "3", "2020100001", "57.0", "1"));
        Exec(p.Run("skipfiles", "sample", "weight", "3", "480", "+", "4"));
        Exec(p.Run("skipfiles", "sample", "win", "3", "3.5", "1"));
        Exec(p.Run("skipfiles", "sample", "odds", "7"));
        Assert.Equal("BR00000001|3|480|4|3.5|07", Program.Sql("SELECT h.sire_breeding_id, e.horse_number, e.body_weight_kg, e.weight_diff_kg, o.win_odds, encode(r.body, 'hex') FROM horse h, race_entry e, odds_win_place o, odds_record r;"));
        // A second RA record only 100 long comes after the full one. The race count becomes 2 and
        // three lap rows exist.
        Exec(p.Run("skipfiles", "sample", "race", Rec.Race("7", "20200106", "06", 2).Put(32, "Test Race ").Text, new Rec("RA", "7", 100).Text));
        Assert.Equal("2|3", Program.Sql("SELECT count(*), (SELECT count(*) FROM race_lap) FROM race;"));
        Exec(p.Run("skipfiles", "sample", "work", Work().Text));
        // The same workout from a named file replaces the earlier row, so time3f reads 3900.
        Exec(p.Run("skipfiles", "sample", "workfile", "SLOP20200105120000", "2020-01-05 12:00:00", Work().Put(1030, "3900").Text));
        Assert.Equal("523|3900", Program.Sql("SELECT time4f, time3f FROM training_work;"));
        Exec(p.Run("skipfiles", "pass", "20201231", "-", "RACE20200105120000"));
        // Dropping 2020 removes the SLOP token and keeps the RACE one.
        Exec(p.Run("skipfiles", "dropyear", "2020", "SLOP20200105120000"));
        Assert.Equal("RACE20200105120000", Program.Sql("SELECT file_token FROM import_file;"));
        Exec(p.Run("skipfiles", "special", "RACE20200105120000", Rec.Race("7", "20200101", "05", 1).Put(28, "0123").Text));
        Assert.Equal("0123", Program.Sql("SELECT special_race_number FROM race WHERE racecourse_code = '05';"));
    }

    [Fact]
    public void SpecialSkipsFilesAfter2024AndDropYearLeavesOtherYears()
    {
        // The 2025 file is skipped, and the 2024 file paired with "-" prints nothing.
        var special = new Program().Run("skipfiles", "special", "RACE20250105120000", Rec.Race("7", "20250105", "05", 1).Put(28, "0123").Text, "RACE20240105120000", "-");
        Assert.Equal(new[] { "skip\tRACE20250105120000" }, special.Lines);
        // No token matches 2022, so nothing is dropped.
        Assert.Equal(new[] { "none" }, new Program().Run("skipfiles", "dropyear", "2022", "RACE20200105120000").Lines);
    }
}
