/*
 * Defines plain data holders nested in LoadJvSince for races, entries, weights, payouts, odds,
 * masters, WIN5 rows, workouts, held records and files. Nullable fields let an absent value stay
 * NULL in SQL instead of becoming 0. ForgetChanges is the only type with behaviour. It collects,
 * per column, a SQL test of whether the stored value differs from the new one, plus a VALUES list
 * showing old and new as text, both built from the same calls so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text;

// The rows the readers fill and the writers turn into SQL, and the delegates the client calls use.

internal delegate void WaitCall(int seconds);
internal delegate int OpenCall();
internal delegate void CloseCall();
internal delegate bool InitCall();
/// <summary>
/// The signature matches the Win32 EnumWindows callback: a window handle and the caller's lparam,
/// returning true to keep enumerating.
/// </summary>
internal delegate bool EnumWindowProc(IntPtr hwnd, IntPtr lparam);

internal static partial class LoadJvSince
{
    private sealed class RaceRow
    {
        public string Year, MonthDay, Course, Kubun, Track, TrackBefore, Turf, Dirt, Weather;
        public string CourseKubun, CourseKubunBefore, Post, PostBefore, Grade, Name, Special, Category, Condition;
        public int Round, MeetDay, RaceNo, Distance;
        /// <summary>
        /// These stay null when the record gives no value, unlike the plain ints above, which are
        /// always set.
        /// </summary>
        public int? DistanceBefore, Registered, Ran, Early3, Early4;
        public List<int> Laps;
        /// <summary>
        /// Laps, Corners and the Read flags are set apart from the other fields, so a row can carry
        /// pace data or not.
        /// </summary>
        public List<CornerPass> Corners;
        public bool LapsRead, EarlyRead, CornersRead;
    }

    private sealed class EntryRow
    {
        public string RaceKey, Blood, Name, Jockey, JockeyBefore, Trainer, Sign, Abnormal, Margin, Style;
        public int? Bracket, HorseNo, Weight, Diff, Line, Official, DeadOthers, Time, Last3, WinPop;
        /// <summary>
        /// Impost always has a value, while ImpostBefore and WinOdds may be null.
        /// </summary>
        public decimal Impost;
        public decimal? ImpostBefore, WinOdds;
        public bool Unmeasurable, DeadHeat, Skip;
        public int Rank;
    }

    private sealed class WeightRow
    {
        public string RaceKey, Sign;
        public int HorseNo;
        public int? Weight, Diff;
        public bool Unmeasurable;
    }

    private sealed class PayRow
    {
        public string RaceKey, FileToken;
        /// <summary>
        /// The payout body is kept as raw bytes, together with the token of the file it came from.
        /// </summary>
        public byte[] Body;
    }

    private sealed class WinRow
    {
        public string RaceKey, Kubun, Announced;
        public int HorseNo;
        public decimal? Win, Low, High;
        public int? WinPop, PlacePop;
    }

    private sealed class OddsRow
    {
        public string RaceKey, Kind, Kubun, Announced;
        /// <summary>
        /// The odds body is kept as raw bytes; the sample test stores a single byte and reads it
        /// back as hex 07.
        /// </summary>
        public byte[] Body;
    }

    private sealed class NamedRow
    {
        public string Code, Name;
        public bool? Removed;
    }

    private sealed class BreedRow
    {
        public string Id, Blood, Name, Sire, Dam;
    }

    private sealed class StrainRow
    {
        public string Breeding, Strain, Name;
    }

    private sealed class HorseRow
    {
        public string Blood, Name, Birth, Sex, Trainer;
        public string[] Ped;
    }

    private sealed class Win5Row
    {
        public bool Deleted;
        public string Day, Kubun;
        /// <summary>
        /// Money and counts are long and nullable, so large sums fit and absent ones stay NULL.
        /// </summary>
        public long? Sales, CarryInitial, CarryBalance, CancelYen;
        public bool? Refund, Failed, NoWinner;
        /// <summary>
        /// The WIN5 tests build five legs per record.
        /// </summary>
        public Win5Leg[] Legs;
        public List<Win5Pay> Pays;
    }

    private sealed class Win5Leg
    {
        public string Course;
        public int Round, MeetDay, RaceNo;
        public long? Valid;
    }

    private sealed class Win5Pay
    {
        public int[] Horses;
        public long Yen, Hits;
    }

    private sealed class WorkRow
    {
        public string Blood, Day, Clock, Center, Kind, Course, Turn;
        /// <summary>
        /// One nullable time per slot, so a missing time stays null rather than 0.
        /// </summary>
        public int?[] Tenths;
        public bool Deleted, Replaced;
    }

    /// <summary>
    /// Byte places of one workout record kind. A place left at -1 is absent from that kind.
    /// </summary>
    private sealed class WorkHead
    {
        public string Kind;
        public int MinLength, Center, Date, Clock, Blood;
        public int Course = -1, Turn = -1;
    }

    private sealed class WorkTimePlace
    {
        public string Kind;
        /// <summary>
        /// Index, At and Length give a time's slot and its byte place within the record kind named
        /// by Kind.
        /// </summary>
        public int Index, At, Length;
    }

    private sealed class CornerPass
    {
        public int Index, Corner;
        public int? Circuit;
        public string Passage;
    }

    private sealed class HeldRecord
    {
        public string Id, FileToken, FileName;
        /// <summary>
        /// Offset is long so a place beyond 2 GB in a file can still be held.
        /// </summary>
        public long Offset;
        public int Length;
    }

    private sealed class JvFile
    {
        public string Name, Key, Decision;
        public int Records;
        public bool Ended;
    }

    private sealed class MeetingHorse
    {
        public string RaceKey, Stamp, Abnormal, Jockey, JockeyBefore;
        public int HorseNo;
        public bool Write;
    }

    private sealed class MeetingGoing
    {
        public string Turf, TurfStamp, Dirt, DirtStamp;
        public string NoticeWeather, NoticeWeatherStamp, NoticeTurf, NoticeTurfStamp, NoticeDirt, NoticeDirtStamp;
        public bool HasNoticeWeather, HasNoticeTurf, HasNoticeDirt;
    }

    /// <summary>
    /// Columns whose stored value (expr) may differ from the new SQL value. Diff is the comparisons
    /// joined with OR; Values is the rows (ord, col, oldv, newv, differs) with old and new as text.
    /// </summary>
    private sealed class ForgetChanges
    {
        /// <summary>
        /// The fourteen columns are two parents, four grandparents and eight great-grandparents.
        /// AddPedigree pairs them with ped by index, so a non-null ped needs at least fourteen
        /// entries.
        /// </summary>
        private static readonly string[] PedColumns = new string[]
        {
            "sire_breeding_id", "dam_breeding_id", "sire_sire_breeding_id", "sire_dam_breeding_id",
            "dam_sire_breeding_id", "dam_dam_breeding_id", "sire_sire_sire_breeding_id",
            "sire_sire_dam_breeding_id", "sire_dam_sire_breeding_id", "sire_dam_dam_breeding_id",
            "dam_sire_sire_breeding_id", "dam_sire_dam_breeding_id", "dam_dam_sire_breeding_id",
            "dam_dam_dam_breeding_id"
        };
        private readonly StringBuilder diff = new StringBuilder();
        private readonly StringBuilder values = new StringBuilder();
        /// <summary>
        /// Count also serves as the ord value of each VALUES row, starting at 1.
        /// </summary>
        public int Count;
        public string Diff { get { return diff.ToString(); } }
        public string Values { get { return values.ToString(); } }

        public void Add(string col, string expr, string newSql, string differs)
        {
            Count++;
            AppendDiff(diff, differs);
            if (values.Length > 0) values.Append(", ");
            // Example: a first Add("name", "h.name", "'x'", d) appends (1, the quoted column name,
            // (h.name)::text, ('x')::text, (d)). Casting both sides to text lets columns of any
            // type share one VALUES list.
            values.Append("(").Append(Count).Append(", ").Append(Q(col)).Append(", (").Append(expr).Append(")::text, (");
            values.Append(newSql).Append(")::text, (").Append(differs).Append("))");
        }

        // Plain and Trim add nothing when the new value is NULL; Always and TrimAlways compare even then.
        public void AddPlain(string col, string expr, string newSql)
        {
            // The check is against the literal text NULL, so a value written as SQL NULL adds no
            // row and never counts as a change.
            if (newSql != "NULL") AddAlways(col, expr, newSql);
        }

        public void AddAlways(string col, string expr, string newSql)
        {
            Add(col, expr, newSql, expr + " IS DISTINCT FROM " + newSql);
        }

        public void AddTrim(string col, string expr, string newSql)
        {
            if (newSql != "NULL") AddTrimAlways(col, expr, newSql);
        }

        public void AddTrimAlways(string col, string expr, string newSql)
        {
            // Both sides are trimmed, and the new value is cast to text first, so stored 'ab  '
            // and new 'ab' are not distinct.
            Add(col, "btrim(" + expr + ")", "btrim((" + newSql + ")::text)", "btrim(" + expr + ") IS DISTINCT FROM btrim((" + newSql + ")::text)");
        }

        public void AddPedigree(string alias, string[] ped)
        {
            for (int i = 0; i < PedColumns.Length; i++)
                AddAlways(PedColumns[i], alias + "." + PedColumns[i], Q(ped == null ? null : ped[i]));
        }
    }
}
