/*
 * Keeps one long-lived child process that receives SQL on its standard input and answers on its
 * standard output. Around it sit helpers that read the resume point, print stop and count reports,
 * open JV-Link with authentication retries, and write progress lines to standard error. RunSqlText
 * and RunSql both go through RunDatabase, which writes the SQL to a temporary file, starts or
 * reuses the child through StartSqlSession, and hands over to SendSql; SendSql then waits on a
 * background thread for ReadSqlReply. Each exchange carries a number counted from 1 per child, and
 * the reply must echo it. Any mismatch, transport error or timeout ends the child, so the next
 * call starts a fresh one. Static fields such as SavedTime, StopReason, Done, LatestFromDay,
 * PendingFileLeft, HeldWrittenTokens and the per-file pay counters are shared and mutated across
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

static partial class LoadJvSince
{
    /// <summary>
    /// Returns null for a null token, one shorter than 14 characters, or digits that do not form a
    /// real time such as month 13 or hour 24; callers use null to skip the token.
    /// </summary>
    static string TokenTime(string token)
    {
        // YYYYMMDDHHMMSS
        if (token == null || token.Length < 14) return null;
        // Only the last 14 characters are parsed, so any prefix in front of the timestamp is
        // ignored.
        string stamp = token.Substring(token.Length - 14, 14);
        DateTime at;
        if (!DateTime.TryParseExact(stamp, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out at)) return null;
        // The output is fixed width and zero padded, which makes an ordinal string comparison of
        // two results match their time order.
        return at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Writes each byte as two uppercase hex digits, high nibble first, so 0xA7 becomes "A7" and an
    /// empty body writes nothing.
    /// </summary>
    static void WriteHex(TextWriter sql, byte[] body)
    {
        // The 8192-character buffer holds 4096 input bytes before each write to the TextWriter.
        char[] buf = new char[8192];
        int n = 0;
        for (int i = 0; i < body.Length; i++)
        {
            int b = body[i];
            buf[n++] = "0123456789ABCDEF"[b >> 4];
            buf[n++] = "0123456789ABCDEF"[b & 15];
            // Two characters are added per byte and the buffer length is even, so n reaches
            // buf.Length exactly and never overshoots.
            if (n == buf.Length) { sql.Write(buf, 0, n); n = 0; }
        }
        // Writes the partial buffer left over when the byte count is not a multiple of 4096.
        if (n > 0) sql.Write(buf, 0, n);
    }

    /// <summary>
    /// Adds every import_file token to Done and raises SavedTime to the greatest loaded_through it
    /// sees. It fails with StopReason set on an SQL error, a row without '|', an empty token, or a
    /// time shorter than 19 characters. It finishes with ReadLatestDay, so a failure there also
    /// fails this call.
    /// </summary>
    static bool ReadWatermark()
    {
        // loaded_through：取り込んだ一番進んだ時刻（報告用）
        // file_token の 14 桁：そのファイルで止まってよい時刻（再開の判定用）
        string error;
        // Each row comes back as "time|token", and to_char gives the time a fixed width so it can
        // be compared as text.
        string output = RunSqlText(
            "SELECT to_char(loaded_through, 'YYYY-MM-DD HH24:MI:SS')" +
            " || '|' || file_token FROM import_file" +
            " ORDER BY loaded_through, file_token;", out error);
        if (error != null) { StopReason = error; return false; }
        if (output != null && output.Length > 0)
        {
            // Empty entries are dropped so a trailing newline adds no row; an empty table leaves
            // Done and SavedTime as they were.
            string[] lines = output.Split(new char[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Splits on the first '|', so everything after it, including any further '|',
                // becomes the token.
                int cut = line.IndexOf('|');
                if (cut < 0) { StopReason = "再開の時刻が読めない"; return false; }
                string loaded = line.Substring(0, cut).Trim();
                string token = line.Substring(cut + 1).Trim();
                if (token.Length == 0)
                {
                    StopReason = "再開の時刻が読めない";
                    return false;
                }
                // loaded_through は 19 文字（四桁年・桁数固定）
                if (loaded.Length < 19) { StopReason = "再開の時刻が読めない"; return false; }
                Done.Add(token);
                // SavedTime is not cleared first, so a value set before this call survives unless
                // a row is later. The ordinal comparison is valid only because both strings share
                // the fixed 19-character format.
                if (SavedTime == null || String.CompareOrdinal(loaded, SavedTime) > 0)
                    SavedTime = loaded;
            }
        }
        return ReadLatestDay();
    }

    // fetch_time.latest_from_on を読む
    static bool ReadLatestDay()
    {
        // An empty or null result means no day is stored, and the call still succeeds.
        string output = RunSqlText(
            "SELECT to_char(latest_from_on, 'YYYY-MM-DD')" +
            " FROM fetch_time WHERE latest_from_on IS NOT NULL;", out string error);
        if (error != null) { StopReason = error; return false; }
        // Cleared before parsing so an empty result cannot leave a day from an earlier read in
        // place.
        LatestFromDay = null;
        if (output == null) return true;
        string day = output.Trim();
        if (day.Length == 0) return true;
        // Checks only the shape YYYY-MM-DD; when more text follows, just the first ten characters
        // are kept.
        if (day.Length < 10 || day[4] != '-' || day[7] != '-')
        {
            StopReason = "再開の時刻が読めない";
            return false;
        }
        LatestFromDay = day.Substring(0, 10);
        return true;
    }

    static void PrintStop()
    {
        // One tab-separated line on standard output: the data time or a placeholder when none was
        // read, the current Tokyo time, and the reason, with a fixed default when StopReason is
        // null.
        string at = String.IsNullOrEmpty(SavedTime) ? "無し" : SavedTime;
        string why = StopReason ?? "止まった";
        Console.WriteLine("データの時刻 " + at + "\t失敗した時刻 " + TokyoStamp() + "\t" + why);
    }

    /// <summary>
    /// For each distinct year in race.held_on, lateral subqueries count races, entries, payouts,
    /// win/place odds and odds records, each joined back to race by race_id. Each row is sent as
    /// six '|'-separated numbers and printed with labels. A second query then prints one line of
    /// master table counts.
    /// </summary>
    static void PrintCounts()
    {
        // 年ごとに race.held_on で数える
        string cellError;
        string cells = RunSqlText(
            "SELECT y::text || '|' || races::text || '|' || entries::text || '|'" +
            " || pays::text || '|' || wins::text || '|' || odds::text" +
            " FROM (SELECT DISTINCT EXTRACT(YEAR FROM held_on)::int AS y FROM race) s" +
            " JOIN LATERAL (SELECT count(*) AS races FROM race r" +
            " WHERE EXTRACT(YEAR FROM r.held_on)::int = s.y) races ON true" +
            " JOIN LATERAL (SELECT count(*) AS entries FROM race_entry e JOIN race r" +
            " ON r.id = e.race_id WHERE EXTRACT(YEAR FROM r.held_on)::int = s.y) entries ON true" +
            " JOIN LATERAL (SELECT count(*) AS pays FROM payout p JOIN race r" +
            " ON r.id = p.race_id WHERE EXTRACT(YEAR FROM r.held_on)::int = s.y) pays ON true" +
            " JOIN LATERAL (SELECT count(*) AS wins FROM odds_win_place w JOIN race r" +
            " ON r.id = w.race_id WHERE EXTRACT(YEAR FROM r.held_on)::int = s.y) wins ON true" +
            " JOIN LATERAL (SELECT count(*) AS odds FROM odds_record o JOIN race r" +
            " ON r.id = o.race_id WHERE EXTRACT(YEAR FROM r.held_on)::int = s.y) odds ON true" +
            " WHERE races > 0 ORDER BY y;", out cellError);
        // On error the line carries SavedTime and the error, and the master counts are skipped as
        // well.
        if (cellError != null) { Console.WriteLine(SavedTime + "\t" + cellError); return; }
        if (cells != null && cells.Length > 0)
        {
            string[] rows = cells.Split(new char[] { '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int r = 0; r < rows.Length; r++)
            {
                string[] pieces = rows[r].Trim().Split('|');
                // A row that does not split into exactly six pieces is skipped without stopping
                // the report.
                if (pieces.Length != 6) continue;
                Console.WriteLine(pieces[0] + "\tレース " + pieces[1] + "\t出走 " + pieces[2] +
                    "\t払戻 " + pieces[3] + "\t単勝複勝 " + pieces[4] +
                    "\tオッズレコード " + pieces[5]);
            }
        }
        string masterError;
        string master = RunSqlText(
            "SELECT (SELECT count(*) FROM horse)::text || '|'" +
            " || (SELECT count(*) FROM breeding_horse)::text || '|'" +
            " || (SELECT count(*) FROM offspring)::text || '|'" +
            " || (SELECT count(*) FROM strain)::text || '|'" +
            " || (SELECT count(*) FROM jockey)::text || '|'" +
            " || (SELECT count(*) FROM trainer)::text;", out masterError);
        // Any failure of the master count query prints nothing further.
        if (masterError != null || master == null) return;
        string masterLine = master.Trim();
        string[] p = masterLine.Split('|');
        if (p.Length != 6) return;
        Console.WriteLine("マスタ\t競走馬 " + p[0] + "\t繁殖馬 " + p[1] +
            "\t産駒 " + p[2] + "\t系統 " + p[3] +
            "\t騎手 " + p[4] + "\t調教師 " + p[5]);
    }

    // 読み出し専用。出力は始めと終わりの空白を除いて返す
    static string RunSqlText(string sql, out string error)
    {
        string result;
        // Runs in "query" mode and hands back the child's reply body. It returns null with error
        // set when the exchange failed.
        bool ran = RunDatabase("query", w => { w.Write(sql); }, out result, out error);
        if (!ran) return null;
        error = null;
        // Trimming means a single-value query yields the bare value, and no rows yields an empty
        // string.
        return result.Trim();
    }

    static bool RunSql(Action<StreamWriter> write, out string error)
    {
        string unused;
        // Runs in "exec" mode and discards the reply body. The caller's delegate writes the SQL
        // straight into the temporary file.
        return RunDatabase("exec", write, out unused, out error);
    }

    // SQL を一時ファイルへ書き、モードと共に渡して 1 往復だけ待つ。失敗は失敗として返す。
    static bool RunDatabase(string mode, Action<StreamWriter> write,
        out string output, out string error)
    {
        // Starts as empty so every failure path still hands back a non-null output.
        output = "";
        // The session is started or checked before any file is created, so a start failure leaves
        // nothing to delete.
        if (!StartSqlSession(out error)) return false;
        string path = NewPrivateSqlPath();
        try
        {
            try
            {
                // The writer is disposed, which flushes and closes the file, before SendSql opens
                // the same path for reading.
                using (StreamWriter w = new StreamWriter(
                    new FileStream(path, FileMode.Create, FileAccess.Write,
                        FileShare.None), Utf8, 65536))
                    write(w);
            }
            catch (Exception ex)
            {
                // A write failure returns before SendSql, so the exchange counter is not advanced
                // and the child is left running.
                error = SqlFailure("SQL を書き出せませんでした", ex);
                return false;
            }
            return SendSql(mode, path, out output, out error);
        }
        finally
        {
            // Runs on every path, including send failures and timeouts, so the temporary SQL file
            // never outlives the call.
            TryDelete(path);
        }
    }

    // 最初の 1 回だけ起動し、あとは同じ接続で使い回す
    static bool StartSqlSession(out string error)
    {
        error = null;
        // A child that has exited is reported through SqlFailure before it is forgotten, so its
        // exit code and error output still reach the message; the next call then launches a new
        // one.
        if (SqlChild != null)
        {
            if (SqlChild.HasExited)
            {
                error = SqlFailure("データベースへ渡すプログラムが止まっていた", null);
                ForgetSqlSession();
                return false;
            }
            return true;
        }
        // The path of the program to launch comes from the environment and must point to an
        // existing file.
        string script = Environment.GetEnvironmentVariable("BOON_RUN_SQL_EXE");
        if (String.IsNullOrEmpty(script) || !File.Exists(script))
        {
            error = "データベースへ接続するプログラムが見つかりません";
            return false;
        }
        // The screen port is required and is passed on unchanged to the child's environment.
        string screenPort = Environment.GetEnvironmentVariable(ScreenPortEnv);
        if (String.IsNullOrEmpty(screenPort))
        {
            error = "画面のポートが渡されていません";
            return false;
        }
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = script;
        psi.Arguments = SqlSessionMode;
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;
        // Output and error streams are decoded as UTF-8, and the child's environment carries UTF-8
        // settings and the database connection values.
        psi.StandardOutputEncoding = Utf8;
        psi.StandardErrorEncoding = Utf8;
        psi.EnvironmentVariables["PYTHONUTF8"] = PythonUtf8Mode;
        psi.EnvironmentVariables["PYTHONIOENCODING"] = PythonIoEncoding;
        psi.EnvironmentVariables["BOON_DB_HOST"] = DbHost;
        psi.EnvironmentVariables["BOON_DB_PORT"] =
            DbPort.ToString(CultureInfo.InvariantCulture);
        psi.EnvironmentVariables["BOON_DB_NAME"] = DbName;
        psi.EnvironmentVariables["BOON_DB_USER"] = DbUser;
        psi.EnvironmentVariables[ScreenPortEnv] = screenPort;
        // 古いバッファが残らないように
        lock (SqlChildErrors) SqlChildErrors.Length = 0;

        Process child;
        try
        {
            // When the start fails, nothing is stored in SqlChild, so the next call tries again
            // from scratch.
            child = Process.Start(psi);
        }
        catch (Exception ex)
        {
            error = SqlFailure("データベースへ渡すプログラムを起動できない", ex);
            return false;
        }
        // 標準出力は返事に使うので、エラー出力はここで集める
        child.ErrorDataReceived += (sender, e) =>
        {
            // Null Data marks the end of the error stream. Lines are trimmed and joined with " / "
            // until the buffer reaches SqlChildErrorChars; the check comes before the append, so
            // the last line may run past the limit.
            if (e.Data == null) return;
            lock (SqlChildErrors)
            {
                if (SqlChildErrors.Length < SqlChildErrorChars)
                    SqlChildErrors.Append(e.Data.Trim()).Append(" / ");
            }
        };
        // Error output is read asynchronously from here on, while standard output stays for
        // replies read synchronously.
        child.BeginErrorReadLine();
        SqlChild = child;
        // The raw base streams are used so the ASCII header and the body bytes pass without any
        // text encoding.
        SqlToChild = child.StandardInput.BaseStream;
        SqlFromChild = child.StandardOutput.BaseStream;
        // The counter restarts for each new child, so its first exchange is number 1.
        SqlSent = 0;
        return true;
    }

    // 1 回の往復を返事の行の番号で結び、返事を読み終えるまでこの口を離さない
    static bool SendSql(string mode, string path, out string output, out string error)
    {
        output = "";
        error = null;
        // 番号は 1 から。0 は送らない
        SqlSent++;
        // The counter after the increment is sent, so the third exchange on one child sends "3".
        string number = SqlSent.ToString(CultureInfo.InvariantCulture);
        // The header declares the file's byte length, giving a line such as "exec 3 1520" followed
        // by exactly that many bytes.
        long length = new FileInfo(path).Length;
        SqlSentBytes = length;
        try
        {
            byte[] head = Encoding.ASCII.GetBytes(
                mode + " " + number + " " +
                length.ToString(CultureInfo.InvariantCulture) + "\n");
            SqlToChild.Write(head, 0, head.Length);
            using (FileStream f = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
                f.CopyTo(SqlToChild, 65536);
            SqlToChild.Flush();
        }
        catch (Exception ex)
        {
            // 番号合わせが崩れているので、なだめずに作り直す
            error = SqlFailure("SQL を渡せませんでした", ex);
            StopSqlSession();
            return false;
        }

        // 時間内に返事が来なければ落ちたとして返す
        string kind = null, answered = null, body = null;
        Exception failed = null;
        // The blocking read runs on its own thread so Join can bound the wait. It is a background
        // thread, so a read that never returns cannot keep the process alive.
        Thread reader = new Thread(() =>
        {
            try { ReadSqlReply(out kind, out answered, out body); }
            catch (Exception ex) { failed = ex; }
        });
        reader.IsBackground = true;
        reader.Start();
        if (!reader.Join(SaveTimeoutMilliseconds))
        {
            // Killed before SqlFailure so that call can read an exit code, and forgotten only
            // afterwards because SqlFailure reads SqlChild.
            KillSqlSession();
            error = SqlFailure("保存が" + SaveTimeoutMinutes
                .ToString(CultureInfo.InvariantCulture) + "分で終わらない", null);
            ForgetSqlSession();
            return false;
        }
        // failed holds whatever ReadSqlReply threw, such as an early end of stream or a malformed
        // header.
        if (failed != null)
        {
            error = SqlFailure("保存の返事を受け取れませんでした", failed);
            StopSqlSession();
            return false;
        }
        // Success needs both the done kind and the same number that was sent; a stale reply from
        // an earlier exchange fails the number check.
        if (kind == SqlReplyDone && answered == number)
        {
            output = body;
            return true;
        }
        // An error reply carries the child's message as its body; any other kind or number is
        // reported with both numbers.
        if (kind == SqlReplyError)
            error = SqlFailure(body.Trim(), null);
        else
            error = SqlFailure("保存の返事が合わない 送った " + number + " 返事 " + kind + " " + answered, null);
        // Every failed exchange closes the child, because the stream position can no longer be
        // trusted.
        StopSqlSession();
        return false;
    }

    // 先頭 1 行を読み終えてから、宣言した分のバイト数だけ読む。
    // 途中で切るとストリームの読み位置がずれ、次の往復が乱れて保存が止まる
    static void ReadSqlReply(out string kind, out string number, out string body)
    {
        List<byte> head = new List<byte>();
        while (true)
        {
            // The header is read one byte at a time up to the newline so no byte of the body is
            // consumed early.
            int b = SqlFromChild.ReadByte();
            if (b < 0) throw new EndOfStreamException(
                "データベースへ渡すプログラムが返事をせずに終わった");
            if (b == 0x0A) break;
            // The check runs before each add, so a header line of more than 201 bytes is rejected.
            if (head.Count > 200) throw new InvalidDataException("返事の行が長すぎる");
            head.Add((byte)b);
        }
        // The header must be exactly "kind number length" separated by single spaces.
        // NumberStyles.None accepts digits only, so a signed or oversized length is rejected.
        string[] pieces = Encoding.ASCII.GetString(head.ToArray()).Trim().Split(' ');
        int length;
        if (pieces.Length != 3 || !int.TryParse(pieces[2],
            NumberStyles.None, CultureInfo.InvariantCulture, out length))
            throw new InvalidDataException("返事の形が不正");
        byte[] data = new byte[length];
        int got = 0;
        // Read may return fewer bytes than asked, so the loop continues until the declared length
        // is filled; a length of 0 gives an empty body.
        while (got < length)
        {
            int n = SqlFromChild.Read(data, got, length - got);
            if (n <= 0) throw new EndOfStreamException("返事が途中で切れた");
            got += n;
        }
        kind = pieces[0];
        number = pieces[1];
        // The body is decoded only after every byte has arrived, so a multi-byte UTF-8 character
        // is never split across reads.
        body = Utf8.GetString(data);
    }

    /// <summary>
    /// Builds the message from the description, the exception type and message if any, the child's
    /// exit code or a still-running note after waiting SqlChildExitWaitMilliseconds, and the
    /// collected error output.
    /// </summary>
    static string SqlFailure(string what, Exception ex)
    {
        StringBuilder msg = new StringBuilder(what);
        if (ex != null) msg.Append(" ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        // 終了コードは終わったプログラムでだけ読める。読めなければ無いと書く
        if (SqlChild != null)
        {
            try
            {
                if (SqlChild.WaitForExit(SqlChildExitWaitMilliseconds))
                {
                    // The parameterless wait after a successful timed wait lets the asynchronous
                    // error-output handler finish before the buffer is read.
                    SqlChild.WaitForExit();
                    msg.Append(" 終了コード ").Append(
                        SqlChild.ExitCode.ToString(CultureInfo.InvariantCulture));
                }
                else
                    msg.Append(" 終了コード なし（動いたまま）");
            }
            catch (InvalidOperationException) { }
        }
        string errors;
        // Locked because the error-data handler appends from another thread.
        lock (SqlChildErrors) errors = SqlChildErrors.ToString().Trim();
        if (errors.Length > 0) msg.Append(" エラー出力 ").Append(errors);
        return msg.ToString();
    }

    static void StopSqlSession()
    {
        // Does nothing when no child is running.
        if (SqlChild == null) return;
        // Closing the child's input gives it end of input; the child then gets up to
        // SaveTimeoutMilliseconds to exit before it is killed.
        try { SqlToChild.Close(); }
        // 相手が壊れているときの閉じそこない
        catch (IOException) { }
        if (!SqlChild.WaitForExit(SaveTimeoutMilliseconds))
            KillSqlSession();
        ForgetSqlSession();
    }

    static void KillSqlSession()
    {
        // Errors from a child that has already exited or cannot be killed are ignored; callers
        // still call ForgetSqlSession afterwards.
        try { SqlChild.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    static void ForgetSqlSession()
    {
        // Clearing all three fields makes the next StartSqlSession launch a new child. SqlSent is
        // reset there, not here.
        if (SqlChild != null) SqlChild.Dispose();
        SqlChild = null;
        SqlToChild = null;
        SqlFromChild = null;
    }

    // ファイルがないときは取り消されていない
    static bool CancelRequested()
    {
        // Cancellation is signalled by a file whose path comes from the environment; with no
        // variable set, the fetch is never cancelled.
        string path = Environment.GetEnvironmentVariable(FetchCancelEnv);
        if (String.IsNullOrEmpty(path)) return false;
        try { return File.Exists(path); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    static bool StopIfCancelled()
    {
        if (!CancelRequested()) return false;
        // CancelledToken in StopReason is what OpenWithAuthRetry checks after its wait.
        StopReason = CancelledToken;
        return true;
    }

    static void CancelDownload(Type t, object jv)
    {
        // Exceptions thrown inside JVCancel arrive wrapped in TargetInvocationException and are
        // ignored.
        try { t.InvokeMember("JVCancel", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
    }

    // 読めない日付は使わない
    static string LatestFrom()
    {
        // Turns "YYYY-MM-DD" into the 14-digit form at midnight, for example year, month and day
        // followed by "000000". It returns null when no day was read.
        if (LatestFromDay == null || LatestFromDay.Length < 10) return null;
        return LatestFromDay.Substring(0, 4) +
            LatestFromDay.Substring(5, 2) + LatestFromDay.Substring(8, 2) + "000000";
    }

    static int OpenAt(Type t, object jv, string spec, string from,
        int option, out int readCount, out int downloadCount)
    {
        // Locals are needed because a lambda cannot capture out parameters; the counts from the
        // last attempt are copied out.
        int reads = 0, downs = 0;
        int code = OpenWithAuthRetry(
            () => OpenOnce(t, jv, spec, from, option, out reads, out downs),
            () => CloseJvQuiet(t, jv),
            () => ReinitJv(t, jv));
        readCount = reads;
        downloadCount = downs;
        return code;
    }

    static int OpenOnce(Type t, object jv, string spec, string from,
        int option, out int readCount, out int downloadCount)
    {
        // The last three slots receive by-reference results. Marking indices 3 to 5 in the
        // ParameterModifier makes InvokeMember write them back into args.
        object[] args = new object[] { spec, from, option, 0, 0, "" };
        ParameterModifier mod = new ParameterModifier(6);
        mod[3] = true; mod[4] = true; mod[5] = true;
        int code = ToInt(t.InvokeMember("JVOpen", BindingFlags.InvokeMethod, null, jv,
            args, new ParameterModifier[] { mod }, CultureInfo.InvariantCulture, null));
        readCount = ToInt(args[3]);
        downloadCount = ToInt(args[4]);
        return code;
    }

    static bool AuthOpenCode(int code)
    {
        // Linear membership test over AuthOpenCodes.
        for (int i = 0; i < AuthOpenCodes.Length; i++)
            if (code == AuthOpenCodes[i]) return true;
        return false;
    }

    static string AuthRetryText(int code, int n)
    {
        return "JV-Link の認証に失敗しました（" + code.ToString(CultureInfo.InvariantCulture) +
            "）。やり直します " + n.ToString(CultureInfo.InvariantCulture) + " / 3";
    }

    static void NoteAuthRetry(int code, int n)
    {
        Console.Error.WriteLine(AuthRetryText(code, n));
        Console.Error.Flush();
    }

    static void WaitAuthSeconds(int seconds)
    {
        // Sleeps DownloadingWaitMilliseconds once per count and checks for cancellation before
        // each sleep, returning early with StopReason set.
        for (int i = 0; i < seconds; i++)
        {
            if (StopIfCancelled()) return;
            Thread.Sleep(DownloadingWaitMilliseconds);
        }
    }

    static void CloseJvQuiet(Type t, object jv)
    {
        // Failures inside JVClose are ignored so a retry can still go ahead.
        try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
    }

    static bool ReinitJv(Type t, object jv)
    {
        try
        {
            // A nonzero result and an exception inside JVInit both set StopReason and return
            // false, which ends the retry loop.
            int code = ToInt(t.InvokeMember("JVInit", BindingFlags.InvokeMethod, null, jv,
                new object[] { "YOUR_JV_LINK_SOFTWARE_ID" }));
            if (code != 0)
            {
                StopReason = "JVInit=" + code.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            return true;
        }
        catch (TargetInvocationException)
        {
            StopReason = "JVInit が失敗した";
            return false;
        }
    }

    // 認証の失敗は閉じてから JVInit を取り直し、待ってやり直す。最大 3 回
    static int OpenWithAuthRetry(OpenCall open, CloseCall close, InitCall init)
    {
        // Returns a code that is not an authentication failure, or whatever the last attempt gave.
        // Between attempts it closes, waits AuthOpenWaitSeconds[n - 1] through the swappable
        // AuthWait, and reinitialises. With three tries and the codes auth, auth, 0 it waits twice
        // and returns 0.
        for (int n = 1; n <= AuthOpenTries; n++)
        {
            int code = open();
            if (!AuthOpenCode(code) || n == AuthOpenTries) return code;
            NoteAuthRetry(code, n);
            close();
            // A cancellation before or during the wait, or a failed JVInit, returns the
            // authentication code from the current attempt.
            if (StopIfCancelled()) return code;
            AuthWait(AuthOpenWaitSeconds[n - 1]);
            if (StopReason == CancelledToken) return code;
            if (!init()) return code;
        }
        return -301;
    }

    static int ReportAuthOpen(string[] args)
    {
        // args[0] is skipped and each remaining argument becomes one simulated open result, in
        // order.
        int[] codes = new int[args.Length - 1];
        for (int i = 1; i < args.Length; i++)
        {
            if (!int.TryParse(args[i], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out codes[i - 1]))
            {
                Console.WriteLine("コードが不正");
                return 1;
            }
        }
        int at = 0;
        List<int> waits = new List<int>();
        WaitCall save = AuthWait;
        // The fake wait advances at, so each retry reads the next code; once the list runs out, an
        // authentication code is returned. The inputs auth-code then 0 print "opened 0" with one
        // wait.
        AuthWait = seconds => { at++; waits.Add(seconds); };
        try
        {
            int final = OpenWithAuthRetry(
                () => at < codes.Length ? codes[at] : AuthOpenCodes[0],
                () => { }, () => true);
            Console.WriteLine("opened\t" + final.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("waits\t" + string.Join(",",
                waits.ConvertAll(s => s.ToString(CultureInfo.InvariantCulture)).ToArray()));
            Console.WriteLine("schedule\t" + string.Join(",",
                Array.ConvertAll(AuthOpenWaitSeconds,
                    s => s.ToString(CultureInfo.InvariantCulture))));
            // Exit status is 0 when the final code is 0 or -1, otherwise 1; AuthWait is restored
            // in the finally block either way.
            return final == 0 || final == -1 ? 0 : 1;
        }
        finally
        {
            AuthWait = save;
        }
    }

    static int ReportPrintStop(string[] args)
    {
        // An empty second argument means no data time, and a missing third argument uses the
        // default reason.
        SavedTime = args.Length > 1 && args[1].Length > 0 ? args[1] : null;
        StopReason = args.Length > 2 ? args[2] : "RACE を開けない -301";
        PrintStop();
        return 0;
    }

    static string TokyoStamp()
    {
        // Converts the current UTC time using the Windows zone id for Tokyo.
        TimeZoneInfo jst = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, jst)
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    static void NoteFile(ref int readFiles, int fileTotal)
    {
        // Always counts the file, even when the total is unknown. The shown number is capped, so
        // 12 files read out of 10 shows "file 10/10"; a total of 0 or less prints nothing.
        readFiles++;
        if (fileTotal <= 0) return;
        int shown = readFiles > fileTotal ? fileTotal : readFiles;
        Console.Error.WriteLine("file " +
            shown.ToString(CultureInfo.InvariantCulture) + "/" +
            fileTotal.ToString(CultureInfo.InvariantCulture));
        Console.Error.Flush();
    }

    // 今読んでいる段を知らせる
    static void NotePhase(string token)
    {
        Console.Error.WriteLine("phase " + token);
        Console.Error.Flush();
    }

    static void NoteFinishDetail(string text)
    {
        // Each progress line starts with a keyword and is flushed at once, so a reader of standard
        // error sees it immediately.
        Console.Error.WriteLine("finishdetail " + text);
        Console.Error.Flush();
    }

    static void NoteFinishCount(string name, int done, int total, string unit)
    {
        // With done 3 and total 10 the line ends with the counts "3／10" followed by the unit.
        NoteFinishDetail(name + "を取得しています（" +
            done.ToString(CultureInfo.InvariantCulture) + "／" +
            total.ToString(CultureInfo.InvariantCulture) + unit + "）");
    }

    static void NoteFinishSave(string name)
    {
        NoteFinishDetail(name + "を保存しています");
    }

    static void NoteKind(string spec)
    {
        // Writes the kind line, then a fetchlog line saying the download of that spec has started.
        Console.Error.WriteLine("kind " + spec);
        Console.Error.Flush();
        NoteFetchLog(spec + " のダウンロードを開始");
    }

    static void NoteFetchLog(string message)
    {
        Console.Error.WriteLine("fetchlog " + message);
        Console.Error.Flush();
    }

    static void NoteEmptyKey(Type t, object jv, int code)
    {
        // Prints the marker on standard output only for code -303 when ServiceKeyMissing also
        // reports true.
        if (code == -303 && ServiceKeyMissing(t, jv))
            Console.WriteLine("servicekey_empty");
    }

    static void HoldForFile(string token)
    {
        // TryGetValue leaves 0 for an unseen token, so the first call stores 1 and each later call
        // adds one; an empty token is ignored.
        if (String.IsNullOrEmpty(token)) return;
        int left;
        PendingFileLeft.TryGetValue(token, out left);
        PendingFileLeft[token] = left + 1;
    }

    static void AppendHeldFileSql(StringBuilder foot)
    {
        // 同じ token で受け取った数と記録した数が合うときだけ
        Dictionary<string, int> taken = new Dictionary<string, int>();
        // Counts how often each token was written, skipping empty tokens and the file still being
        // read.
        for (int i = 0; i < HeldWrittenTokens.Count; i++)
        {
            string token = HeldWrittenTokens[i];
            if (String.IsNullOrEmpty(token) || token == CurrentFileToken) continue;
            int sofar;
            taken.TryGetValue(token, out sofar);
            taken[token] = sofar + 1;
        }
        foreach (KeyValuePair<string, int> pair in taken)
        {
            int want;
            // A token is recorded only when its written count equals its pending count: pending 3
            // with 3 written adds SQL, pending 3 with 2 written does not.
            if (!PendingFileLeft.TryGetValue(pair.Key, out want) || want != pair.Value) continue;
            string time = TokenTime(pair.Key);
            // A token whose tail is not a valid time gets no import_file row.
            if (time == null) continue;
            foot.AppendLine(ImportFileSql(pair.Key, time));
        }
    }

    static void NoteHeldFilesImported()
    {
        // Decrements each written token's pending count once per occurrence; at zero the token is
        // removed and noted as imported, unless it is the current file or has no valid time.
        for (int i = 0; i < HeldWrittenTokens.Count; i++)
        {
            string token = HeldWrittenTokens[i];
            int left;
            // Tokens that are not pending are ignored.
            if (String.IsNullOrEmpty(token) || !PendingFileLeft.TryGetValue(token, out left)) continue;
            left--;
            if (left > 0)
            {
                PendingFileLeft[token] = left;
            }
            else
            {
                PendingFileLeft.Remove(token);
                if (token != CurrentFileToken && TokenTime(token) != null)
                    NoteImported(token, true);
            }
        }
        // Cleared so the next batch counts only its own written tokens.
        HeldWrittenTokens.Clear();
    }

    static void NoteHrSeen()
    {
        PayFileHr++;
    }

    static void NoteHrDrop(string drop)
    {
        // Any other drop text is counted nowhere.
        if (drop == "short") PayFileShort++;
        else if (drop == "year") PayFileYear++;
        else if (drop == "local") PayFileLocal++;
    }

    static void NoteHrPays()
    {
        PayFilePays++;
    }

    static void NoteHrPending()
    {
        PayFilePending++;
    }

    static bool PayFileLeafIsHr(string name)
    {
        // Takes the part after the last '\' or '/', whichever comes later, so "dir/HR01" gives
        // "HR01"; the "HR" prefix is case-sensitive.
        if (String.IsNullOrEmpty(name)) return false;
        int cut = name.LastIndexOf('\\');
        int slash = name.LastIndexOf('/');
        if (slash > cut) cut = slash;
        string leaf = cut >= 0 ? name.Substring(cut + 1) : name;
        return leaf.StartsWith("HR", StringComparison.Ordinal);
    }

    // ファイルの境界で数え直す
    static void BeginPayFile(string name)
    {
        // Resets the skip marker and every counter so each file's log line shows only its own
        // records.
        PayFileName = name;
        PayFileSkip = null;
        PayFileHr = 0;
        PayFileShort = 0;
        PayFileYear = 0;
        PayFileLocal = 0;
        PayFilePays = 0;
        PayFilePending = 0;
    }

    static void NotePayFileEnd()
    {
        // Logs only while reading RACE and only for files with HR records or an HR name. It then
        // clears the name, so a second call does nothing until BeginPayFile runs again.
        if (PayFileName == null) return;
        if (ReadingSpec == "RACE" && (PayFileHr > 0 || PayFileLeafIsHr(PayFileName)))
            NoteFetchLog(PayFileLine(PayFileName, PayFileSkip, PayFileHr,
                PayFileShort, PayFileYear, PayFileLocal, PayFilePays, PayFilePending));
        PayFileName = null;
    }

    static string PayFileLine(string name, string skip, int hr, int shortRec,
        int outside, int local, int pays, int pending)
    {
        // A null skip reads as a file that was read; otherwise the line names the skip reason.
        string head = skip == null ? "読んだ" : "飛ばした " + skip;
        return name + " " + head + " HR " +
            hr.ToString(CultureInfo.InvariantCulture) + " 落とした 27バイト未満 " +
            shortRec.ToString(CultureInfo.InvariantCulture) + " 年の外 " +
            outside.ToString(CultureInfo.InvariantCulture) + " 中央でない " +
            local.ToString(CultureInfo.InvariantCulture) + " Pays " +
            pays.ToString(CultureInfo.InvariantCulture) + " PendingPays " +
            pending.ToString(CultureInfo.InvariantCulture);
    }

    static void ResetPassCounts()
    {
        // Zeroes the per-pass payout counters and clears the held-pay flag.
        PassPaysAttached = 0;
        PassPaysInSql = 0;
        PassHeldBackFiles = 0;
        PassPaysCleared = 0;
        PassPayOnlyFiles = 0;
        FileHeldPay = false;
    }

    static void ResetFetchTimes()
    {
        // Zeroes the fetch timing totals and counts.
        FetchJvGetsTicks = 0;
        FetchCopyTicks = 0;
        FetchSqlTicks = 0;
        FetchSqlCount = 0;
        FetchPredictTicks = 0;
        FetchPredictCount = 0;
        FetchGcTicks = 0;
        FetchGcCount = 0;
    }

    /// <summary>
    /// Divides by Stopwatch.Frequency and rounds, so ticks worth 2.46 seconds print as "2.5".
    /// </summary>
    static string SecondsText(long ticks)
    {
        // ティックを秒へ換える。小数 1 桁
        return ((double)ticks / Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
