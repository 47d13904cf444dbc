using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

internal static partial class LoadJvSince
{
    private const string MasterFrom = "19860101000000";
    private static readonly string[] RaceRecords = { "RA", "SE", "HR", "WH", "O1", "O2", "O3", "O4", "O5", "O6", "WF" };
    private static readonly string[] LatestRecords = { "RA", "SE", "HR", "WH", "O1", "O2", "O3", "O4", "O5", "O6", "WF", "UM", "KS", "CH", "HN", "SK", "BT", "HC", "WC" };
    private static readonly string[] LatestSpecs = { "RACE", "DIFN", "BLDN", "SLOP", "WOOD" };
    private static readonly string[] MasterRecords = { "UM", "HN", "BT" };
    private static readonly string[] MasterSpecs = { "DIFN", "BLDN" };
    /// <summary>
    /// The JVOpen option of a stored read: 4 is setup without the dialog, 3 setup with it, where the
    /// user may pick the starter kit on local media.
    /// </summary>
    private static int SetupOption = 4;

    /// <summary>
    /// Creates and starts the client, reads import_file, fetch_time and the known races, then runs
    /// read. A stop prints the stop line and returns 1; otherwise the skips and the counts print.
    /// </summary>
    private static int RunLoad(string[] kinds, Func<Type, object, bool> read)
    {
        StoredRecords.Clear();
        StoredRecords.UnionWith(kinds);
        Type t;
        object jv;
        if (!OpenJv(out t, out jv)) { PrintStop(); return 1; }
        bool ok;
        try
        {
            OpenOdds();
            ok = ReinitJv(t, jv) && ReadWatermark() && LoadKnownRaces() && read(t, jv);
        }
        finally
        {
            CloseJvQuiet(t, jv);
            ClearHeld();
            CloseOdds();
            TryDelete(OddsPath);
        }
        if (!ok) { PrintStop(); return 1; }
        WriteSkips();
        PrintCounts();
        return 0;
    }

    private static bool YearText(string year)
    {
        int n;
        return year.Length == 4 && int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out n);
    }

    // year YEAR LIMIT: the races of YEAR up to the day LIMIT (yyyyMMdd).
    private static int LoadYear(string year, string limit)
    {
        int n;
        if (!YearText(year) || limit.Length != 8 || !int.TryParse(limit, NumberStyles.None, CultureInfo.InvariantCulture, out n))
        {
            Console.WriteLine("操作が不正");
            return 1;
        }
        return RunLoad(RaceRecords, (t, jv) => ReadYear(t, jv, year, limit));
    }

    // years YEAR YEAR...: each year is read again whole, up to its last day.
    private static int LoadYearList(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
        {
            if (!YearText(args[i])) { Console.WriteLine("操作が不正"); return 1; }
        }
        return RunLoad(RaceRecords, (t, jv) =>
        {
            for (int i = 1; i < args.Length; i++)
            {
                // The year's import rows go first, so none of its files is skipped as done.
                Done.Clear();
                if (!DeleteYearFiles(int.Parse(args[i], CultureInfo.InvariantCulture)) || !ReadWatermark()
                    || !ReadYear(t, jv, args[i], args[i] + "1231")) return false;
            }
            return true;
        });
    }

    private static bool ReadYear(Type t, object jv, string year, string limit)
    {
        YearOnly = true;
        YearFrom = year + "0101000000";
        StartDay = year + "0101";
        LimitDay = limit;
        return ReadYears(t, jv, "RACE");
    }

    // latest: the stored data since fetch_time.latest_from_on, then the realtime parts.
    private static int LoadLatest()
    {
        LatestOnly = true;
        return RunLoad(LatestRecords, (t, jv) =>
        {
            if (LatestFrom() == null)
            {
                Console.WriteLine(NeedInitialToken);
                return true;
            }
            for (int i = 0; i < LatestSpecs.Length; i++)
            {
                if (!ReadYears(t, jv, LatestSpecs[i])) return false;
            }
            NotePhase(PhaseFinishToken);
            bool read = ReadRealtimeOdds(t, jv);
            PrintWarnings();
            return read;
        });
    }

    // master: the horse masters by download.
    private static int LoadMasters()
    {
        return ReadMasters();
    }

    // masterlocal: the same masters, opened with the dialog that can take them from the starter kit.
    private static int ReadMasterLocal()
    {
        SetupOption = 3;
        return ReadMasters();
    }

    private static int ReadMasters()
    {
        MasterOnly = true;
        YearOnly = true;
        YearFrom = MasterFrom;
        return RunLoad(MasterRecords, (t, jv) =>
        {
            for (int i = 0; i < MasterSpecs.Length; i++)
            {
                if (!ReadYears(t, jv, MasterSpecs[i])) return false;
            }
            return true;
        });
    }

    /// <summary>
    /// A horse master shows the breed-number width; one of the other width stops the run.
    /// </summary>
    private static bool MasterLayout(byte[] rec)
    {
        string kind = Ascii(rec, 0, 2);
        if (kind != "UM" && kind != "HN" && kind != "BT") return true;
        return AcceptLayout(rec, kind) || StopReason == null;
    }

    // Writes the master rows gathered so far; with mark, the file's import row too.
    private static bool FlushMaster(string name, bool mark)
    {
        if (!HasRows()) return true;
        string token = FileToken(name);
        string time = TokenTime(token);
        if (!WriteBatch(token, time, mark && time != null)) return false;
        ClearRows();
        ReleaseMemory();
        return true;
    }

    /// <summary>
    /// Today's weather and going (WE), scratches (AV) and jockey changes (JC) from 0B14. No data
    /// is an empty feed, so earlier changes are reverted.
    /// </summary>
    private static bool ReadMeetingGoing(Type t, object jv)
    {
        string today = TokyoDay();
        var found = new Dictionary<string, MeetingGoing>();
        var scratches = new Dictionary<string, MeetingHorse>();
        var jockeys = new Dictionary<string, MeetingHorse>();
        int rc;
        try { rc = ToInt(t.InvokeMember("JVRTOpen", BindingFlags.InvokeMethod, null, jv, new object[] { "0B14", today })); }
        catch (TargetInvocationException) { StopReason = "0B14 を開けない"; return false; }
        if (rc != 0 && rc != -1 && rc != -203) { StopReason = "0B14 を開けない " + rc.ToString(CultureInfo.InvariantCulture); return false; }
        int records = 0;
        object[] gArgs = new object[] { new byte[1], 200000, "" };
        while (rc == 0)
        {
            gArgs[0] = new byte[1]; gArgs[1] = 200000; gArgs[2] = "";
            ParameterModifier gm = new ParameterModifier(3);
            gm[0] = true; gm[2] = true;
            int got;
            try
            {
                got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
                    gArgs, new ParameterModifier[] { gm }, CultureInfo.InvariantCulture, null));
            }
            catch (TargetInvocationException) { got = -502; }
            if (got == -1) continue;
            if (got <= 0) CloseJvQuiet(t, jv);
            if (got == 0) break;
            if (got < 0) { StopReason = "0B14 JVGets=" + got.ToString(CultureInfo.InvariantCulture); return false; }
            byte[] raw = (byte[])gArgs[0];
            byte[] rec = new byte[Math.Min(got, raw.Length)];
            Buffer.BlockCopy(raw, 0, rec, 0, rec.Length);
            TakeMeetingRecord(rec, today, found, scratches, jockeys);
            records++;
        }
        Console.Error.WriteLine("0B14 records " + records.ToString(CultureInfo.InvariantCulture));
        return StoreMeetingGoing(today, found, scratches, jockeys);
    }

    private static void TakeMeetingRecord(byte[] rec, string today, Dictionary<string, MeetingGoing> found,
        Dictionary<string, MeetingHorse> scratches, Dictionary<string, MeetingHorse> jockeys)
    {
        if (rec.Length < 2) return;
        string kind = Ascii(rec, 0, 2);
        if (kind == "JC") KeepJockeyChange(rec, today, jockeys);
        else if (kind == "AV") KeepScratch(rec, today, scratches);
        else if (kind == "WE") KeepWeather(rec, today, found);
    }

    /// <summary>
    /// Data kind 1 is a scratch (abnormal code 1) and 2 an exclusion (abnormal code 3). Any other
    /// kind leaves the horse out, so an earlier change for it is reverted.
    /// </summary>
    private static bool KeepScratch(byte[] rec, string today, Dictionary<string, MeetingHorse> found)
    {
        string key;
        int horse;
        if (!MeetingKey(rec, today, out key, out horse)) return false;
        string kind = Ascii(rec, 2, 1);
        string abnormal = kind == "1" ? "1" : kind == "2" ? "3" : null;
        if (abnormal == null) return false;
        PutHorse(found, key, horse, Ascii(rec, 27, 8), abnormal, null, null, true);
        return true;
    }

    /// <summary>
    /// WE: date 11, course 19, stamp 25 (MMddHHmm), weather 34, turf 35 and dirt 36. A value that
    /// the code table refuses drops the record; its skip is counted where it is read.
    /// </summary>
    private static bool KeepWeather(byte[] rec, string today, Dictionary<string, MeetingGoing> found)
    {
        if (rec.Length < 37 || Ascii(rec, 11, 8) != today) return false;
        string course = Ascii(rec, 19, 2);
        if (!IsCentral(course)) return false;
        string stamp = Ascii(rec, 25, 8);
        string key = "WE " + Ascii(rec, 11, 14) + " " + stamp;
        string weather, turf, dirt;
        if (!ReadWeWeather(rec, 34, out weather) || !ReadWeGoing(rec, 35, "芝馬場状態", key, out turf)
            || !ReadWeGoing(rec, 36, "ダート馬場状態", key, out dirt)) return false;
        KeepMeetingGoing(found, course, stamp, turf, dirt);
        KeepNoticeWeather(found, course, stamp, weather);
        KeepNoticeTurf(found, course, stamp, turf);
        KeepNoticeDirt(found, course, stamp, dirt);
        return true;
    }

    // meetingchange DAY RECORD...: the SQL that latest writes for these change records of DAY.
    private static int ReportMeetingChange(string[] args)
    {
        int n;
        if (args[1].Length != 8 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out n))
        {
            Console.WriteLine("操作が不正");
            return 1;
        }
        var found = new Dictionary<string, MeetingGoing>();
        var scratches = new Dictionary<string, MeetingHorse>();
        var jockeys = new Dictionary<string, MeetingHorse>();
        for (int i = 2; i < args.Length; i++)
            TakeMeetingRecord(Encoding.ASCII.GetBytes(args[i]), args[1], found, scratches, jockeys);
        string sql = MeetingChangeSql(args[1], found, scratches, jockeys);
        Console.WriteLine(sql == null ? "none" : "exec\t" + sql.Replace("\r", "").Replace("\n", " "));
        WriteSkips();
        return 0;
    }

    private static string Text(long? value)
    {
        return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "";
    }

    private static string Text(bool? value)
    {
        return value.HasValue ? (value.Value ? "true" : "false") : "";
    }

    /// <summary>
    /// Each WIN5 day replaces the stored day whole: its row, legs and payouts. A deleted day is
    /// only removed. Values go in as psql variables.
    /// </summary>
    private static void WriteWin5(StringBuilder sql)
    {
        foreach (KeyValuePair<string, Win5Row> pair in Win5s)
        {
            Win5Row w = pair.Value;
            sql.Append(PsqlSet("w5_day", w.Day));
            sql.AppendLine("DELETE FROM win5 WHERE held_on = :'w5_day';");
            if (w.Deleted) continue;
            sql.Append(PsqlSet("w5_kubun", w.Kubun)).Append(PsqlSet("w5_sales", Text(w.Sales)));
            sql.Append(PsqlSet("w5_carry_initial", Text(w.CarryInitial))).Append(PsqlSet("w5_carry_balance", Text(w.CarryBalance)));
            sql.Append(PsqlSet("w5_refund", Text(w.Refund))).Append(PsqlSet("w5_failed", Text(w.Failed)));
            sql.Append(PsqlSet("w5_no_winner", Text(w.NoWinner))).Append(PsqlSet("w5_cancel", Text(w.CancelYen)));
            sql.AppendLine("INSERT INTO win5 (held_on, data_kubun, sales, carry_initial, carry_balance, refund, failed, no_winner, cancel_yen) VALUES (:'w5_day', :'w5_kubun', NULLIF(:'w5_sales', '')::bigint, NULLIF(:'w5_carry_initial', '')::bigint, NULLIF(:'w5_carry_balance', '')::bigint, NULLIF(:'w5_refund', '')::boolean, NULLIF(:'w5_failed', '')::boolean, NULLIF(:'w5_no_winner', '')::boolean, NULLIF(:'w5_cancel', '')::bigint);");
            for (int i = 0; i < w.Legs.Length; i++)
            {
                Win5Leg leg = w.Legs[i];
                sql.Append(PsqlSet("w5_leg", (i + 1).ToString(CultureInfo.InvariantCulture))).Append(PsqlSet("w5_course", leg.Course));
                sql.Append(PsqlSet("w5_round", leg.Round.ToString(CultureInfo.InvariantCulture))).Append(PsqlSet("w5_meet_day", leg.MeetDay.ToString(CultureInfo.InvariantCulture)));
                sql.Append(PsqlSet("w5_race", leg.RaceNo.ToString(CultureInfo.InvariantCulture))).Append(PsqlSet("w5_valid", Text(leg.Valid)));
                sql.AppendLine("INSERT INTO win5_leg (held_on, leg_number, racecourse_code, meeting_round, meeting_day, race_number, valid_amount) VALUES (:'w5_day', :'w5_leg'::smallint, :'w5_course', :'w5_round'::smallint, :'w5_meet_day'::smallint, :'w5_race'::smallint, NULLIF(:'w5_valid', '')::bigint);");
            }
            foreach (Win5Pay pay in w.Pays)
            {
                sql.Append(PsqlSet("w5_horses", "{" + string.Join(",", Array.ConvertAll(pay.Horses, h => h.ToString(CultureInfo.InvariantCulture))) + "}"));
                sql.Append(PsqlSet("w5_yen", pay.Yen.ToString(CultureInfo.InvariantCulture))).Append(PsqlSet("w5_hits", pay.Hits.ToString(CultureInfo.InvariantCulture)));
                sql.AppendLine("INSERT INTO win5_payout (held_on, horse_numbers, payout_yen, hits) VALUES (:'w5_day', :'w5_horses'::smallint[], :'w5_yen'::bigint, :'w5_hits'::bigint);");
            }
        }
    }
}
