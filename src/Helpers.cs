/*
 * Holds the small helpers of LoadJvSince. They raise shared static counters for skips and
 * discards, call the client late-bound through Type.InvokeMember, poll download progress, build
 * psql variable lines, and write per-pass and timing lines to the fetch log. A failing client call
 * records a text in StopReason and returns false, so callers read the reason after the call.
 * Skips, SkipSeen, CalendarShown and the per-pass and per-year dictionaries are static, so their
 * values carry across every call until something resets them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

internal static partial class LoadJvSince
{
    // The client returns its results as boxed ints.
    private static int ToInt(object value)
    {
        // A null result counts as 0. Convert accepts any boxed number or numeric string under the
        // invariant culture, so a boxed 12 gives 12.
        return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private static void Skip(string label)
    {
        int count;
        // TryGetValue leaves count at 0 for an unseen label, so the first skip stores 1.
        Skips.TryGetValue(label, out count);
        Skips[label] = count + 1;
    }

    // The same label and key are counted once.
    private static void SkipOnce(string label, string key)
    {
        // The NUL separator keeps pairs like ("a","bc") and ("ab","c") apart. HashSet.Add is false
        // for a pair already seen, so calling SkipOnce("x","1") twice counts the label once.
        if (SkipSeen.Add(label + "\x0" + key)) Skip(label);
    }

    private static void NoteDiscarded()
    {
        // The overall total and the per-file total always rise together.
        Discarded++;
        DiscardedFile++;
    }

    private static void CountYear(Dictionary<string, int> counts, string raceKey)
    {
        // The year is the first four characters of the race key. A key shorter than four
        // characters makes Substring throw.
        string year = raceKey.Substring(0, 4);
        int count;
        counts.TryGetValue(year, out count);
        counts[year] = count + 1;
    }

    private static string Hex(byte[] body)
    {
        // The writer uses the invariant culture, so the text does not depend on the machine's
        // locale.
        StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
        WriteHex(text, body);
        return text.ToString();
    }

    // A new empty temp file that only this process opens.
    private static string NewPrivateSqlPath()
    {
        // Path.GetTempFileName creates the zero-byte file before returning, so the path already
        // exists on disk and needs removing later, for example with TryDelete.
        return Path.GetTempFileName();
    }

    private static void TryDelete(string path)
    {
        // Null or empty means no file was made. File.Delete on a path that does not exist does not
        // throw. IO and access errors are swallowed so cleanup never fails the caller; other
        // exceptions still propagate.
        if (String.IsNullOrEmpty(path)) return;
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void WriteTextFile(StreamWriter w, string text)
    {
        w.Write(text);
    }

    /// <summary>
    /// A psql line that sets a variable, read back in SQL as :'name'. Inside psql's single quotes
    /// a quote is doubled and a backslash escaped.
    /// </summary>
    private static string PsqlSet(string name, string value)
    {
        // Example: PsqlSet("t", "a'b\\c") gives \set t 'a''b\\c' followed by a newline. A null
        // value is set as an empty string.
        return "\\set " + name + " '" + (value ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'\n";
    }

    private static void WriteForgetImportRow(StreamWriter w, string token)
    {
        // The variable must be set before the DELETE that reads it as :'forget_token'.
        w.Write(PsqlSet("forget_token", token));
        w.Write("DELETE FROM import_file WHERE file_token = :'forget_token';\n");
    }

    private static void NoteCalendar(string day)
    {
        // A line is printed only when the day changes, so repeated days and null stay silent. The
        // flush makes each line appear at once.
        if (day == null || day == CalendarShown) return;
        CalendarShown = day;
        Console.Error.WriteLine("calendar " + day);
        Console.Error.Flush();
    }

    private static bool WaitDownload(Type t, object jv, int count, int hours)
    {
        // This overload always reports progress.
        return WaitDownload(t, jv, count, hours, true);
    }

    /// <summary>
    /// Waits until the client reports count files downloaded. It stops when the count has not moved
    /// for DownloadStallMinutes, after hours in all, or on cancel. With report, each new count is
    /// shown as "download n/N".
    /// </summary>
    private static bool WaitDownload(Type t, object jv, int count, int hours, bool report)
    {
        // start bounds the whole wait; moved marks the last time the count changed, which drives
        // the stall limit.
        DateTime start = DateTime.UtcNow, moved = start;
        // Starting at -1 makes the first status read always count as movement, so "download 0/N"
        // is printed at once.
        int last = -1;
        while (true)
        {
            // Cancellation is checked before every poll, and the client's download is cancelled
            // too.
            if (StopIfCancelled()) { CancelDownload(t, jv); return false; }
            int done;
            try { done = ToInt(t.InvokeMember("JVStatus", BindingFlags.InvokeMethod, null, jv, null)); }
            catch (TargetInvocationException) { StopReason = "JVStatus が失敗した"; return false; }
            // A negative status stops the wait with its code in the reason. This path does not
            // call CancelDownload.
            if (done < 0) { StopReason = "JVStatus=" + done.ToString(CultureInfo.InvariantCulture); return false; }
            DateTime now = DateTime.UtcNow;
            if (done != last)
            {
                last = done;
                moved = now;
                if (report)
                {
                    Console.Error.WriteLine("download " + done.ToString(CultureInfo.InvariantCulture) + "/" + count.ToString(CultureInfo.InvariantCulture));
                    Console.Error.Flush();
                }
            }
            // Any count at or above the target succeeds.
            if (done >= count) return true;
            // Every change restarts the stall timer, so a download that keeps moving stops only at
            // the hours limit. With hours 0, the first unfinished poll after any elapsed time
            // stops the wait.
            if ((now - moved).TotalMinutes > DownloadStallMinutes || (now - start).TotalHours > hours)
            {
                StopReason = "ダウンロードが終わらない";
                CancelDownload(t, jv);
                return false;
            }
            Thread.Sleep(DownloadingWaitMilliseconds);
        }
    }

    private static bool SkipCurrentFile(Type t, object jv)
    {
        // Errors raised inside the client arrive wrapped in TargetInvocationException. Other
        // reflection errors propagate to the caller.
        try { t.InvokeMember("JVSkip", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { StopReason = "JVSkip が失敗した"; return false; }
        return true;
    }

    private static void NotePassCounts(string spec, int pass, bool heldLeft, bool reread)
    {
        // heldLeft and reread are written as 1 or 0, after the pass counters.
        NoteFetchLog(spec + " " + pass.ToString(CultureInfo.InvariantCulture) + "回目"
            + " 結んだ払戻 " + PassPaysAttached.ToString(CultureInfo.InvariantCulture)
            + " 書いた払戻 " + PassPaysInSql.ToString(CultureInfo.InvariantCulture)
            + " 戻したファイル " + PassHeldBackFiles.ToString(CultureInfo.InvariantCulture)
            + " 捨てた払戻 " + PassPaysCleared.ToString(CultureInfo.InvariantCulture)
            + " 払戻だけのファイル " + PassPayOnlyFiles.ToString(CultureInfo.InvariantCulture)
            + " 保留が残った " + (heldLeft ? "1" : "0") + " 読み直し " + (reread ? "1" : "0"));
        // Takes the union of the years in both dictionaries. Ordinal sorting of yyyy strings is
        // chronological. A year missing from one side prints 0 there, as in "2020年 書いたレース 0 書いた払戻
        // 1".
        List<string> years = new List<string>(YearRacesWritten.Keys);
        foreach (string year in YearPaysWritten.Keys) if (!years.Contains(year)) years.Add(year);
        years.Sort(StringComparer.Ordinal);
        foreach (string year in years)
        {
            int races, pays;
            YearRacesWritten.TryGetValue(year, out races);
            YearPaysWritten.TryGetValue(year, out pays);
            NoteFetchLog(spec + " " + year + "年 書いたレース " + races.ToString(CultureInfo.InvariantCulture)
                + " 書いた払戻 " + pays.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void NoteFetchTimes(string spec)
    {
        // Each phase's tick total goes through SecondsText, and the save, prediction and GC phases
        // also show their call counts.
        NoteFetchLog(spec + " JVGets " + SecondsText(FetchJvGetsTicks) + "秒 コピー " + SecondsText(FetchCopyTicks)
            + "秒 保存 " + FetchSqlCount.ToString(CultureInfo.InvariantCulture) + "回 " + SecondsText(FetchSqlTicks)
            + "秒 予想の確認 " + FetchPredictCount.ToString(CultureInfo.InvariantCulture) + "回 " + SecondsText(FetchPredictTicks)
            + "秒 GC " + FetchGcCount.ToString(CultureInfo.InvariantCulture) + "回 " + SecondsText(FetchGcTicks) + "秒");
    }
}
