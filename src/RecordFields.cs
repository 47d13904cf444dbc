/*
 * Turns parsed race, entry, payout, odds, person and pedigree records held in shared static
 * collections into one SQL script wrapped in BEGIN/COMMIT, and runs it through RunDatabase,
 * putting any error into StopReason. Races are inserted first, because entries, payouts and odds
 * find their race_id with INSERT … SELECT id FROM race on the race's natural key. The remaining
 * helpers read fixed-position fields from raw byte records and return typed values or null for
 * blank, zero or out-of-table input. The Q, Num, Dec and Time helpers turn those values into SQL
 * literals. CourseStored depends on KnownCourses, so LoadCourseCodes must run before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// 小数で受け取ったものは decimal、列挙で受け取ったものは
// 対応表に無い値を NULL へ落す（捨てない）。

static partial class LoadJvSince
{
	/// <summary>
	/// The statement order inside the script matters: race rows must come before any INSERT …
	/// SELECT that looks them up, and Breeds must be gap-filled from Strains before the
	/// breeding_horse loop runs.
	/// </summary>
	static void WriteSql()
	{
		// Each strain key missing from Breeds gets a BreedRow with only Id set, so the strain has
		// a breeding_horse row; its other columns become NULL through Q(null).
		foreach (KeyValuePair<string, StrainRow> s in Strains)
		{
			if (!Breeds.ContainsKey(s.Key))
			{
				BreedRow b = new BreedRow();
				b.Id = s.Key;
				Breeds[s.Key] = b;
			}
		}

		StringBuilder sql = new StringBuilder();
		sql.AppendLine("BEGIN;");

		foreach (KeyValuePair<string, RaceRow> p in Races)
		{
			RaceRow r = p.Value;
			sql.Append("INSERT INTO race (held_year, held_month_day, racecourse_code, meeting_round, meeting_day, race_number, data_kubun, distance_m, distance_m_before, track_code, track_code_before, turf_going, dirt_going, weather, course_kubun, course_kubun_before, post_time, post_time_before, starters_registered, starters_ran, early_3f_tenths, early_4f_tenths) VALUES (");
			sql.Append(Q(r.Year)).Append(", ").Append(Q(r.MonthDay)).Append(", ").Append(Q(r.Course)).Append(", ");
			// A Round or MeetDay below 1, such as 0 or the -1 that Digits returns, is written as
			// NULL. The lookups at 91–92 and in RaceWhere use IS NULL for the same case, so they
			// still match this row.
			sql.Append(r.Round < 1 ? "NULL" : r.Round.ToString(CultureInfo.InvariantCulture)).Append(", ");
			sql.Append(r.MeetDay < 1 ? "NULL" : r.MeetDay.ToString(CultureInfo.InvariantCulture)).Append(", ");
			sql.Append(r.RaceNo.ToString(CultureInfo.InvariantCulture)).Append(", ");
			sql.Append(Q(r.Kubun)).Append(", ");
			sql.Append(r.Distance.ToString(CultureInfo.InvariantCulture)).Append(", ");
			sql.Append(Num(r.DistanceBefore)).Append(", ").Append(Q(r.Track)).Append(", ").Append(Q(r.TrackBefore)).Append(", ");
			sql.Append(Q(r.Turf)).Append(", ").Append(Q(r.Dirt)).Append(", ").Append(Q(r.Weather)).Append(", ");
			sql.Append(Q(r.CourseKubun)).Append(", ").Append(Q(r.CourseKubunBefore)).Append(", ");
			sql.Append(Time(r.Post)).Append(", ").Append(Time(r.PostBefore)).Append(", ");
			sql.Append(Num(r.Registered)).Append(", ").Append(Num(r.Ran)).Append(", ");
			sql.Append(Num(r.Early3)).Append(", ").Append(Num(r.Early4)).AppendLine(");");
			WritePace(sql, p.Key, r);
		}

		// 訂正で同じ頭に同じ順位が二つ来ても 1 行にする。最後に見えたものが正しい。
		Dictionary<string, EntryRow> entries = new Dictionary<string, EntryRow>();
		foreach (KeyValuePair<string, EntryRow> e in Entries)
		{
			EntryRow row = e.Value;
			// Entries with a horse number use the key "RaceKey#5"; entries without one use
			// "RaceKey:Blood". The different separators keep the two key forms apart.
			string key = row.HorseNo.HasValue ? row.RaceKey + "#" + row.HorseNo.Value.ToString(CultureInfo.InvariantCulture) : row.RaceKey + ":" + row.Blood;
			EntryRow old;
			// A row replaces the held one only when its Rank is equal or higher. A lower-ranked
			// duplicate is dropped.
			if (!entries.TryGetValue(key, out old) || row.Rank >= old.Rank)
			{
				entries[key] = row;
			}
		}

		foreach (KeyValuePair<string, EntryRow> p in entries)
		{
			EntryRow r = p.Value;
			string year, monthDay, course;
			int round, day, raceNo;
			RaceRow race;
			// Race fields come from the parsed RaceRow when there is one. Otherwise they are split
			// out of the key, and the entry is written only if RaceParts succeeds and KnownRaces
			// holds the key; in every other case it is counted through SkipOnce and left out.
			if (Races.TryGetValue(r.RaceKey, out race))
			{
				year = race.Year; monthDay = race.MonthDay; course = race.Course;
				round = race.Round; day = race.MeetDay; raceNo = race.RaceNo;
			}
			else if (!RaceParts(r.RaceKey, out year, out monthDay, out course, out round, out day, out raceNo) || !KnownRaces.Contains(r.RaceKey))
			{
				SkipOnce("レース詳細が無い", r.RaceKey + r.Blood);
				continue;
			}
			// Because this is INSERT … SELECT, a WHERE that matches no race row inserts nothing
			// rather than failing the transaction.
			sql.Append("INSERT INTO race_entry (race_id, bracket_number, horse_number, blood_id, horse_name, jockey_code, jockey_code_before, trainer_code, impost_kg, impost_kg_before, body_weight_kg, body_weight_unmeasurable, weight_diff_sign, weight_diff_kg, abnormal_code, line_finish, official_finish, dead_heat, dead_heat_others, finish_time_tenths, last3f_tenths, margin_code, this_race_running_style, confirmed_win_odds, confirmed_win_popularity) SELECT id, ");
			sql.Append(Num(r.Bracket)).Append(", ");
			sql.Append(r.HorseNo.HasValue ? r.HorseNo.Value.ToString(CultureInfo.InvariantCulture) : "NULL").Append(", ");
			sql.Append(Q(r.Blood)).Append(", ").Append(Q(r.Name)).Append(", ");
			sql.Append(Q(r.Jockey)).Append(", ").Append(Q(r.JockeyBefore)).Append(", ").Append(Q(r.Trainer)).Append(", ");
			sql.Append(Dec(r.Impost)).Append(", ").Append(DecN(r.ImpostBefore)).Append(", ");
			// The flags Unmeasurable and DeadHeat are always written as true or false, never as
			// NULL.
			sql.Append(Num(r.Weight)).Append(", ").Append(r.Unmeasurable ? "true" : "false").Append(", ");
			sql.Append(Q(r.Sign)).Append(", ").Append(Num(r.Diff)).Append(", ").Append(Q(r.Abnormal)).Append(", ");
			sql.Append(Num(r.Line)).Append(", ").Append(Num(r.Official)).Append(", ");
			sql.Append(r.DeadHeat ? "true" : "false").Append(", ").Append(Num(r.DeadOthers)).Append(", ");
			sql.Append(Num(r.Time)).Append(", ").Append(Num(r.Last3)).Append(", ").Append(Q(r.Margin)).Append(", ");
			sql.Append(Q(r.Style)).Append(", ").Append(DecN(r.WinOdds)).Append(", ").Append(Num(r.WinPop));
			sql.Append(" FROM race WHERE held_year = ").Append(Q(year));
			sql.Append(" AND held_month_day = ").Append(Q(monthDay));
			sql.Append(" AND racecourse_code = ").Append(Q(course));
			sql.Append(" AND ").Append(round < 1 ? "meeting_round IS NULL" : "meeting_round = " + round.ToString(CultureInfo.InvariantCulture));
			sql.Append(" AND ").Append(day < 1 ? "meeting_day IS NULL" : "meeting_day = " + day.ToString(CultureInfo.InvariantCulture));
			sql.Append(" AND race_number = ").Append(raceNo.ToString(CultureInfo.InvariantCulture));
			sql.AppendLine(";");
		}

		// Payouts for a race key missing from Races are counted through SkipOnce. Wins and odds
		// below are dropped without any count.
		AppendChild(sql, Pays);

		AppendWins(sql);
		AppendOdds(sql);

		foreach (KeyValuePair<string, NamedRow> p in Jockeys)
		{
			sql.Append("INSERT INTO jockey (code, short_name) VALUES (").Append(Q(p.Value.Code)).Append(", ").Append(Q(p.Value.Name)).AppendLine(");");
		}
		foreach (KeyValuePair<string, NamedRow> p in Trainers)
		{
			sql.Append("INSERT INTO trainer (code, short_name) VALUES (").Append(Q(p.Value.Code)).Append(", ").Append(Q(p.Value.Name)).AppendLine(");");
		}

		foreach (KeyValuePair<string, BreedRow> p in Breeds)
		{
			BreedRow b = p.Value;
			sql.Append("INSERT INTO breeding_horse (breeding_id, blood_id, name, sire_breeding_id, dam_breeding_id) VALUES (");
			sql.Append(Q(b.Id)).Append(", ").Append(Q(b.Blood)).Append(", ").Append(Q(b.Name)).Append(", ");
			sql.Append(Q(b.Sire)).Append(", ").Append(Q(b.Dam)).AppendLine(");");
		}
		foreach (KeyValuePair<string, StrainRow> p in Strains)
		{
			StrainRow s = p.Value;
			sql.Append("INSERT INTO strain (breeding_id, strain_id, name) VALUES (");
			sql.Append(Q(s.Breeding)).Append(", ").Append(Q(s.Strain)).Append(", ").Append(Q(s.Name)).AppendLine(");");
		}

		// Horse rows carry name, sex and trainer. Offspring rows below carry only blood id and
		// birth date. Both end with the 14 pedigree columns from AppendPed.
		foreach (KeyValuePair<string, HorseRow> p in Horses)
		{
			HorseRow h = p.Value;
			sql.Append("INSERT INTO horse (blood_id, name, sex_code, birth_date, trainer_code, sire_breeding_id, dam_breeding_id, sire_sire_breeding_id, sire_dam_breeding_id, dam_sire_breeding_id, dam_dam_breeding_id, sire_sire_sire_breeding_id, sire_sire_dam_breeding_id, sire_dam_sire_breeding_id, sire_dam_dam_breeding_id, dam_sire_sire_breeding_id, dam_sire_dam_breeding_id, dam_dam_sire_breeding_id, dam_dam_dam_breeding_id) VALUES (");
			sql.Append(Q(h.Blood)).Append(", ").Append(Q(h.Name)).Append(", ").Append(Q(h.Sex)).Append(", ").Append(Date(h.Birth)).Append(", ").Append(Q(h.Trainer));
			AppendPed(sql, h.Ped);
			sql.AppendLine(");");
		}
		foreach (KeyValuePair<string, HorseRow> p in Offspring)
		{
			HorseRow h = p.Value;
			sql.Append("INSERT INTO offspring (blood_id, birth_date, sire_breeding_id, dam_breeding_id, sire_sire_breeding_id, sire_dam_breeding_id, dam_sire_breeding_id, dam_dam_breeding_id, sire_sire_sire_breeding_id, sire_sire_dam_breeding_id, sire_dam_sire_breeding_id, sire_dam_dam_breeding_id, dam_sire_sire_breeding_id, dam_sire_dam_breeding_id, dam_dam_sire_breeding_id, dam_dam_dam_breeding_id) VALUES (");
			sql.Append(Q(h.Blood)).Append(", ").Append(Date(h.Birth));
			AppendPed(sql, h.Ped);
			sql.AppendLine(");");
		}

		sql.AppendLine("COMMIT;");
		string log;
		string error;
		// The whole script is written to the database process in one piece. A non-null error
		// becomes StopReason, which is the only failure signal WriteSql gives.
		RunDatabase("exec", delegate(StreamWriter writer) { writer.Write(sql.ToString()); }, out log, out error);
		if (error != null)
		{
			StopReason = error;
		}
	}

	static void AppendChild(StringBuilder sql, Dictionary<string, PayRow> pays)
	{
		foreach (KeyValuePair<string, PayRow> p in pays)
		{
			if (!Races.ContainsKey(p.Key))
			{
				SkipOnce("レース詳細が無い", p.Key);
				continue;
			}
			RaceRow r = Races[p.Key];
			// The payout body is sent as a hex string and turned back into bytes in SQL by
			// decode(…, 'hex').
			sql.Append("INSERT INTO payout (race_id, body) SELECT id, decode(").Append(Q(Hex(p.Value.Body))).Append(", 'hex') FROM race WHERE ");
			sql.Append(RaceWhere(r)).AppendLine(";");
		}
	}

	static void AppendWins(StringBuilder sql)
	{
		foreach (KeyValuePair<string, WinRow> p in Wins)
		{
			WinRow w = p.Value;
			// 出走表が切れていれば、単勝オッズの行は出所を証明できない。
			if (!Races.ContainsKey(w.RaceKey))
			{
				continue;
			}
			RaceRow r = Races[w.RaceKey];
			sql.Append("INSERT INTO odds_win_place (race_id, data_kubun, announced_at, horse_number, win_odds, place_odds_low, place_odds_high, win_popularity, place_popularity) SELECT id, ");
			sql.Append(Q(w.Kubun)).Append(", ").Append(Stamp(w.Announced)).Append(", ");
			// HorseNo is written without a NULL branch, so every win row carries a horse number.
			sql.Append(w.HorseNo.ToString(CultureInfo.InvariantCulture)).Append(", ");
			sql.Append(DecN(w.Win)).Append(", ").Append(DecN(w.Low)).Append(", ").Append(DecN(w.High)).Append(", ");
			sql.Append(Num(w.WinPop)).Append(", ").Append(Num(w.PlacePop));
			sql.Append(" FROM race WHERE ").Append(RaceWhere(r)).AppendLine(";");
		}
	}

	static void AppendOdds(StringBuilder sql)
	{
		foreach (KeyValuePair<string, OddsRow> p in Odds)
		{
			OddsRow o = p.Value;
			if (!Races.ContainsKey(o.RaceKey))
			{
				continue;
			}
			RaceRow r = Races[o.RaceKey];
			sql.Append("INSERT INTO odds_record (race_id, kind, data_kubun, announced_at, body) SELECT id, ");
			sql.Append(Q(o.Kind)).Append(", ").Append(Q(o.Kubun)).Append(", ").Append(Stamp(o.Announced)).Append(", decode(");
			sql.Append(Q(Hex(o.Body))).Append(", 'hex') FROM race WHERE ").Append(RaceWhere(r)).AppendLine(";");
		}
	}

	/// <summary>
	/// Always appends exactly 14 columns, each preceded by ", ", continuing the column list already
	/// written. ped[0] fills sire_breeding_id and ped[13] fills dam_dam_dam_breeding_id, in the
	/// order of the INSERT column lists. A null ped gives 14 NULLs; otherwise ped needs at least 14
	/// elements.
	/// </summary>
	static void AppendPed(StringBuilder sql, string[] ped)
	{
		for (int i = 0; i < 14; i++)
		{
			sql.Append(", ").Append(Q(ped == null ? null : ped[i]));
		}
	}

	/// <summary>
	/// Builds the same natural-key condition that WriteSql builds inline for entries, including the
	/// IS NULL form for a round or day below 1.
	/// </summary>
	static string RaceWhere(RaceRow r)
	{
		return "held_year = " + Q(r.Year) + " AND held_month_day = " + Q(r.MonthDay) + " AND racecourse_code = " + Q(r.Course) + " AND " + (r.Round < 1 ? "meeting_round IS NULL" : "meeting_round = " + r.Round.ToString(CultureInfo.InvariantCulture)) + " AND " + (r.MeetDay < 1 ? "meeting_day IS NULL" : "meeting_day = " + r.MeetDay.ToString(CultureInfo.InvariantCulture)) + " AND race_number = " + r.RaceNo.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Prints each Skips key with its value, separated by a tab, in ordinal key order so the output
	/// is the same from run to run.
	/// </summary>
	static void WriteSkips()
	{
		List<string> keys = new List<string>(Skips.Keys);
		keys.Sort(StringComparer.Ordinal);
		for (int i = 0; i < keys.Count; i++)
		{
			Console.WriteLine(keys[i] + "\t" + Skips[keys[i]].ToString(CultureInfo.InvariantCulture));
		}
	}

	// 場の符号を集合に集める。
	static bool LoadCourseCodes()
	{
		string error;
		string output = RunSqlText("SELECT code FROM racecourse ORDER BY code;", out error);
		// On a query error it returns false before Clear, so KnownCourses keeps its previous
		// contents.
		if (error != null)
		{
			StopReason = error;
			return false;
		}
		KnownCourses.Clear();
		if (output == null || output.Length == 0)
		{
			return true;
		}
		// Only lines that are exactly two characters after trimming are kept; any other output
		// line is ignored.
		string[] codes = output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < codes.Length; i++)
		{
			string code = codes[i].Trim();
			if (code.Length == 2)
			{
				KnownCourses.Add(code);
			}
		}
		return true;
	}

	static bool IsCentral(string course)
	{
		// Codes "01" through "10" are accepted directly, whatever KnownCourses holds.
		return course == "01" || course == "02" || course == "03" || course == "04" || course == "05" || course == "06" || course == "07" || course == "08" || course == "09" || course == "10";
	}

	// 表に無い場の行だけ落とす。
	static bool CourseStored(byte[] rec)
	{
		// The course code sits at bytes 19–20, so a record shorter than 21 bytes is rejected. Any
		// other course is kept only when byte 2 is "A" or "B" and the code is in KnownCourses. For
		// example, course "30" with byte 2 "A" is kept if loaded, and with byte 2 "1" it is
		// rejected.
		if (rec.Length < 21)
		{
			return false;
		}
		string course = Ascii(rec, 19, 2);
		if (IsCentral(course))
		{
			return true;
		}
		string kubun = Ascii(rec, 2, 1);
		if (kubun != "A" && kubun != "B")
		{
			return false;
		}
		return KnownCourses.Contains(course);
	}

	// data_kubun の許容値
	static bool IsRaceKubun(string kubun)
	{
		// Eleven values are accepted: "0" through "7", "9", "A" and "B".
		return kubun == "1" || kubun == "2" || kubun == "3" || kubun == "4" || kubun == "5" || kubun == "6" || kubun == "7" || kubun == "A" || kubun == "B" || kubun == "9" || kubun == "0";
	}

	// ODDS で引く式別。
	static string OddsKind(string id)
	{
		// Any id other than O2–O5, such as "O6" or an empty id, falls through to the last kind.
		if (id == "O2") return "馬連";
		if (id == "O3") return "ワイド";
		if (id == "O4") return "馬単";
		if (id == "O5") return "3連複";
		return "3連単";
	}

	// 特別競走番号。数字 4 桁で 0000 でなければ入れる。
	static string SpecialNumber(byte[] rec)
	{
		// The number is read from bytes 28–31.
		if (rec.Length < 32)
		{
			return null;
		}
		string v = Ascii(rec, 28, 4);
		if (v.Length != 4 || v == "0000")
		{
			return null;
		}
		for (int i = 0; i < 4; i++)
		{
			if (v[i] < '0' || v[i] > '9')
			{
				return null;
			}
		}
		return v;
	}

	// グレードコードは空白のまま載る時代がある。
	static string GradeCode(byte[] rec)
	{
		if (rec.Length < 615)
		{
			return null;
		}
		// Reads byte 614. A blank is returned as " " rather than null, so it stays apart from an
		// unreadable value, which gives null.
		string v = Ascii(rec, 614, 1);
		if (v == "A" || v == "B" || v == "C" || v == "D" || v == "E" || v == "F" || v == "G" || v == "H" || v == "L" || v == " ")
		{
			return v;
		}
		return null;
	}

	static string RaceName(byte[] rec)
	{
		string text = QuietText(rec, 32, 60);
		if (text == null)
		{
			return null;
		}
		// Line breaks are removed anywhere in the text, not only at the ends, before trimming.
		text = text.Replace("\r", "").Replace("\n", "").Trim();
		return text.Length == 0 ? null : text;
	}
	static string RaceCategory(byte[] rec)
	{
		if (rec.Length < 618)
		{
			return null;
		}
		// Reads bytes 616–617. The condition code below reads bytes 634–636. Both give null when
		// blank.
		string code = Ascii(rec, 616, 2).Trim();
		return code.Length == 0 ? null : code;
	}
	static string RaceCondition(byte[] rec)
	{
		if (rec.Length < 637)
		{
			return null;
		}
		string code = Ascii(rec, 634, 3).Trim();
		return code.Length == 0 ? null : code;
	}

	static string Going(byte[] rec, int at, string label, string recordKey)
	{
		// A position outside the record is reported with no raw byte. '0', a space and NUL give
		// null without any report.
		if (rec == null || at < 0 || rec.Length <= at)
		{
			NoteUnknownGoing(label, recordKey, at, null);
			return null;
		}
		byte value = rec[at];
		if (value == '0' || value == ' ' || value == 0x00)
		{
			return null;
		}
		if (value == '1') return "良";
		if (value == '2') return "稍重";
		if (value == '3') return "重";
		if (value == '4') return "不良";
		NoteUnknownGoing(label, recordKey, at, value);
		return null;
	}

	static void NoteUnknownGoing(string label, string recordKey, int at, byte? raw)
	{
		// 何が落ちたのかと、実際に来た値を残す。
		string rawHex = raw.HasValue ? "0x" + raw.Value.ToString("X2", CultureInfo.InvariantCulture) : "無し";
		// The position is shown 1-based. For example, at = 5 with byte 0x35 gives "…位置6 値0x35".
		string atText = (recordKey ?? "") + " 位置" + (at + 1).ToString(CultureInfo.InvariantCulture) + " 値" + rawHex;
		// ラベルと位置と値で重複を落とす
		if (!SkipSeen.Add(label + "\x0" + atText))
		{
			return;
		}
		Skip(label + "が表に無い");
		Console.WriteLine("warning\t" + label + "が表に無い " + atText);
	}

	static string Weather(byte[] rec, int at)
	{
		string value = Ascii(rec, at, 1);
		if (value == "0" || value == " ") return null;
		if (value == "1") return "晴";
		if (value == "2") return "曇";
		if (value == "3") return "雨";
		if (value == "4") return "小雨";
		if (value == "5") return "雪";
		if (value == "6") return "小雪";
		// An unknown weather value is counted but, unlike Going, prints no warning line.
		Skip("天候が表に無い");
		return null;
	}

	static string Style(byte[] rec, int at)
	{
		string value = Ascii(rec, at, 1);
		if (value == "1") return "逃";
		if (value == "2") return "先";
		if (value == "3") return "差";
		if (value == "4") return "追";
		// Any running style outside 1–4 is null and is not recorded anywhere.
		return null;
	}

	static string CourseKubun(byte[] rec, int at)
	{
		// BlankToNull also returns null for the empty string that Trim leaves from two spaces.
		if (rec.Length < at + 2)
		{
			return null;
		}
		// 空白だけの値は無いものとする
		return BlankToNull(Ascii(rec, at, 2).Trim());
	}

	// 0000 と空白、時分として読めない値は無いものとする。
	static string Clock(byte[] rec, int at)
	{
		string value = Ascii(rec, at, 4);
		if (value == "0000" || value == "    ")
		{
			return null;
		}
		int h;
		int m;
		// NumberStyles.None accepts only digits, so " 930" is null. "0930" becomes "09:30:00",
		// while "2460" is null because 24 > 23.
		if (!int.TryParse(value.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out h) || !int.TryParse(value.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out m) || h > 23 || m > 59)
		{
			return null;
		}
		return value.Substring(0, 2) + ":" + value.Substring(2, 2) + ":00";
	}

	// 変更前のトラックコード（半角数字 2 桁）
	static string TrackBefore(byte[] rec, int at)
	{
		string value = Ascii(rec, at, 2);
		if (value == "00" || value == "  ")
		{
			return null;
		}
		for (int i = 0; i < value.Length; i++)
		{
			if (value[i] < '0' || value[i] > '9')
			{
				return null;
			}
		}
		return value;
	}

	static int? PositiveOrNull(byte[] rec, int at, int len)
	{
		int value = Digits(rec, at, len);
		// Digits returns -1 for short or non-digit input, so this check turns both that and zero
		// into null. The same holds for the count, place and tenths helpers.
		return value > 0 ? (int?)value : null;
	}

	static int? CountOrNull(byte[] rec, int at)
	{
		int value = Digits(rec, at, 2);
		return value > 0 ? (int?)value : null;
	}

	static int? PlaceOrNull(byte[] rec, int at)
	{
		int value = Digits(rec, at, 2);
		// Only values 1–28 are kept; 00 and 29 and above give null.
		return value >= 1 && value <= 28 ? (int?)value : null;
	}

	static int? TenthsOrNull(byte[] rec, int at, int len)
	{
		int value = Digits(rec, at, len);
		return value > 0 ? (int?)value : null;
	}

	// 人気は固定長で、空白、-、* を含むものは落とす。
	static int? Pop(byte[] rec, int at, int len)
	{
		string s = Ascii(rec, at, len);
		if (s.Trim().Length == 0 || s.IndexOf('-') >= 0 || s.IndexOf('*') >= 0)
		{
			return null;
		}
		// Digits rejects any embedded space, so a value such as " 5" gives -1 and then null.
		int value = Digits(rec, at, len);
		return value >= 1 && value <= 28 ? (int?)value : null;
	}

	// すべて '0' の値は NULL にする。
	static decimal? ResultOdds(byte[] rec, int at, int len)
	{
		string probe = Ascii(rec, at, len);
		bool allZero = true;
		for (int i = 0; i < probe.Length; i++)
		{
			if (probe[i] != '0')
			{
				allZero = false;
				break;
			}
		}
		// This check is needed because OddsValue would turn "0000" into 0.0 rather than null.
		if (allZero)
		{
			return null;
		}
		return OddsValue(rec, at, len);
	}

	// オッズは右詰めの固定長
	static decimal? OddsValue(byte[] rec, int at, int len)
	{
		string s = Ascii(rec, at, len);
		if (s.Trim().Length == 0 || s.IndexOf('-') >= 0 || s.IndexOf('*') >= 0)
		{
			return null;
		}
		// 十進固定の読み方。16 進の AA や符号付きに読み替えない
		int value;
		// NumberStyles.None allows no whitespace or sign, so only pure digit strings parse. For
		// example, "0123" gives 123 and then 12.3.
		if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value))
		{
			return null;
		}
		return value / 10.0m;
	}

	static string Id8(byte[] rec, int at)
	{
		if (rec.Length < at + 8)
		{
			return null;
		}
		string value = Ascii(rec, at, 8);
		if (value.Trim().Length == 0 || value == "00000000")
		{
			return null;
		}
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			// Non-ASCII bytes have already become '?' in Ascii, so they fail this letter-or-digit
			// test.
			bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
			if (!ok)
			{
				return null;
			}
		}
		return value;
	}

	// 10 桁の英数字の ID。
	static string Id10(byte[] rec, int at)
	{
		if (rec.Length < at + 10)
		{
			return null;
		}
		string value = Ascii(rec, at, 10);
		if (value.Trim().Length == 0 || value == "0000000000")
		{
			return null;
		}
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			bool ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
			if (!ok)
			{
				return null;
			}
		}
		return value;
	}

	// 5 桁の数字の符号
	static string Code5(byte[] rec, int at)
	{
		if (rec.Length < at + 5)
		{
			return null;
		}
		string value = Ascii(rec, at, 5);
		if (value == "00000" || value.Trim().Length == 0)
		{
			return null;
		}
		for (int i = 0; i < value.Length; i++)
		{
			if (value[i] < '0' || value[i] > '9')
			{
				return null;
			}
		}
		return value;
	}

	// 1 桁のコード。空白は無いものとする
	static string One(byte[] rec, int at)
	{
		if (rec.Length <= at)
		{
			return null;
		}
		string value = Ascii(rec, at, 1);
		// Any single non-space character is returned as it is, including a '?' that stands for a
		// non-ASCII byte.
		return value == " " ? null : value;
	}

	// YYYYMMDD を YYYY-MM-DD にする。日付として読めないものは無いものとする
	static string Ymd(byte[] rec, int at)
	{
		if (rec.Length < at + 8)
		{
			return null;
		}
		string value = Ascii(rec, at, 8);
		if (value == "00000000" || value.Trim().Length == 0)
		{
			return null;
		}
		DateTime parsed;
		// TryParseExact rejects impossible dates such as "20230230". The output is rebuilt from
		// the source digits, not from parsed.
		if (!DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
		{
			return null;
		}
		return value.Substring(0, 4) + "-" + value.Substring(4, 2) + "-" + value.Substring(6, 2);
	}

	// cp932 で読む
	static string Text(byte[] rec, int at, int len, string label)
	{
		if (rec.Length < at + len)
		{
			Skip(label + "が短い");
			return null;
		}
		byte[] bytes = Slice(rec, at, len);
		try
		{
			// Both a short record and a DecoderFallbackException are counted through Skip under
			// the given label, and both return null.
			return Cp932.GetString(bytes).Trim();
		}
		catch (DecoderFallbackException)
		{
			Skip(label + "が cp932 でない");
			return null;
		}
	}

	// 行末の CRLF を除いた、位置から後ろの本体
	static byte[] BodyAfter(byte[] rec, int at)
	{
		int end = rec.Length;
		// Strips the final two bytes only when they are exactly CR then LF. A start at or past the
		// end gives an empty array.
		if (end >= 2 && rec[end - 2] == '\r' && rec[end - 1] == '\n')
		{
			end -= 2;
		}
		if (end <= at)
		{
			return new byte[0];
		}
		return Slice(rec, at, end - at);
	}

	static byte[] Slice(byte[] rec, int at, int len)
	{
		byte[] bytes = new byte[len];
		Buffer.BlockCopy(rec, at, bytes, 0, len);
		return bytes;
	}

	// 半角数字だけの固定長。短いか数字でなければ -1
	static int Digits(byte[] rec, int at, int len)
	{
		if (rec.Length < at + len)
		{
			return -1;
		}
		// For example, "0042" gives 42 and "4 2" gives -1. A valid result is never negative, so -1
		// cannot be mistaken for a real value.
		int value = 0;
		for (int i = 0; i < len; i++)
		{
			byte c = rec[at + i];
			if (c < '0' || c > '9')
			{
				return -1;
			}
			value = value * 10 + (c - '0');
		}
		return value;
	}

	// 前後の空白を許す数字
	static long? SpacedLong(byte[] rec, int at, int len)
	{
		if (rec.Length < at + len)
		{
			return null;
		}
		// Outer spaces are trimmed, so " 42 " gives 42, but an inner space, as in "4 2", gives
		// null.
		string s = Ascii(rec, at, len).Trim();
		if (s.Length == 0)
		{
			return null;
		}
		long value = 0L;
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (c < '0' || c > '9')
			{
				return null;
			}
			value = value * 10L + (c - '0');
		}
		return value;
	}

	static int? SmallOrNull(byte[] rec, int at, int len, int min, int max)
	{
		int value = Digits(rec, at, len);
		// With min 0 or above, the -1 that Digits returns for bad input always falls outside the
		// range and gives null.
		return value >= min && value <= max ? (int?)value : null;
	}

	// ASCII の外は '?' にする
	static string Ascii(byte[] rec, int at, int len)
	{
		// There is no bounds check here; callers check the record length first where they need to.
		// Each byte of 128 or more becomes '?', so multibyte text cannot pass the later digit or
		// letter tests.
		char[] chars = new char[len];
		for (int i = 0; i < len; i++)
		{
			byte c = rec[at + i];
			chars[i] = c >= 128 ? '?' : (char)c;
		}
		return new string(chars);
	}

	static string BlankToNull(string value)
	{
		if (value == null)
		{
			return null;
		}
		for (int i = 0; i < value.Length; i++)
		{
			if (value[i] != ' ')
			{
				return value;
			}
		}
		return null;
	}

	static string Q(string value)
	{
		if (value == null)
		{
			return "NULL";
		}
		// Single quotes are doubled, so O'Hara becomes 'O''Hara'. Null becomes an unquoted NULL.
		return "'" + value.Replace("'", "''") + "'";
	}

	static string Num(int? value)
	{
		return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
	}

	static string Dec(decimal value)
	{
		// The "0.0" format gives one decimal place: 55 is written as "55.0" and 12.34 as "12.3".
		return value.ToString("0.0", CultureInfo.InvariantCulture);
	}

	static string DecN(decimal? value)
	{
		return value.HasValue ? value.Value.ToString("0.0", CultureInfo.InvariantCulture) : "NULL";
	}

	static string Time(string value)
	{
		return value == null ? "NULL" : "TIME " + Q(value);
	}

	static string Date(string value)
	{
		return value == null ? "NULL" : "DATE " + Q(value);
	}

	static string Stamp(string value)
	{
		// Unlike Time and Date, an empty string here also becomes NULL instead of a typed literal.
		return value == null || value.Length == 0 ? "NULL" : "TIMESTAMP " + Q(value);
	}
}
