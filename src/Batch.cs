/*
 * Collects parsed rows waiting in static collections and sends them to the database as one psql
 * transaction once enough has built up. Payout ("HR") and odds records whose race has not arrived
 * yet are appended to a private temporary file and indexed by race key. They are attached once
 * that race appears in Races. Any that never find their race are logged per file and then dropped.
 * Before master rows are upserted, the generated SQL compares incoming values with the stored
 * ones. Where values differ, it logs one example and deletes from prediction_save, but only after
 * a one-time probe found that table non-empty. WriteBatch closes the odds side file, streams the
 * statement sections, that file's text and a footer in that order, then reopens the odds file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

internal static partial class LoadJvSince
{
    /// <summary>
    /// True when any row collection holds an entry or the odds side file has bytes. Without a sink
    /// and with all collections empty it returns false.
    /// </summary>
    private static bool HasRows()
    {
        if (Races.Count > 0 || Entries.Count > 0 || Weights.Count > 0 || Pays.Count > 0 || Wins.Count > 0 || Odds.Count > 0 || Win5s.Count > 0 || Works.Count > 0)
        {
            return true;
        }
        if (Jockeys.Count > 0 || Trainers.Count > 0 || Breeds.Count > 0 || Strains.Count > 0 || Horses.Count > 0 || Offspring.Count > 0)
        {
            return true;
        }
        if (OddsSink == null)
        {
            return false;
        }
        // Flushing first makes BaseStream.Length include text still sitting in the writer's
        // buffer.
        OddsSink.Flush();
        return OddsSink.BaseStream.Length > 0L;
    }

    /// <summary>
    /// Returns false only when WriteBatch fails, and WriteBatch sets StopReason in that case. In
    /// master-only mode the test is by row counts: 199 horses, 199 breeds and 39 strains keep
    /// accumulating, but a 200th horse triggers FlushMaster.
    /// </summary>
    private static bool FlushIfLarge(string name)
    {
        if (MasterOnly)
        {
            if (Horses.Count < 200 && Breeds.Count < 200 && Strains.Count < 40)
            {
                return true;
            }
            return FlushMaster(name, false);
        }
        // Otherwise nothing is sent while records are held back or BatchBytes is still below
        // FlushSqlBytes.
        if (HeldBack || BatchBytes < FlushSqlBytes)
        {
            return true;
        }
        if (!HasRows())
        {
            // With nothing to write, only the byte estimate is reset, so no empty transaction is
            // sent.
            BatchBytes = 0L;
            return true;
        }
        string token = FileToken(name);
        string shown = TokenTime(token);
        // mark is false, so this intermediate batch does not record the file as imported.
        if (!WriteBatch(token, shown, false))
        {
            return false;
        }
        // Race keys must be copied before ClearRows, or RaceReady would stop finding races written
        // in earlier batches.
        RememberRaces();
        ClearRows();
        ReleaseMemory();
        return true;
    }

    private static void RememberRaces()
    {
        foreach (KeyValuePair<string, RaceRow> race in Races)
        {
            KnownRaces.Add(race.Key);
        }
    }

    /// <summary>
    /// A race counts as ready if it is already stored (loaded at start or flushed) or is pending in
    /// the current batch.
    /// </summary>
    private static bool RaceReady(string key)
    {
        return KnownRaces.Contains(key) || Races.ContainsKey(key);
    }

    /// <summary>
    /// Rebuilds race keys from the database by concatenating columns. Round, day and race number
    /// are zero-padded to two digits, and a missing round or day becomes "00", so round 3 gives
    /// "03". Only trimmed lines of exactly 16 characters are kept. On a query error StopReason is
    /// set and KnownRaces is left untouched, because Clear runs only after success. Course codes
    /// are loaded on every successful path, including an empty table.
    /// </summary>
    private static bool LoadKnownRaces()
    {
        string error;
        string text = RunSqlText("SELECT held_year || held_month_day || racecourse_code || lpad(COALESCE(meeting_round, 0)::text, 2, '0') || lpad(COALESCE(meeting_day, 0)::text, 2, '0') || lpad(race_number::text, 2, '0') FROM race ORDER BY 1, id;", out error);
        if (error != null)
        {
            StopReason = error;
            return false;
        }
        KnownRaces.Clear();
        if (text == null || text.Length == 0)
        {
            return LoadCourseCodes();
        }
        string[] lines = text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string key = lines[i].Trim();
            if (key.Length == 16)
            {
                KnownRaces.Add(key);
            }
        }
        return LoadCourseCodes();
    }

    private static bool RaceBeforeYesterday(string raceKey)
    {
        // Null keys and keys shorter than 8 characters are treated as not before yesterday.
        if (raceKey == null || raceKey.Length < 8)
        {
            return false;
        }
        // Ordinal comparison of the first eight characters with TokyoOffset(-1) matches date order
        // only while both are equal-width digit strings.
        return string.CompareOrdinal(raceKey.Substring(0, 8), TokyoOffset(-1)) < 0;
    }

    /// <summary>
    /// Appends a DELETE on prediction_save guarded by EXISTS over the caller's differing query.
    /// Nothing is emitted when the table was found empty or no difference clause exists.
    /// </summary>
    private static void ForgetPredictionSave(StringBuilder sql, string differing)
    {
        if (!PredictionSaveHasRows || differing == null || differing.Length == 0)
        {
            return;
        }
        sql.Append("DELETE FROM prediction_save WHERE EXISTS (").Append(differing).AppendLine(");");
    }

    /// <summary>
    /// Joins comparisons with OR and skips empty ones, so adding "a" then "b" gives "a OR b".
    /// </summary>
    private static void AppendDiff(StringBuilder diff, string comparison)
    {
        if (comparison == null || comparison.Length == 0)
        {
            return;
        }
        if (diff.Length > 0)
        {
            diff.Append(" OR ");
        }
        diff.Append(comparison);
    }

    /// <summary>
    /// Builds SQL text for a chronological sort key: date as YYYYMMDD, post time as HH24MISS, then
    /// race and horse numbers padded to two digits. Race 5, horse 12 ends in "0512", and a missing
    /// date or time contributes an empty string.
    /// </summary>
    private static string EntryRowSort(string raceAlias, string entryAlias)
    {
        return "coalesce(to_char(" + raceAlias + ".held_on, 'YYYYMMDD'), '') || coalesce(to_char(" + raceAlias + ".post_time, 'HH24MISS'), '') || lpad(coalesce(" + raceAlias + ".race_number, 0)::text, 2, '0') || lpad(coalesce(" + entryAlias + ".horse_number, 0)::text, 2, '0')";
    }

    /// <summary>
    /// Builds a query that reports only the first difference. A lateral VALUES list expands the
    /// changes into (ord, col, oldv, newv, differs) rows for each matching row, and only differing
    /// rows are kept. An optional unionSelect is added, and it must supply row_label, col, oldv,
    /// newv, row_sort and sort_ord. The result is ordered by row_sort, then column order, then
    /// label, and limited to one row. Null is returned when there is nothing to compare, and
    /// AppendForgetLog then skips it.
    /// </summary>
    private static string ForgetPick(string rowLabel, string rowSort, string fromClause, string @where, ForgetChanges changes, string unionSelect)
    {
        bool hasChanges = changes != null && changes.Count > 0;
        bool hasUnion = unionSelect != null && unionSelect.Length > 0;
        if (!hasChanges && !hasUnion)
        {
            return null;
        }
        var pick = new StringBuilder();
        pick.Append("SELECT row_label, col, oldv, newv FROM (");
        if (hasChanges)
        {
            pick.Append("SELECT ").Append(rowLabel).Append(" AS row_label, v.col, v.oldv, v.newv, ");
            pick.Append(rowSort).Append(" AS row_sort, v.ord AS sort_ord FROM ");
            pick.Append(fromClause);
            pick.Append(" CROSS JOIN LATERAL (VALUES ").Append(changes.Values).Append(") AS v(ord, col, oldv, newv, differs) WHERE ");
            pick.Append(@where).Append(" AND v.differs");
        }
        if (hasUnion)
        {
            if (hasChanges)
            {
                pick.Append(" UNION ALL ");
            }
            pick.Append(unionSelect);
        }
        pick.Append(") AS picked ORDER BY row_sort, sort_ord, row_label LIMIT 1");
        return pick.ToString();
    }

    /// <summary>
    /// Emits a SELECT whose output line starts with the prefix that NotePredictionForget looks for.
    /// It is followed by place, row label, column and old→new value, separated by full-width
    /// spaces, with NULL shown as a fixed placeholder. Callers place it before the DELETE and the
    /// upsert so it still reads the old values.
    /// </summary>
    private static void AppendForgetLog(StringBuilder sql, string place, string inner)
    {
        if (!PredictionSaveHasRows || inner == null || inner.Length == 0)
        {
            return;
        }
        sql.Append("SELECT 'prediction_save を消した\u3000").Append(place).Append("\u3000' || row_label || '\u3000' || col || '\u3000' || COALESCE(oldv, '空') || '→' || COALESCE(newv, '空') FROM (").Append(inner).AppendLine(") AS noted;");
    }

    /// <summary>
    /// Scans psql output for lines carrying the forget-log prefix and appends them to a per-day
    /// file fetch-yyyy-MM-dd.log under local application data. The date is taken on Tokyo time.
    /// </summary>
    private static void NotePredictionForget(string output)
    {
        if (output == null || output.Length == 0)
        {
            return;
        }

        var lines = new StringBuilder();
        foreach (string line in output.Split(new char[]
        {
            '\n',
            '\r'
        }, StringSplitOptions.RemoveEmptyEntries))
        {
            var text = line.Trim();
            if (!text.StartsWith("prediction_save を消した", StringComparison.Ordinal))
            {
                continue;
            }
            lines.AppendLine(text);
        }
        if (lines.Length == 0)
        {
            return;
        }
        try
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (localData == null || localData.Length == 0)
            {
                return;
            }
            var logDir = Path.Combine(localData, AppDirName, "logs");
            Directory.CreateDirectory(logDir);
            var tokyo = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tokyo);
            var logPath = Path.Combine(logDir, "fetch-" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
            File.AppendAllText(logPath, lines.ToString(), Utf8);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Probes prediction_save once and adds the elapsed time to the fetch-predict counters. On
    /// error StopReason is set and PredictionSaveChecked stays false, so a later WriteBatch probes
    /// again.
    /// </summary>
    private static bool ReadPredictionSaveFilled()
    {
        string error;

        var started = Stopwatch.GetTimestamp();
        var output = RunSqlText("SELECT 1 FROM prediction_save LIMIT 1;", out error);
        FetchPredictTicks += Stopwatch.GetTimestamp() - started;
        FetchPredictCount++;
        if (error != null)
        {
            StopReason = error;
            return false;
        }
        PredictionSaveHasRows = output != null && output.Trim().Length > 0;
        PredictionSaveChecked = true;
        return true;
    }

    /// <summary>
    /// Appends the raw record to the temporary store and remembers its offset and length under the
    /// race key, creating the store on first use.
    /// </summary>
    private static void HoldRecord(byte[] rec, string id, string key)
    {
        if (HeldStore == null)
        {
            HeldPath = NewPrivateSqlPath();
            HeldStore = new FileStream(HeldPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }

        List<HeldRecord> keep;
        if (!Held.TryGetValue(key, out keep))
        {
            keep = new List<HeldRecord>();
            Held[key] = keep;
        }

        // Only one payout is kept per race key. An earlier "HR" is unlinked and its file token is
        // recorded as written, and the decrement followed by the increment leaves HeldPays
        // unchanged. Its bytes stay in the append-only file.
        if (id == "HR")
        {
            int i = 0;
            for (; i < keep.Count; i++)
            {
                if (keep[i].Id == "HR")
                {
                    HeldWrittenTokens.Add(keep[i].FileToken);
                    keep.RemoveAt(i);
                    HeldPays--;
                    break;
                }
            }
            HeldPays++;
        }
        var held = new HeldRecord();
        held.Id = id;
        held.FileToken = CurrentFileToken;
        held.FileName = CurrentFileName;
        // Seeking to the end gives the offset where this record will start, because records are
        // only ever appended.
        held.Offset = HeldStore.Seek(0L, SeekOrigin.End);
        held.Length = rec.Length;
        HeldStore.Write(rec, 0, rec.Length);
        keep.Add(held);
        HoldForFile(CurrentFileToken);
    }

    /// <summary>
    /// Runs once the race is in Races. The key is removed from Held before replay, and each record
    /// is read back by offset and dispatched by id. HR replaces any payout already in Pays for that
    /// key, O1 goes to StoreO1, and every other id goes to StoreOdds.
    /// </summary>
    private static void AttachHeld(string key)
    {
        List<HeldRecord> keep;
        if (key == null || !Races.ContainsKey(key) || !Held.TryGetValue(key, out keep))
        {
            return;
        }
        Held.Remove(key);
        for (int i = 0; i < keep.Count; i++)
        {
            var held = keep[i];
            var body = new byte[held.Length];
            HeldStore.Seek(held.Offset, SeekOrigin.Begin);
            int filled = 0;
            // Read may return fewer bytes than asked for, so the loop repeats until the buffer is
            // full. A zero return means the file is shorter than the recorded length.
            while (filled < body.Length)
            {
                int n = HeldStore.Read(body, filled, body.Length - filled);
                if (n <= 0)
                {
                    throw new EndOfStreamException("保留のレコードが一時ファイルに無い");
                }
                filled += n;
            }
            if (held.Id == "HR")
            {
                var pay = new PayRow();
                pay.RaceKey = key;
                pay.Body = BodyAfter(body, 0);
                pay.FileToken = held.FileToken;
                Pays[key] = pay;
                HeldPays--;
                PassPaysAttached++;
            }
            else if (held.Id == "O1")
            {
                StoreO1(body);
            }
            else
            {
                StoreOdds(body, held.Id);
            }
            // Twice the record length is added to BatchBytes, so attached records push
            // FlushIfLarge toward its threshold.
            BatchBytes += body.Length * 2L;
            HeldWrittenTokens.Add(held.FileToken);
        }
    }

    /// <summary>
    /// Groups the never-attached records by file name, falling back to the token and then an empty
    /// string, in order of first appearance. counts[0] tallies payouts and counts[1] everything
    /// else, and one log line is written per file before the store is cleared.
    /// </summary>
    private static void NoteHeldLeft()
    {
        var perFile = new Dictionary<string, int[]>();
        var order = new List<string>();
        foreach (List<HeldRecord> left in Held.Values)
        {
            for (int i = 0; i < left.Count; i++)
            {
                var held = left[i];
                var name = held.FileName ?? held.FileToken ?? "";
                int[] counts;
                if (!perFile.TryGetValue(name, out counts))
                {
                    counts = new int[2];
                    perFile[name] = counts;
                    order.Add(name);
                }
                counts[held.Id == "HR" ? 0 : 1]++;
            }
        }

        for (int i = 0; i < order.Count; i++)
        {
            var counts = perFile[order[i]];
            NoteFetchLog("結びつかなかった " + order[i] + " 払戻 " + counts[0].ToString(CultureInfo.InvariantCulture) + " オッズ " + counts[1].ToString(CultureInfo.InvariantCulture));
        }

        ClearHeld();
    }

    /// <summary>
    /// The stream is disposed before TryDelete because it was opened with FileShare.None.
    /// </summary>
    private static void ClearHeld()
    {
        Held.Clear();
        HeldPays = 0;
        if (HeldStore != null)
        {
            HeldStore.Dispose();
            HeldStore = null;
        }
        TryDelete(HeldPath);
        HeldPath = null;
    }

    /// <summary>
    /// Writes everything pending in one transaction. It probes prediction_save first, because the
    /// forget SQL depends on PredictionSaveHasRows.
    /// </summary>
    private static bool WriteBatch(string token, string shown, bool mark)
    {
        string errorText;
        string output;
        bool success;
        long fetchSqlTicks;
        StringBuilder sql, foot;

        if (!PredictionSaveChecked && !ReadPredictionSaveFilled())
        {
            return false;
        }

        // In master-only mode the race-side collections listed here are emptied, so their sections
        // produce no statements.
        if (MasterOnly)
        {
            Races.Clear();
            Entries.Clear();
            Weights.Clear();
            Pays.Clear();
            Wins.Clear();
            Odds.Clear();
            Offspring.Clear();
            Jockeys.Clear();
            Trainers.Clear();
            Works.Clear();
        }

        // The odds file is closed so its buffered text is complete before File.ReadAllText reads
        // it. OpenOdds runs afterwards whether the run succeeded or failed.
        CloseOdds();

        sql = new StringBuilder();
        sql.AppendLine("BEGIN;");
        WriteMasters(sql);
        WriteRaces(sql);
        WriteEntries(sql);
        WriteWeights(sql);
        WritePays(sql);
        WriteWin5(sql);
        WriteWins(sql);
        WriteTraining(sql);
        WriteFrameOdds(sql);
        foot = new StringBuilder();
        // The import mark is written only when mark is true, inside the same transaction as the
        // data.
        if (mark)
        {
            foot.AppendLine(ImportFileSql(token, shown));
        }
        AppendHeldFileSql(foot);
        foot.AppendLine("COMMIT;");
        long started = Stopwatch.GetTimestamp();
        success = RunDatabase("exec", delegate (StreamWriter w)
        {
            // ON_ERROR_STOP makes psql quit at the first failing statement, so COMMIT is never
            // reached and the partial batch is not kept.
            w.Write("\\set ON_ERROR_STOP on\n");
            WriteTextFile(w, sql.ToString());
            // The O2-O6 inserts that StoreOdds wrote to the odds file come after their races.
            if (OddsPath != null) WriteTextFile(w, File.ReadAllText(OddsPath, Utf8));
            WriteTextFile(w, foot.ToString());
            // Records the total bytes streamed for the timing log below.
            SqlSentBytes = w.BaseStream.Position;
        }, out output, out errorText);

        fetchSqlTicks = Stopwatch.GetTimestamp() - started;

        FetchSqlTicks += fetchSqlTicks;
        FetchSqlCount++;
        NoteFetchLog((ReadingSpec == null ? "" : ReadingSpec + " ") + "保存 " + SqlSentBytes.ToString(CultureInfo.InvariantCulture) + "バイト " + SecondsText(fetchSqlTicks) + "秒");

        OpenOdds();
        if (!success)
        {
            StopReason = errorText;
            return false;
        }

        // Forget lines are logged and held-file tokens are noted only after a successful run.
        NotePredictionForget(output);
        NoteHeldFilesImported();
        return true;
    }

    /// <summary>
    /// Emits master upserts. For each master row the order is forget log, forget delete, then
    /// INSERT, so that comparisons see the stored values before they are overwritten.
    /// </summary>
    private static void WriteMasters(StringBuilder sql)
    {
        // Each strain key missing from Breeds gets a bare BreedRow, so the same batch also carries
        // a breeding_horse upsert for that key.
        foreach (KeyValuePair<string, StrainRow> pair in Strains)
        {
            if (!Breeds.ContainsKey(pair.Key))
            {
                var r = new BreedRow();
                r.Id = pair.Key;
                Breeds[pair.Key] = r;
            }
        }

        foreach (KeyValuePair<string, NamedRow> pair in Jockeys)
        {
            NamedRow r = pair.Value;
            sql.Append("INSERT INTO jockey (code, short_name, removed) VALUES (").Append(Q(r.Code)).Append(", ").Append(Q(r.Name)).Append(", ");
            // removed is updated only when the parsed row carries a value, so an unknown value
            // keeps the stored one.
            if (r.Removed.HasValue)
            {
                sql.Append(r.Removed.Value ? "true" : "false");
            }
            else
            {
                sql.Append("NULL");
            }
            sql.AppendLine(")");
            sql.Append("ON CONFLICT (code) DO UPDATE SET short_name = EXCLUDED.short_name");
            if (r.Removed.HasValue)
            {
                sql.Append(", removed = EXCLUDED.removed");
            }

            sql.AppendLine(";");
        }

        foreach (KeyValuePair<string, NamedRow> pair in Trainers)
        {
            NamedRow r = pair.Value;
            sql.Append("INSERT INTO trainer (code, short_name) VALUES (").Append(Q(r.Code)).Append(", ").Append(Q(r.Name)).AppendLine(")");
            sql.AppendLine("ON CONFLICT (code) DO UPDATE SET short_name = EXCLUDED.short_name;");
        }

        foreach (KeyValuePair<string, BreedRow> pair in Breeds)
        {
            var r = pair.Value;
            ForgetChanges changes = new ForgetChanges();
            changes.AddPlain("sire_breeding_id", "b.sire_breeding_id", Q(r.Sire));
            changes.AddPlain("dam_breeding_id", "b.dam_breeding_id", Q(r.Dam));
            if (PredictionSaveHasRows && changes.Count > 0)
            {
                AppendForgetLog(sql, "WriteMasters", ForgetPick("'breeding_horse.breeding_id=' || btrim(b.breeding_id)", "btrim(b.breeding_id)", "breeding_horse b", "b.breeding_id = " + Q(r.Id), changes, null));
                ForgetPredictionSave(sql, "SELECT 1 FROM breeding_horse b WHERE b.breeding_id = " + Q(r.Id) + " AND (" + changes.Diff + ")");
            }
            sql.Append("INSERT INTO breeding_horse (breeding_id, blood_id, name, sire_breeding_id, dam_breeding_id) VALUES (");
            sql.Append(Q(r.Id)).Append(", ").Append(Q(r.Blood)).Append(", ").Append(Q(r.Name)).Append(", ");
            sql.Append(Q(r.Sire)).Append(", ").Append(Q(r.Dam)).AppendLine(")");
            // COALESCE keeps the stored value whenever the incoming column is NULL. Only sire and
            // dam take part in the prediction_save comparison.
            sql.AppendLine("ON CONFLICT (breeding_id) DO UPDATE SET blood_id = COALESCE(EXCLUDED.blood_id, breeding_horse.blood_id), name = COALESCE(EXCLUDED.name, breeding_horse.name), sire_breeding_id = COALESCE(EXCLUDED.sire_breeding_id, breeding_horse.sire_breeding_id), dam_breeding_id = COALESCE(EXCLUDED.dam_breeding_id, breeding_horse.dam_breeding_id);");
        }

        foreach (KeyValuePair<string, StrainRow> pair in Strains)
        {
            var strain = pair.Value;
            ForgetChanges changes = new ForgetChanges();
            changes.AddAlways("name", "s.name", Q(strain.Name));
            if (PredictionSaveHasRows)
            {
                AppendForgetLog(sql, "WriteMasters", ForgetPick("'strain.breeding_id=' || btrim(s.breeding_id)", "btrim(s.breeding_id)", "strain s", "s.breeding_id = " + Q(strain.Breeding), changes, null));
            }
            // Called outside the PredictionSaveHasRows check, but ForgetPredictionSave itself
            // returns early when the table is empty.
            ForgetPredictionSave(sql, "SELECT 1 FROM strain s WHERE s.breeding_id = " + Q(strain.Breeding) + " AND (" + changes.Diff + ")");
            sql.Append("INSERT INTO strain (breeding_id, strain_id, name) VALUES (");
            sql.Append(Q(strain.Breeding)).Append(", ").Append(Q(strain.Strain)).Append(", ").Append(Q(strain.Name)).AppendLine(")");
            sql.AppendLine("ON CONFLICT (breeding_id) DO UPDATE SET strain_id = EXCLUDED.strain_id, name = EXCLUDED.name;");
        }

        foreach (KeyValuePair<string, HorseRow> pair in Horses)
        {
            var horse = pair.Value;
            ForgetChanges changes = new ForgetChanges();
            // The extra condition treats a missing stored horse (h is NULL through the LEFT JOIN)
            // as a difference on blood_id.
            changes.Add("blood_id", "h.blood_id", Q(horse.Blood), "h.blood_id IS NULL");
            changes.AddTrimAlways("sex_code", "h.sex_code", Q(horse.Sex));
            changes.AddAlways("birth_date", "h.birth_date", Date(horse.Birth));
            changes.AddPedigree("h", horse.Ped);

            // Only races whose data_kubun trims to '7' take part in the comparison, and
            // differences are reported in race order through EntryRowSort.
            string fromTable = "race_entry e JOIN race r ON r.id = e.race_id AND btrim(r.data_kubun) = '7' LEFT JOIN horse h ON h.blood_id = e.blood_id";
            string where = "e.blood_id = " + Q(horse.Blood);
            if (PredictionSaveHasRows)
            {
                AppendForgetLog(sql, "WriteMasters", ForgetPick("'horse.blood_id=' || btrim(e.blood_id)", EntryRowSort("r", "e"), fromTable, where, changes, null));
            }
            ForgetPredictionSave(sql, "SELECT 1 FROM " + fromTable + " WHERE " + where + " AND (" + changes.Diff + ")");

            sql.Append("INSERT INTO horse (blood_id, name, sex_code, birth_date, trainer_code, sire_breeding_id, dam_breeding_id, sire_sire_breeding_id, sire_dam_breeding_id, dam_sire_breeding_id, dam_dam_breeding_id, sire_sire_sire_breeding_id, sire_sire_dam_breeding_id, sire_dam_sire_breeding_id, sire_dam_dam_breeding_id, dam_sire_sire_breeding_id, dam_sire_dam_breeding_id, dam_dam_sire_breeding_id, dam_dam_dam_breeding_id) VALUES (");
            sql.Append(Q(horse.Blood)).Append(", ").Append(Q(horse.Name)).Append(", ").Append(Q(horse.Sex)).Append(", ").Append(Date(horse.Birth)).Append(", ").Append(Q(horse.Trainer));
            AppendPed(sql, horse.Ped);
            sql.AppendLine(")");
            // Unlike breeding_horse, every column is overwritten from EXCLUDED, including NULLs.
            sql.AppendLine("ON CONFLICT (blood_id) DO UPDATE SET name = EXCLUDED.name, sex_code = EXCLUDED.sex_code, birth_date = EXCLUDED.birth_date, trainer_code = EXCLUDED.trainer_code, sire_breeding_id = EXCLUDED.sire_breeding_id, dam_breeding_id = EXCLUDED.dam_breeding_id, sire_sire_breeding_id = EXCLUDED.sire_sire_breeding_id, sire_dam_breeding_id = EXCLUDED.sire_dam_breeding_id, dam_sire_breeding_id = EXCLUDED.dam_sire_breeding_id, dam_dam_breeding_id = EXCLUDED.dam_dam_breeding_id, sire_sire_sire_breeding_id = EXCLUDED.sire_sire_sire_breeding_id, sire_sire_dam_breeding_id = EXCLUDED.sire_sire_dam_breeding_id, sire_dam_sire_breeding_id = EXCLUDED.sire_dam_sire_breeding_id, sire_dam_dam_breeding_id = EXCLUDED.sire_dam_dam_breeding_id, dam_sire_sire_breeding_id = EXCLUDED.dam_sire_sire_breeding_id, dam_sire_dam_breeding_id = EXCLUDED.dam_sire_dam_breeding_id, dam_dam_sire_breeding_id = EXCLUDED.dam_dam_sire_breeding_id, dam_dam_dam_breeding_id = EXCLUDED.dam_dam_dam_breeding_id;");
        }

        foreach (KeyValuePair<string, HorseRow> pair in Offspring)
        {
            var offspring = pair.Value;
            ForgetChanges changes = new ForgetChanges();
            changes.AddAlways("birth_date", "o.birth_date", Date(offspring.Birth));
            changes.AddPedigree("o", offspring.Ped);
            // Offspring rows are compared only when an entry in a data_kubun '7' race exists for
            // that blood_id, because of the inner joins.
            string fromTable = "offspring o JOIN race_entry e ON e.blood_id = o.blood_id JOIN race r ON r.id = e.race_id AND btrim(r.data_kubun) = '7'";
            string where = "o.blood_id = " + Q(offspring.Blood);
            if (PredictionSaveHasRows)
            {
                AppendForgetLog(sql, "WriteMasters", ForgetPick("'offspring.blood_id=' || btrim(o.blood_id)", EntryRowSort("r", "e"), fromTable, where, changes, null));
            }
            ForgetPredictionSave(sql, "SELECT 1 FROM " + fromTable + " WHERE " + where + " AND (" + changes.Diff + ")");

            sql.Append("INSERT INTO offspring (blood_id, birth_date, sire_breeding_id, dam_breeding_id, sire_sire_breeding_id, sire_dam_breeding_id, dam_sire_breeding_id, dam_dam_breeding_id, sire_sire_sire_breeding_id, sire_sire_dam_breeding_id, sire_dam_sire_breeding_id, sire_dam_dam_breeding_id, dam_sire_sire_breeding_id, dam_sire_dam_breeding_id, dam_dam_sire_breeding_id, dam_dam_dam_breeding_id) VALUES (");
            sql.Append(Q(offspring.Blood)).Append(", ").Append(Date(offspring.Birth));
            AppendPed(sql, offspring.Ped);
            sql.AppendLine(")");
            sql.AppendLine("ON CONFLICT (blood_id) DO UPDATE SET birth_date = EXCLUDED.birth_date, sire_breeding_id = EXCLUDED.sire_breeding_id, dam_breeding_id = EXCLUDED.dam_breeding_id, sire_sire_breeding_id = EXCLUDED.sire_sire_breeding_id, sire_dam_breeding_id = EXCLUDED.sire_dam_breeding_id, dam_sire_breeding_id = EXCLUDED.dam_sire_breeding_id, dam_dam_breeding_id = EXCLUDED.dam_dam_breeding_id, sire_sire_sire_breeding_id = EXCLUDED.sire_sire_sire_breeding_id, sire_sire_dam_breeding_id = EXCLUDED.sire_sire_dam_breeding_id, sire_dam_sire_breeding_id = EXCLUDED.sire_dam_sire_breeding_id, sire_dam_dam_breeding_id = EXCLUDED.sire_dam_dam_breeding_id, dam_sire_sire_breeding_id = EXCLUDED.dam_sire_sire_breeding_id, dam_sire_dam_breeding_id = EXCLUDED.dam_sire_dam_breeding_id, dam_dam_sire_breeding_id = EXCLUDED.dam_dam_sire_breeding_id, dam_dam_dam_breeding_id = EXCLUDED.dam_dam_dam_breeding_id;");
        }
    }
}
