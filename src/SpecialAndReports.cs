/*
 * Handles three related jobs: deleting a year's `import_file` rows, filling
 * `race.special_race_number` from RACE records read through a COM object by reflection, and a set
 * of command-line report modes that print tab-separated lines such as "exec", "skip" or "read" so
 * the logic can be checked without a live feed. `ReportSkipFiles` picks the mode from `args[1]`,
 * and most modes fill the shared static collections (`Races`, `Entries`, `Works`, `Pays` and
 * others), call the shared writers, then clear them again. Failures are recorded in the shared
 * `StopReason` and reported by the caller. `FileToken` and `FileDay` turn file names into the
 * tokens and days that the date limits and the year filter compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

internal static partial class LoadJvSince {
	/// <summary>
	/// Keeps only tokens whose day starts with the four-digit year; for example, year 7 gives
	/// prefix "0007". Returns null when nothing matches, so callers can tell "nothing to delete"
	/// apart from a statement.
	/// </summary>
	static string YearFileDeleteSql(int year, string[] tokens) {
		var prefix = year.ToString("0000", CultureInfo.InvariantCulture);
		var values = new List<string>();
		for (int i = 0; i < tokens.Length; i++) {
			// Trimming also drops a trailing carriage return left by splitting query output on
			// '\n' alone.
			var token = tokens[i].Trim();
			var day = FileDay(token);
			if (day != null && day.StartsWith(prefix, StringComparison.Ordinal))
				values.Add(Q(token));
		}
		if (values.Count == 0) return null;
		return "DELETE FROM import_file WHERE file_token IN ("
			+ string.Join(", ", values)
			+ ");";
	}

	/// <summary>
	/// Reads every token from `import_file`, filters them by year here rather than in SQL, then
	/// issues a single DELETE. Returns false with `StopReason` set if either query fails.
	/// </summary>
	static bool DeleteYearFiles(int year) {
		string error;
		var list = RunSqlText(
			"SELECT file_token FROM import_file ORDER BY file_token;",
			out error);
		if (error != null) {
			StopReason = error;
			return false;
		}
		// Null query output is treated as an empty list, and empty lines are dropped before
		// filtering.
		var sql = YearFileDeleteSql(year,
			(list ?? "").Split(new[] { '\n' },
				StringSplitOptions.RemoveEmptyEntries));
		// No matching token counts as success with nothing run.
		if (sql == null) return true;
		if (!RunSql(w => w.WriteLine(sql), out error)) {
			StopReason = error;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Dry run of the year delete: `args[2]` is the year and every argument from index 3 on is a
	/// file token.
	/// </summary>
	static int PrintYearFileDelete(string[] args) {
		int year;
		// The year must be exactly four characters, and `NumberStyles.None` rejects signs, spaces
		// and separators, so "+202" or " 202" fail here.
		if (args.Length < 3 || args[2].Length != 4
				|| !int.TryParse(args[2], NumberStyles.None,
					CultureInfo.InvariantCulture, out year)) {
			Console.WriteLine("操作が不正");
			return 1;
		}
		// With exactly three arguments, the token array is empty and the result prints "none".
		var tokens = new string[args.Length - 3];
		Array.Copy(args, 3, tokens, 0, tokens.Length);
		var sql = YearFileDeleteSql(year, tokens);
		Console.WriteLine(sql == null ? "none" : "exec\t" + sql);
		return 0;
	}

	/// <summary>
	/// The CTE makes each statement output one row count. Only races whose number is still NULL are
	/// touched, so a rerun never overwrites a number and reports 0 for that race.
	/// </summary>
	static string SpecialUpdateSql(string key, string number) {
		return "WITH updated AS (UPDATE race SET special_race_number = "
			+ Q(number) + " WHERE " + KeyWhere(key)
			+ " AND special_race_number IS NULL RETURNING 1)"
			+ " SELECT count(*) FROM updated;";
	}

	/// <summary>
	/// Only "RA" records with a number and a key of length 16 produce SQL. Anything
	/// else gives null and is passed over.
	/// </summary>
	static string SpecialUpdateFor(byte[] rec) {
		// The length check comes before `Ascii` reads the two-byte record type.
		if (rec == null || rec.Length < 2 || Ascii(rec, 0, 2) != "RA")
			return null;
		var number = SpecialNumber(rec);
		var key = RaceKey(rec);
		if (number == null || key == null
				|| key.Length != 16) return null;
		return SpecialUpdateSql(key, number);
	}

	/// <summary>
	/// `LimitDay` is set first because `FileAfterLimit`, used while reading, compares against it.
	/// After `OpenJv` succeeds, the order is `JVInit`, `OpenAt` on RACE, an optional download wait,
	/// then `ReadSpecialFiles`. The finally block closes and releases the object on every path
	/// after opening.
	/// </summary>
	static int FillSpecial() {
		LimitDay = SpecialLimitDay;
		Type jvType;
		object jv;
		if (!OpenJv(out jvType, out jv)) {
			PrintStop();
			return 1;
		}
		int files = 0, updated = 0, missed = 0;
		try {
			int initResult;
			try {
				// A throwing `JVInit` and a nonzero result both stop the run, each with its own
				// reason.
				initResult = ToInt(jvType.InvokeMember("JVInit",
					BindingFlags.InvokeMethod, null, jv,
					new object[] { "YOUR_SOFTWARE_ID" }));
			} catch (TargetInvocationException) {
				StopReason = "JVInit が失敗した";
				PrintStop();
				return 1;
			}
			if (initResult != 0) {
				StopReason = "JVInit=" + initResult.ToString(CultureInfo.InvariantCulture);
				PrintStop();
				return 1;
			}
			int readCount, downloadCount;
			// Both cancellation and `StopReason` are checked here as well as the return code, so a
			// reason set during the open still stops the run.
			int openResult = OpenAt(jvType, jv, "RACE", SpecialFrom, 4,
				out readCount, out downloadCount);
			if (StopIfCancelled() || StopReason != null) {
				PrintStop();
				return 1;
			}
			// -1 is reported on stderr as having no stored data, and the run still succeeds with
			// zero counts.
			if (openResult == -1) {
				Console.Error.WriteLine("RACE は蓄積データが無い");
				Console.Error.Flush();
			} else {
				if (openResult != 0) {
					StopReason = "RACE を開けない "
						+ openResult.ToString(CultureInfo.InvariantCulture);
					PrintStop();
					return 1;
				}
				// Waits only when the open reported pending downloads, bounded by
				// `YearDownloadHours`.
				if (downloadCount > 0 && !WaitDownload(jvType, jv, downloadCount,
						YearDownloadHours, false)) {
					PrintStop();
					return 1;
				}
				if (!ReadSpecialFiles(jvType, jv, ref files, ref updated, ref missed)) {
					PrintStop();
					return 1;
				}
			}
		} finally {
			// Errors from `JVClose` are swallowed so the COM release below still happens.
			// `ReadSpecialFiles` also calls `JVClose` on normal end, so close can run twice.
			try {
				jvType.InvokeMember("JVClose", BindingFlags.InvokeMethod,
					null, jv, null);
			} catch (TargetInvocationException) { }
			if (System.Runtime.InteropServices.Marshal.IsComObject(jv))
				System.Runtime.InteropServices.Marshal.ReleaseComObject(jv);
		}
		// A reason still set on this path makes the run fail before any counts are printed.
		if (StopReason != null) {
			PrintStop();
			return 1;
		}
		Console.WriteLine("読んだファイル\t" + files.ToString(CultureInfo.InvariantCulture));
		Console.WriteLine("更新\t" + updated.ToString(CultureInfo.InvariantCulture));
		Console.WriteLine("0件\t" + missed.ToString(CultureInfo.InvariantCulture));
		return 0;
	}

	/// <summary>
	/// Pulls records with `JVGets` until the feed reports 0. A positive code is a record length, -1
	/// ends one file, and other negatives are errors. SQL for the current file is collected in
	/// `sql` and applied at each file end. Files past the limit are skipped in full. Returns false
	/// with `StopReason` set on cancellation, errors or running out of loop steps.
	/// </summary>
	static bool ReadSpecialFiles(Type t, object jv,
			ref int files, ref int updated, ref int missed) {
		bool skip = false;
		bool fileData = false;
		var sql = new StringBuilder();
		var guard = 0;
		// One argument array is reused, and its slots are reset on every pass. The modifier marks
		// slots 0 and 2 as by-ref, so the call writes the record bytes and the file name back into
		// `args`.
		var args = new object[] {
			new byte[1], 200000, ""
		};
		int copyFailures = 0;
		while (guard < 5000000) {
			guard++;
			if (StopIfCancelled()) {
				CancelDownload(t, jv);
				StopReason = CancelledToken;
				return false;
			}
			args[0] = new byte[1];
			args[1] = 200000;
			args[2] = "";
			var modifier = new ParameterModifier(3);
			modifier[0] = true;
			modifier[2] = true;
			int code;
			try {
				code = ToInt(t.InvokeMember("JVGets",
					BindingFlags.InvokeMethod, null, jv,
					args, new[] { modifier }, CultureInfo.InvariantCulture, null));
			} catch (OutOfMemoryException) {
				copyFailures++;
				if (copyFailures > DownloadStallMinutes) {
					StopReason = "メモリが足りない";
					return false;
				}
				continue;
			} catch (TargetInvocationException ex) {
				// The COM error code, when there is one, is added to the reason as eight hex
				// digits.
				var ce = ex.InnerException as System.Runtime.InteropServices.COMException;
				StopReason = ce == null
					? "JVGets が失敗した"
					: "JVGets が失敗した " + ce.ErrorCode.ToString("X8",
						CultureInfo.InvariantCulture);
				return false;
			}
			// At file end, a skipped file just clears the skip state. Any other file has its batch
			// applied and is counted, even if it produced no SQL.
			if (code == -1) {
				if (skip) {
					skip = false;
					fileData = false;
					continue;
				}
				if (!ApplySpecialBatch(sql, ref updated, ref missed))
					return false;
				files++;
				fileData = false;
				continue;
			}
			// End of all data flushes the last file only if it delivered records and no -1 already
			// closed it.
			if (code == 0) {
				if (!skip && fileData
						&& !ApplySpecialBatch(sql, ref updated, ref missed))
					return false;
				if (!skip && fileData) files++;
				t.InvokeMember("JVClose", BindingFlags.InvokeMethod,
					null, jv, null);
				return true;
			}
			if (code < 0) {
				StopReason = "RACE JVGets=" + code.ToString(CultureInfo.InvariantCulture);
				return false;
			}
			// Records of a skipped file are ignored until its -1 arrives.
			if (skip) continue;
			var name = args[2] as string;
			// A file past the limit discards the SQL gathered so far. That SQL can only belong to
			// this file, because earlier files were applied at their -1. The feed is then asked to
			// skip the rest of the file.
			if (FileAfterLimit(name)) {
				skip = true;
				fileData = false;
				sql.Length = 0;
				if (!SkipCurrentFile(t, jv)) return false;
				continue;
			}
			fileData = true;
			copyFailures = 0;
			var raw = args[0] as byte[];
			if (raw == null || raw.Length < 2) continue;
			// The code is the reported length, clamped to the buffer. For example, code 1000 with
			// an 800-byte buffer copies 800 bytes.
			int valid = code > raw.Length ? raw.Length : code;
			if (valid < 2) continue;
			var rec = new byte[valid];
			Buffer.BlockCopy(raw, 0, rec, 0, valid);
			var line = SpecialUpdateFor(rec);
			if (line != null) sql.AppendLine(line);
		}
		// Reached only after 5,000,000 calls without the end-of-data code.
		StopReason = "年のファイルが多すぎる";
		return false;
	}

	/// <summary>
	/// Sends all collected statements in one call and reads one count per output line. For example,
	/// "1\n0\n1" adds 2 to `updated` and 1 to `missed`.
	/// </summary>
	static bool ApplySpecialBatch(
			StringBuilder sql, ref int updated, ref int missed) {
		if (sql.Length == 0) return true;
		string error;
		var output = RunSqlText(sql.ToString(), out error);
		// The builder is cleared before the error check, so a failed batch is never resent.
		sql.Length = 0;
		if (error != null) {
			StopReason = error;
			return false;
		}
		// Empty output counts as success with nothing tallied.
		if (string.IsNullOrEmpty(output)) return true;
		var lines = output.Split(new[] { '\n' },
			StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < lines.Length; i++) {
			int count;
			// Any line that is not a bare non-negative integer stops the run.
			if (!int.TryParse(lines[i].Trim(), NumberStyles.None,
					CultureInfo.InvariantCulture, out count)) {
				StopReason = "更新件数が読めない";
				return false;
			}
			if (count == 0) missed++;
			else updated += count;
		}
		return true;
	}

	/// <summary>
	/// Dry run of the special update. Arguments from index 2 come in pairs of a file name and
	/// record text, where "-" means no record. For example, 6 arguments give two pairs, while 5 or
	/// fewer than 4 are rejected.
	/// </summary>
	static int PrintSpecial(string[] args) {
		LimitDay = SpecialLimitDay;
		if (args.Length < 4 || (args.Length - 2) % 2 != 0) {
			Console.WriteLine("操作が不正");
			return 1;
		}
		for (int i = 2; i < args.Length; i += 2) {
			var name = args[i];
			if (FileAfterLimit(name)) {
				Console.WriteLine("skip\t" + name);
				continue;
			}
			if (args[i + 1] == "-") continue;
			// The record text is taken as ASCII bytes, so it follows the same rules as a live
			// record.
			var line = SpecialUpdateFor(Encoding.ASCII.GetBytes(args[i + 1]));
			if (line != null) Console.WriteLine("exec\t" + line);
		}
		return 0;
	}

	static int ReportDayLimits(string[] args) {
		LimitDay = args[1];
		for (int i = 2; i < args.Length; i++) {
			// `FileDay` may return null for names without a usable token, and it is passed to
			// `LimitPlace` as is.
			int place = LimitPlace(FileDay(args[i]), LimitDay);
			// A skipped day or a later month is skipped, and every other result is read.
			if (place == LimitStopMonth || place == LimitSkipDay)
				Console.WriteLine("skip\t" + args[i]);
			else
				Console.WriteLine("read\t" + args[i]);
		}
		return 0;
	}

	/// <summary>
	/// Prints progress as the real run would count it. The first pass finds the total, and the
	/// second prints order/total for each counted file. `StartDay` is January 1 of the limit's
	/// year, so "20240615" gives "20240101".
	/// </summary>
	static int ReportProgress(string[] args) {
		LimitDay = args[1];
		StartDay = LimitDay.Substring(0, 4) + "0101";
		int total = 0;
		for (int i = 2; i < args.Length; i++) {
			if (FileAfterLimit(args[i])) continue;
			var day = FileDay(args[i]);
			if (day != null && string.CompareOrdinal(day, StartDay) >= 0)
				total++;
		}
		int order = 0;
		for (int i = 2; i < args.Length; i++) {
			if (FileAfterLimit(args[i])) {
				Console.WriteLine("skip\t" + args[i]);
				continue;
			}
			var day = FileDay(args[i]);
			// Names dated before `StartDay` or with no day print nothing at all.
			if (day == null || string.CompareOrdinal(day, StartDay) < 0)
				continue;
			order++;
			// The shown position is capped at the total.
			var shown = order > total ? total : order;
			Console.WriteLine("file\t"
				+ shown.ToString(CultureInfo.InvariantCulture)
				+ "/" + total.ToString(CultureInfo.InvariantCulture));
		}
		Console.WriteLine("total\t" + total.ToString(CultureInfo.InvariantCulture));
		return 0;
	}

	/// <summary>
	/// Unknown modes print the error text and return 1.
	/// </summary>
	static int ReportSkipFiles(string[] args) {
		var mode = args[1];
		if (mode == "pass") return ApplySkipPass(args);
		if (mode == "latest") return ApplyLatestPass(args);
		if (mode == "from") return PrintSkipFrom(args);
		if (mode == "race") return WriteRaceTwice(args);
		if (mode == "sample") return WriteSample(args);
		if (mode == "dropyear") return PrintYearFileDelete(args);
		if (mode == "special") return PrintSpecial(args);
		if (mode == "forgetgate") return ReportForgetGate(args);
		if (mode == "payfirst") return ReportPayFirst();
		if (mode == "fetchmeasure") return ReportFetchMeasure();
		Console.WriteLine("操作が不正");
		return 1;
	}

	/// <summary>
	/// Writes one race and one entry under a fixed key, then reports whether the SQL mentions
	/// `prediction_save` at all, and whether it deletes from it. `args[2]` other than "0" sets
	/// `PredictionSaveHasRows`.
	/// </summary>
	static int ReportForgetGate(string[] args) {
		PredictionSaveHasRows = args[2] != "0";
		Entries.Clear();
		Races.Clear();
		var key = "2020010105010101";
		var entry = new EntryRow();
		entry.RaceKey = key;
		entry.Blood = "2020010001";
		entry.HorseNo = 1;
		Entries[key + ":" + entry.Blood] = entry;
		var race = new RaceRow();
		race.Year = "2020";
		race.MonthDay = "0101";
		race.Course = "05";
		race.Round = 1;
		race.MeetDay = 1;
		race.RaceNo = 1;
		race.Kubun = "7";
		race.Distance = 1600;
		race.Track = "11";
		Races[key] = race;
		var sql = new StringBuilder();
		WriteRaces(sql);
		WriteEntries(sql);
		var text = sql.ToString();
		Console.WriteLine("forget\t" + (text.IndexOf("prediction_save",
			StringComparison.Ordinal) >= 0 ? "1" : "0"));
		Console.WriteLine("delete\t" + (text.IndexOf("DELETE FROM prediction_save",
			StringComparison.Ordinal) >= 0 ? "1" : "0"));
		return 0;
	}

	/// <summary>
	/// Walks a payout through arriving before its race. It prints held counts, whether early SQL
	/// inserts a payout, and what changes once the race exists and `AttachHeld` runs. It then shows
	/// how many holds a course "30" record adds, and whether a lone unmatched payout sets
	/// `NeedReread`. Shared held state is cleared at the start and end.
	/// </summary>
	static int ReportPayFirst() {
		ClearHeld();
		Pays.Clear();
		Races.Clear();
		HeldBack = false;
		NeedReread = false;
		var rec = PayRecord("05");
		TakePay(rec);
		Console.WriteLine("pending\t" + HeldPays.ToString(CultureInfo.InvariantCulture));
		Console.WriteLine("held\t" + (HeldBack ? "1" : "0"));
		var earlySql = new StringBuilder();
		WritePays(earlySql);
		Console.WriteLine("early_pay\t" + (earlySql.ToString().IndexOf(
			"INSERT INTO payout", StringComparison.Ordinal) >= 0 ? "1" : "0"));

		var key = RaceKey(rec);
		var race = new RaceRow();
		race.Year = "2020";
		race.MonthDay = "0101";
		race.Course = "05";
		race.Round = 1;
		race.MeetDay = 1;
		race.RaceNo = 1;
		race.Kubun = "7";
		race.Distance = 1600;
		race.Track = "11";
		Races[key] = race;
		AttachHeld(key);
		var sql = new StringBuilder();
		WriteRaces(sql);
		WritePays(sql);
		Console.WriteLine("wrote_pay\t" + (sql.ToString().IndexOf(
			"INSERT INTO payout", StringComparison.Ordinal) >= 0 ? "1" : "0"));
		Console.WriteLine("pending_left\t" + HeldPays.ToString(CultureInfo.InvariantCulture));
		Console.WriteLine("held_after\t" + (HeldBack ? "1" : "0"));
		// `NeedReread` is derived here from the payouts still held.
		NeedReread = HeldPays > 0;
		Console.WriteLine("reread\t" + (NeedReread ? "1" : "0"));

		var before = HeldPays;
		TakePay(PayRecord("30"));
		Console.WriteLine("local\t" + (HeldPays - before).ToString(CultureInfo.InvariantCulture));

		ClearHeld();
		Pays.Clear();
		Races.Clear();
		TakePay(rec);
		NeedReread = HeldPays > 0;
		Console.WriteLine("unmatched\t" + (NeedReread ? "1" : "0"));
		ClearHeld();
		return 0;
	}

	/// <summary>
	/// Runs a held payout through `FinishFile` twice, the second time with races cleared and
	/// `HeldBack` forced true, then calls the pass-count, memory and fetch-time notes. Returns 1 if
	/// either `FinishFile` fails.
	/// </summary>
	static int ReportFetchMeasure() {
		ResetFetchTimes();
		ResetPassCounts();
		ClearHeld();
		Pays.Clear();
		Races.Clear();
		HeldBack = false;
		NeedReread = false;
		var rec = PayRecord("05");
		TakePay(rec);
		if (!FinishFile(null, "")) return 1;
		var key = RaceKey(rec);
		var race = new RaceRow();
		race.Year = "2020";
		race.MonthDay = "0101";
		race.Course = "05";
		race.Round = 1;
		race.MeetDay = 1;
		race.RaceNo = 1;
		race.Kubun = "7";
		race.Distance = 1600;
		race.Track = "11";
		Races[key] = race;
		AttachHeld(key);
		WritePays(new StringBuilder());
		TakePay(rec);
		Races.Clear();
		HeldBack = true;
		NeedReread = false;
		if (!FinishFile(null, "")) return 1;
		NotePassCounts("RACE", 1, Held.Count > 0, NeedReread);
		ReleaseMemory();
		NoteFetchTimes("RACE");
		ClearHeld();
		return 0;
	}

	/// <summary>
	/// Builds a 40-byte "HR" record with all other bytes zero. Bytes 11 to 26 hold year, month-day,
	/// course and three "01" fields, the same sixteen characters in the order `WriteRaceTwice`
	/// builds a key from.
	/// </summary>
	static byte[] PayRecord(string course) {
		var rec = new byte[40];
		Encoding.ASCII.GetBytes("HR").CopyTo(rec, 0);
		Encoding.ASCII.GetBytes("2020").CopyTo(rec, 11);
		Encoding.ASCII.GetBytes("0101").CopyTo(rec, 15);
		Encoding.ASCII.GetBytes(course).CopyTo(rec, 19);
		Encoding.ASCII.GetBytes("01").CopyTo(rec, 21);
		Encoding.ASCII.GetBytes("01").CopyTo(rec, 23);
		Encoding.ASCII.GetBytes("01").CopyTo(rec, 25);
		return rec;
	}

	static int ApplySkipPass(string[] args) {
		return ListNamedFiles(args, false);
	}

	static int ApplyLatestPass(string[] args) {
		return ListNamedFiles(args, true);
	}

	/// <summary>
	/// `args[2]` is the limit day, `args[3]` is a comma list of tokens already read (or "-"), and
	/// the remaining arguments are file names. Tests run in order: already read, then past the
	/// limit, then no token or time, else the import SQL is printed. In latest mode the first two
	/// tests are not applied.
	/// </summary>
	static int ListNamedFiles(string[] args, bool latest) {
		// Exactly one of `YearOnly` and `LatestOnly` is set.
		YearOnly = !latest;
		LatestOnly = latest;
		LimitDay = args[2];
		var read = new HashSet<string>();
		if (args[3] != "-") {
			var tokens = args[3].Split(new[] { ',' });
			for (int i = 0; i < tokens.Length; i++) {
				// Empty entries from doubled commas are dropped.
				if (tokens[i].Length > 0) read.Add(tokens[i]);
			}
		}
		for (int i = 4; i < args.Length; i++) {
			var name = args[i];
			var token = FileToken(name);
			var time = TokenTime(token);
			if (!latest && token != null && read.Contains(token))
				Console.WriteLine("head\t" + name);
			else if (!latest && FileAfterLimit(name))
				Console.WriteLine("skip\t" + name);
			else if (token == null || time == null)
				Console.WriteLine("unread\t" + name);
			else {
				Console.WriteLine("exec\t" + ImportFileSql(token, time));
				Console.WriteLine("save\t" + name);
			}
		}
		return 0;
	}

	/// <summary>
	/// "-" clears `LatestFromDay`. When `LatestFrom` yields null, an empty "from" line is printed,
	/// followed by `NeedInitialToken`.
	/// </summary>
	static int PrintSkipFrom(string[] args) {
		if (args[2] == "-") {
			LatestFromDay = null;
		} else {
			LatestFromDay = args[2];
		}
		var from = LatestFrom();
		if (from == null) {
			Console.WriteLine("from\t");
			Console.WriteLine(NeedInitialToken);
			return 0;
		}
		Console.WriteLine("from\t" + from);
		return 0;
	}

	/// <summary>
	/// Arguments 2 to 7 give year, month-day, course, round, meet day and race number, with an
	/// optional distance that defaults to 1600. For example, "2020 0101 05 1 1 1" gives key
	/// "2020010105010101". The flattened SQL is printed twice, one statement line each time.
	/// </summary>
	static int WriteRaceTwice(string[] args) {
		var race = new RaceRow();
		race.Year = args[2];
		race.MonthDay = args[3];
		race.Course = args[4];
		// `int.Parse` throws on non-numeric input.
		race.Round = int.Parse(args[5], CultureInfo.InvariantCulture);
		race.MeetDay = int.Parse(args[6], CultureInfo.InvariantCulture);
		race.RaceNo = int.Parse(args[7], CultureInfo.InvariantCulture);
		race.Kubun = "2";
		race.Distance = args.Length > 8
			? int.Parse(args[8], CultureInfo.InvariantCulture) : 1600;
		race.Track = "11";
		var key = race.Year + race.MonthDay + race.Course
			+ race.Round.ToString("00", CultureInfo.InvariantCulture)
			+ race.MeetDay.ToString("00", CultureInfo.InvariantCulture)
			+ race.RaceNo.ToString("00", CultureInfo.InvariantCulture);
		// The race stays in `Races` after this call.
		Races[key] = race;
		var sql = new StringBuilder();
		WriteRaces(sql);
		var line = sql.ToString().Replace("\r", "").Replace("\n", " ");
		Console.WriteLine("exec\t" + line);
		Console.WriteLine("exec\t" + line);
		return 0;
	}

	/// <summary>
	/// Stages every `Works` row in a temporary copy of `training_work` with three extra columns: an
	/// order, a drop flag and a keep flag. Deleted or replaced rows first delete the stored row
	/// with the same natural key. Rows that are not deleted are then upserted, and a NULL new value
	/// keeps the stored one through COALESCE.
	/// </summary>
	static void WriteTraining(StringBuilder sql) {
		// With no rows, nothing is written, not even the temporary table.
		if (Works.Count == 0) return;
		var natural = "blood_id, trained_on, trained_at, center_code, kind_code";
		var cols = natural + ", course_code, turn_code, "
			+ string.Join(", ", WorkTimeColumns);
		sql.Append("CREATE TEMP TABLE work_load AS SELECT ")
			.Append(cols).AppendLine(" FROM training_work WITH NO DATA;");
		sql.AppendLine("ALTER TABLE work_load ADD COLUMN load_order integer,"
			+ " ADD COLUMN load_drop boolean, ADD COLUMN load_keep boolean;");
		sql.Append("INSERT INTO work_load (").Append(cols)
			.AppendLine(", load_order, load_drop, load_keep) VALUES");
		int order = 0;
		foreach (var pair in Works) {
			var row = pair.Value;
			sql.Append(order == 0 ? "(" : ",(").Append(Q(row.Blood));
			sql.Append(", DATE ").Append(Q(WorkDay(row.Day)));
			sql.Append(", ").Append(Q(row.Clock));
			sql.Append(", ").Append(Q(row.Center));
			sql.Append(", ").Append(Q(row.Kind));
			sql.Append(", ").Append(Q(row.Course));
			sql.Append(", ").Append(Q(row.Turn));
			for (int i = 0; i < WorkTimeColumns.Length; i++) {
				// A null `Tenths` makes every time column NULL. Otherwise it is indexed by column
				// position and must be at least as long as `WorkTimeColumns`.
				int? value = row.Tenths == null ? (int?)null : row.Tenths[i];
				sql.Append(", ").Append(Num(value));
			}
			// `load_order` follows the enumeration order of `Works`, starting at 0.
			sql.Append(", ").Append(order.ToString(CultureInfo.InvariantCulture));
			sql.Append(", ").Append((row.Deleted || row.Replaced)
				? "true" : "false");
			sql.Append(", ").Append(row.Deleted ? "false" : "true");
			sql.AppendLine(")");
			order++;
		}
		sql.AppendLine(";");
		sql.Append("DELETE FROM training_work t USING work_load w WHERE w.load_drop");
		sql.Append(" AND t.blood_id = w.blood_id AND t.trained_on = w.trained_on"
			+ " AND t.trained_at = w.trained_at");
		sql.AppendLine(" AND t.center_code = w.center_code AND t.kind_code = w.kind_code;");
		// `DISTINCT ON` with `load_order DESC` keeps the last staged row per natural key. Without
		// it, `ON CONFLICT DO UPDATE` would fail in PostgreSQL when one statement hits the same
		// row twice.
		sql.Append("INSERT INTO training_work (").Append(cols)
			.Append(") SELECT DISTINCT ON (")
			.Append(natural).Append(") ").Append(cols);
		sql.Append(" FROM work_load WHERE load_keep ORDER BY ")
			.Append(natural).Append(", load_order DESC");
		sql.Append(" ON CONFLICT (").Append(natural)
			.Append(") DO UPDATE SET ");
		sql.Append("course_code = COALESCE(EXCLUDED.course_code,"
			+ " training_work.course_code)");
		sql.Append(", turn_code = COALESCE(EXCLUDED.turn_code,"
			+ " training_work.turn_code)");
		for (int i = 0; i < WorkTimeColumns.Length; i++) {
			var col = WorkTimeColumns[i];
			sql.Append(", ").Append(col).Append(" = COALESCE(EXCLUDED.")
				.Append(col).Append(", training_work.").Append(col).Append(")");
		}
		sql.AppendLine(";");
		sql.AppendLine("DROP TABLE work_load;");
	}

	/// <summary>
	/// Needs at least 8 characters, so "20240615" gives "2024-06-15".
	/// </summary>
	static string WorkDay(string day) {
		return day.Substring(0, 4) + "-" + day.Substring(4, 2)
			+ "-" + day.Substring(6, 2);
	}

	/// <summary>
	/// `args[2]` picks a row kind. The rest fill one row under the fixed key, the matching writer
	/// is called, and the collection is cleared. The SQL is printed on one line with newlines
	/// turned into spaces.
	/// </summary>
	static int WriteSample(string[] args) {
		var mode = args[2];
		var key = "2020010105010101";
		var sql = new StringBuilder();
		if (mode == "horse") {
			Horses.Clear();
			var row = new HorseRow();
			row.Blood = args[3];
			row.Name = "馬";
			row.Sex = args[4];
			row.Birth = args[5];
			if (args.Length > 6 && args[6] != "-") {
				// Only the first of the fourteen pedigree slots is filled.
				row.Ped = new string[14];
				row.Ped[0] = args[6];
			}
			Horses[row.Blood] = row;
			WriteMasters(sql);
			Horses.Clear();
		} else if (mode == "entry") {
			Entries.Clear();
			var row = new EntryRow();
			row.Rank = 7;
			row.RaceKey = key;
			row.HorseNo = int.Parse(args[3], CultureInfo.InvariantCulture);
			row.Blood = args[4];
			row.Name = "馬";
			row.Impost = decimal.Parse(args[5], CultureInfo.InvariantCulture);
			row.Abnormal = "0";
			row.Official = int.Parse(args[6], CultureInfo.InvariantCulture);
			Entries[key + row.Blood] = row;
			WriteEntries(sql);
			Entries.Clear();
		} else if (mode == "weight") {
			Weights.Clear();
			var row = new WeightRow();
			row.RaceKey = key;
			row.HorseNo = int.Parse(args[3], CultureInfo.InvariantCulture);
			row.Weight = int.Parse(args[4], CultureInfo.InvariantCulture);
			row.Sign = args[5];
			row.Diff = int.Parse(args[6], CultureInfo.InvariantCulture);
			Weights[key] = row;
			WriteWeights(sql);
			Weights.Clear();
		} else if (mode == "win") {
			Wins.Clear();
			var row = new WinRow();
			row.RaceKey = key;
			row.Kubun = "5";
			row.Announced = "";
			row.HorseNo = int.Parse(args[3], CultureInfo.InvariantCulture);
			row.Win = decimal.Parse(args[4], CultureInfo.InvariantCulture);
			row.WinPop = int.Parse(args[5], CultureInfo.InvariantCulture);
			Wins[key] = row;
			WriteWins(sql);
			Wins.Clear();
		} else if (mode == "odds") {
			var row = new OddsRow();
			row.RaceKey = key;
			row.Kind = "馬連";
			row.Kubun = "5";
			row.Announced = "";
			row.Body = new byte[] { byte.Parse(args[3], CultureInfo.InvariantCulture) };
			WriteOddsInsert(sql, row);
		} else if (mode == "race") {
			Races.Clear();
			for (int i = 3; i < args.Length; i++)
				TakeRace(Encoding.ASCII.GetBytes(args[i]));
			WriteRaces(sql);
			Races.Clear();
		} else if (mode == "work") {
			Works.Clear();
			for (int i = 3; i < args.Length; i++)
				TakeWork(Encoding.ASCII.GetBytes(args[i]));
			WriteTraining(sql);
			Works.Clear();
		} else if (mode == "workfile") {
			if (args.Length < 6) {
				Console.WriteLine("操作が不正");
				return 1;
			}
			Works.Clear();
			if (args[5] != "-")
				TakeWork(Encoding.ASCII.GetBytes(args[5]));
			if (Works.Count == 0) {
				Console.WriteLine("none");
				return 0;
			}
			sql.AppendLine("BEGIN;");
			WriteTraining(sql);
			sql.AppendLine(ImportFileSql(args[3], args[4]));
			sql.AppendLine("COMMIT;");
			Works.Clear();
		} else {
			Console.WriteLine("操作が不正");
			return 1;
		}
		Console.WriteLine("exec\t" + sql.ToString().Replace("\r", "").Replace("\n", " "));
		return 0;
	}

	/// <summary>
	/// Skips the leading letters of the token. Eight digits is the minimum, and the first eight are
	/// used by default. A run of 14 to 21 digits uses the eight digits before the last six instead,
	/// so "ABCD20240615123456" gives "20240615". A run of 22 or more falls back to the first eight.
	/// </summary>
	static string FileDay(string name) {
		var token = FileToken(name);
		if (token == null) return null;
		int pos = 0;
		while (pos < token.Length && (token[pos] < '0' || token[pos] > '9'))
			pos++;
		if (pos >= token.Length) return null;
		var digits = token.Substring(pos);
		if (digits.Length < 8) return null;
		var day = digits.Substring(0, 8);
		if (digits.Length >= 14 && digits.Length < 22)
			day = digits.Substring(digits.Length - 14, 8);
		if (day.Length != 8) return null;
		for (int i = 0; i < day.Length; i++) {
			if (day[i] < '0' || day[i] > '9') return null;
		}
		return day;
	}

	/// <summary>
	/// The caller only passes an `at` with four characters after it, since `best` is at least 4.
	/// </summary>
	static bool LettersAt(string name, int at) {
		for (int i = at; i < at + 4; i++) {
			var c = name[i];
			if (c < 'A' || c > 'Z') return false;
		}
		return true;
	}

	/// <summary>
	/// Finds the longest digit run of at least 14 that starts with "20", and on a tie keeps the
	/// earliest one. If four uppercase ASCII letters sit directly before the run, they are kept as
	/// a prefix. For example, "xABCD20240615123456.dat" gives "ABCD20240615123456". Names with no
	/// such run give null.
	/// </summary>
	static string FileToken(string name) {
		if (string.IsNullOrEmpty(name)) return null;
		var best = -1;
		var size = 0;
		var pos = 0;
		while (pos < name.Length) {
			if (name[pos] < '0' || name[pos] > '9') {
				pos++;
				continue;
			}
			var at = pos;
			while (at < name.Length && name[at] >= '0' && name[at] <= '9') at++;
			var count = at - pos;
			// Reading `name[pos + 1]` is in range because the run has at least 14 digits.
			if (count >= 14 && count > size && name[pos] == '2' && name[pos + 1] == '0') {
				best = pos;
				size = count;
			}
			pos = at;
		}
		if (best < 0) return null;
		if (best >= 4 && LettersAt(name, best - 4))
			return name.Substring(best - 4, 4) + name.Substring(best, size);
		return name.Substring(best, size);
	}
}
