using System;
using System.Globalization;

/// <summary>
/// A record of the data service: fixed places in Shift_JIS bytes, spaces where nothing is put,
/// ending in CRLF.
/// </summary>
public sealed class Rec
{
    public readonly byte[] Bytes;

    public Rec(string kind, string kubun, int length)
    {
        Bytes = new byte[length];
        for (int i = 0; i < length; i++) Bytes[i] = (byte)' ';
        Bytes[length - 2] = (byte)'\r';
        Bytes[length - 1] = (byte)'\n';
        Put(0, kind).Put(2, kubun).Put(3, "20240101");
    }

    public Rec Put(int at, string text)
    {
        byte[] b = Program.Cp932.GetBytes(text);
        Buffer.BlockCopy(b, 0, Bytes, at, b.Length);
        return this;
    }

    public Rec Put(int at, int value, int width)
    {
        return Put(at, value.ToString(new string('0', width), CultureInfo.InvariantCulture));
    }

    public string Text
    {
        get { return Program.Cp932.GetString(Bytes, 0, Bytes.Length - 2); }
    }

    /// <summary>
    /// The race key at 11: day (yyyyMMdd), course, round, meeting day and race number.
    /// </summary>
    public Rec Key(string day, string course, int round, int meetDay, int raceNo)
    {
        return Put(11, day).Put(19, course).Put(21, round, 2).Put(23, meetDay, 2).Put(25, raceNo, 2);
    }

    // RA with distance 1600 on track 11, good turf, fine weather, laps, early splits and a corner.
    public static Rec Race(string kubun, string day, string course, int raceNo)
    {
        return new Rec("RA", kubun, 1272).Key(day, course, 1, 1, raceNo).Put(32, "テスト特別").Put(614, "A")
            .Put(697, "1600").Put(705, "11").Put(873, "1025").Put(881, "16").Put(883, "16")
            .Put(887, "1").Put(888, "1").Put(889, "0").Put(890, "120115118").Put(969, "350470").Put(981, "11(1,2)3");
    }

    public static Rec Entry(string day, string course, int raceNo, int horseNo, string blood, int official)
    {
        return new Rec("SE", "7", 557).Key(day, course, 1, 1, raceNo).Put(27, (horseNo + 1) / 2, 1).Put(28, horseNo, 2)
            .Put(30, blood).Put(40, "テストウマ").Put(85, "01001").Put(288, "570").Put(296, "00666")
            .Put(324, "480").Put(327, "+").Put(328, "004").Put(331, "0").Put(332, official, 2).Put(334, official, 2)
            .Put(338, "1345").Put(359, "0035").Put(363, horseNo, 2).Put(390, "345").Put(552, "2");
    }

    public static Rec Pay(string day, string course, int raceNo)
    {
        return new Rec("HR", "2", 80).Key(day, course, 1, 1, raceNo).Put(27, "PAYOUT-BODY");
    }

    public static Rec Weight(string day, string course, int raceNo, int horseNo, string kg)
    {
        return new Rec("WH", "1", 35 + 45 + 2).Key(day, course, 1, 1, raceNo).Put(35, horseNo, 2).Put(73, kg).Put(76, "-").Put(77, "002");
    }

    // O1 with win odds 3.5 and place odds 1.2-1.8 for the horse; kubun 1 carries an announcement time.
    public static Rec WinOdds(string kubun, string day, string course, int raceNo, int horseNo)
    {
        return new Rec("O1", kubun, 964).Key(day, course, 1, 1, raceNo).Put(27, day.Substring(4) + "1000")
            .Put(43, horseNo, 2).Put(45, "0035").Put(49, "01").Put(267, horseNo, 2).Put(269, "0012").Put(273, "0018").Put(277, "01");
    }

    public static Rec Odds(string kind, string kubun, string day, string course, int raceNo)
    {
        return new Rec(kind, kubun, 80).Key(day, course, 1, 1, raceNo).Put(27, day.Substring(4) + "1000").Put(35, "0102000123");
    }

    // UM with fourteen pedigree ids of the given width, each followed by a name.
    public static Rec Horse(string blood, int width)
    {
        Rec r = new Rec("UM", "1", 862).Put(11, blood).Put(38, "20200401").Put(46, "マスタウマ").Put(200, "1").Put(849, "01001");
        for (int k = 0; k < 14; k++)
            r.Put(204 + k * (width + 36), (width == 8 ? "B" : "BR") + blood.Substring(width == 8 ? 5 : 4) + k.ToString("00", CultureInfo.InvariantCulture));
        return r;
    }

    public static Rec Breed(string id, string name)
    {
        return new Rec("HN", "1", 253).Put(11, id).Put(29, "2015100001").Put(40, name).Put(229, "1990000001").Put(239, "1990000002");
    }

    public static Rec Strain(string id, string name)
    {
        return new Rec("BT", "1", 89).Put(11, id).Put(21, "S0001").Put(51, name);
    }
}
