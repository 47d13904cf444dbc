/*
 * Loads the horse master and the breeding-horse and strain master. It checks batch saves, counts
 * of short and empty records, fourteen pedigree columns per horse, and that stored names survive
 * empty fields. A changed horse in a settled race deletes saved predictions and logs the changed
 * column, while an unchanged one keeps them. masterlocal reads 8-wide breeding ids and stops with
 * exit 1 when a later file uses 10.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// master and masterlocal: horses, breeding horses and strains through the stand-in.
public class MasterTests
{
    private static string Blood(int n)
    {
        // Example: Blood(1) is "2020100001".
        return (2020100000 + n).ToString();
    }

    [Fact]
    public void MasterLoadsHorsesInBatchesWithTheirBreedingHorsesAndStrains()
    {
        Program.ResetDatabase();
        var p = new Program();
        // 205 horses plus one UM record only 500 long: the horses take two saves, and the short
        // record is counted once.
        p.Write("DIFN", "DIFN20240105120000.txt", Enumerable.Range(1, 205).Select(n => Rec.Horse(Blood(n), 10)).Concat(new[] { new Rec("UM", "1", 500) }).ToArray());
        // The strain with an empty name is counted and not stored, so strain keeps only
        // 1990000009.
        p.Write("BLDN", "BLDN20240105120000.txt", Rec.Breed("1990000001", "チチ"), Rec.Strain("1990000009", "ケイトウ"), Rec.Strain("1990000001", ""));
        p.Run("master");
        Assert.Equal(0, p.Code);
        Assert.Single(Regex.Matches(p.Err, "breed width 10"));
        Assert.Equal(2, Regex.Matches(p.Err, "fetchlog DIFN 保存").Count);
        Assert.Contains("競走馬マスタが短い\t1", p.Lines);
        Assert.Contains("系統名が空\t1", p.Lines);
        Assert.Equal("205|BR10000100|BR10000113", Program.Sql("SELECT (SELECT count(*) FROM horse), sire_breeding_id, dam_dam_dam_breeding_id FROM horse WHERE blood_id = '2020100001';"));
        Assert.Equal("1990000001|チチ|1990000001\n1990000009||", Program.Sql("SELECT b.breeding_id, b.name, b.sire_breeding_id FROM breeding_horse b ORDER BY 1;"));
        Assert.Equal("1990000009|ケイトウ", Program.Sql("SELECT breeding_id, name FROM strain;"));

        // A breeding horse with empty fields keeps what is stored.
        p.Write("BLDN", "BLDN20240106120000.txt", new Rec("HN", "1", 253).Put(11, "1990000001"));
        // A horse entered in a settled race: unchanged it keeps the saved predictions, changed it drops them.
        Program.Sql("INSERT INTO race (held_year, held_month_day, racecourse_code, meeting_round, meeting_day, race_number, data_kubun) VALUES ('2024', '0106', '05', 1, 1, 1, '7'); INSERT INTO race_entry (race_id, blood_id) VALUES (1, '2020100001'); INSERT INTO prediction_save DEFAULT VALUES;");
        p.Write("DIFN", "DIFN20240106120000.txt", Rec.Horse(Blood(1), 10));
        p.Run("master");
        // The breeding horse keeps its stored name despite the empty HN record, and the unchanged
        // horse leaves the one prediction in place.
        Assert.Equal("チチ|1", Program.Sql("SELECT name, (SELECT count(*) FROM prediction_save) FROM breeding_horse WHERE breeding_id = '1990000001';"));
        // The value at 200 changes the sex code from 1 to 2, which deletes the predictions.
        p.Write("DIFN", "DIFN20240107120000.txt", Rec.Horse(Blood(1), 10).Put(200, "2"));
        p.Run("master");
        Assert.Equal("0|2", Program.Sql("SELECT (SELECT count(*) FROM prediction_save), sex_code FROM horse WHERE blood_id = '2020100001';"));
        // The log line joins the step, the row key, the column and old→new with U+3000 ideographic
        // spaces.
        Assert.Contains("prediction_save を消した\u3000WriteMasters\u3000horse.blood_id=2020100001\u3000sex_code\u30001→2", p.FetchLog);
    }

    [Fact]
    public void MasterLocalReadsEightWidePedigreesAndStopsAtAHorseOfTheOtherWidth()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("DIFN", "DIFN20240105120000.txt", Rec.Horse(Blood(1), 8));
        p.Write("DIFN", "DIFN20240106120000.txt", Rec.Horse(Blood(2), 10));
        // The 8-wide file is read first, and the 10-wide file then stops the run.
        p.Run("masterlocal");
        Assert.Equal(1, p.Code);
        Assert.Contains("breed width 8", p.Err);
        Assert.EndsWith("\t競走馬と繁殖馬で繁殖登録番号の桁が違う", p.Lines.Last());
        // Only the first horse is stored, with 8-character breeding ids.
        Assert.Equal("2020100001|B0000100|B0000113", Program.Sql("SELECT blood_id, sire_breeding_id, dam_dam_dam_breeding_id FROM horse;"));
    }
}
