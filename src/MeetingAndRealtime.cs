/*
 * Collects today's realtime meeting data into dictionaries and writes it as one SQL script. It
 * also runs the realtime reads of odds, weights, going, results and Win5 through a reader object
 * whose methods are called by reflection. Going and weather are kept per course in MeetingGoing
 * entries, and only when their stamp is eight digits. Scratches and jockey changes are kept per
 * race key and horse number in MeetingHorse entries. MeetingChangeSql turns all of these into race
 * updates, a meeting_condition upsert and per-horse entry updates inside BEGIN/COMMIT, followed by
 * statements that reset earlier flagged changes for horses no longer present. ReadRealtimeOdds
 * runs the feeds in a fixed order and records a failed feed as a warning; only a Win5 failure with
 * some other stop reason makes it return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
static partial class LoadJvSince
{
  /// <summary>
  /// Stores a jockey change for a horse that MeetingKey accepts, under the key raceKey#horse. Write
  /// is set only when both the new code at offset 76 and the previous code at 119 are non-null, so
  /// an entry with either missing is kept but gets no UPDATE. Records shorter than 124 bytes, or
  /// ones MeetingKey rejects, return false.
  /// </summary>
  static bool KeepJockeyChange(byte[] rec, string today,
    Dictionary<string, MeetingHorse> found)
  {
    if (rec == null || rec.Length < 124) return false;
    string key; int horse;
    if (!MeetingKey(rec, today, out key, out horse)) return false;
    string after = Code5(rec, 76), before = Code5(rec, 119);
    PutHorse(found, key, horse, Ascii(rec, 27, 8), null,
      after, before, before != null && after != null);
    return true;
  }
  /// <summary>
  /// Accepts only records dated today at a central course, with round and meeting day 0-99, race
  /// number 1-99 and horse number 1-28. 37 bytes covers the horse number at 35.
  /// </summary>
  static bool MeetingKey(byte[] rec, string today, out string key, out int horseNo)
  {
    key = null; horseNo = 0;
    if (rec == null || rec.Length < 37) return false;
    if (Ascii(rec, 11, 8) != today) return false;
    string course = Ascii(rec, 19, 2);
    if (!IsCentral(course)) return false;
    int round = Digits(rec, 21, 2), meetDay = Digits(rec, 23, 2), raceNo = Digits(rec, 25, 2);
    horseNo = Digits(rec, 35, 2);
    // Round and meeting day may be 0, but the race number must be at least 1; any negative result
    // from Digits fails these checks.
    if (round < 0 || round > 99 || meetDay < 0 || meetDay > 99 || raceNo < 1 || raceNo > 99) return false;
    if (horseNo < 1 || horseNo > 28) return false;
    key = RaceKey(rec);
    // The key must be 16 characters because AppendChangeRevert slices it at fixed offsets into
    // year, month-day, course, round, day and race number.
    return key != null && key.Length == 16;
  }
  /// <summary>
  /// The dictionary entry is assigned through the indexer, so a later record for the same race and
  /// horse replaces the earlier one; race key K with horse 7 is stored under K#7.
  /// </summary>
  static void PutHorse(Dictionary<string, MeetingHorse> found, string raceKey,
    int horseNo, string stamp, string abnormal, string jockey, string jockeyBefore, bool write)
  {
    var m = new MeetingHorse();
    m.RaceKey = raceKey; m.HorseNo = horseNo; m.Stamp = stamp;
    m.Abnormal = abnormal; m.Jockey = jockey; m.JockeyBefore = jockeyBefore; m.Write = write;
    found[raceKey + "#" + horseNo.ToString(CultureInfo.InvariantCulture)] = m;
  }
  /// <summary>
  /// Emits one UPDATE per scratch that has an abnormal code, and one per jockey change that has
  /// both codes. Each is matched by horse number and the race id found through KeyWhere. Entries
  /// with Write false are skipped here but are still passed to AppendChangeRevert as present, so
  /// they still shield their horse from being reset.
  /// </summary>
  static void AppendEntryChanges(StringBuilder sql, string today,
    Dictionary<string, MeetingHorse> scratches, Dictionary<string, MeetingHorse> jockeys)
  {
    foreach (var pair in scratches)
    {
      var m = pair.Value;
      if (!m.Write) continue;
      if (m.Abnormal == null) continue;
      sql.Append("UPDATE race_entry SET abnormal_code = ").Append(Q(m.Abnormal));
      sql.Append(", abnormal_from_av = true WHERE horse_number = ");
      sql.Append(m.HorseNo.ToString(CultureInfo.InvariantCulture));
      sql.Append(" AND race_id = (SELECT id FROM race WHERE ");
      sql.Append(KeyWhere(m.RaceKey));
      sql.AppendLine(");");
    }
    foreach (var pair in jockeys)
    {
      var m = pair.Value;
      if (!m.Write) continue;
      if (m.Jockey == null || m.JockeyBefore == null) continue;
      sql.Append("UPDATE race_entry SET jockey_code = ").Append(Q(m.Jockey));
      sql.Append(", jockey_code_before = ").Append(Q(m.JockeyBefore));
      sql.Append(", jockey_from_jc = true WHERE horse_number = ");
      sql.Append(m.HorseNo.ToString(CultureInfo.InvariantCulture));
      sql.Append(" AND race_id = (SELECT id FROM race WHERE ");
      sql.Append(KeyWhere(m.RaceKey));
      sql.AppendLine(");");
    }
    // Scratches are reset to abnormal code '0'. Jockey changes are restored from
    // jockey_code_before, so that column has to hold the code from before the change.
    AppendChangeRevert(sql, today, scratches,
      "abnormal_code = '0', abnormal_from_av = false", "e.abnormal_from_av");
    AppendChangeRevert(sql, today, jockeys,
      "jockey_code = e.jockey_code_before, jockey_from_jc = false", "e.jockey_from_jc");
  }
  /// <summary>
  /// Builds one UPDATE that resets every entry with a horse number in races held today whose flag
  /// column is true. Each horse still in the dictionary is excluded by matching its full race key
  /// and horse number. With an empty dictionary there is no NOT clause, so every flagged entry held
  /// today is reset.
  /// </summary>
  static void AppendChangeRevert(StringBuilder sql, string today,
    Dictionary<string, MeetingHorse> present, string assignments, string flag)
  {
    sql.Append("UPDATE race_entry AS e SET ").Append(assignments);
    sql.Append(" FROM race AS r WHERE e.race_id = r.id AND ");
    sql.Append(flag);
    sql.Append(" AND e.horse_number IS NOT NULL");
    // today is read as yyyyMMdd: characters 0-3 give held_year and 4-7 give held_month_day.
    sql.Append(" AND r.held_year = ").Append(Q(today.Substring(0, 4)));
    sql.Append(" AND r.held_month_day = ").Append(Q(today.Substring(4, 4)));
    if (present.Count > 0)
    {
      sql.Append(" AND NOT (");
      bool first = true;
      foreach (var pair in present)
      {
        if (!first) sql.Append(" OR ");
        first = false;
        var m = pair.Value;
        // Race key layout: 0-3 year, 4-7 month-day, 8-9 course, 10-11 round, 12-13 day, 14-15 race
        // number.
        sql.Append("(r.held_year = ").Append(Q(m.RaceKey.Substring(0, 4)));
        sql.Append(" AND r.held_month_day = ").Append(Q(m.RaceKey.Substring(4, 4)));
        sql.Append(" AND r.racecourse_code = ").Append(Q(m.RaceKey.Substring(8, 2)));
        sql.Append(" AND ").Append(MeetingEquals("r.meeting_round", m.RaceKey.Substring(10, 2)));
        sql.Append(" AND ").Append(MeetingEquals("r.meeting_day", m.RaceKey.Substring(12, 2)));
        // The race number is parsed and re-printed, so the key part "05" is compared as 5.
        sql.Append(" AND r.race_number = ").Append(
          int.Parse(m.RaceKey.Substring(14, 2), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        sql.Append(" AND e.horse_number = ").Append(m.HorseNo.ToString(CultureInfo.InvariantCulture));
        sql.Append(")");
      }
      sql.Append(")");
    }
    sql.AppendLine(";");
  }
  /// <summary>
  /// Creates the course entry even when the stamp is invalid or both values are null, so a course
  /// can reach MeetingChangeSql with nothing set and add no statement. Turf and dirt are each
  /// overwritten only when given with an eight-digit stamp, so the last accepted call wins.
  /// </summary>
  static void KeepMeetingGoing(Dictionary<string, MeetingGoing> found,
    string course, string stamp, string turf, string dirt)
  {
    MeetingGoing m;
    if (!found.TryGetValue(course, out m))
    {
      m = new MeetingGoing();
      found[course] = m;
    }
    if (turf != null && WeStamp(stamp)) { m.Turf = turf; m.TurfStamp = stamp; }
    if (dirt != null && WeStamp(stamp)) { m.Dirt = dirt; m.DirtStamp = stamp; }
  }
  /// <summary>
  /// Gets or creates the course entry. The notice methods call it only after their checks pass,
  /// whereas KeepMeetingGoing creates the entry before checking.
  /// </summary>
  static MeetingGoing TakeMeeting(Dictionary<string, MeetingGoing> found, string course)
  {
    MeetingGoing m;
    if (!found.TryGetValue(course, out m))
    {
      m = new MeetingGoing();
      found[course] = m;
    }
    return m;
  }
  static void KeepNoticeWeather(Dictionary<string, MeetingGoing> found,
    string course, string stamp, string weather)
  {
    if (!WeStamp(stamp) || weather == null) return;
    MeetingGoing m = TakeMeeting(found, course);
    // The Has flag lets MeetingChangeSql send NULL for parts never seen while still upserting the
    // row.
    m.NoticeWeather = weather; m.NoticeWeatherStamp = stamp; m.HasNoticeWeather = true;
  }
  static void KeepNoticeTurf(Dictionary<string, MeetingGoing> found, string course,
    string stamp, string turf)
  {
    if (!WeStamp(stamp) || turf == null) return;
    MeetingGoing m = TakeMeeting(found, course);
    m.NoticeTurf = turf; m.NoticeTurfStamp = stamp; m.HasNoticeTurf = true;
  }
  static void KeepNoticeDirt(Dictionary<string, MeetingGoing> found, string course,
    string stamp, string dirt)
  {
    if (!WeStamp(stamp) || dirt == null) return;
    MeetingGoing m = TakeMeeting(found, course);
    m.NoticeDirt = dirt; m.NoticeDirtStamp = stamp; m.HasNoticeDirt = true;
  }
  /// <summary>
  /// Returns true with a null value when the byte is '0', a space or NUL, meaning no value. It
  /// returns false only for an out-of-range offset or when Weather yields null, so callers can tell
  /// an absent value from one that did not decode.
  /// </summary>
  static bool ReadWeWeather(byte[] rec, int at, out string value)
  {
    value = null;
    if (rec == null || at < 0 || rec.Length <= at) return false;
    if (rec[at] == '0' || rec[at] == ' ' || rec[at] == 0x00) return true;
    value = Weather(rec, at);
    return value != null;
  }
  /// <summary>
  /// Same contract as ReadWeWeather, with the label and record key passed on to Going.
  /// </summary>
  static bool ReadWeGoing(byte[] rec, int at, string label, string recordKey, out string value)
  {
    value = null;
    if (rec == null || at < 0 || rec.Length <= at) return false;
    if (rec[at] == '0' || rec[at] == ' ' || rec[at] == 0x00) return true;
    value = Going(rec, at, label, recordKey);
    return value != null;
  }
  static bool WeStamp(string stamp)
  {
    // Exactly eight characters, each from '0' to '9'; a null, wrong-length or non-digit stamp
    // rejects the value it comes with.
    if (stamp == null || stamp.Length != 8) return false;
    for (int i = 0; i < stamp.Length; i++)
      if (stamp[i] < '0' || stamp[i] > '9') return false;
    return true;
  }
  static bool StoreMeetingGoing(string today, Dictionary<string, MeetingGoing> found,
    Dictionary<string, MeetingHorse> scratches, Dictionary<string, MeetingHorse> jockeys)
  {
    string sql = MeetingChangeSql(today, found, scratches, jockeys);
    // A null script means there is nothing to write, which counts as success.
    if (sql == null) return true;
    // On failure the runner's error becomes StopReason, which the caller's NoteRealtimeWarning
    // then reports.
    string err; NoteFinishSave("速報馬場"); if (!RunSql(w => w.Write(sql), out err)) { StopReason = err; return false; }
    return true;
  }
  static string MeetingChangeSql(string today, Dictionary<string, MeetingGoing> found,
    Dictionary<string, MeetingHorse> scratches, Dictionary<string, MeetingHorse> jockeys)
  {
    string year = today.Substring(0, 4), monthDay = today.Substring(4, 4);
    // held_on takes the yyyy-MM-dd form, built from the yyyyMMdd today.
    string noticeDate = year + "-" + today.Substring(4, 2) + "-" + today.Substring(6, 2);
    var sql = new StringBuilder();
    sql.AppendLine("BEGIN;");
    int count = 0;
    foreach (var pair in found)
    {
      MeetingGoing m = pair.Value;
      if (m.Turf != null)
      {
        sql.Append("UPDATE race SET turf_going = ").Append(Q(m.Turf));
        sql.Append(", turf_going_from_we = true, turf_going_we_at = ")
          .Append(Q(m.TurfStamp));
        sql.Append(" WHERE held_year = ").Append(Q(year));
        sql.Append(" AND held_month_day = ").Append(Q(monthDay));
        // No race number is in the WHERE, so this updates every race held today at that course.
        sql.Append(" AND racecourse_code = ").Append(Q(pair.Key)).AppendLine(";");
        count++;
      }
      if (m.Dirt != null)
      {
        sql.Append("UPDATE race SET dirt_going = ").Append(Q(m.Dirt));
        sql.Append(", dirt_going_from_we = true, dirt_going_we_at = ")
          .Append(Q(m.DirtStamp));
        sql.Append(" WHERE held_year = ").Append(Q(year));
        sql.Append(" AND held_month_day = ").Append(Q(monthDay));
        sql.Append(" AND racecourse_code = ").Append(Q(pair.Key)).AppendLine(";");
        count++;
      }
      if (m.HasNoticeWeather || m.HasNoticeTurf || m.HasNoticeDirt)
      {
        sql.Append("INSERT INTO meeting_condition ")
          .Append("(held_on, racecourse_code, weather, weather_at, turf_going, ")
          .Append("turf_going_at, dirt_going, dirt_going_at) VALUES (");
        sql.Append(Q(noticeDate)).Append(", ").Append(Q(pair.Key)).Append(", ");
        sql.Append(m.HasNoticeWeather ? Q(m.NoticeWeather) : "NULL").Append(", ");
        sql.Append(m.HasNoticeWeather ? Q(m.NoticeWeatherStamp) : "NULL").Append(", ");
        sql.Append(m.HasNoticeTurf ? Q(m.NoticeTurf) : "NULL").Append(", ");
        sql.Append(m.HasNoticeTurf ? Q(m.NoticeTurfStamp) : "NULL").Append(", ");
        sql.Append(m.HasNoticeDirt ? Q(m.NoticeDirt) : "NULL").Append(", ");
        sql.Append(m.HasNoticeDirt ? Q(m.NoticeDirtStamp) : "NULL").AppendLine(")");
        // When the same day and course are upserted again, each part is replaced only if this
        // insert carried its stamp. Parts sent as NULL keep the stored value, so separate notices
        // for weather, turf and dirt merge into one row.
        sql.AppendLine("ON CONFLICT (held_on, racecourse_code) DO UPDATE SET");
        sql.AppendLine("weather = CASE WHEN EXCLUDED.weather_at IS NOT NULL THEN EXCLUDED.weather ELSE meeting_condition.weather END,");
        sql.AppendLine("weather_at = CASE WHEN EXCLUDED.weather_at IS NOT NULL THEN EXCLUDED.weather_at ELSE meeting_condition.weather_at END,");
        sql.AppendLine("turf_going = CASE WHEN EXCLUDED.turf_going_at IS NOT NULL THEN EXCLUDED.turf_going ELSE meeting_condition.turf_going END,");
        sql.AppendLine("turf_going_at = CASE WHEN EXCLUDED.turf_going_at IS NOT NULL THEN EXCLUDED.turf_going_at ELSE meeting_condition.turf_going_at END,");
        sql.AppendLine("dirt_going = CASE WHEN EXCLUDED.dirt_going_at IS NOT NULL THEN EXCLUDED.dirt_going ELSE meeting_condition.dirt_going END,");
        sql.AppendLine("dirt_going_at = CASE WHEN EXCLUDED.dirt_going_at IS NOT NULL THEN EXCLUDED.dirt_going_at ELSE meeting_condition.dirt_going_at END;");
        count++;
      }
    }
    int before = sql.Length;
    AppendEntryChanges(sql, today, scratches, jockeys);
    if (sql.Length > before) count++;
    sql.AppendLine("COMMIT;");
    if (count == 0) return null;
    return sql.ToString();
  }
  /// <summary>
  /// Takes StopReason and resets it to null so a later feed does not report this error, and uses a
  /// fixed text when the reason is empty. After recording the warning it calls ClearRows.
  /// </summary>
  static void NoteRealtimeWarning(string name)
  {
    string reason = StopReason;
    StopReason = null;
    if (reason == null || reason.Length == 0) reason = "保存できない";
    RealtimeWarnings.Add(name + "は保存していない。" + reason);
    ClearRows();
  }
  static void PrintWarnings()
  {
    for (int i = 0; i < RealtimeWarnings.Count; i++) Console.WriteLine("warning\t" + RealtimeWarnings[i]);
  }
  static void ReadAndFlush(bool read, string name)
  {
    // Short-circuit: when the read failed, FlushRealtime is not called. A warning is noted for
    // either a failed read or a failed flush.
    if (!read || !FlushRealtime(name)) NoteRealtimeWarning(name);
  }
  static bool ReadRealtimeOdds(Type t, object jv)
  {
    ReadAndFlush(ReadOddsSpecs(t, jv), "速報オッズ");
    ReadAndFlush(ReadRealtimeWeights(t, jv), "速報馬体重");
    if (!ReadMeetingGoing(t, jv)) NoteRealtimeWarning("速報馬場");
    ReadAndFlush(ReadRealtimeResults(t, jv), "速報成績");
    // The page-limit reason set in ReadOneWin5 is downgraded to a warning. A null StopReason also
    // falls through to a warning; any other reason aborts.
    if (!ReadRealtimeWin5(t, jv))
    {
      if (StopReason != null && StopReason != "速報重勝式のレコードが多すぎる")
        return false;
      NoteRealtimeWarning("速報重勝式");
    }
    else if (!FlushRealtime("速報重勝式")) NoteRealtimeWarning("速報重勝式");
    return true;
  }
  /// <summary>
  /// The three arrays are parallel, so a spec, its kind byte (ASCII '1'-'6', matching the spec's
  /// last character) and its label must stay at the same index. Every spec reads the same sorted
  /// key list, and the first failed spec stops the rest.
  /// </summary>
  static bool ReadOddsSpecs(Type t, object jv)
  {
    List<string> keys;
    if (!OddsRaceKeys(out keys)) return false;
    keys.Sort(StringComparer.Ordinal);
    string[] specs = new string[] { "0B31", "0B32", "0B33", "0B34", "0B35", "0B36" };
    byte[] kinds = new byte[] { 0x31, 0x32, 0x33, 0x34, 0x35, 0x36 };
    string[] labels = new string[] { "単勝複勝", "馬連", "ワイド", "馬単",
                                     "3連複", "3連単" };
    for (int i = 0; i < specs.Length; i++)
    {
      int records = 0, none = 0;
      if (!ReadOneRealtime(t, jv, keys, specs[i], kinds[i],
            "速報オッズ（" + labels[i] + "）", ref records, ref none))
        return false;
      Console.Error.WriteLine(specs[i] + " records " +
        records.ToString(CultureInfo.InvariantCulture) + " none " +
        none.ToString(CultureInfo.InvariantCulture));
    }
    return true;
  }
  /// <summary>
  /// Starts from today's 16-character keys in KnownRaces, then adds races from the following
  /// OddsDays-1 days that have at least one entry and no entry without a horse number. The seen set
  /// removes duplicates across both sources.
  /// </summary>
  static bool OddsRaceKeys(out List<string> keys)
  {
    string today = TokyoDay();
    keys = new List<string>();
    var seen = new HashSet<string>();
    foreach (string key in KnownRaces)
      if (key.Length == 16 && key.StartsWith(today, StringComparison.Ordinal)
          && seen.Add(key))
        keys.Add(key);
    List<string> later = OddsLaterDays(today);
    if (later.Count == 0) return true;
    // Rebuilds the 16-character race key in SQL, so a null round or day becomes "00".
    string sql = "SELECT r.held_year || r.held_month_day || r.racecourse_code || "
      + "lpad(COALESCE(r.meeting_round, 0)::text, 2, '0') || "
      + "lpad(COALESCE(r.meeting_day, 0)::text, 2, '0') || "
      + "lpad(r.race_number::text, 2, '0') FROM race r "
      + "WHERE (r.held_year || r.held_month_day) IN (__DAYS__) "
      + "AND EXISTS (SELECT 1 FROM race_entry runner WHERE runner.race_id = r.id) "
      + "AND NOT EXISTS (SELECT 1 FROM race_entry unset "
      + "WHERE unset.race_id = r.id AND unset.horse_number IS NULL) "
      + "ORDER BY 1, r.id;";
    // The day strings come from DateTime formatting in OddsLaterDays, so each is eight digits.
    sql = sql.Replace("__DAYS__", "'" + string.Join("','", later.ToArray()) + "'");
    string stdout = RunSqlText(sql, out string err);
    if (err != null) { StopReason = err; return false; }
    if (stdout != null && stdout.Length > 0)
      foreach (string raw in stdout.Split(new[] { '\n' },
          StringSplitOptions.RemoveEmptyEntries))
      {
        string key = raw.Trim();
        if (key.Length == 16 && seen.Add(key)) keys.Add(key);
      }
    return true;
  }
  /// <summary>
  /// Returns the next OddsDays-1 days as yyyyMMdd, or none when the last of them falls in the next
  /// year. With OddsDays 3, a today two days before year end yields the last two days of the year,
  /// while a today one day before yields none.
  /// </summary>
  static List<string> OddsLaterDays(string today)
  {
    var days = new List<string>();
    DateTime date = DateTime.ParseExact(today, "yyyyMMdd",
      CultureInfo.InvariantCulture);
    if (date.AddDays(OddsDays - 1).Year != date.Year) return days;
    for (int n = 1; n < OddsDays; n++)
      days.Add(date.AddDays(n).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
    return days;
  }
  /// <summary>
  /// Checks today, tomorrow and every win5 day whose data_kubun is not 3, 7 or 9. Today and
  /// tomorrow are optional, and a miss on them only adds to none. Every other day is required, and
  /// a miss there adds a warning. Progress is reported as completed days out of all checked days.
  /// </summary>
  static bool ReadRealtimeWin5(Type t, object jv)
  {
    string today = TokyoDay(), tomorrow = TokyoTomorrow();
    var checkedDays = new List<string>();
    var seenDays = new HashSet<string>();
    checkedDays.Add(today); seenDays.Add(today);
    // tomorrow is added only when it differs from today.
    if (seenDays.Add(tomorrow)) checkedDays.Add(tomorrow);
    string sql = "SELECT to_char(held_on, 'YYYYMMDD') FROM win5 "
      + "WHERE btrim(data_kubun) NOT IN ('3','7','9') ORDER BY held_on";
    string stdout = RunSqlText(sql, out string err);
    if (err != null) { StopReason = err; return false; }
    if (stdout != null && stdout.Length > 0)
      foreach (string raw in stdout.Split(new[] { '\n' },
          StringSplitOptions.RemoveEmptyEntries))
      {
        string day = raw.Trim();
        if (day.Length == 8 && seenDays.Add(day)) checkedDays.Add(day);
      }
    int records = 0, none = 0, completed = 0;
    NoteFinishCount("速報重勝式", completed, checkedDays.Count, "日");
    for (int i = 0; i < checkedDays.Count; i++)
    {
      string day = checkedDays[i];
      bool required = day != today && day != tomorrow;
      bool finished = false;
      if (!ReadOneWin5(t, jv, day, required, ref records, ref none, ref finished))
        return false;
      if (finished) completed++;
      NoteFinishCount("速報重勝式", completed, checkedDays.Count, "日");
    }
    Console.Error.WriteLine("0B51 records " +
      records.ToString(CultureInfo.InvariantCulture) + " none " +
      none.ToString(CultureInfo.InvariantCulture));
    return true;
  }
  /// <summary>
  /// Opens the 0B51 feed for one day and reads records until the end, passing each one that starts
  /// with "WF" to Dispatch. Any open or read failure is routed through MissWin5Day. A miss marks
  /// the day finished only when it was optional.
  /// </summary>
  static bool ReadOneWin5(Type t, object jv, string day, bool required,
    ref int seen, ref int none, ref bool finished)
  {
    int ret;
    try
    {
      ret = ToInt(t.InvokeMember("JVRTOpen", BindingFlags.InvokeMethod, null,
        jv, new object[] { "0B51", day }));
    }
    catch (TargetInvocationException)
    {
      finished = !required;
      return MissWin5Day(day, required, ref none);
    }
    if (ret == -1 || ret == -203)
    {
      finished = !required;
      return MissWin5Day(day, required, ref none);
    }
    else if (ret != 0) { finished = !required; return MissWin5Day(day, required, ref none); }
    int dayRecords = 0;
    // The reader gets a one-byte buffer, a size of 200000 and an empty string each time. The
    // modifiers mark arguments 0 and 2 as by-reference, so InvokeMember writes the filled buffer
    // back into args.
    var args = new object[] { new byte[1], 200000, "" };
    long pages = 0;
    while (true)
    {
      pages++;
      // Caps the loop at 100000 calls, which also covers repeated -1 results. The specific
      // StopReason set here is the one ReadRealtimeOdds treats as a warning.
      if (pages > 100000)
      {
        CloseJvQuiet(t, jv);
        StopReason = "速報重勝式のレコードが多すぎる";
        return false;
      }
      args[0] = new byte[1]; args[1] = 200000; args[2] = "";
      var modifiers = new ParameterModifier[1];
      modifiers[0] = new ParameterModifier(3);
      modifiers[0][0] = true;
      modifiers[0][2] = true;
      int got;
      try
      {
        got = ToInt(t.InvokeMember("JVGets", BindingFlags.InvokeMethod, null, jv,
          args, modifiers, CultureInfo.InvariantCulture, null));
      }
      catch (TargetInvocationException)
      {
        try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
        finished = !required;
        return MissWin5Day(day, required, ref none);
      }
      if (got == -1) continue;
      // A result of 0 ends the day. A required day that produced no records is warned about and
      // left unfinished.
      if (got == 0)
      {
        t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null);
        if (required && dayRecords == 0) MissWin5Day(day, true, ref none);
        else finished = true;
        return true;
      }
      if (got < 0)
      {
        try { t.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, null); }
        catch (TargetInvocationException) { }
        finished = !required;
        return MissWin5Day(day, required, ref none);
      }
      byte[] raw = args[0] as byte[];
      if (raw == null || raw.Length < 2) continue;
      // The copy is clipped to the returned buffer, so a count larger than the buffer cannot
      // overrun it.
      int length = got > raw.Length ? raw.Length : got;
      if (length < 2) continue;
      var rec = new byte[length];
      Buffer.BlockCopy(raw, 0, rec, 0, length);
      if (rec[0] != 'W' || rec[1] != 'F') continue;
      Dispatch(rec);
      // seen is the caller's running record total across all days, while dayRecords counts only
      // this day.
      seen++;
      dayRecords++;
    }
  }
  /// <summary>
  /// Always returns true, so a missing day never stops the run. Required days add a warning, and
  /// optional days increment none.
  /// </summary>
  static bool MissWin5Day(string day, bool required, ref int none)
  {
    if (required)
    {
      RealtimeWarnings.Add(day + "の速報重勝式は保存していない。");
      return true;
    }
    none++;
    return true;
  }
  /// <summary>
  /// Collects today's known races plus earlier races at courses 01-10 that are not yet settled,
  /// excluding data_kubun 9, 0, A and B. A race counts as settled when its data_kubun is 5, 6 or 7,
  /// it has a runner whose abnormal code, with blank read as '0', is outside 1-4, every such runner
  /// has an official finish, and a payout exists.
  /// </summary>
  static bool ReadRealtimeResults(Type t, object jv)
  {
    string today = TokyoDay();
    var keys = new List<string>();
    var seen = new HashSet<string>();
    foreach (string key in KnownRaces)
      if (key.Length == 16 && key.StartsWith(today, StringComparison.Ordinal)
          && seen.Add(key)) keys.Add(key);
    string sql = "SELECT held_year || held_month_day || racecourse_code || "
      + "lpad(COALESCE(meeting_round, 0)::text, 2, '0') || "
      + "lpad(COALESCE(meeting_day, 0)::text, 2, '0') || "
      + "lpad(race_number::text, 2, '0') FROM race r "
      + "WHERE racecourse_code IN ('01','02','03','04','05','06','07','08',"
      + "'09','10') "
      + "AND btrim(r.data_kubun) NOT IN ('9','0','A','B') "
      + "AND (r.held_year || r.held_month_day) < '" + today + "' "
      + "AND NOT (btrim(r.data_kubun) IN ('5','6','7') "
      + "AND EXISTS (SELECT 1 FROM race_entry settled_run "
      + "WHERE settled_run.race_id = r.id "
      + "AND COALESCE(NULLIF(btrim(settled_run.abnormal_code), ''), '0') "
      + "NOT IN ('1','2','3','4')) "
      + "AND NOT EXISTS (SELECT 1 FROM race_entry settled_gap "
      + "WHERE settled_gap.race_id = r.id "
      + "AND COALESCE(NULLIF(btrim(settled_gap.abnormal_code), ''), '0') "
      + "NOT IN ('1','2','3','4') AND settled_gap.official_finish IS NULL) "
      + "AND EXISTS (SELECT 1 FROM payout p WHERE p.race_id = r.id)) "
      + "ORDER BY 1, r.id;";
    string stdout = RunSqlText(sql, out string err);
    if (err != null) { StopReason = err; return false; }
    if (stdout != null && stdout.Length > 0)
      foreach (string raw in stdout.Split(new[] { '\n' },
          StringSplitOptions.RemoveEmptyEntries))
      {
        string key = raw.Trim();
        if (key.Length == 16 && seen.Add(key)) keys.Add(key);
      }
    // Ordinal sorting orders the keys by date, course, round, day and race number, because every
    // key has the same fixed layout.
    keys.Sort(StringComparer.Ordinal);
    int records = 0, none = 0, completed = 0;
    NoteFinishCount("速報成績", completed, keys.Count, "レース");
    for (int i = 0; i < keys.Count; i++)
    {
      bool finished = false;
      if (!ReadOneResult(t, jv, keys[i], ref records, ref none, ref finished))
        return false;
      if (finished) completed++;
      NoteFinishCount("速報成績", completed, keys.Count, "レース");
    }
    Console.Error.WriteLine("0B12 records " +
      records.ToString(CultureInfo.InvariantCulture) + " none " +
      none.ToString(CultureInfo.InvariantCulture));
    return true;
  }
}
