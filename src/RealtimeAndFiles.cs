/*
 * Reads race data from a COM object through late-bound reflection calls and passes each record it
 * keeps to Dispatch. The realtime readers open one race key at a time with JVRTOpen, call JVGets
 * until it returns 0, and keep only records whose first bytes match the wanted kind. The
 * accumulated reader (ReadYears, then ReadPass) walks a stream of files, tracks each file in a
 * JvFile, and at every file boundary calls EndFile, which calls FinishFile to write a batch and
 * mark the file token done. Shared static state (Done, UnreadPays, Held, HeldBack, the short RA
 * counters and the timing ticks) links these methods, so ReadYears resets it before its pass. The
 * Report methods build small synthetic inputs and print results to check pace retention, short RA
 * counting and pay rereads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static partial class LoadJvSince
{
    // 1レースの速報成績（0B12）を開き、RA・SE・HRを取り込みへ渡す。
    static bool ReadOneResult(Type t, object jv, string raceKey, ref int seen, ref int none, ref bool finished)
    {
        // Returns false only when the guard runs out; a failed open or read only adds to none so
        // the caller moves on to the next race, and finished is set when the read reached its end
        // or the open returned -1 or -203.
        int rc;
        // A TargetInvocationException from JVRTOpen counts the race as having no data rather than
        // stopping the run.
        try { rc = ToInt(t.InvokeMember("JVRTOpen", BindingFlags.InvokeMethod, null, jv,
            new object[] { "0B12", raceKey })); }
        catch (TargetInvocationException) { none++; return true; }

        // No nonzero open code is read; -1 and -203 also count the race as finished for progress,
        // while other codes only add to none.
        if (rc == -1 || rc == -203 || rc != 0) { none++; if (rc == -1 || rc == -203) finished = true; return true; }

        // Slots 0 and 2 are marked by-ref through the ParameterModifier, so after JVGets slot 0
        // holds the buffer it returned and slot 2 a name string (ReadPass uses it as the file
        // name); slot 1 is a size argument.
        object[] gArgs = new object[] { new byte[1], 200000, "" };
        int guard = 0;
        // The guard caps the loop at 5,000,000 calls, and -1 replies count toward it, so a source
        // that never returns 0 ends with StopReason set and false.
        while (guard < 5000000)
        {
            guard++;
            // The slots are reset before every call because the previous call wrote its outputs
            // into them.
            gArgs[0] = new byte[1]; gArgs[1] = 200000; gArgs[2] = "";
            ParameterModifier gm = new ParameterModifier(3);
            gm[0] = true; gm[2] = true;
            int got;
            try
            {
                got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
                    gArgs, new ParameterModifier[] { gm }, CultureInfo.InvariantCulture, null));
            }
            catch (TargetInvocationException)
            {
                try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
                catch (TargetInvocationException) { }
                none++; return true;
            }
            // A -1 reply is skipped without counting; in ReadPass the same value marks a file
            // boundary.
            if (got == -1) continue;
            // 0 ends the read: the handle is closed and the race counts as finished.
            if (got == 0)
            { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); finished = true; return true; }
            // Any other negative reply closes the handle quietly and counts the race under none.
            if (got < 0)
            {
                try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
                catch (TargetInvocationException) { }
                none++; return true;
            }
            byte[] raw = gArgs[0] as byte[];
            if (raw == null || raw.Length < 2) continue;
            // got is the reported length, clamped to the buffer, so got 300 with a 250-byte buffer
            // copies 250 bytes.
            int valid = got > raw.Length ? raw.Length : got;
            if (valid < 2) continue;
            // Only the valid prefix is copied, so Dispatch sees exactly valid bytes.
            byte[] rec = new byte[valid];
            Buffer.BlockCopy(raw, 0, rec, 0, valid);

            // Only RA, SE and HR records are passed on; other kinds are read and dropped.
            bool data = (rec[0] == 'R' && rec[1] == 'A')
                     || (rec[0] == 'S' && rec[1] == 'E')
                     || (rec[0] == 'H' && rec[1] == 'R');
            if (!data) continue;
            Dispatch(rec);
            seen++;
        }
        // Reached only after the guard has run out.
        CloseJvQuiet(t, jv);
        StopReason = "速報成績のレコードが多すぎる"; return false;
    }

    // 馬体重は蓄積データ（WH）ではなく速報データ（0B11）で出る。
    static bool ReadRealtimeWeights(Type t, object jv)
    {
        // TokyoDay gives the prefix that race keys must start with.
        string day = TokyoDay();
        List<string> keys = new List<string>();
        foreach (string key in KnownRaces)
        {
            // Only keys of length 16 that start with today's Tokyo date are opened.
            // Ordinal sorting fixes the order.
            if (key.Length == 16 && key.StartsWith(day, StringComparison.Ordinal)) keys.Add(key);
        }
        keys.Sort(StringComparer.Ordinal);
        // seen counts records passed on, none counts races with no data, and done counts races
        // whose read reached the end; done drives the progress note after each race.
        int seen = 0, none = 0, done = 0;
        NoteFinishCount("速報馬体重", done, keys.Count, "レース");
        for (int i = 0; i < keys.Count; i++)
        {
            bool finished = false;
            // A false from one race stops the whole weight read, and only the guard limit produces
            // false.
            if (!ReadOneWeight(t, jv, keys[i], ref seen, ref none, ref finished)) return false;
            if (finished) done++;
            NoteFinishCount("速報馬体重", done, keys.Count, "レース");
        }
        // The totals go to standard error as one line.
        Console.Error.WriteLine("0B11 records " + seen.ToString(CultureInfo.InvariantCulture)
            + " none " + none.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    // 0B11からはWHだけを取り込みへ渡す。
    static bool ReadOneWeight(Type t, object jv, string raceKey, ref int seen, ref int none, ref bool finished)
    {
        int rc;
        try
        {
            rc = ToInt(t.InvokeMember("JVRTOpen", BindingFlags.InvokeMethod, null, jv,
                new object[] { "0B11", raceKey }));
        }
        catch (TargetInvocationException) { none++; return true; }
        // Same open handling as the result reader: -1 and -203 count as finished, every nonzero
        // code adds to none.
        if (rc == -1 || rc == -203 || rc != 0) { none++; if (rc == -1 || rc == -203) finished = true; return true; }

        object[] gArgs = new object[] { new byte[1], 200000, "" };
        int guard = 0;
        while (guard < 5000000)
        {
            guard++;
            gArgs[0] = new byte[1]; gArgs[1] = 200000; gArgs[2] = "";
            ParameterModifier gm = new ParameterModifier(3);
            gm[0] = true; gm[2] = true;
            int got;
            try
            {
                got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
                    gArgs, new ParameterModifier[] { gm }, CultureInfo.InvariantCulture, null));
            }
            catch (TargetInvocationException)
            {
                try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
                catch (TargetInvocationException) { }
                none++; return true;
            }
            if (got == -1) continue;
            if (got == 0)
            { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); finished = true; return true; }
            if (got < 0)
            {
                try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
                catch (TargetInvocationException) { }
                none++; return true;
            }
            byte[] raw = gArgs[0] as byte[];
            if (raw == null || raw.Length < 2) continue;
            int valid = got > raw.Length ? raw.Length : got;
            if (valid < 2) continue;
            byte[] rec = new byte[valid];
            Buffer.BlockCopy(raw, 0, rec, 0, valid);
            // Only WH records are kept from this stream.
            if (rec[0] != 'W' || rec[1] != 'H') continue;
            Dispatch(rec);
            seen++;
        }
        CloseJvQuiet(t, jv);
        StopReason = "速報馬体重のレコードが多すぎる"; return false;
    }

    // 速報オッズをレースごとに開いて読む。
    static bool ReadOneRealtime(Type t, object jv, List<string> keys, string spec, byte mark, string label,
        ref int seen, ref int none)
    {
        // A progress note with zero done is written before the first race so the total is shown up
        // front.
        int done = 0;
        NoteFinishCount(label, done, keys.Count, "レース");
        for (int i = 0; i < keys.Count; i++)
        {
            bool finished = false;
            // spec and mark pass through unchanged; a false from the guard aborts the remaining
            // races.
            if (!ReadOneRealtimeRace(t, jv, keys[i], spec, mark, ref seen, ref none, ref finished)) return false;
            if (finished) done++;
            NoteFinishCount(label, done, keys.Count, "レース");
        }
        return true;
    }

    /// <summary>
    /// Closes quietly and counts the race under none; it returns true, so callers can return its
    /// result directly and move on.
    /// </summary>
    static bool SkipRealtimeRace(Type t, object jv, ref int none)
    {
        try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
        none++;
        return true;
    }

    /// <summary>
    /// Differs from the result and weight readers in closing the handle for a failed open other
    /// than -1 or -203, and in needing at least 3 bytes because it rewrites byte 2.
    /// </summary>
    static bool ReadOneRealtimeRace(Type t, object jv, string raceKey, string spec, byte mark,
        ref int seen, ref int none, ref bool finished)
    {
        int rc;
        try
        {
            rc = ToInt(t.InvokeMember("JVRTOpen", BindingFlags.InvokeMethod, null, jv,
                new object[] { spec, raceKey }));
        }
        catch (TargetInvocationException) { return SkipRealtimeRace(t, jv, ref none); }
        // -1 and -203 count as finished without a close; other nonzero codes go through
        // SkipRealtimeRace, which closes.
        if (rc == -1 || rc == -203) { none++; finished = true; return true; }
        if (rc != 0) return SkipRealtimeRace(t, jv, ref none);

        object[] gArgs = new object[] { new byte[1], 200000, "" };
        int guard = 0;
        while (guard < 5000000)
        {
            guard++;
            gArgs[0] = new byte[1]; gArgs[1] = 200000; gArgs[2] = "";
            ParameterModifier gm = new ParameterModifier(3);
            gm[0] = true; gm[2] = true;
            int got;
            try
            {
                got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
                    gArgs, new ParameterModifier[] { gm }, CultureInfo.InvariantCulture, null));
            }
            catch (TargetInvocationException) { return SkipRealtimeRace(t, jv, ref none); }
            if (got == -1) continue;
            if (got == 0)
            { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); finished = true; return true; }
            if (got < 0) return SkipRealtimeRace(t, jv, ref none);
            byte[] raw = gArgs[0] as byte[];
            if (raw == null || raw.Length < 3) continue;
            int valid = got > raw.Length ? raw.Length : got;
            if (valid < 3) continue;
            byte[] rec = new byte[valid];
            Buffer.BlockCopy(raw, 0, rec, 0, valid);
            // Keeps only records whose first byte is 'O' and second byte equals mark, so one
            // spec's stream yields the single odds kind the caller asked for.
            if (rec[0] != 'O' || rec[1] != mark) continue;
            // Byte 2 is overwritten with '1' before Dispatch, so a record arriving as O, mark, '5'
            // reaches Dispatch as O, mark, '1'.
            rec[2] = (byte)'1';
            Dispatch(rec);
            seen++;
        }

        try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
        StopReason = "速報オッズのレコードが多すぎる"; return false;
    }

    /// <summary>
    /// With no rows it only clears and resets HeldBack; otherwise it writes the rows as one batch
    /// under the token "realtime" and the Tokyo day with the complete flag false, then remembers
    /// races and frees memory. A failed write returns false and leaves rows and HeldBack as they
    /// were.
    /// </summary>
    static bool FlushRealtime(string name)
    {
        if (!HasRows())
        {
            ClearRows(); HeldBack = false; return true;
        }
        NoteFinishSave(name);
        if (!WriteBatch("realtime", TokyoDay(), false)) return false;
        RememberRaces();
        ClearRows();
        ReleaseMemory();
        HeldBack = false;
        return true;
    }

    /// <summary>
    /// Pay, held, timing and pass state is reset before the single pass, so the logs written after
    /// it describe this spec only.
    /// </summary>
    static bool ReadYears(Type t, object jv, string spec)
    {
        UnreadPays.Clear();
        ClearHeld();
        PendingFileLeft.Clear();
        HeldWrittenTokens.Clear();
        ResetFetchTimes();
        ResetPassCounts();
        NeedReread = false;
        DownloadingWaited = 0;
        NoteFetchLog(spec + " を開始");
        bool done = ReadPass(t, jv, spec);
        // The pass number is fixed at 1 because ReadPass runs once here.
        NotePassCounts(spec, 1, Held.Count > 0, NeedReread);
        NoteHeldLeft();
        NoteFetchTimes(spec);
        // The -3 wait count is logged only when a wait happened.
        if (DownloadingWaited > 0)
            NoteFetchLog(spec + " JVGets -3 で待った " + DownloadingWaited.ToString(CultureInfo.InvariantCulture) + "回");
        NoteFetchLog(spec + (done ? " を終了" : " を途中で終了"));
        return done;
    }

    static bool ReadPass(Type t, object jv, string spec)
    {
        // Year mode starts from YearFrom with SetupOption; otherwise the start comes from
        // LatestFrom with option 1. A null start stops the pass.
        string from = YearOnly ? YearFrom : LatestFrom();
        if (from == null) { StopReason = "再開の時刻が読めない"; return false; }
        if (LatestOnly) Console.Error.WriteLine("from " + from);

        ReadingSpec = spec; int opt = YearOnly ? SetupOption : 1;
        int size, download;
        int rc = OpenAt(t, jv, spec, from, opt, out size, out download);
        // OpenAt can lead to a cancel or set StopReason, and both are checked before its return
        // code.
        if (StopIfCancelled()) return false;
        if (StopReason != null) return false;
        // -1 is logged as having no accumulated data and counts as success.
        if (rc == -1) { Console.Error.WriteLine(spec + " は蓄積データが無い"); return true; }
        if (rc != 0)
        {
            // Any other nonzero code is noted through NoteEmptyKey and stops the pass.
            NoteEmptyKey(t, jv, rc);
            StopReason = spec + " を開けない " + rc.ToString(CultureInfo.InvariantCulture); return false;
        }
        NoteKind(spec);
        Console.Error.WriteLine(spec + " download " + download.ToString(CultureInfo.InvariantCulture)
            + " read " + size.ToString(CultureInfo.InvariantCulture));
        Console.Error.Flush();
        // fileTotal is read files plus downloads, e.g. 40 and 10 give 50, and it is the total in
        // each file progress note made through EndFile.
        int fileTotal = size + download;
        NoteFetchLog(spec + " を開いた ファイル " + fileTotal.ToString(CultureInfo.InvariantCulture)
            + " ダウンロード " + download.ToString(CultureInfo.InvariantCulture));
        // The download time limit is chosen by mode, checked in order master, then year, then
        // latest.
        int downloadHours = MasterOnly ? MasterDownloadHours : YearOnly ? YearDownloadHours : LatestDownloadHours;
        // Waiting happens only when some files still need downloading.
        if (download > 0)
        {
            NotePhase(PhaseDownloadToken);
            if (!WaitDownload(t, jv, download, downloadHours)) return false;
        }
        NotePhase(PhaseReadToken);
        NoteFetchLog(spec + " の読み込みを開始");

        int readFiles = 0;              // 読み終えたファイル数
        // maxMade holds the greatest 8-character value found at bytes 3 to 10 of the current
        // file's records; EndFile hands it to FinishFile and clears it.
        string maxMade = "";
        int downloadWait = 0;
        JvFile file = null;
        object[] gArgs = new object[] { new byte[1], 200000, "" };
        // copyFailures counts consecutive out-of-memory cases and is reset after each record that
        // copies without one.
        int copyFailures = 0;
        int guard = 0;
        while (guard < 5000000)
        {
            guard++;
            // Cancellation is checked before every call and also cancels the download.
            if (StopIfCancelled()) { CancelDownload(t, jv); return false; }
            gArgs[0] = new byte[1]; gArgs[1] = 200000; gArgs[2] = "";
            ParameterModifier gm = new ParameterModifier(3);
            gm[0] = true; gm[2] = true;
            // JVGets time is added to FetchJvGetsTicks on both success and failure paths.
            long getJvTick = Stopwatch.GetTimestamp();
            int got;
            try
            {
                got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
                    gArgs, new ParameterModifier[] { gm }, CultureInfo.InvariantCulture, null));
                FetchJvGetsTicks += Stopwatch.GetTimestamp() - getJvTick;
            }
            catch (OutOfMemoryException)
            {
                FetchJvGetsTicks += Stopwatch.GetTimestamp() - getJvTick;
                // Out of memory during JVGets frees memory and retries the call; too many in a row
                // stop the pass.
                copyFailures++;
                ReleaseMemory();
                if (copyFailures > DownloadStallMinutes) { StopReason = "メモリが足りない"; return false; }
                continue;
            }
            catch (TargetInvocationException e)
            {
                FetchJvGetsTicks += Stopwatch.GetTimestamp() - getJvTick;
                // A COM error code is shown as 8 hex digits; other inner exceptions give the bare
                // message.
                COMException c = e.InnerException as COMException;
                StopReason = c == null ? "JVGets が失敗した" : "JVGets が失敗した " + c.ErrorCode.ToString("X8", CultureInfo.InvariantCulture);
                return false;
            }

            // -3 is logged as a download wait: the loop sleeps DownloadingWaitMilliseconds between
            // tries and stops after more than DownloadingWaitTries consecutive waits. Any other
            // reply resets downloadWait, while DownloadingWaited keeps the total for ReadYears'
            // log.
            if (got == -3)
            {
                downloadWait++;
                DownloadingWaited++;
                if (downloadWait > DownloadingWaitTries)
                {
                    StopReason = spec + " JVGets=-3 のまま " + DownloadStallMinutes.ToString(CultureInfo.InvariantCulture) + "分たった";
                    NoteFetchLog(StopReason); return false;
                }
                Thread.Sleep(DownloadingWaitMilliseconds);
                continue;
            }
            downloadWait = 0;

            // -1 ends the current file; the next record starts a new JvFile.
            if (got == -1)
            {
                if (!EndFile(file, ref readFiles, fileTotal, ref maxMade)) return false;
                continue;
            }
            // 0 ends the whole stream: the last file is finished, leftover rows are dropped, the
            // handle is closed and the pass succeeds.
            if (got == 0)
            {
                if (!EndFile(file, ref readFiles, fileTotal, ref maxMade)) return false;
                ClearRows();
                t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null);
                NoteFetchLog(spec + " の読み込みを終了");
                return true;
            }
            // Any other negative reply prints the pending short RA count and stops.
            if (got < 0)
            {
                if (file != null) FlushShortRa(file.Name);
                StopReason = spec + " JVGets=" + got.ToString(CultureInfo.InvariantCulture); return false;
            }

            // A file is identified by its token when FileToken yields one, otherwise by the raw
            // name from slot 2.
            string name = gArgs[2] as string;
            string token = FileToken(name);
            string key = token ?? name;
            // A new file begins when none is open, the previous one was ended by -1, or the key
            // changed; the previous file is ended first so FinishFile runs in stream order.
            if (file == null || file.Ended || key != file.Key)
            {
                if (!EndFile(file, ref readFiles, fileTotal, ref maxMade)) return false;
                file = BeginFile(name, token, key, gArgs[0] as byte[], got);
                // A file not marked for reading is skipped through SkipCurrentFile at its first
                // record, and that record is not counted.
                if (file.Decision != FileReadDecision)
                {
                    if (!SkipCurrentFile(t, jv)) return false;
                    continue;
                }
            }
            // Records still arriving for a file not marked for reading are dropped, which also
            // covers a file switched to the memory decision.
            if (file.Decision != FileReadDecision) continue;
            file.Records++;
            // A progress line goes to standard error every RecordProgressStep records.
            if (file.Records % RecordProgressStep == 0)
            { Console.Error.WriteLine("record " + file.Records.ToString(CultureInfo.InvariantCulture)); Console.Error.Flush(); }
            try
            {
                byte[] raw = gArgs[0] as byte[];
                if (raw == null || raw.Length < 2) continue;
                int valid = got > raw.Length ? raw.Length : got;
                if (valid < 2) continue;
                byte[] rec = new byte[valid];
                long copyTick = Stopwatch.GetTimestamp();
                try
                {
                    Buffer.BlockCopy(raw, 0, rec, 0, valid);
                    // Bytes 3 to 10 are read only when the record has at least 11 bytes; a value
                    // greater by ordinal compare replaces maxMade, e.g. 00000200 replaces
                    // 00000150.
                    if (valid >= 11)
                    {
                        string made = Ascii(rec, 3, 8);
                        if (made.Length == 8 && string.CompareOrdinal(made, maxMade) > 0) maxMade = made;
                    }
                    NoteShortRa(name, rec);
                    // BatchBytes grows by twice the copied length, e.g. a 1270-byte record adds
                    // 2540.
                    BatchBytes += valid * 2L;
                    // In master-only mode a record failing MasterLayout stops the pass after the
                    // short RA report.
                    if (MasterOnly && !MasterLayout(rec)) { FlushShortRa(name); return false; }
                    Dispatch(rec);
                    if (!FlushIfLarge(name)) { FlushShortRa(name); return false; }
                }
                finally { FetchCopyTicks += Stopwatch.GetTimestamp() - copyTick; }
            }
            catch (OutOfMemoryException)
            {
                // Out of memory while copying or dispatching marks the file with the memory
                // decision, sets NeedReread, drops the rows and skips the rest of the file, so
                // EndFile will not call FinishFile for it.
                copyFailures++;
                file.Decision = FileMemoryDecision;
                NeedReread = true;
                ClearRows(); ReleaseMemory();
                if (copyFailures > DownloadStallMinutes) { FlushShortRa(name); StopReason = "メモリが足りない"; return false; }
                if (!SkipCurrentFile(t, jv)) return false;
                continue;
            }
            // Reached only after a record went through without running out of memory.
            copyFailures = 0;
        }
        StopReason = spec + " のレコードが多すぎる"; return false;
    }

    /// <summary>
    /// Checks run in order and the first match wins: a token already done (except in latest mode),
    /// then past the limit in year mode, then KeepsRecord on the file's first record.
    /// </summary>
    static string DecideFile(string name, string token, byte[] raw, int rc)
    {
        if (!LatestOnly && token != null && Done.Contains(token)) return FileDoneDecision;
        if (YearOnly && FileAfterLimit(name)) return FileOutsideDecision;
        if (!KeepsRecord(raw, rc)) return FileUnusedDecision;

        return FileReadDecision;
    }

    /// <summary>
    /// The current token and name and the pay-file state are set here, and FileHeldPay is cleared,
    /// so later records and FinishFile refer to this file; NotePastLimit runs only for files
    /// outside the year limit.
    /// </summary>
    static JvFile BeginFile(string name, string token, string key, byte[] raw, int rc)
    {
        JvFile f = new JvFile();
        f.Name = name;
        f.Key = key;
        f.Decision = DecideFile(name, token, raw, rc);
        CurrentFileToken = token;
        CurrentFileName = name;
        FileHeldPay = false;
        BeginPayFile(name);
        NoteCalendar(FileDay(name));
        if (f.Decision == FileOutsideDecision) NotePastLimit(name);
        return f;
    }

    /// <summary>
    /// A null or already ended file returns true at once, so ReadPass can call this at every
    /// boundary kind without finishing a file twice.
    /// </summary>
    static bool EndFile(JvFile file, ref int readFiles, int fileTotal, ref string maxMade)
    {
        if (file == null || file.Ended) return true;
        file.Ended = true;
        // maxMade is handed off and cleared so the next file starts empty.
        string ended = maxMade;
        maxMade = "";
        FlushShortRa(file.Name);
        NoteFile(ref readFiles, fileTotal);
        // For files not read, PayFileSkip gets the decision before NotePayFileEnd runs.
        if (file.Decision != FileReadDecision) PayFileSkip = file.Decision;
        NotePayFileEnd();
        CurrentFileToken = null;
        // Only files marked for reading reach FinishFile, and a false there stops the pass.
        if (file.Decision == FileReadDecision && !FinishFile(file.Name, ended)) return false;
        NoteFetchLog("ファイル " + file.Name + " " + file.Decision + " " + file.Records.ToString(CultureInfo.InvariantCulture) + "件");
        return true;
    }

    // 短いRA（891バイト以上975バイト未満）をファイルごとに数える。
    static void NoteShortRa(string name, byte[] rec)
    {
        // A change of file name first prints the previous file's count, so counts never mix across
        // files; a null name is treated as empty.
        string file = name ?? "";
        if (ShortRaFile != null && ShortRaFile != file) FlushShortRa(ShortRaFile);
        // Only RA records of 891 to 974 bytes count, e.g. 900 counts and 975 does not.
        if (rec == null || rec.Length < 891 || rec.Length >= 975 || rec.Length < 2) return;
        if (rec[0] != 'R' || rec[1] != 'A') return;
        ShortRaFile = file;
        ShortRaCount++;
    }

    static void FlushShortRa(string endedName)
    {
        // A count with no file name takes endedName, so it can still be printed.
        if (ShortRaCount > 0 && string.IsNullOrEmpty(ShortRaFile) && !string.IsNullOrEmpty(endedName))
            ShortRaFile = endedName;
        // Prints mark, file name and count tab-separated to standard output, then resets the
        // counter and name in every case.
        if (ShortRaCount > 0 && !string.IsNullOrEmpty(ShortRaFile))
            Console.WriteLine(ShortRaMark + "\t" + ShortRaFile + "\t" + ShortRaCount.ToString(CultureInfo.InvariantCulture));
        ShortRaCount = 0;
        ShortRaFile = null;
    }

    // 引数はファイル名と長さの組。長さだけのRAを作って短いRAの数え方を確かめる。
    static int ReportShortRa(string[] args)
    {
        // args[0] is skipped; the rest must come in name and length pairs.
        if ((args.Length - 1) % 2 != 0) { Console.WriteLine("操作が不正"); return 1; }
        for (int i = 1; i < args.Length; i += 2)
        {
            int length;
            // NumberStyles.None accepts only digits, so "-5" or " 900" fails.
            if (!int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0)
            {
                Console.WriteLine("操作が不正"); return 1;
            }
            byte[] rec = new byte[length];
            // Records shorter than 2 bytes get no RA prefix and are never counted, but they can
            // still print a previous file's count.
            if (length >= 2) { rec[0] = (byte)'R'; rec[1] = (byte)'A'; }
            NoteShortRa(args[i], rec);
        }
        // The final flush with null prints the last file's count under its own name.
        FlushShortRa(null);
        return 0;
    }

    static void PutAscii(byte[] rec, int at, string text)
    {
        // Each char is cast to one byte; the caller must leave room from at onward.
        for (int i = 0; i < text.Length; i++) rec[at + i] = (byte)text[i];
    }

    static byte[] PaceRecord(string early, string lap, string corner)
    {
        // A 1270-byte RA record: the text at offsets 11, 19, 21, 23 and 25 joins into the key
        // 2021120406050111 that PrintPace reads, and lap, early and corner text go at 890, 969 and
        // 981, with null leaving those bytes zero.
        byte[] rec = new byte[1270];
        rec[0] = (byte)'R'; rec[1] = (byte)'A'; rec[2] = (byte)'7';
        PutAscii(rec, 11, "20211204");
        PutAscii(rec, 19, "06");
        PutAscii(rec, 21, "05");
        PutAscii(rec, 23, "01");
        PutAscii(rec, 25, "11");
        PutAscii(rec, 697, "1600");
        PutAscii(rec, 705, "11");
        if (lap != null) PutAscii(rec, 890, lap);
        if (early != null) PutAscii(rec, 969, early);
        if (corner != null) PutAscii(rec, 981, corner);
        return rec;
    }

    static void PrintPace(string label)
    {
        RaceRow row = Races["2021120406050111"];
        // A missing value prints as 0, so a cleared field and a zero look the same.
        int early = row.Early3.HasValue ? row.Early3.Value : 0;
        int lap = row.Laps != null && row.Laps.Count > 0 ? row.Laps[0] : 0;
        int corner = row.Corners != null && row.Corners.Count > 0 ? row.Corners[0].Corner : 0;
        Console.WriteLine(label + "\t" + early.ToString(CultureInfo.InvariantCulture)
            + "\t" + lap.ToString(CultureInfo.InvariantCulture)
            + "\t" + corner.ToString(CultureInfo.InvariantCulture));
    }

    static string PaceSql(bool withTail)
    {
        // The row holds empty lap and corner lists, or one lap of 120 and one corner pass when
        // withTail, and WritePace turns it into SQL.
        RaceRow row = new RaceRow();
        row.Kubun = "7";
        row.LapsRead = true;
        row.CornersRead = true;
        row.Laps = new List<int>();
        row.Corners = new List<CornerPass>();
        if (withTail)
        {
            row.Laps.Add(120);
            CornerPass pass = new CornerPass();
            pass.Index = 1;
            pass.Corner = 1;
            pass.Circuit = 1;
            pass.Passage = "A";
            row.Corners.Add(pass);
        }
        StringBuilder sql = new StringBuilder();
        WritePace(sql, "2021120406050111", row);
        return sql.ToString();
    }

    // 空のRAでペース情報が消えないこと、空のときだけ削除文を出さないことを確かめる。
    static int ReportPaceKeep()
    {
        // Races is cleared so the check sees only the synthetic race.
        Races.Clear();
        TakeRace(PaceRecord("345", "120", "11A"));
        // The second record has no pace text; the "kept" line shows whether the first record's
        // values survived it.
        TakeRace(PaceRecord(null, null, null));
        PrintPace("kept");
        TakeRace(PaceRecord("360", "130", "21B"));
        PrintPace("replaced");
        string empty = PaceSql(false);
        // Each line prints 1 when the delete statement appears in the SQL and 0 otherwise, for the
        // empty row and then the filled one.
        Console.WriteLine("empty_lap_delete\t" + (empty.Contains("DELETE FROM race_lap") ? "1" : "0"));
        Console.WriteLine("empty_corner_delete\t" + (empty.Contains("DELETE FROM race_corner_passage") ? "1" : "0"));
        string filled = PaceSql(true);
        Console.WriteLine("filled_lap_delete\t" + (filled.Contains("DELETE FROM race_lap") ? "1" : "0"));
        Console.WriteLine("filled_corner_delete\t" + (filled.Contains("DELETE FROM race_corner_passage") ? "1" : "0"));
        return 0;
    }

    static bool FinishFile(string name, string maxMade)
    {
        // With no token from the name, an 8-character maxMade plus six zeros is used, e.g.
        // 12345678 gives 12345678000000.
        string token = FileToken(name);
        if (token == null && maxMade.Length == 8) token = maxMade + "000000";
        bool hasRows = HasRows();
        string time = TokenTime(token);
        // A held-back file drops pays, wins and odds, reopens odds, marks the token unread and
        // forgets its import row, then writes any rows left as incomplete.
        if (HeldBack)
        {
            PassHeldBackFiles++;
            PassPaysCleared += Pays.Count;
            Pays.Clear();
            HeldWrittenTokens.Clear();
            Wins.Clear();
            Odds.Clear();
            CloseOdds();
            OpenOdds();
            HeldBack = false;
            NeedReread = true;
            NoteImported(token, false);
            if (!ForgetImportRow(token)) return false;
            hasRows = HasRows();
            if (!hasRows) { ClearRows(); DiscardedFile = 0; return true; }
            if (!WriteBatch(token, time, false)) return false;
            RememberRaces();
            ClearRows();
            ReleaseMemory();
            DiscardedFile = 0;
            return true;
        }
        // Tokens already done are not written again outside latest mode.
        if (!LatestOnly && token != null && Done.Contains(token))
        {
            ClearRows(); HeldBack = false; DiscardedFile = 0; return true;
        }
        // With heldBack false this is true only when the token is unread and no pay rows came this
        // time; the token stays unread and the rows are written as incomplete.
        if (PaysWereHeld(token, false, Pays.Count))
        {
            NeedReread = true;
            NoteImported(token, false);
            if (!ForgetImportRow(token)) return false;
            if (!hasRows) { ClearRows(); DiscardedFile = 0; return true; }
            if (!WriteBatch(token, time, false)) return false;
            RememberRaces();
            ClearRows();
            ReleaseMemory();
            DiscardedFile = 0;
            return true;
        }
        // With no rows nothing is written; a file that held a pay counts as pay-only.
        if (!hasRows)
        {
            if (FileHeldPay) PassPayOnlyFiles++;
            DiscardedFile = 0;
            ClearRows();
            HeldBack = false;
            return true;
        }
        // Writing rows needs both a token and a readable time.
        if (token == null || time == null)
        {
            StopReason = token == null ? "ファイル時刻が無い" : "ファイル時刻が不正"; return false;
        }
        // Only a token with nothing pending counts as complete, and only complete files are marked
        // done.
        bool complete = !PendingFileLeft.ContainsKey(token);
        if (!WriteBatch(token, time, complete)) return false;
        RememberRaces();
        if (complete) NoteImported(token, true);
        // In latest mode SavedTime only moves forward; in other modes it takes each written file's
        // time.
        if (!LatestOnly || string.CompareOrdinal(time, SavedTime) > 0) SavedTime = time;
        Console.Error.WriteLine(time);
        Console.Error.Flush();
        ClearRows();
        ReleaseMemory();
        DiscardedFile = 0;
        SavedThisProcess++;
        return true;
    }

    static void NoteImported(string token, bool keep)
    {
        // Keep moves the token from UnreadPays to Done and the other case does the reverse; a null
        // or empty token is ignored.
        if (string.IsNullOrEmpty(token)) return;
        if (keep)
        {
            UnreadPays.Remove(token);
            Done.Add(token);
        }
        else
        {
            UnreadPays.Add(token);
            Done.Remove(token);
        }
    }

    static bool PaysWereHeld(string token, bool heldBack, int payRows)
    {
        // heldBack true alone is enough; otherwise the token must be unread and have no pay rows.
        if (heldBack) return true;
        return token != null && UnreadPays.Contains(token) && payRows == 0;
    }

    static bool ForgetImportRow(string token)
    {
        // An empty token needs no SQL; a failed statement sets StopReason from the error text.
        if (string.IsNullOrEmpty(token)) return true;
        string error;
        if (!RunSql(w => WriteForgetImportRow(w, token), out error))
        {
            StopReason = error; return false;
        }
        return true;
    }

    // 払戻を読めなかったファイルが次の回で読み直しになることを確かめる。
    static int ReportPayReread()
    {
        // Traced: after the first unread note it prints "held reread"; PaysWereHeld is true with 0
        // pay rows, so "empty reread"; a keep gives "saved keep"; another unread note gives "again
        // reread".
        string token = "HR2017010120170101120000";
        UnreadPays.Clear();
        Done.Clear();
        NoteImported(token, false);
        Console.WriteLine(Done.Contains(token) ? "held keep" : "held reread");
        if (PaysWereHeld(token, false, 0)) NoteImported(token, false);
        Console.WriteLine(Done.Contains(token) ? "empty keep" : "empty reread");
        NoteImported(token, true);
        Console.WriteLine(Done.Contains(token) ? "saved keep" : "saved reread");
        NoteImported(token, false);
        Console.WriteLine(Done.Contains(token) ? "again keep" : "again reread");
        return 0;
    }

    // 大きなオブジェクトのヒープも詰めてGCし、かかった時間を数える。
    static void ReleaseMemory()
    {
        // CompactOnce makes the next blocking full collection compact the large object heap and
        // then resets, and GC.Collect() runs such a collection; its time and count are added to
        // the fetch totals.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        long ticks = Stopwatch.GetTimestamp();
        GC.Collect();
        FetchGcTicks += Stopwatch.GetTimestamp() - ticks;
        FetchGcCount++;
    }
}
