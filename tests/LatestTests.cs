/*
 * Checks that latest loads stored files only from the resume day held in fetch_time, then applies
 * each realtime kind. Weight, weather, scratch and jockey change, settled race and WIN5 records
 * update the race, race_entry, meeting_condition, odds and win5 tables. A second run shows that a
 * scratch missing from the feed is undone. Without a resume day nothing is written. meetingchange
 * prints the SQL that latest runs for change records without touching the database.
 */
using System;
using System.Globalization;
using Xunit;

// latest: stored data since fetch_time.latest_from_on, then the realtime parts; meetingchange.
public class LatestTests
{
    private static string Day(int offset)
    {
        // Adding nine hours to UTC gives the UTC+9 calendar day, so Today does not depend on the
        // machine's time zone.
        return DateTime.UtcNow.AddHours(9).AddDays(offset).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stamp is Today's month and day followed by 0930, the time written into every change record.
    /// </summary>
    private static readonly string Today = Day(0), Key = Today + "05010101", Stamp = Today.Substring(4) + "0930";

    private static Rec Weather(string turf)
    {
        // Only the value at 35 varies, so two weather records for the same course differ in turf
        // going alone.
        return new Rec("WE", "1", 42).Put(11, Today).Put(19, "05010125").Put(25, Stamp).Put(33, "1").Put(34, "3").Put(35, turf).Put(36, "1");
    }

    private static Rec Scratch(int horseNo)
    {
        return new Rec("AV", "1", 80).Key(Today, "05", 1, 1, 1).Put(27, Stamp).Put(35, horseNo, 2);
    }

    private static Rec JockeyChange(int horseNo)
    {
        return new Rec("JC", "1", 163).Key(Today, "05", 1, 1, 1).Put(27, Stamp).Put(35, horseNo, 2).Put(76, "00777").Put(119, "00666");
    }

    private static Rec Win5(string course)
    {
        Rec r = new Rec("WF", "1", 7215).Put(11, Today).Put(67, "00000012345");
        // The five legs sit 8 bytes apart from 21, with race numbers 07 to 11; for i = 0 the leg
        // is course + "010107".
        for (int i = 0; i < 5; i++) r.Put(21 + i * 8, course + "0101" + (i + 7).ToString("00", CultureInfo.InvariantCulture));
        return r.Put(166, "0102030405").Put(176, "012345678").Put(185, "0000000003");
    }

    [Fact]
    public void LatestReadsStoredDataSinceTheResumeDayAndEveryRealtimePart()
    {
        Program.ResetDatabase();
        var p = new Program();
        // The resume day is yesterday. The stored WIN5 row for 2024-01-07 leads to the warning
        // checked below.
        Program.Sql("INSERT INTO fetch_time VALUES (to_date('" + Day(-1) + "', 'YYYYMMDD')); INSERT INTO win5 (held_on, data_kubun) VALUES ('2024-01-07', '1');");
        // This file is three days old, before the resume day, so its race is not loaded; only
        // yesterday and today appear below.
        p.Write("RACE", "RAVM" + Day(-3) + "120000.txt", Rec.Race("2", Day(-3), "06", 1));
        p.Write("RACE", "RAVM" + Today + "080000.txt",
            Rec.Race("2", Day(-1), "06", 1), Rec.WinOdds("1", Day(-1), "06", 1, 1),
            Rec.Race("2", Today, "05", 1), Rec.WinOdds("1", Today, "05", 1, 1),
            Rec.Entry(Today, "05", 1, 1, "2020100001", 0), Rec.Entry(Today, "05", 1, 2, "2020100002", 0), Rec.Entry(Today, "05", 1, 3, "2020100003", 0));
        p.Write("0B31", Key, Rec.WinOdds("4", Today, "05", 1, 2));
        p.Write("0B32", Key, Rec.Odds("O2", "4", Today, "05", 1));
        p.Write("0B11", Key, Rec.Weight(Today, "05", 1, 1, "490"));
        // The second weather record carries a turf value missing from the table, which gives the
        // count of 1 checked below.
        p.Write("0B14", Today, Weather("2"), Weather("9"), Scratch(2), JockeyChange(3));
        p.Write("0B12", Key, Rec.Race("7", Today, "05", 1).Put(888, "0"), Rec.Entry(Today, "05", 1, 1, "2020100001", 1).Put(324, "   "), Rec.Pay(Today, "05", 1));
        // Course 99 is not a known racecourse, giving one missing-target warning. win5 ends with 2
        // rows: the stored one and today's.
        p.Write("0B51", Today, Win5("05"), Win5("99"));
        p.Run("latest");
        Assert.Equal(0, p.Code);
        Assert.Contains("warning\t20240107の速報重勝式は保存していない。", p.Lines);
        Assert.Contains("芝馬場状態が表に無い\t1", p.Lines);
        Assert.Contains("重勝式の対象レースが表に無い\t1", p.Lines);
        Assert.Equal(Day(-1) + "|0\n" + Today + "|2", Program.Sql("SELECT held_year || held_month_day, (SELECT count(*) FROM odds_win_place o WHERE o.race_id = r.id AND o.announced_at IS NOT NULL) FROM race r ORDER BY 1;"));
        Assert.Equal("稍重|t|雨|稍重", Program.Sql("SELECT r.turf_going, r.turf_going_from_we, m.weather, m.turf_going FROM race r JOIN meeting_condition m ON m.racecourse_code = r.racecourse_code;"));
        // Horse 1 takes weight 490 and official finish 1 from the realtime files, horse 2 is
        // scratched by the AV record, and horse 3's jockey becomes 00777 through JC.
        Assert.Equal("1|490|1|0|f|00666|f\n2|480||1|t|00666|f\n3|480||0|f|00777|t", Program.Sql("SELECT horse_number, body_weight_kg, official_finish, abnormal_code, abnormal_from_av, jockey_code, jockey_from_jc FROM race_entry ORDER BY 1;"));
        Assert.Equal("1|1|馬連", Program.Sql("SELECT (SELECT count(*) FROM payout), data_kubun, kind FROM odds_record WHERE kind = '馬連';"));
        Assert.Equal("5|2|{1,2,3,4,5}|12345678", Program.Sql("SELECT (SELECT count(*) FROM win5_leg), (SELECT count(*) FROM win5), horse_numbers, payout_yen FROM win5_payout;"));

        // The scratch is gone from the feed, so it is reverted.
        p.Write("0B14", Today, Weather("2"), JockeyChange(3));
        p.Run("latest");
        // Horse 2 returns to abnormal 0, while the jockey change, still in the feed, stays.
        Assert.Equal("0|f|00777", Program.Sql("SELECT abnormal_code, abnormal_from_av, (SELECT jockey_code FROM race_entry WHERE horse_number = 3) FROM race_entry WHERE horse_number = 2;"));
    }

    [Fact]
    public void LatestWithoutAResumeDayNeedsTheInitialLoad()
    {
        Program.ResetDatabase();
        var p = new Program();
        p.Write("RACE", "RAVM" + Today + "080000.txt", Rec.Race("2", Today, "05", 1));
        // With no fetch_time row, latest prints need_initial first and the race table stays empty.
        Assert.Equal("need_initial", p.Run("latest").Lines[0]);
        Assert.Equal("0", Program.Sql("SELECT count(*) FROM race;"));
    }

    [Fact]
    public void MeetingChangePrintsWhatLatestWritesForChangeRecords()
    {
        // The arguments are the day and then each record's text. The result is one exec line
        // holding the whole transaction.
        var p = new Program().Run("meetingchange", Today, Weather("2").Text, Scratch(2).Text, JockeyChange(3).Text);
        string sql = p.Lines[0];
        Assert.StartsWith("exec\tBEGIN; UPDATE race SET turf_going = '稍重', turf_going_from_we = true, turf_going_we_at = '" + Stamp + "'", sql);
        Assert.Contains("INSERT INTO meeting_condition (held_on, racecourse_code, weather, weather_at, turf_going, turf_going_at, dirt_going, dirt_going_at) VALUES ('" + Today.Substring(0, 4) + "-" + Today.Substring(4, 2) + "-" + Today.Substring(6) + "', '05', '雨'", sql);
        Assert.Contains("UPDATE race_entry SET abnormal_code = '1', abnormal_from_av = true WHERE horse_number = 2", sql);
        Assert.Contains("UPDATE race_entry SET jockey_code = '00777', jockey_code_before = '00666', jockey_from_jc = true WHERE horse_number = 3", sql);
        // A record text that cannot be read exits with code 1.
        Assert.Equal(1, new Program().Run("meetingchange", "day", "x").Code);
    }
}
