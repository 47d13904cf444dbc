/*
 * Parses fixed-width byte records into row objects and stores them in shared dictionaries such as
 * Entries, Weights, Pays, Odds, Wins, Horses, Breeds and Strains. Race records build a
 * 16-character key from bytes 11–26 and pass through PayReject, either directly or via KeepRace,
 * which checks length, the StartDay/LimitDay window, stored courses and central versus local
 * kinds. Pay and odds records whose race is not yet ready go to HoldRecord, while weight records
 * for such races are dropped. Master records are keyed by registration id or code. AcceptLayout
 * fixes BreedWidth, and TakeHorse reads pedigree ids by that width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal static partial class LoadJvSince
{
    // Lap times, early splits and passing order. Blank where short.

    private static void FillPace(byte[] rec, RaceRow row)
    {
        // The lists are replaced on every call, so a row filled again never keeps laps or corners
        // from an earlier record.
        row.Laps = new List<int>();
        row.Corners = new List<CornerPass>();
        // Each flag is true only when the record reaches the end of its block: 890 + 25*3 = 965
        // bytes for the 25 three-byte lap slots, 975 for the two early splits at 969 and 972, and
        // 981 + 4*72 = 1269 for the four corner blocks. A shorter record leaves that part blank.
        row.LapsRead = rec.Length >= 890 + 25 * 3;
        row.EarlyRead = rec.Length >= 972 + 3;
        row.CornersRead = rec.Length >= 981 + 4 * 72;

        if (row.LapsRead)
            for (int k = 0; k < 25; k++)
            {
                // Laps stop at the first slot for which TenthsOrNull gives null, so a gap ends the
                // list instead of leaving a hole; filled slots 0–9 with slot 10 blank give ten
                // laps.
                int? t = TenthsOrNull(rec, 890 + k * 3, 3);
                if (t == null) break;
                row.Laps.Add((int)t);
            }

        if (row.EarlyRead)
        {
            row.Early3 = TenthsOrNull(rec, 969, 3);
            row.Early4 = TenthsOrNull(rec, 972, 3);
        }

        if (row.CornersRead)
            for (int k = 0; k < 4; k++)
            {
                // Each block is 72 bytes: a corner digit, a circuit digit, then 70 bytes of
                // passing text. Block k = 2 starts at 981 + 144 = 1125.
                int at = 981 + k * 72;
                int corner = Digits(rec, at, 1);
                // A block with a corner digit outside 1–4, or with blank or undecodable text, is
                // left out. Index still records the slot position (k + 1), so the stored indexes
                // can skip numbers.
                if (corner < 1 || corner > 4) continue;
                string text = QuietText(rec, at + 2, 70);
                if (text == null) continue;

                int circuit = Digits(rec, at + 1, 1);
                // A circuit digit outside 1–3 does not drop the block; it is stored as null.
                CornerPass pass = new CornerPass
                {
                    Index = k + 1,
                    Corner = corner,
                    Circuit = circuit < 1 || circuit > 3 ? (int?)null : circuit,
                    Passage = text,
                };
                row.Corners.Add(pass);
            }
    }

    // A weight difference can still print when the weight did not.

    private static void TakeWeight(byte[] rec)
    {
        // 35 + 45 = 80 is the end of the first 45-byte horse slot.
        if (rec.Length < 35 + 45) { Skip("馬体重が短い"); return; }

        string key = RaceKey(rec);
        // A weight record for a race that is not ready returns here without being stored or held.
        if (key == null || !KeepRace(rec, key) || !RaceReady(key)) return;

        // Slot k starts at 35 + 45k, so slot 17 starts at 800 and needs 845 bytes.
        for (int k = 0; k < 18; k++)
        {
            int at = 35 + k * 45;
            // A record that ends partway through a slot stops the scan, and the slots already
            // stored stay.
            if (rec.Length < at + 45) return;
            int no = Digits(rec, at, 2);
            if (no < 1 || no > 18) continue;

            int? kg; bool unmeasurable; string sign; int? diff;
            if (!ReadWeightSlot(rec, at, out kg, out unmeasurable, out sign, out diff)) continue;

            WeightRow row = new WeightRow
            {
                RaceKey = key, HorseNo = no, Weight = kg,
                Unmeasurable = unmeasurable, Sign = sign, Diff = diff,
            };
            // The key joins the race key and horse number with '#', so a later record for the same
            // race and horse replaces the earlier row.
            Weights[key + "#" + no.ToString(CultureInfo.InvariantCulture)] = row;
        }
    }

    /// <summary>
    /// Reads the weight at at+38 (3 bytes), the sign at at+41 and the difference at at+42 (3
    /// bytes). It returns false when the caller should skip the slot. The outputs are reset first,
    /// so a false result leaves them null or false.
    /// </summary>
    private static bool ReadWeightSlot(
        byte[] rec, int at, out int? kg, out bool unmeasurable,
        out string sign, out int? diff)
    {
        kg = null; unmeasurable = false; sign = null; diff = null;

        string wSrc = Ascii(rec, at + 38, 3);
        string signSrc = Ascii(rec, at + 41, 1);
        string dSrc = Ascii(rec, at + 42, 3);

        // Blank or 000 is no weight. 999 is unmeasurable.
        if (wSrc == "   " || wSrc == "000") return false;

        // 999 sets unmeasurable and leaves kg null, but the difference is still read below.
        if (wSrc == "999") unmeasurable = true;
        else
        {
            int w = Digits(rec, at + 38, 3);
            // Any other weight must read as 2–998, or the whole slot is rejected.
            if (w < 2 || w > 998) return false;
            kg = w;
        }

        int dif = Digits(rec, at + 42, 3);
        // A blank or 999 difference keeps the weight with no difference, and 000 gives diff 0 with
        // no sign. A nonzero difference needs a sign: '+' with '012' gives sign '+' and diff 12.
        // Any other sign byte rejects the slot, even when the weight was good.
        if (dSrc == "   " || dSrc == "999") return true;
        if (dSrc == "000") { diff = 0; return true; }
        if (dif >= 1 && dif <= 998 && (signSrc == "+" || signSrc == "-"))
        {
            sign = signSrc; diff = dif;
            return true;
        }
        return false;
    }

    private static void TakeEntry(byte[] rec)
    {
        // Fields past 340 bytes are read further down only when the record is long enough for
        // them.
        if (rec.Length < 340) { Skip("馬毎レース情報が短い"); return; }

        string key = RaceKey(rec);
        if (key == null || !KeepRace(rec, key)) return;

        // Each refusal below passes SkipOnce a key built from the race key and the blood id, plus
        // the offending value where one is shown.
        string blood = Id10(rec, 30);
        if (blood == null)
        {
            SkipOnce("血統登録番号が無い", key + ":" + Ascii(rec, 28, 2));
            return;
        }

        // A null from Text returns with no SkipOnce call here; only an empty name is passed to
        // SkipOnce.
        string name = Text(rec, 40, 36, "馬名");
        if (name == null) return;
        if (name.Length == 0)
        {
            SkipOnce("馬名が空", key + blood);
            return;
        }

        // The impost is in tenths, so 575 is stored as 57.5m. Zero or less refuses the record.
        int impost = Digits(rec, 288, 3);
        if (impost <= 0)
        {
            SkipOnce("斤量が無い", key + blood);
            return;
        }

        // A blank code is taken as "0". Only 0–7 pass, and the normalised value is what is later
        // stored in Abnormal.
        string abnormal = Ascii(rec, 331, 1);
        if (abnormal == " ") abnormal = "0";
        if ("01234567".IndexOf(abnormal) < 0)
        {
            SkipOnce("異常区分が表に無い", key + blood + abnormal);
            return;
        }

        // Bracket must read 1–8 and HorseNo 1–28, otherwise each becomes null.
        EntryRow row = new EntryRow
        {
            RaceKey = key,
            Bracket = SmallOrNull(rec, 27, 1, 1, 8),
            HorseNo = Digits(rec, 28, 2) is int no && no >= 1 && no <= 28 ? (int?)no : null,
        };
        // A central race without this is unusable here.
        if (row.HorseNo == null || IsCentral(Ascii(rec, 19, 2)) && row.Bracket == null) return;

        row.Blood = blood;
        row.Name = name;
        row.Jockey = Code5(rec, 296);
        row.JockeyBefore = Code5(rec, 301);
        row.Trainer = Code5(rec, 85);
        row.Impost = impost / 10m;
        int impostBefore = Digits(rec, 291, 3);
        // A before-impost of zero or less is stored as null rather than 0.0.
        row.ImpostBefore = impostBefore > 0 ? impostBefore / 10m : (decimal?)null;

        // FillWeight sets row.Skip when the weight or difference cannot be read, and the row then
        // never reaches Entries.
        FillWeight(rec, abnormal, row);
        if (row.Skip) return;

        row.Abnormal = abnormal;
        row.Line = PlaceOrNull(rec, 332);
        row.Official = PlaceOrNull(rec, 334);

        // A dead heat needs tie byte '1' and a count of 1 or more. Tie '1' with count 0 refuses
        // the record, and any other tie byte leaves DeadHeat false and DeadOthers null.
        string tie = Ascii(rec, 336, 1);
        int dead = Digits(rec, 337, 1);
        row.DeadHeat = tie == "1" && dead >= 1;
        row.DeadOthers = row.DeadHeat ? dead : (int?)null;
        if (tie == "1" && dead < 1)
        {
            SkipOnce("同着頭数が無い", key + blood);
            return;
        }

        row.Time = TenthsOrNull(rec, 338, 4);
        row.Last3 = rec.Length >= 390 + 3 ? TenthsOrNull(rec, 390, 3) : null;
        // Each later field has its own length check, so a record between 340 and 553 bytes is
        // still stored, with the fields it cannot reach left null.
        row.Margin = rec.Length >= 346 ? BlankToNull(Ascii(rec, 342, 3)) : null;
        row.Style = rec.Length >= 553 ? Style(rec, 552) : null;
        // Short record: blank rather than refused.
        row.WinOdds = rec.Length >= 364 ? ResultOdds(rec, 359, 4) : null;
        row.WinPop = rec.Length >= 366 ? Pop(rec, 363, 2) : null;

        // The key is the race key followed by the blood id, so a later record for the same horse
        // and race replaces the row.
        Entries[key + blood] = row;
    }

    /// <summary>
    /// Uses the same coding as ReadWeightSlot, at 324 (weight), 327 (sign) and 328 (difference). It
    /// writes into the row and sets row.Skip where ReadWeightSlot would return false.
    /// </summary>
    private static void FillWeight(byte[] rec, string abnormal, EntryRow row)
    {
        string wSrc = Ascii(rec, 324, 3);
        string signSrc = Ascii(rec, 327, 1);
        string dSrc = Ascii(rec, 328, 3);
        row.Unmeasurable = false;
        row.Weight = null;

        if (wSrc == "   " || wSrc == "000")
            row.Weight = null;
        else if (wSrc == "999")
            row.Unmeasurable = true;
        else
        {
            int w = Digits(rec, 324, 3);
            if (w >= 2 && w <= 998) row.Weight = w;
            else { SkipOnce("馬体重が表に入らない", row.RaceKey + row.Blood + wSrc); row.Skip = true; return; }
        }

        int dif = Digits(rec, 328, 3);
        if (dSrc == "   ") { row.Diff = null; row.Sign = null; }
        else if (dSrc == "000") { row.Diff = 0; row.Sign = null; }
        else if (dSrc == "999") { row.Diff = null; row.Sign = null; }
        else if (dif >= 1 && dif <= 998 && (signSrc == "+" || signSrc == "-"))
        { row.Diff = dif; row.Sign = signSrc; }
        else { SkipOnce("増減が表に入らない", row.RaceKey + row.Blood + signSrc + dSrc); row.Skip = true; }
    }

    private static void TakePay(byte[] rec)
    {
        // The record is counted as seen before any filtering, but only while ReadingSpec is
        // "RACE".
        if (ReadingSpec == "RACE") NoteHrSeen();
        string why = PayReject(rec);
        // The key is built only when PayReject passes. A "year" rejection is also counted as
        // discarded, and every drop, including a null key with no reason, goes to NoteHrDrop.
        string key = why == null ? RaceKey(rec) : null;
        if (why != null || key == null)
        {
            if (why == "year") NoteDiscarded();
            NoteHrDrop(why);
            return;
        }

        byte[] body = BodyAfter(rec, 0);
        if (body.Length == 0) { SkipOnce("払戻が空", key); return; }
        // A pay record for a race that is not ready is held under kind "HR" and FileHeldPay is
        // set, instead of being stored now.
        if (!RaceReady(key)) { HoldRecord(rec, "HR", key); FileHeldPay = true; NoteHrPending(); return; }

        PayRow row = new PayRow
        {
            RaceKey = key,
            Body = body,
        };
        // There is one PayRow per race key, and a later record for the same race replaces it.
        Pays[key] = row;
        NoteHrPays();
    }

    /// <summary>
    /// This is the shared gate for O1 and other odds records: race filters first, then the data
    /// kind at byte 2 must be one of 1, 2, 3, 4, 5, 9 or 0.
    /// </summary>
    private static bool OddsAccepted(byte[] rec, string id)
    {
        string key = RaceKey(rec);
        if (key == null || !KeepRace(rec, key)) return false;

        // SaveIntermediate allows kind "1" only with LatestOnly set and a race day no earlier than
        // today in Japan time.
        string kubun = Ascii(rec, 2, 1);
        if ("1234590".IndexOf(kubun) < 0)
        {
            // The SkipOnce key includes the record id for every kind except O1.
            SkipOnce("オッズのデータ区分が表に無い", id == "O1" ? key + kubun : key + id + kubun);
            return false;
        }
        // Intermediate odds are kept only where SaveIntermediate allows them.
        if (kubun == "1" && !SaveIntermediate(rec)) return false;
        return true;
    }

    private static void TakeO1(byte[] rec)
    {
        // Filtering comes before the readiness check, so only accepted records are held, under
        // kind "O1", and StoreO1 runs only for ready races.
        if (!OddsAccepted(rec, "O1")) return;
        if (!RaceReady(RaceKey(rec))) { HoldRecord(rec, "O1", RaceKey(rec)); return; }
        StoreO1(rec);
    }

    private static void StoreO1(byte[] rec)
    {
        // One record feeds two stores: the 324-byte block from offset 603 goes to Odds as 枠連, and
        // the per-horse win and place odds go to Wins.
        string key = RaceKey(rec);
        string kubun = Ascii(rec, 2, 1);
        string at = Announced(rec, kubun);

        // The block ends at 603 + 324 = 927, so 928 bytes are needed. A shorter record is
        // reported, but its win slots can still be read.
        if (rec.Length < 928) SkipOnce("枠連が短い", key);
        else
        {
            Odds[key + "|枠連|" + kubun + "|" + at] = new OddsRow
            {
                RaceKey = key, Kind = "枠連", Kubun = kubun, Announced = at,
                Body = Slice(rec, 603, 324),
            };
        }

        if (rec.Length < 604) return;
        // Horse k has an 8-byte win slot from 43 + 8k and a 12-byte place slot from 267 + 12k. For
        // k = 3 the number is at 67, win odds at 69, place low at 305, high at 309 and place
        // popularity at 313.
        for (int k = 0; k < 28; k++)
        {
            int no = Digits(rec, 43 + k * 8, 2);
            int low = 267 + k * 12;
            // The scan stops at the first place slot that runs past the end, since every later
            // slot ends further out.
            if (low + 12 > rec.Length) break;
            if (no < 1 || no > 28) continue;

            WinRow row = new WinRow
            {
                RaceKey = key, Kubun = kubun, Announced = at, HorseNo = no,
                Win = OddsValue(rec, 45 + k * 8, 4),
                WinPop = Pop(rec, 49 + k * 8, 2),
                Low = OddsValue(rec, low + 2, 4),
                High = OddsValue(rec, low + 6, 4),
                PlacePop = Pop(rec, low + 10, 2),
            };
            // The key includes kubun and the announcement time, so each intermediate announcement
            // keeps its own row, while rows with an empty time replace one another.
            Wins[key + "|" + kubun + "|" + at + "|" + no.ToString(CultureInfo.InvariantCulture)] = row;
        }
    }

    private static void TakeOdds(byte[] rec, string id)
    {
        if (!OddsAccepted(rec, id)) return;
        // Records for races that are not ready are held under their own id and stored later by
        // StoreOdds.
        if (!RaceReady(RaceKey(rec))) { HoldRecord(rec, id, RaceKey(rec)); return; }
        StoreOdds(rec, id);
    }

    private static void StoreOdds(byte[] rec, string id)
    {
        string key = RaceKey(rec);
        string kubun = Ascii(rec, 2, 1);
        string at = Announced(rec, kubun);

        byte[] body = BodyAfter(rec, 35);
        if (body.Length == 0) { SkipOnce("オッズ本体が空", key + id); return; }

        OddsRow row = new OddsRow
        {
            RaceKey = key,
            Kind = OddsKind(id),
            Kubun = kubun,
            Announced = at,
            Body = body,
        };
        // When OddsSink is set, the row is written to it and never added to Odds. Otherwise Odds
        // keeps the latest row per key.
        if (OddsSink != null) WriteOddsInsert(OddsSink, row);
        else Odds[key + "|" + row.Kind + "|" + kubun + "|" + at] = row;
    }

    private static void TakeHorse(byte[] rec)
    {
        if (rec.Length < 854) { Skip("競走馬マスタが短い"); return; }

        // The id and name are checked before the deletion kind, so a deletion record with a bad id
        // or name is still reported.
        string blood = Id10(rec, 11);
        if (blood == null) { Skip("競走馬の血統登録番号が無い"); return; }

        string name = Text(rec, 46, 36, "馬名");
        if (name == null || name.Length == 0)
        {
            SkipOnce("競走馬の馬名が空", blood);
            return;
        }

        if (Ascii(rec, 2, 1) == "0") return;    // データ区分0：削除

        // With BreedWidth 8, it reads 14 eight-character ids spaced 44 bytes from offset 204,
        // ending at 784. Any other width reads 14 ten-character ids spaced 46 bytes, ending at
        // 812. Both fit within the 854 bytes required.
        HorseRow row = new HorseRow
        {
            Blood = blood,
            Name = name,
            Birth = Ymd(rec, 38),
            Sex = One(rec, 200),
            Trainer = Code5(rec, 849),
            Ped = BreedWidth == 8 ? PedBreed(rec, 204, 44) : Ped14(rec, 204, 46),
        };
        Horses[blood] = row;
    }

    private static void TakeOffspring(byte[] rec)
    {
        if (rec.Length < 206) { Skip("産駒マスタが短い"); return; }

        string blood = Id10(rec, 11);
        if (blood == null) { Skip("産駒の血統登録番号が無い"); return; }

        // There is no deletion or name check here. The ids are 10 bytes apart from offset 66, so
        // slot 13 is bytes 196–205 and fits in 206.
        HorseRow row = new HorseRow
        {
            Blood = blood,
            Birth = Ymd(rec, 21),
            Ped = Ped14(rec, 66, 10),
        };
        Offspring[blood] = row;
    }

    private static void TakeBreed(byte[] rec)
    {
        if (rec.Length < 249) { Skip("繁殖馬マスタが短い"); return; }
        // Deletion records are dropped before the id is read, with no report.
        if (Ascii(rec, 2, 1) == "0") return;

        string id = Id10(rec, 11);
        if (id == null) { Skip("繁殖登録番号が無い"); return; }

        // Only Id is required. Blood, Sire and Dam stay null wherever Id10 gives null.
        BreedRow row = new BreedRow
        {
            Id = id,
            Blood = Id10(rec, 29),
            Name = Text(rec, 40, 36, "繁殖馬名"),
            Sire = Id10(rec, 229),
            Dam = Id10(rec, 239),
        };
        // A blank name is kept as none.
        if (row.Name != null && row.Name.Length == 0) row.Name = null;
        Breeds[id] = row;
    }

    private static void TakeStrain(byte[] rec)
    {
        if (rec.Length < 87) { Skip("系統情報が短い"); return; }
        if (Ascii(rec, 2, 1) == "0") return;

        string id = Id10(rec, 11);
        if (id == null) { Skip("系統の繁殖登録番号が無い"); return; }

        string strain = Text(rec, 21, 30, "系統識別子");
        string name = Text(rec, 51, 36, "系統名");
        // Both the identifier and the name must be present, and one SkipOnce call covers any of
        // the four failures.
        if (strain == null || name == null || strain.Length == 0 || name.Length == 0)
        { SkipOnce("系統名が空", id); return; }

        StrainRow row = new StrainRow { Breeding = id, Strain = strain, Name = name };
        Strains[id] = row;
    }

    /// <summary>
    /// Shared reader for code-and-short-name masters: a 5-byte code at 11 and an 8-byte name at
    /// nameAt, stored in dest by code.
    /// </summary>
    private static void TakeNamed(byte[] rec, Dictionary<string, NamedRow> dest, int nameAt, string label)
    {
        if (rec.Length < nameAt + 8) { Skip(label + "マスタが短い"); return; }

        string code = Code5(rec, 11);
        if (code == null) { Skip(label + "コードが無い"); return; }

        string name = Text(rec, nameAt, 8, label + "名略称");
        if (name == null || name.Length == 0)
        { SkipOnce(label + "名略称が空", code); return; }

        NamedRow row;
        // For jockeys, an existing row is updated in place, so its other fields survive. Other
        // labels always replace the row.
        if (label == "騎手" && dest.TryGetValue(code, out row))
        {
            row.Name = name;
            NoteJockeyRemoved(rec, row);
            return;
        }

        row = new NamedRow { Code = code, Name = name };
        if (label == "騎手") NoteJockeyRemoved(rec, row);
        dest[code] = row;
    }

    private static void NoteJockeyRemoved(byte[] rec, NamedRow row)
    {
        // The length check must pass before the deletion kind is read; a kind-0 record leaves
        // Removed as it was.
        if (rec.Length <= JockeyRemovedAt) { Skip("騎手抹消区分が無い"); return; }
        if (Ascii(rec, JockeyKubunAt, 1) == "0") return;    // データ区分0：削除

        string removed = Ascii(rec, JockeyRemovedAt, 1);
        // Only "0" and "1" change Removed. Any other byte is reported and keeps the earlier value.
        if (removed == "0") row.Removed = false;
        else if (removed == "1") row.Removed = true;
        else SkipOnce("騎手抹消区分が不明", row.Code);
    }

    // ---------- helpers ----------

    private static bool KeepRace(byte[] rec, string key)
    {
        // Uses the same rules as pay records. Only "year" rejections are counted as discarded;
        // other rejections just return false.
        string why = PayReject(rec);
        if (why == "year") NoteDiscarded();
        return why == null;
    }

    private static string PayReject(byte[] rec)
    {
        // Returns the first failing reason in a fixed order (short, year, course, local), or null
        // when all pass.
        if (rec == null || rec.Length < 27) return "short";
        if (!InWindow(rec)) return "year";
        if (!CourseStored(rec)) return "course";
        string kind = Ascii(rec, 0, 2);
        // Non-central records pass only as kinds RA or SE; every other kind of local record is
        // rejected.
        if (!IsCentral(Ascii(rec, 19, 2)) && kind != "RA" && kind != "SE") return "local";
        return null;
    }

    private static bool InWindow(byte[] rec)
    {
        if (rec.Length < 19) return false;
        // The 8-character year plus month-day is compared as a string with StartDay and LimitDay,
        // both bounds inclusive. A null bound is not checked.
        string day = Ascii(rec, 11, 4) + Ascii(rec, 15, 4);
        if (day.Length != 8) return false;
        if (StartDay != null && string.CompareOrdinal(day, StartDay) < 0) return false;
        if (LimitDay != null && string.CompareOrdinal(day, LimitDay) > 0) return false;
        return true;
    }

    private static string RaceKey(byte[] rec)
    {
        if (rec.Length < 27) return null;
        // The key is year (4), month-day (4), course (2), then the three 2-character parts that
        // RaceParts reads as round, meeting day and race number.
        return Ascii(rec, 11, 4) + Ascii(rec, 15, 4)
             + Ascii(rec, 19, 2) + Ascii(rec, 21, 2) + Ascii(rec, 23, 2) + Ascii(rec, 25, 2);
    }

    private static bool RaceParts(string key, out string year, out string monthDay, out string course,
        out int round, out int meetDay, out int raceNo)
    {
        year = monthDay = course = null;
        round = meetDay = raceNo = 0;
        // Fails on null, on any length other than 16, or when a numeric part is not plain digits,
        // because NumberStyles.None rejects signs and spaces.
        if (key == null || key.Length != 16) return false;
        year = key.Substring(0, 4);
        monthDay = key.Substring(4, 4);
        course = key.Substring(8, 2);
        return int.TryParse(key.Substring(10, 2), NumberStyles.None, CultureInfo.InvariantCulture, out round)
            && int.TryParse(key.Substring(12, 2), NumberStyles.None, CultureInfo.InvariantCulture, out meetDay)
            && int.TryParse(key.Substring(14, 2), NumberStyles.None, CultureInfo.InvariantCulture, out raceNo);
    }

    // The calendar date in Japan time, whatever the host clock's timezone.
    private static string TokyoDay() { return TokyoOffset(0); }
    private static string TokyoTomorrow() { return TokyoOffset(1); }
    private static string TokyoOffset(int days)
    {
        // UtcNow is converted to the Tokyo zone before the date is taken and the days are added,
        // so the result is the Japanese calendar day in yyyyMMdd.
        TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        return now.Date.AddDays(days).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    private static bool SaveIntermediate(byte[] rec)
    {
        // Without LatestOnly nothing intermediate is kept. Otherwise the race day must be today or
        // later, compared as yyyyMMdd strings.
        if (!LatestOnly || rec.Length < 19) return false;
        string day = Ascii(rec, 11, 4) + Ascii(rec, 15, 4);
        return day.Length == 8 && string.CompareOrdinal(day, TokyoDay()) >= 0;
    }

    // The announcement time of intermediate odds; empty for any other record.
    private static string Announced(byte[] rec, string kubun)
    {
        if (kubun != "1" || rec.Length < 35) return "";
        // The stamp at 27 is MMddHHmm and the year comes from bytes 11–14, so the result has the
        // form yyyy-MM-dd HH:mm:00.
        string stamp = Ascii(rec, 27, 8);
        if (stamp == "00000000" || stamp == "        ") return "";
        int month, day, hour, minute;
        // The day is bounded only by LastCalendarDay, not by the month. Any bad part gives the
        // empty string, the same as no stamp.
        if (stamp.Length != 8
            || !int.TryParse(stamp.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out month)
            || !int.TryParse(stamp.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out day)
            || !int.TryParse(stamp.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hour)
            || !int.TryParse(stamp.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out minute)
            || month < 1 || month > 12 || day < 1 || day > LastCalendarDay || hour > 23 || minute > 59)
            return "";
        string year = Ascii(rec, 11, 4);
        return year + "-" + stamp.Substring(0, 2) + "-" + stamp.Substring(2, 2) + " "
             + stamp.Substring(4, 2) + ":" + stamp.Substring(6, 2) + ":00";
    }

    /// <summary>
    /// Each of the 14 slots is read on its own, so a slot Id10 rejects becomes null without ending
    /// the array.
    /// </summary>
    private static string[] Ped14(byte[] rec, int at, int stride)
    {
        string[] ped = new string[14];
        for (int k = 0; k < 14; k++) ped[k] = Id10(rec, at + k * stride);
        return ped;
    }

    private static string[] PedBreed(byte[] rec, int at, int stride)
    {
        string[] ped = new string[14];
        for (int k = 0; k < 14; k++) ped[k] = Id8(rec, at + k * stride);
        return ped;
    }

    // Decides the breed-number width (8 or 10) from the first record that
    // shows it; once BreedWidth is set it never changes. A horse master that
    // shows the other width stops the run.
    private static bool AcceptLayout(byte[] rec, string kind)
    {
        // Only UM records are checked against a width already set. HN and BT records only set
        // BreedWidth while it is still 0.
        if (kind == "UM")
        {
            int det = DetectUm(rec);
            if (det != 0 && BreedWidth != 0 && det != BreedWidth)
            {
                StopReason = "競走馬と繁殖馬で繁殖登録番号の桁が違う";
                return false;
            }
            // A UM record that detects nothing leaves the width at 0, and the call then returns
            // false.
            if (BreedWidth == 0) BreedWidth = det;
        }
        else if (BreedWidth == 0)
        {
            BreedWidth = kind == "HN" ? DetectHn(rec) : DetectBt(rec);
        }

        if (BreedWidth != 0)
        {
            // LayoutNoted makes the width go to standard error only once, the first time a width
            // is known.
            if (!LayoutNoted)
            {
                LayoutNoted = true;
                Console.Error.WriteLine("breed width " + BreedWidth.ToString(CultureInfo.InvariantCulture));
                Console.Error.Flush();
            }
            return true;
        }
        return false;
    }

    // Counts the 14 pedigree slots that read as a number followed by a name
    // in each width; 0 when neither reading is clear.
    private static int DetectUm(byte[] rec)
    {
        // The check needs 204 + 14*44 = 820 bytes. The 10-width slots end at 812, inside that
        // length.
        if (rec.Length < 204 + 14 * 44) return 0;
        int as8 = 0, as10 = 0;
        for (int k = 0; k < 14; k++)
        {
            int at8 = 204 + k * 44, at10 = 204 + k * 46;
            if (at8 + 8 < rec.Length && Id8(rec, at8) != null && NameLead(rec[at8 + 8])) as8++;
            if (at10 + 10 < rec.Length && Id10(rec, at10) != null && NameLead(rec[at10 + 10])) as10++;
        }
        // Ties go to width 8. For example, 5 and 5 gives 8, 2 and 9 gives 10, and 2 and 2 gives 0.
        if (as8 >= 3 && as8 >= as10) return 8;
        if (as10 >= 3 && as10 > as8) return 10;
        return 0;
    }

    private static int DetectHn(byte[] rec)
    {
        if (rec.Length < 243) return 0;
        // Width 8 needs an id at 27, byte 37 a '0' or space, and a name byte at 38. Width 10 needs
        // an id at 29 with a name byte at 40, and no id readable at 27.
        if (Id10(rec, 27) != null && NameLead(rec[38]) && (rec[37] == 0x30 || rec[37] == 0x20)) return 8;
        if (rec.Length >= 249 && Id10(rec, 29) != null && NameLead(rec[40]) && Id10(rec, 27) == null) return 10;
        return 0;
    }

    private static int DetectBt(byte[] rec)
    {
        if (rec.Length < 87) return 0;
        string name8 = QuietText(rec, 49, 36);
        string strain8 = QuietText(rec, 19, 30);
        // The width-8 reading takes the strain and name two bytes earlier (19 and 49) than width
        // 10 (21 and 51). Width 10 also needs the width-8 name to be empty.
        if (Id8(rec, 11) != null && strain8 != null && strain8.Length > 0 && name8 != null && name8.Length > 0) return 8;
        string name10 = QuietText(rec, 51, 36);
        string strain10 = QuietText(rec, 21, 30);
        if (Id10(rec, 11) != null && strain10 != null && strain10.Length > 0 && name10 != null && name10.Length > 0 && (name8 == null || name8.Length == 0)) return 10;
        return 0;
    }

    private static bool NameLead(byte b)
    {
        // Accepts a space, any byte of 0x80 or above, or an ASCII letter. Digits are rejected, so
        // an id followed by more digits does not count as followed by a name.
        return b == 0x20 || b >= 0x80 || (b >= 0x41 && b <= 0x5A) || (b >= 0x61 && b <= 0x7A);
    }

    // Reads a field without reporting: null for a short record, a blank
    // field or bytes that do not decode.
    private static string QuietText(byte[] rec, int at, int len)
    {
        if (rec.Length < at + len) return null;
        // An empty result after trimming also gives null, so callers see a blank field and a
        // missing one the same way.
        try { string s = Cp932.GetString(Slice(rec, at, len)).Trim(); return s.Length == 0 ? null : s; }
        catch (DecoderFallbackException) { return null; }
    }
}
