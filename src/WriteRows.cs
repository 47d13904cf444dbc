/*
 * Turns the parsed rows held in the class's shared dictionaries into PostgreSQL text: races with
 * their laps and corner passages, entries, body weights, payouts, win and place odds, and other
 * odds records. Almost every child insert is an INSERT ... SELECT from race filtered by KeyWhere,
 * so it adds nothing unless a matching race row already exists. When PredictionSaveHasRows is set
 * and RaceBeforeYesterday holds, a writer first logs the columns that would change and deletes the
 * prediction_save rows the change affects. ClearRows resets the dictionaries and the temporary
 * odds file between batches. The remaining helpers handle the date-limit checks, progress output
 * and the import_file record.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

internal static partial class LoadJvSince {
  /// <summary>
  /// Emits one upsert per race, preceded by an optional prediction_save cleanup, then that race's
  /// lap and corner rows through WritePace.
  /// </summary>
  private static void WriteRaces(StringBuilder sql) {
    foreach (KeyValuePair<string, RaceRow> item in Races) {
      CountYear(YearRacesWritten, item.Key);
      RaceRow r = item.Value;
      // The forget step runs only for races that RaceBeforeYesterday accepts, and only while
      // prediction_save is known to hold rows; otherwise the plain upsert is written alone.
      if (PredictionSaveHasRows && RaceBeforeYesterday(item.Key)) {
        ForgetChanges c = new ForgetChanges();
        c.AddTrimAlways("data_kubun", "data_kubun", Q(r.Kubun));
        c.AddAlways("distance_m", "distance_m", r.Distance.ToString(CultureInfo.InvariantCulture));
        c.AddTrimAlways("track_code", "track_code", Q(r.Track));
        c.AddTrim("turf_going", "turf_going", Q(r.Turf));
        c.AddTrim("dirt_going", "dirt_going", Q(r.Dirt));
        c.AddPlain("post_time", "post_time", Time(r.Post));
        c.AddTrim("grade_code", "grade_code", Q(r.Grade));
        c.AddTrim("race_category_code", "race_category_code", Q(r.Category));
        c.AddTrim("race_condition_code", "race_condition_code", Q(r.Condition));
        c.AddTrim("special_race_number", "special_race_number", Q(r.Special));
        AppendForgetLog(sql, "WriteRaces", ForgetPick("'race.id=' || id::text", "lpad(id::text, 20, '0')", "race", KeyWhere(item.Key), c, null));
        // This WITH clause is left open on purpose, so it becomes the prefix of the INSERT
        // appended next and both run as one statement. PostgreSQL gives all parts of that
        // statement one snapshot, so the diff is checked against the race row as it was before the
        // upsert.
        sql.Append("WITH forgotten AS (DELETE FROM prediction_save WHERE EXISTS (SELECT 1 FROM race WHERE ").Append(KeyWhere(item.Key)).Append(" AND (").Append(c.Diff).Append("))) ");
      }
      sql.Append("INSERT INTO race (held_year, held_month_day, racecourse_code, meeting_round, meeting_day, race_number, data_kubun, distance_m, distance_m_before, track_code, track_code_before, turf_going, dirt_going, weather, course_kubun, course_kubun_before, post_time, post_time_before, starters_registered, starters_ran, grade_code, race_name, race_category_code, race_condition_code, special_race_number, early_3f_tenths, early_4f_tenths) VALUES (");
      sql.Append(Q(r.Year)).Append(", ").Append(Q(r.MonthDay)).Append(", ").Append(Q(r.Course)).Append(", ");
      // A round or meeting day below 1 is stored as NULL. This matches MeetingEquals, which turns
      // "00" into IS NULL, so KeyWhere can find the row again.
      sql.Append(r.Round < 1 ? "NULL" : r.Round.ToString(CultureInfo.InvariantCulture)).Append(", ");
      sql.Append(r.MeetDay < 1 ? "NULL" : r.MeetDay.ToString(CultureInfo.InvariantCulture)).Append(", ");
      sql.Append(r.RaceNo.ToString(CultureInfo.InvariantCulture)).Append(", ");
      sql.Append(Q(r.Kubun)).Append(", ");
      sql.Append(r.Distance.ToString(CultureInfo.InvariantCulture)).Append(", ");
      sql.Append(Num(r.DistanceBefore)).Append(", ").Append(Q(r.Track)).Append(", ").Append(Q(r.TrackBefore)).Append(", ");
      sql.Append(Q(r.Turf)).Append(", ").Append(Q(r.Dirt)).Append(", ").Append(Q(r.Weather)).Append(", ");
      sql.Append(Q(r.CourseKubun)).Append(", ").Append(Q(r.CourseKubunBefore)).Append(", ");
      sql.Append(Time(r.Post)).Append(", ").Append(Time(r.PostBefore)).Append(", ");
      sql.Append(Num(r.Registered)).Append(", ").Append(Num(r.Ran)).Append(", ").Append(Q(r.Grade)).Append(", ").Append(Q(r.Name)).Append(", ").Append(Q(r.Category)).Append(", ").Append(Q(r.Condition)).Append(", ").Append(Q(r.Special)).Append(", ");
      sql.Append(Num(r.Early3)).Append(", ").Append(Num(r.Early4)).AppendLine(")");
      // data_kubun, distance_m and track_code are always replaced, and most other columns are kept
      // when the new value is NULL. A new turf or dirt going clears the matching _from_we flag and
      // _we_at time. The early-pace columns keep their stored value unless EarlyRead is set.
      sql.AppendLine("ON CONFLICT (held_year, held_month_day, racecourse_code, meeting_round, meeting_day, race_number) DO UPDATE SET data_kubun = EXCLUDED.data_kubun, distance_m = EXCLUDED.distance_m, distance_m_before = COALESCE(EXCLUDED.distance_m_before, race.distance_m_before), track_code = EXCLUDED.track_code, track_code_before = COALESCE(EXCLUDED.track_code_before, race.track_code_before), turf_going = COALESCE(EXCLUDED.turf_going, race.turf_going), dirt_going = COALESCE(EXCLUDED.dirt_going, race.dirt_going), weather = COALESCE(EXCLUDED.weather, race.weather), turf_going_from_we = CASE WHEN EXCLUDED.turf_going IS NOT NULL THEN false ELSE race.turf_going_from_we END, turf_going_we_at = CASE WHEN EXCLUDED.turf_going IS NOT NULL THEN NULL ELSE race.turf_going_we_at END, dirt_going_from_we = CASE WHEN EXCLUDED.dirt_going IS NOT NULL THEN false ELSE race.dirt_going_from_we END, dirt_going_we_at = CASE WHEN EXCLUDED.dirt_going IS NOT NULL THEN NULL ELSE race.dirt_going_we_at END, course_kubun = COALESCE(EXCLUDED.course_kubun, race.course_kubun), course_kubun_before = COALESCE(EXCLUDED.course_kubun_before, race.course_kubun_before), post_time = COALESCE(EXCLUDED.post_time, race.post_time), post_time_before = COALESCE(EXCLUDED.post_time_before, race.post_time_before), starters_registered = COALESCE(EXCLUDED.starters_registered, race.starters_registered), starters_ran = COALESCE(EXCLUDED.starters_ran, race.starters_ran), grade_code = COALESCE(EXCLUDED.grade_code, race.grade_code), race_name = COALESCE(EXCLUDED.race_name, race.race_name), race_category_code = COALESCE(EXCLUDED.race_category_code, race.race_category_code), race_condition_code = COALESCE(EXCLUDED.race_condition_code, race.race_condition_code), special_race_number = COALESCE(EXCLUDED.special_race_number, race.special_race_number), early_3f_tenths = " + (r.EarlyRead ? "COALESCE(EXCLUDED.early_3f_tenths, race.early_3f_tenths)" : "race.early_3f_tenths") + ", early_4f_tenths = " + (r.EarlyRead ? "COALESCE(EXCLUDED.early_4f_tenths, race.early_4f_tenths)" : "race.early_4f_tenths") + ";");
      // The pace rows come after the upsert because they look up the race id by key and
      // data_kubun.
      WritePace(sql, item.Key, r);
    }
  }
  /// <summary>
  /// Replaces the lap and corner-passage rows of one race with the lists held in the RaceRow, each
  /// list only when it was read and is non-empty.
  /// </summary>
  private static void WritePace(StringBuilder sql, string key, RaceRow r) {
    // The data_kubun filter matches the value the preceding upsert just wrote, so the child rows
    // attach to this race in its current state.
    string where = KeyWhere(key) + " AND data_kubun = " + Q(r.Kubun);
    // An empty or unread lap list leaves the stored laps alone, so a record without laps never
    // wipes them.
    if (r.LapsRead && r.Laps != null && r.Laps.Count > 0) {
      sql.Append("DELETE FROM race_lap WHERE race_id IN (SELECT id FROM race WHERE ").Append(where).AppendLine(");");
      sql.Append("INSERT INTO race_lap (race_id, furlong_number, lap_tenths) SELECT race.id, v.furlong_number, v.lap_tenths FROM race JOIN (VALUES ");
      for (int i = 0; i < r.Laps.Count; i++) {
        if (i > 0) {
          sql.Append(", ");
        }
        // Furlong numbers are 1-based positions in the list. For example, laps [120, 115] become
        // the rows (1, 120) and (2, 115).
        sql.Append("(").Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append(", ").Append(r.Laps[i].ToString(CultureInfo.InvariantCulture)).Append(")");
      }
      sql.Append(") AS v(furlong_number, lap_tenths) ON true WHERE ").Append(where).AppendLine(";");
    }
    // The corner block uses the same delete-then-insert rule as the laps, returning early when
    // there is nothing to write.
    if (!r.CornersRead || r.Corners == null || r.Corners.Count == 0) {
      return;
    }
    sql.Append("DELETE FROM race_corner_passage WHERE race_id IN (SELECT id FROM race WHERE ").Append(where).AppendLine(");");
    sql.Append("INSERT INTO race_corner_passage (race_id, passage_index, corner, circuit, passage) SELECT race.id, v.passage_index, v.corner, v.circuit, v.passage FROM race JOIN (VALUES ");
    for (int i = 0; i < r.Corners.Count; i++) {
      CornerPass c = r.Corners[i];
      if (i > 0) {
        sql.Append(", ");
      }
      // The explicit smallint casts keep every VALUES column the same type, including rows where
      // Circuit is missing and NULL is written.
      sql.Append("(").Append(c.Index.ToString(CultureInfo.InvariantCulture)).Append("::smallint, ");
      sql.Append(c.Corner.ToString(CultureInfo.InvariantCulture)).Append("::smallint, ");
      if (c.Circuit.HasValue) {
        sql.Append(c.Circuit.Value.ToString(CultureInfo.InvariantCulture)).Append("::smallint, ");
      } else {
        sql.Append("NULL::smallint, ");
      }
      sql.Append(Q(c.Passage)).Append(")");
    }
    sql.Append(") AS v(passage_index, corner, circuit, passage) ON true WHERE ").Append(where).AppendLine(";");
  }
  /// <summary>
  /// Writes one race_entry upsert per surviving entry after deduplication, with the forget step and
  /// a horse-number handover before each upsert.
  /// </summary>
  private static void WriteEntries(StringBuilder sql) {
    // Keep only the last imported entry for each horse or blood key.  Equal
    // dictionary keys have the same horse number or the same SQL key.
    Dictionary<string, EntryRow> latest = new Dictionary<string, EntryRow>();
    foreach (KeyValuePair<string, EntryRow> item in Entries) {
      EntryRow e = item.Value;
      // Numbered entries key on race key plus "#" and the number, unnumbered ones on race key plus
      // ":" and the blood id. For example, two rows for horse 5 of one race collapse to the last
      // one.
      string key = e.HorseNo.HasValue ? e.RaceKey + "#" + e.HorseNo.Value.ToString(CultureInfo.InvariantCulture) : e.RaceKey + ":" + e.Blood;
      latest[key] = e;
    }
    foreach (KeyValuePair<string, EntryRow> item in latest) {
      EntryRow e = item.Value;
      if (PredictionSaveHasRows && RaceBeforeYesterday(e.RaceKey)) {
        ForgetChanges c = new ForgetChanges();
        c.AddPlain("bracket_number", "e.bracket_number", Num(e.Bracket));
        c.AddPlain("horse_number", "e.horse_number", e.HorseNo.HasValue ? e.HorseNo.Value.ToString(CultureInfo.InvariantCulture) : "NULL");
        c.AddTrim("jockey_code", "e.jockey_code", Q(e.Jockey));
        c.AddAlways("impost_kg", "e.impost_kg", Dec(e.Impost));
        c.AddTrimAlways("abnormal_code", "e.abnormal_code", Q(e.Abnormal));
        c.AddPlain("official_finish", "e.official_finish", Num(e.Official));
        c.AddPlain("finish_time_tenths", "e.finish_time_tenths", Num(e.Time));
        c.AddPlain("last3f_tenths", "e.last3f_tenths", Num(e.Last3));
        c.AddPlain("this_race_running_style", "e.this_race_running_style", Q(e.Style));
        c.AddPlain("confirmed_win_odds", "e.confirmed_win_odds", DecN(e.WinOdds));
        c.AddPlain("confirmed_win_popularity", "e.confirmed_win_popularity", Num(e.WinPop));
        // The weight-difference columns are compared only when this entry carries a weight or the
        // unmeasurable flag, which is the same case in which the upsert replaces them.
        if (e.Weight.HasValue || e.Unmeasurable) {
          c.AddTrimAlways("weight_diff_sign", "e.weight_diff_sign", Q(e.Sign));
          c.AddAlways("weight_diff_kg", "e.weight_diff_kg", Num(e.Diff));
        }
        string entryRow = "e.race_id = r.id AND e.blood_id = " + Q(e.Blood);
        string changedNow = "EXISTS (SELECT 1 FROM race_entry e WHERE " + entryRow + " AND (" + c.Diff + "))";
        // A race with data_kubun '7' that has no row for this blood counts as a change, because
        // the entry is about to appear.
        string retiredNow = "NOT EXISTS (SELECT 1 FROM race_entry e WHERE " + entryRow + ") AND btrim(r.data_kubun) = '7'";
        // Log row for an entry that does not yet exist, recorded under blood_id with a NULL old
        // value.
        string addedRow = "SELECT 'race.id=' || r.id::text AS row_label, 'blood_id' AS col, NULL::text AS oldv, " + Q(e.Blood) + " AS newv, '99999999' AS row_sort, 0 AS sort_ord FROM race r WHERE " + KeyWhere(e.RaceKey) + " AND NOT EXISTS (SELECT 1 FROM race_entry e WHERE " + entryRow + ") AND btrim(r.data_kubun) = '7'";
        AppendForgetLog(sql, "WriteEntries", ForgetPick("'race_entry.id=' || e.id::text", EntryRowSort("r", "e"), "race_entry e JOIN race r ON r.id = e.race_id", KeyWhere(e.RaceKey) + " AND e.blood_id = " + Q(e.Blood), c, addedRow));
        ForgetPredictionSave(sql, "SELECT 1 FROM race r WHERE " + KeyWhere(e.RaceKey) + " AND (" + changedNow + " OR (" + retiredNow + "))");
      }
      // Before the upsert, any other horse in the race holding the same number loses it, so the
      // number ends up only on this blood id.
      if (e.HorseNo.HasValue) {
        sql.Append("UPDATE race_entry SET horse_number = NULL WHERE race_id = (SELECT id FROM race WHERE ");
        sql.Append(KeyWhere(e.RaceKey));
        sql.Append(") AND horse_number = ").Append(e.HorseNo.Value.ToString(CultureInfo.InvariantCulture));
        sql.Append(" AND blood_id <> ").Append(Q(e.Blood)).AppendLine(";");
      }
      // Selecting from race means nothing is inserted when the race row for the key is absent.
      sql.Append("INSERT INTO race_entry (race_id, bracket_number, horse_number, blood_id, horse_name, jockey_code, jockey_code_before, trainer_code, impost_kg, impost_kg_before, body_weight_kg, body_weight_unmeasurable, weight_diff_sign, weight_diff_kg, abnormal_code, line_finish, official_finish, dead_heat, dead_heat_others, finish_time_tenths, last3f_tenths, margin_code, this_race_running_style, confirmed_win_odds, confirmed_win_popularity) SELECT id, ");
      sql.Append(Num(e.Bracket)).Append(", ");
      sql.Append(e.HorseNo.HasValue ? e.HorseNo.Value.ToString(CultureInfo.InvariantCulture) : "NULL").Append(", ");
      sql.Append(Q(e.Blood)).Append(", ").Append(Q(e.Name)).Append(", ");
      sql.Append(Q(e.Jockey)).Append(", ").Append(Q(e.JockeyBefore)).Append(", ").Append(Q(e.Trainer)).Append(", ");
      sql.Append(Dec(e.Impost)).Append(", ").Append(DecN(e.ImpostBefore)).Append(", ");
      sql.Append(Num(e.Weight)).Append(", ").Append(e.Unmeasurable ? "true" : "false").Append(", ");
      sql.Append(Q(e.Sign)).Append(", ").Append(Num(e.Diff)).Append(", ").Append(Q(e.Abnormal)).Append(", ");
      sql.Append(Num(e.Line)).Append(", ").Append(Num(e.Official)).Append(", ");
      sql.Append(e.DeadHeat ? "true" : "false").Append(", ").Append(Num(e.DeadOthers)).Append(", ");
      sql.Append(Num(e.Time)).Append(", ").Append(Num(e.Last3)).Append(", ").Append(Q(e.Margin)).Append(", ");
      sql.Append(Q(e.Style)).Append(", ").Append(DecN(e.WinOdds)).Append(", ").Append(Num(e.WinPop));
      sql.Append(" FROM race WHERE ").Append(KeyWhere(e.RaceKey)).AppendLine();
      // The four body-weight columns change together, and only when the new row has a weight or is
      // marked unmeasurable. horse_name, impost_kg, abnormal_code and both dead-heat columns are
      // always overwritten, even with NULL. Most other columns keep their stored value when the
      // new one is NULL.
      sql.AppendLine("ON CONFLICT (race_id, blood_id) DO UPDATE SET bracket_number = COALESCE(EXCLUDED.bracket_number, race_entry.bracket_number), horse_number = COALESCE(EXCLUDED.horse_number, race_entry.horse_number), horse_name = EXCLUDED.horse_name, jockey_code = COALESCE(EXCLUDED.jockey_code, race_entry.jockey_code), jockey_code_before = COALESCE(EXCLUDED.jockey_code_before, race_entry.jockey_code_before), trainer_code = COALESCE(EXCLUDED.trainer_code, race_entry.trainer_code), impost_kg = EXCLUDED.impost_kg, impost_kg_before = COALESCE(EXCLUDED.impost_kg_before, race_entry.impost_kg_before), body_weight_kg = CASE WHEN EXCLUDED.body_weight_kg IS NOT NULL OR EXCLUDED.body_weight_unmeasurable THEN EXCLUDED.body_weight_kg ELSE race_entry.body_weight_kg END, body_weight_unmeasurable = CASE WHEN EXCLUDED.body_weight_kg IS NOT NULL OR EXCLUDED.body_weight_unmeasurable THEN EXCLUDED.body_weight_unmeasurable ELSE race_entry.body_weight_unmeasurable END, weight_diff_sign = CASE WHEN EXCLUDED.body_weight_kg IS NOT NULL OR EXCLUDED.body_weight_unmeasurable THEN EXCLUDED.weight_diff_sign ELSE race_entry.weight_diff_sign END, weight_diff_kg = CASE WHEN EXCLUDED.body_weight_kg IS NOT NULL OR EXCLUDED.body_weight_unmeasurable THEN EXCLUDED.weight_diff_kg ELSE race_entry.weight_diff_kg END, abnormal_code = EXCLUDED.abnormal_code, line_finish = COALESCE(EXCLUDED.line_finish, race_entry.line_finish), official_finish = COALESCE(EXCLUDED.official_finish, race_entry.official_finish), dead_heat = EXCLUDED.dead_heat, dead_heat_others = EXCLUDED.dead_heat_others, finish_time_tenths = COALESCE(EXCLUDED.finish_time_tenths, race_entry.finish_time_tenths), last3f_tenths = COALESCE(EXCLUDED.last3f_tenths, race_entry.last3f_tenths), margin_code = COALESCE(EXCLUDED.margin_code, race_entry.margin_code), this_race_running_style = COALESCE(EXCLUDED.this_race_running_style, race_entry.this_race_running_style), confirmed_win_odds = COALESCE(EXCLUDED.confirmed_win_odds, race_entry.confirmed_win_odds), confirmed_win_popularity = COALESCE(EXCLUDED.confirmed_win_popularity, race_entry.confirmed_win_popularity);");
    }
  }
  /// <summary>
  /// Applies body-weight updates to existing entries found by race key and horse number; it never
  /// inserts, so an unknown number changes no row.
  /// </summary>
  private static void WriteWeights(StringBuilder sql) {
    foreach (KeyValuePair<string, WeightRow> item in Weights) {
      WeightRow w = item.Value;
      if (PredictionSaveHasRows && RaceBeforeYesterday(w.RaceKey)) {
        ForgetChanges c = new ForgetChanges();
        c.AddTrimAlways("weight_diff_sign", "e.weight_diff_sign", Q(w.Sign));
        c.AddAlways("weight_diff_kg", "e.weight_diff_kg", Num(w.Diff));
        // The row filter is shared by the forget log and the prediction_save check, so both look
        // at the same entry.
        string row = KeyWhere(w.RaceKey) + " AND e.horse_number = " + w.HorseNo.ToString(CultureInfo.InvariantCulture);
        AppendForgetLog(sql, "WriteWeights", ForgetPick("'race_entry.id=' || e.id::text", EntryRowSort("r", "e"), "race_entry e JOIN race r ON r.id = e.race_id", row, c, null));
        ForgetPredictionSave(sql, "SELECT 1 FROM race_entry e JOIN race r ON r.id = e.race_id WHERE " + row + " AND (" + c.Diff + ")");
      }
      // All four weight columns are written as given, so NULLs here do replace stored values.
      sql.Append("UPDATE race_entry SET body_weight_kg = ").Append(Num(w.Weight));
      sql.Append(", body_weight_unmeasurable = ").Append(w.Unmeasurable ? "true" : "false");
      sql.Append(", weight_diff_sign = ").Append(Q(w.Sign));
      sql.Append(", weight_diff_kg = ").Append(Num(w.Diff));
      sql.Append(" WHERE race_id = (SELECT id FROM race WHERE ").Append(KeyWhere(w.RaceKey)).Append(")");
      sql.Append(" AND horse_number = ").Append(w.HorseNo.ToString(CultureInfo.InvariantCulture)).AppendLine(";");
    }
  }
  /// <summary>
  /// Upserts one payout blob per race and counts each written payout in PassPaysInSql and in the
  /// per-year tally.
  /// </summary>
  private static void WritePays(StringBuilder sql) {
    foreach (KeyValuePair<string, PayRow> item in Pays) {
      PassPaysInSql++;
      CountYear(YearPaysWritten, item.Key);
      // The body travels as a hex string that decode(..., 'hex') turns back into bytes on the
      // server.
      sql.Append("INSERT INTO payout (race_id, body) SELECT id, decode(").Append(Q(Hex(item.Value.Body))).Append(", 'hex') FROM race WHERE ");
      sql.Append(KeyWhere(item.Key)).AppendLine();
      sql.AppendLine("ON CONFLICT (race_id) DO UPDATE SET body = EXCLUDED.body;");
    }
  }
  /// <summary>
  /// Upserts win and place odds per race, data_kubun, announcement time and horse, with the forget
  /// step for older races.
  /// </summary>
  private static void WriteWins(StringBuilder sql) {
    foreach (KeyValuePair<string, WinRow> item in Wins) {
      WinRow w = item.Value;
      if (PredictionSaveHasRows && RaceBeforeYesterday(w.RaceKey)) {
        ForgetChanges c = new ForgetChanges();
        c.AddPlain("win_odds", "o.win_odds", DecN(w.Win));
        c.AddPlain("win_popularity", "o.win_popularity", Num(w.WinPop));
        // IS NOT DISTINCT FROM lets a NULL announcement time match a stored NULL, which plain
        // equality would not.
        string same = "o.race_id = r.id AND btrim(o.data_kubun) = btrim(" + Q(w.Kubun) + ") AND o.announced_at IS NOT DISTINCT FROM " + Stamp(w.Announced) + " AND o.horse_number = " + w.HorseNo.ToString(CultureInfo.InvariantCulture);
        // With nothing added to the comparison there is no diff expression, so "changed" is the
        // constant false.
        string changedNow = c.Count == 0 ? "false" : "EXISTS (SELECT 1 FROM odds_win_place o WHERE " + same + " AND (" + c.Diff + "))";
        // A missing row counts only if the new row brings a win odds or popularity value. Its
        // data_kubun must also be '4' or '5', or the race must have no odds rows with those kinds
        // yet.
        string removedNow = "NOT EXISTS (SELECT 1 FROM odds_win_place o WHERE " + same + ") AND (" + DecN(w.Win) + " IS NOT NULL OR " + Num(w.WinPop) + " IS NOT NULL) AND (btrim(" + Q(w.Kubun) + ") IN ('4', '5') OR NOT EXISTS (SELECT 1 FROM odds_win_place higher WHERE higher.race_id = r.id AND btrim(higher.data_kubun) IN ('4', '5')))";
        string addedCol = null;
        string addedNew = null;
        // The added-row log names win_odds when present, otherwise win_popularity. When both are
        // NULL, no added row is logged.
        if (DecN(w.Win) != "NULL") {
          addedCol = "win_odds";
          addedNew = "(" + DecN(w.Win) + ")::text";
        } else if (Num(w.WinPop) != "NULL") {
          addedCol = "win_popularity";
          addedNew = "(" + Num(w.WinPop) + ")::text";
        }
        string addedRow = null;
        if (addedCol != null) {
          addedRow = "SELECT 'race.id=' || r.id::text AS row_label, " + Q(addedCol) + " AS col, NULL::text AS oldv, " + addedNew + " AS newv, '99999999' AS row_sort, 0 AS sort_ord FROM race r WHERE " + KeyWhere(w.RaceKey) + " AND (" + removedNow + ")";
        }
        AppendForgetLog(sql, "WriteWins", ForgetPick("'odds_win_place.race_id=' || r.id::text || '.horse_number=' || o.horse_number::text", EntryRowSort("r", "o"), "odds_win_place o JOIN race r ON r.id = o.race_id", KeyWhere(w.RaceKey) + " AND btrim(o.data_kubun) = btrim(" + Q(w.Kubun) + ") AND o.announced_at IS NOT DISTINCT FROM " + Stamp(w.Announced) + " AND o.horse_number = " + w.HorseNo.ToString(CultureInfo.InvariantCulture), c, addedRow));
        ForgetPredictionSave(sql, "SELECT 1 FROM race r WHERE " + KeyWhere(w.RaceKey) + " AND (" + changedNow + " OR (" + removedNow + "))");
      }
      sql.Append("INSERT INTO odds_win_place (race_id, data_kubun, announced_at, horse_number, win_odds, place_odds_low, place_odds_high, win_popularity, place_popularity) SELECT id, ");
      sql.Append(Q(w.Kubun)).Append(", ").Append(Stamp(w.Announced)).Append(", ");
      sql.Append(w.HorseNo.ToString(CultureInfo.InvariantCulture)).Append(", ");
      sql.Append(DecN(w.Win)).Append(", ").Append(DecN(w.Low)).Append(", ").Append(DecN(w.High)).Append(", ");
      sql.Append(Num(w.WinPop)).Append(", ").Append(Num(w.PlacePop));
      sql.Append(" FROM race WHERE ").Append(KeyWhere(w.RaceKey)).AppendLine();
      // Every odds column keeps its stored value when the new one is NULL.
      sql.AppendLine("ON CONFLICT (race_id, data_kubun, announced_at, horse_number) DO UPDATE SET win_odds = COALESCE(EXCLUDED.win_odds, odds_win_place.win_odds), place_odds_low = COALESCE(EXCLUDED.place_odds_low, odds_win_place.place_odds_low), place_odds_high = COALESCE(EXCLUDED.place_odds_high, odds_win_place.place_odds_high), win_popularity = COALESCE(EXCLUDED.win_popularity, odds_win_place.win_popularity), place_popularity = COALESCE(EXCLUDED.place_popularity, odds_win_place.place_popularity);");
    }
  }
  /// <summary>
  /// Writes every pending OddsRow into the given builder.
  /// </summary>
  private static void WriteFrameOdds(StringBuilder sql) {
    foreach (KeyValuePair<string, OddsRow> item in Odds) {
      WriteOddsInsert(sql, item.Value);
    }
  }
  /// <summary>
  /// Wraps the builder in a StringWriter, so the TextWriter overload appends straight into the same
  /// builder.
  /// </summary>
  private static void WriteOddsInsert(StringBuilder sql, OddsRow o) {
    using (StringWriter writer = new StringWriter(sql)) {
      WriteOddsInsert(writer, o);
    }
  }
  /// <summary>
  /// Writes one odds_record upsert as a single line to any TextWriter, replacing the body on a key
  /// conflict.
  /// </summary>
  private static void WriteOddsInsert(TextWriter sql, OddsRow o) {
    sql.Write("INSERT INTO odds_record (race_id, kind, data_kubun, announced_at, body) SELECT id, ");
    sql.Write(Q(o.Kind));
    sql.Write(", ");
    sql.Write(Q(o.Kubun));
    sql.Write(", ");
    sql.Write(Stamp(o.Announced));
    sql.Write(", decode('");
    // WriteHex writes the body's hex straight into the writer, between the quotes opened above and
    // closed below.
    WriteHex(sql, o.Body);
    sql.Write("', 'hex') FROM race WHERE ");
    sql.Write(KeyWhere(o.RaceKey));
    sql.Write(" ON CONFLICT (race_id, kind, data_kubun, announced_at) DO UPDATE SET body = EXCLUDED.body;");
    sql.WriteLine();
  }
  /// <summary>
  /// Parses a two-digit field with NumberStyles.None, so signs or spaces throw. For example, "03"
  /// gives "column = 3" and "00" gives "column IS NULL".
  /// </summary>
  private static string MeetingEquals(string column, string digits) {
    int number = int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
    if (number < 1) {
      return column + " IS NULL";
    }
    return column + " = " + number.ToString(CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Splits a race key of at least 16 characters at fixed places: year 0–3, month-day 4–7, course
  /// 8–9, round 10–11, day 12–13, race number 14–15. The race number is parsed, so "05" becomes 5.
  /// </summary>
  private static string KeyWhere(string key) {
    return "held_year = " + Q(key.Substring(0, 4)) + " AND held_month_day = " + Q(key.Substring(4, 4)) + " AND racecourse_code = " + Q(key.Substring(8, 2)) + " AND " + MeetingEquals("meeting_round", key.Substring(10, 2)) + " AND " + MeetingEquals("meeting_day", key.Substring(12, 2)) + " AND race_number = " + int.Parse(key.Substring(14, 2), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Empties every batch dictionary and resets the byte count, then starts a new odds file for the
  /// next batch.
  /// </summary>
  private static void ClearRows() {
    Races.Clear();
    Entries.Clear();
    Weights.Clear();
    Pays.Clear();
    Wins.Clear();
    Odds.Clear();
    Jockeys.Clear();
    Trainers.Clear();
    Breeds.Clear();
    Strains.Clear();
    Horses.Clear();
    Offspring.Clear();
    Win5s.Clear();
    Works.Clear();
    BatchBytes = 0L;
    // OpenOdds also deletes the previous odds file, so its contents must have been used before
    // this call.
    OpenOdds();
  }
  /// <summary>
  /// Copies the builder to the writer in 32768-character pieces without building one large string.
  /// For example, 70000 characters go out as 32768, 32768 and 4464, and an empty builder writes
  /// nothing.
  /// </summary>
  private static void WriteBuilder(TextWriter writer, StringBuilder text) {
    char[] buffer = new char[32768];
    for (int start = 0; start < text.Length; start += buffer.Length) {
      int n = Math.Min(buffer.Length, text.Length - start);
      text.CopyTo(start, buffer, 0, n);
      writer.Write(buffer, 0, n);
    }
  }
  /// <summary>
  /// Closing comes first so the old file handle is released before TryDelete removes that file.
  /// </summary>
  private static void OpenOdds() {
    CloseOdds();
    TryDelete(OddsPath);
    OddsPath = NewPrivateSqlPath();
    // FileShare.Read lets other readers open the file while this writer still has it.
    OddsSink = new StreamWriter(new FileStream(OddsPath, FileMode.Append, FileAccess.Write, FileShare.Read), Utf8);
  }
  /// <summary>
  /// Setting OddsSink to null makes later calls do nothing until OpenOdds runs again.
  /// </summary>
  private static void CloseOdds() {
    if (OddsSink != null) {
      OddsSink.Flush();
      OddsSink.Dispose();
      OddsSink = null;
    }
  }
  /// <summary>
  /// True for both LimitStopMonth and LimitSkipDay, that is, any result other than LimitRead.
  /// </summary>
  private static bool FileAfterLimit(string name) {
    return LimitPlace(FileDay(name), LimitDay) != LimitRead;
  }
  /// <summary>
  /// Returns LimitStopMonth when the first six characters sort after the limit's. Returns
  /// LimitSkipDay when they do not, but the whole string sorts later. Returns LimitRead otherwise,
  /// or when either value is null or shorter than 8. A day number above LastCalendarDay gives
  /// LimitRead unless the first six already sort later. Example: with the same first six, day
  /// digits 20 against limit digits 15 give LimitSkipDay.
  /// </summary>
  private static int LimitPlace(string day, string limit) {
    if (day == null || limit == null || day.Length < 8 || limit.Length < 8) {
      return LimitRead;
    }
    // Ordinal comparison matches numeric order only because both strings are fixed-width digits.
    if (String.CompareOrdinal(day.Substring(0, 6), limit.Substring(0, 6)) > 0) {
      return LimitStopMonth;
    }
    int n;
    if (Int32.TryParse(day.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > LastCalendarDay) {
      return LimitRead;
    }
    if (String.CompareOrdinal(day, limit) > 0) {
      return LimitSkipDay;
    }
    return LimitRead;
  }
  /// <summary>
  /// Counts and prints each past-limit file name only once. A null or empty name, or one already in
  /// PastLimitSeen, is ignored.
  /// </summary>
  private static void NotePastLimit(string name) {
    if (String.IsNullOrEmpty(name) || !PastLimitSeen.Add(name)) {
      return;
    }
    PastLimitFiles++;
    // Output is tab-separated: the mark, the file name and the running count.
    Console.WriteLine(PastLimitMark + "\t" + name + "\t" + PastLimitFiles.ToString(CultureInfo.InvariantCulture));
  }
  /// <summary>
  /// Records a file token with a typed timestamp literal; DO NOTHING keeps the first record when
  /// the token already exists.
  /// </summary>
  private static string ImportFileSql(string token, string shown) {
    return "INSERT INTO import_file (file_token, loaded_through) VALUES (" + Q(token) + ", TIMESTAMP " + Q(shown) + ") ON CONFLICT (file_token) DO NOTHING;";
  }
}
