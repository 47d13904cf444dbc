/*
 * Reads fixed-width records from a COM component into static in-memory tables, choosing what to do
 * from a command word in the first argument. Main runs RunCommand and then always calls
 * StopSqlSession, so the SQL child session is stopped after any command. Dispatch routes each raw
 * record by its two-byte kind to a Take method. Each Take method parses byte offsets, checks the
 * fields and writes one row per key into a shared dictionary, so a later record for the same key
 * replaces or merges with the earlier one. A change code of "0" stores a deletion marker under the
 * key instead of data. All state is static and shared across the partial class, and each process
 * runs exactly one command before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

internal static partial class LoadJvSince
{
    private const int JockeyKubunAt = 2;
    private const int JockeyRemovedAt = 16;
    private const string PythonUtf8Mode = "1";
    private const string PythonIoEncoding = "utf-8";
    private const string PastLimitMark = "past_limit";
    private const int LastCalendarDay = 31;
    /// <summary>
    /// 16 * 1024 * 1024 evaluates to 16,777,216; the constant is long, the same type as the
    /// BatchBytes counter.
    /// </summary>
    private const long FlushSqlBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Together with DownloadingWaitTries this allows 1200 waits of 1000 ms. If every wait runs its
    /// full interval, that is 1,200,000 ms, or 20 minutes.
    /// </summary>
    private const int DownloadingWaitMilliseconds = 1000;
    private const int DownloadingWaitTries = 1200;
    private const string FileReadDecision = "読む";
    private const string FileDoneDecision = "取り込み済み";
    private const string FileOutsideDecision = "期間の外";
    private const string FileUnusedDecision = "使わない種類";
    private const string FileMemoryDecision = "メモリ不足で途中から飛ばした";
    private const string DbHost = "127.0.0.1";
    private const int DbPort = 55432;
    private const string DbName = "boon_horse_racing";
    private const string DbUser = "boon_app";
    private const string ScreenPortEnv = "BOON_SCREEN_PORT";
    private const string FetchCancelEnv = "BOON_FETCH_CANCEL";
    /// <summary>
    /// Names the environment variable that holds an assembly path. When it is set, CreateJv loads
    /// the class from that file, and RunCommand lets a 64-bit process continue.
    /// </summary>
    private const string JvLinkDllEnv = "BOON_JV_LINK_DLL";
    private const string CancelledToken = "cancelled";
    private const string NeedInitialToken = "need_initial";
    private const int RecordProgressStep = 100;
    private const string StarterKitMark = "スタートキット";
    private const int DownloadStallMinutes = 20;
    private const int YearDownloadHours = 12;
    private const string SpecialFrom = "20170101000000";
    private const string SpecialLimitDay = "20241231";
    private const int LatestDownloadHours = 6;
    private const int MasterDownloadHours = 18;
    private const int SaveTimeoutMinutes = 60;
    /// <summary>
    /// 60 minutes × 60 seconds × 1000 ms gives 3,600,000 ms. It is derived from SaveTimeoutMinutes
    /// so the two values cannot drift apart.
    /// </summary>
    private const int SaveTimeoutMilliseconds = SaveTimeoutMinutes * 60 * 1000;
    private const string PhaseDownloadToken = "download";
    private const string PhaseReadToken = "read";
    private const string PhaseFinishToken = "finish";
    private const int AuthOpenTries = 3;
    private const int LimitRead = 0;
    private const int LimitSkipDay = 1;
    private const int LimitStopMonth = 2;
    private const string AppDirName = "boon-horse-racing-value";
    private const int OddsDays = 3;
    private const string ShortRaMark = "short_ra";
    private const string SqlSessionMode = "session";
    private const string SqlReplyDone = "done";
    private const string SqlReplyError = "error";
    private const int SqlChildExitWaitMilliseconds = 10000;
    private const int SqlChildErrorChars = 2000;
    private static string StartDay;
    private static string LimitDay;
    private static StreamWriter OddsSink;
    /// <summary>
    /// Class id of the component. CreateJv either asks COM for the class registered under this id
    /// or, when the DLL variable is set, scans that assembly for a type whose GUID equals it.
    /// </summary>
    private static readonly Guid Clsid = new Guid("2AB1774D-0C41-11D7-916F-0003479BEB3F");
    /// <summary>
    /// Encoding for code page 932, the Windows Japanese Shift_JIS variant, fetched once when the
    /// type is initialized. If the runtime cannot supply it, the static initializer throws and the
    /// class cannot be used.
    /// </summary>
    private static readonly System.Text.Encoding Cp932 = System.Text.Encoding.GetEncoding(932);
    private static readonly Dictionary<string, int> Skips = new Dictionary<string, int>();
    private static readonly HashSet<string> SkipSeen = new HashSet<string>();
    /// <summary>
    /// Races is keyed by the RaceKey of the RA record. TakeRace replaces the row under a key but
    /// carries over fields that the newer record lacks.
    /// </summary>
    private static readonly Dictionary<string, RaceRow> Races = new Dictionary<string, RaceRow>();
    private static readonly Dictionary<string, EntryRow> Entries = new Dictionary<string, EntryRow>();
    private static readonly Dictionary<string, WeightRow> Weights = new Dictionary<string, WeightRow>();
    private static readonly Dictionary<string, PayRow> Pays = new Dictionary<string, PayRow>();
    /// <summary>
    /// Lists of held records keyed by string. Dispatch calls AttachHeld with the race key right
    /// after every RA record.
    /// </summary>
    private static readonly Dictionary<string, List<HeldRecord>> Held = new Dictionary<string, List<HeldRecord>>();
    private static string CurrentFileToken;
    private static string CurrentFileName;
    private static string ReadingSpec;
    private static readonly Dictionary<string, WinRow> Wins = new Dictionary<string, WinRow>();
    private static readonly Dictionary<string, OddsRow> Odds = new Dictionary<string, OddsRow>();
    private static readonly Dictionary<string, NamedRow> Jockeys = new Dictionary<string, NamedRow>();
    private static readonly Dictionary<string, NamedRow> Trainers = new Dictionary<string, NamedRow>();
    private static readonly Dictionary<string, BreedRow> Breeds = new Dictionary<string, BreedRow>();
    private static readonly Dictionary<string, StrainRow> Strains = new Dictionary<string, StrainRow>();
    private static readonly Dictionary<string, HorseRow> Horses = new Dictionary<string, HorseRow>();
    private static readonly Dictionary<string, HorseRow> Offspring = new Dictionary<string, HorseRow>();
    private static readonly Dictionary<string, Win5Row> Win5s = new Dictionary<string, Win5Row>();
    /// <summary>
    /// Keyed by blood|day|clock|center|kind, in the order TakeWork builds it. A value may be a
    /// deletion marker with Deleted set instead of a data row.
    /// </summary>
    private static readonly Dictionary<string, WorkRow> Works = new Dictionary<string, WorkRow>();
    /// <summary>
    /// Two-character record kinds that KeepsRecord lets through.
    /// </summary>
    private static readonly HashSet<string> StoredRecords = new HashSet<string>();
    /// <summary>
    /// Thirteen time columns. WorkTimePlaces.Index and WorkRow.Tenths both index into this order,
    /// so inserting a name here shifts every mapped time.
    /// </summary>
    private static readonly string[] WorkTimeColumns = new string[] { "time4f", "time3f", "time2f", "time1f", "time1f_mid", "time2f_mid", "time3f_mid", "time4f_mid", "time5f_mid", "time6f_mid", "time7f_mid", "time8f_mid", "time5f" };
    /// <summary>
    /// Layout per work record kind: HC needs at least 1102 bytes and also has a course offset,
    /// while WC needs 481 bytes. Both kinds read center, date, clock and blood at offsets 7, 8, 16
    /// and 23.
    /// </summary>
    private static readonly WorkHead[] WorkHeads = new WorkHead[] { new WorkHead { Kind = "HC", MinLength = 1102, Center = 7, Date = 8, Clock = 16, Blood = 23, Course = 31 }, new WorkHead { Kind = "WC", MinLength = 481, Center = 7, Date = 8, Clock = 16, Blood = 23 } };
    /// <summary>
    /// Byte positions of each time field. HC maps all 13 indexes, but WC maps only indexes 3, 5 and
    /// 12, so its other time columns stay null. Each Index must stay below WorkTimeColumns.Length,
    /// the size of the Tenths array.
    /// </summary>
    private static readonly WorkTimePlace[] WorkTimePlaces = new WorkTimePlace[] { new WorkTimePlace { Kind = "HC", Index = 0, At = 1025, Length = 5 }, new WorkTimePlace { Kind = "HC", Index = 1, At = 1030, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 2, At = 1102, Length = 1 }, new WorkTimePlace { Kind = "HC", Index = 3, At = 1084, Length = 3 }, new WorkTimePlace { Kind = "HC", Index = 4, At = 1036, Length = 5 }, new WorkTimePlace { Kind = "HC", Index = 5, At = 1041, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 6, At = 1046, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 7, At = 1051, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 8, At = 1056, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 9, At = 1061, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 10, At = 1066, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 11, At = 1071, Length = 4 }, new WorkTimePlace { Kind = "HC", Index = 12, At = 1076, Length = 4 }, new WorkTimePlace { Kind = "WC", Index = 3, At = 483, Length = 4 }, new WorkTimePlace { Kind = "WC", Index = 5, At = 478, Length = 4 }, new WorkTimePlace { Kind = "WC", Index = 12, At = 469, Length = 3 } };
    private static readonly HashSet<string> KnownCourses = new HashSet<string>();
    private static string OddsPath;
    /// <summary>
    /// UTF-8 without a byte order mark, so console output does not start with BOM bytes.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new UTF8Encoding(false);
    private static readonly HashSet<string> Done = new HashSet<string>();
    private static readonly HashSet<string> UnreadPays = new HashSet<string>();
    private static string SavedTime;
    private static string LatestFromDay;
    private static string StopReason;
    private static int SavedThisProcess;
    private static int Discarded;
    private static int DiscardedFile;
    private static bool MasterOnly;
    private static int BreedWidth;
    private static bool LayoutNoted;
    private static bool HeldBack;
    private static bool NeedReread;
    private static bool LatestOnly;
    private static bool YearOnly;
    private static int PastLimitFiles;
    private static readonly HashSet<string> PastLimitSeen = new HashSet<string>();
    private static string YearFrom;
    private static readonly HashSet<string> KnownRaces = new HashSet<string>();
    private static bool PredictionSaveHasRows;
    private static bool PredictionSaveChecked;
    private static int PassPaysAttached;
    private static int PassPaysInSql;
    private static int PassHeldBackFiles;
    private static int PassPaysCleared;
    private static int PassPayOnlyFiles;
    private static bool FileHeldPay;
    private static long FetchJvGetsTicks;
    private static long FetchCopyTicks;
    private static long FetchSqlTicks;
    private static int FetchSqlCount;
    private static long FetchPredictTicks;
    private static int FetchPredictCount;
    private static long FetchGcTicks;
    private static int FetchGcCount;
    private static readonly Dictionary<string, int> PendingFileLeft = new Dictionary<string, int>();
    private static readonly List<string> HeldWrittenTokens = new List<string>();
    private static FileStream HeldStore;
    private static string HeldPath;
    private static int HeldPays;
    private static readonly Dictionary<string, int> YearPaysWritten = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> YearRacesWritten = new Dictionary<string, int>();
    private static long BatchBytes;
    private static int DownloadingWaited;
    private static string PayFileName;
    private static string PayFileSkip;
    private static int PayFileHr;
    private static int PayFileShort;
    private static int PayFileYear;
    private static int PayFileLocal;
    private static int PayFilePays;
    private static int PayFilePending;
    private static readonly List<string> RealtimeWarnings = new List<string>();
    /// <summary>
    /// Thirty entries, each one second; AuthOpenCodes below lists six negative result codes.
    /// </summary>
    private static readonly int[] AuthOpenWaitSeconds = {1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1};
    private static readonly int[] AuthOpenCodes = {-111, -308, -402, -403, -404, -504};

    /// <summary>
    /// Not readonly, so the routine held by this delegate can be replaced at run time; it starts as
    /// WaitAuthSeconds.
    /// </summary>
    private static WaitCall AuthWait = WaitAuthSeconds;
    /// <summary>
    /// Twenty-three four-letter spec codes.
    /// </summary>
    private static readonly string[] OpenSpecs =
    {
        "RACE", "DIFN", "DIFF", "BLDN", "BLDF", "MING", "SNAP", "SLOP", "WOOD",
        "HOSN", "HOYU", "YSCH", "SKKN", "SKKY", "RCDN", "RCDF", "BRDN", "BRDF",
        "CHCN", "CHCF", "KSKN", "KSKF", "WOFN"
    };
    private static string CalendarShown;
    private static string ShortRaFile;
    private static int ShortRaCount;
    /// <summary>
    /// Thirty-two column names in a fixed order. Any code that pairs them with parsed values by
    /// position depends on this order.
    /// </summary>
    private static readonly string[] PedigreeColumns = new string[]
    {
        "kettonum", "horse_name", "bamei_katakana", "horse_name_eng", "sex_code", "keirocode", "birthday",
        "hinnum", "makerclubcode", "banushicode", "makernm", "banushimei", "makerjusyo", "banushijusyo",
        "makerpost", "banushipost", "hinshuketsu_name", "fullcode", "chichi_name_eng", "haha_name_eng",
        "chichi_chichi_name_eng", "chichi_haha_name_eng", "haha_chichi_name_eng", "haha_haha_name_eng",
        "chichi_chichi_chichi_name_eng", "chichi_chichi_haha_name_eng", "chichi_haha_chichi_name_eng",
        "chichi_haha_haha_name_eng", "haha_chichi_chichi_name_eng", "haha_chichi_haha_name_eng",
        "haha_haha_chichi_name_eng", "haha_haha_haha_name_eng"
    };
    /// <summary>
    /// Child process and its two streams for the SQL session. Main's finally calls StopSqlSession,
    /// so the session is stopped even when a command throws.
    /// </summary>
    private static Process SqlChild;
    private static Stream SqlToChild;
    private static Stream SqlFromChild;
    private static readonly StringBuilder SqlChildErrors = new StringBuilder();
    private static int SqlSent;
    private static long SqlSentBytes;
    /// <summary>
    /// Win32 window imports: list top-level and child windows, read a window's title and
    /// visibility, and find the process that owns a window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowProc callback, IntPtr lparam);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hwnd, EnumWindowProc callback, IntPtr lparam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    /// <summary>
    /// COM objects created on this thread live in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            return RunCommand(args);
        }
        finally
        {
            // Runs on normal returns and on exceptions from RunCommand alike.
            StopSqlSession();
        }
    }

    private static int RunCommand(string[] args)
    {
        // 標準入出力を UTF-8 に切り替える。
        try
        {
            // Setting the console encodings can throw IOException. The catch then wraps the raw
            // output and error streams in UTF-8 writers instead.
            System.Console.OutputEncoding = Utf8;
            System.Console.InputEncoding = Utf8;
        }
        catch (System.IO.IOException)
        {
            // エンコーディングを設定できないときは、標準ストリームを UTF-8 で張り直す。
            System.Console.SetOut(new System.IO.StreamWriter(System.Console.OpenStandardOutput(), Utf8) { AutoFlush = true });
            // Standard input is not rewrapped, so on this path it keeps its default decoding.
            System.Console.SetError(new System.IO.StreamWriter(System.Console.OpenStandardError(), Utf8) { AutoFlush = true });
        }

        // Written to standard error, so standard output carries only each command's own result
        // lines.
        System.Console.Error.WriteLine("build\tsources:1e0153a67cf8 built:2026-12-05T17:26:13");

        // Each branch checks the argument count before indexing; daylimit, for example, needs at
        // least three arguments (args.Length > 2). These commands are matched before the bitness
        // check, so they also run in a 64-bit process.
        if (args != null && args.Length > 2 && args[0] == "daylimit")
        {
            return ReportDayLimits(args);
        }
        if (args != null && args.Length > 2 && args[0] == "progress")
        {
            return ReportProgress(args);
        }
        if (args != null && args.Length > 2 && args[0] == "skipfiles")
        {
            return ReportSkipFiles(args);
        }
        if (args != null && args.Length > 0 && args[0] == "payreread")
        {
            return ReportPayReread();
        }
        if (args != null && args.Length > 0 && args[0] == "pacekeep")
        {
            return ReportPaceKeep();
        }
        if (args != null && args.Length > 2 && args[0] == "shortra")
        {
            return ReportShortRa(args);
        }
        if (args != null && args.Length > 1 && args[0] == "authopen")
        {
            return ReportAuthOpen(args);
        }
        if (args != null && args.Length > 0 && args[0] == "printstop")
        {
            return ReportPrintStop(args);
        }
        if (args != null && args.Length > 2 && args[0] == "meetingchange")
        {
            return ReportMeetingChange(args);
        }

        // IntPtr.Size is 4 only in a 32-bit process. A 64-bit process may continue only when the
        // DLL variable is set, because CreateJv then loads the class from that file rather than
        // from COM registration.
        if (System.IntPtr.Size != 4 && String.IsNullOrEmpty(Environment.GetEnvironmentVariable(JvLinkDllEnv)))
        {
            System.Console.WriteLine("32bit のプロセスで実行する");
            return 1;
        }
        // Every command from here on requires the bitness check above to pass.
        if (args != null && args.Length > 0 && args[0] == "master")
        {
            return LoadMasters();
        }
        if (args != null && args.Length > 0 && args[0] == "masterlocal")
        {
            return ReadMasterLocal();
        }
        if (args != null && args.Length > 0 && args[0] == "latest")
        {
            return LoadLatest();
        }
        // year takes two more arguments, passed unchanged as args[1] and args[2].
        if (args != null && args.Length > 2 && args[0] == "year")
        {
            return LoadYear(args[1], args[2]);
        }
        if (args != null && args.Length > 2 && args[0] == "years")
        {
            return LoadYearList(args);
        }
        if (args != null && args.Length > 0 && args[0] == "special")
        {
            return FillSpecial();
        }
        if (args != null && args.Length > 0 && args[0] == "ui")
        {
            return OpenJvSettings();
        }
        if (args != null && args.Length > 0 && args[0] == "test")
        {
            return TestJvLink();
        }
        if (args != null && args.Length > 0 && args[0] == "version")
        {
            return ReportJvVersion();
        }
        // An unknown word, or a known word with too few arguments, ends here with exit code 1.
        System.Console.WriteLine("latest、year、years、special、master、masterlocal、ui、test、version のいずれかを指定する");
        return 1;
    }

    /// <summary>
    /// Creates the component and reads its m_JVLinkVersion property through late binding. Any
    /// exception, a null value or a blank string leaves the fallback text. The exit code is 0 in
    /// every case, so only the printed line tells success from failure.
    /// </summary>
    private static int ReportJvVersion()
    {
        string version = "不明";
        Type type;
        object jv;
        if (CreateJv(out type, out jv))
        {
            try
            {
                object value = type.InvokeMember("m_JVLinkVersion", BindingFlags.GetProperty, null, jv, null);
                string text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
                if (text != null)
                {
                    text = text.Trim();
                }
                if (!string.IsNullOrEmpty(text))
                {
                    version = text;
                }
            }
            catch (System.Exception)
            {
            }
        }
        System.Console.WriteLine(version);
        return 0;
    }

    /// <summary>
    /// Reads m_servicekey through late binding and returns true for a null value or one that is
    /// empty after trimming. If the read throws one of the three caught types, it returns false, so
    /// an unreadable key counts as present and TestJvLink reports success.
    /// </summary>
    private static bool ServiceKeyMissing(Type type, object jv)
    {
        object key;
        try
        {
            key = type.InvokeMember("m_servicekey", BindingFlags.GetProperty, null, jv, null);
        }
        catch (System.Reflection.TargetInvocationException)
        {
            return false;
        }
        catch (System.MissingMemberException)
        {
            return false;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
        if (key == null)
        {
            return true;
        }
        string text = System.Convert.ToString(key, CultureInfo.InvariantCulture);
        return text == null || text.Trim().Length == 0;
    }

    /// <summary>
    /// Wrapper for load paths: on failure it records jv_missing in StopReason before returning
    /// false.
    /// </summary>
    private static bool OpenJv(out Type type, out object jv)
    {
        if (CreateJv(out type, out jv))
        {
            return true;
        }
        StopReason = "jv_missing";
        return false;
    }

    /// <summary>
    /// With no DLL variable, the type comes from the COM class id. With one, Assembly.LoadFrom
    /// loads the file and Array.Find picks the first type whose GUID matches, giving null when none
    /// does. jv is null whenever the result is false. Only the three caught exception types become
    /// false; any other exception reaches the caller.
    /// </summary>
    private static bool CreateJv(out Type type, out object jv)
    {
        type = null;
        jv = null;
        try
        {
            string dll = Environment.GetEnvironmentVariable(JvLinkDllEnv);
            type = String.IsNullOrEmpty(dll) ? Type.GetTypeFromCLSID(Clsid) : Array.Find(Assembly.LoadFrom(dll).GetTypes(), x => x.GUID == Clsid);
            if (type == null)
            {
                return false;
            }
            jv = Activator.CreateInstance(type);
            return jv != null;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
        catch (System.Reflection.TargetInvocationException)
        {
            return false;
        }
        catch (System.IO.FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Initializes the component, then opens its settings UI, printing tagged lines: ui_missing,
    /// ui_init with a code, ui_open, then ui_result with the UI call's code. The exit code is 0
    /// only when the UI call returned 0. Once the object exists, the finally block calls JVClose on
    /// every path, including early init failures, and ignores any error it raises.
    /// </summary>
    private static int OpenJvSettings()
    {
        Type type;
        object jv;
        if (!CreateJv(out type, out jv))
        {
            System.Console.WriteLine("ui_missing");
            return 1;
        }
        try
        {
            int init;
            try
            {
                init = ToInt(type.InvokeMember("JVInit", BindingFlags.InvokeMethod, null, jv, new object[] { "YOUR_SOFTWARE_ID" }));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // An exception from the call prints the tag followed by a tab and nothing else,
                // keeping the same tag-tab shape as the numeric case.
                System.Console.WriteLine("ui_init\t");
                return 1;
            }
            if (init != 0)
            {
                System.Console.WriteLine("ui_init\t" + init.ToString(CultureInfo.InvariantCulture));
                return 1;
            }
            System.Console.WriteLine("ui_open");
            // Flushed so that ui_open reaches standard output before the synchronous UI call
            // starts.
            System.Console.Out.Flush();
            int result;
            try
            {
                result = ToInt(type.InvokeMember("JVSetUIProperties", BindingFlags.InvokeMethod, null, jv, new object[0]));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                System.Console.WriteLine("ui_result\t");
                return 1;
            }
            System.Console.WriteLine("ui_result\t" + result.ToString(CultureInfo.InvariantCulture));
            return result == 0 ? 0 : 1;
        }
        finally
        {
            try
            {
                type.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Same init sequence as OpenJvSettings but with no UI. Success needs init 0 and a non-blank
    /// service key, and then prints test_init with 0. ServiceKeyMissing runs only after a
    /// successful init.
    /// </summary>
    private static int TestJvLink()
    {
        Type type;
        object jv;
        if (!CreateJv(out type, out jv))
        {
            System.Console.WriteLine("test_missing");
            return 1;
        }
        try
        {
            int init;
            try
            {
                init = ToInt(type.InvokeMember("JVInit", BindingFlags.InvokeMethod, null, jv, new object[] { "YOUR_SOFTWARE_ID" }));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                System.Console.WriteLine("test_init\t");
                return 1;
            }
            if (init != 0)
            {
                System.Console.WriteLine("test_init\t" + init.ToString(CultureInfo.InvariantCulture));
                return 1;
            }
            if (ServiceKeyMissing(type, jv))
            {
                System.Console.WriteLine("test_key_missing");
                return 1;
            }
            System.Console.WriteLine("test_init\t0");
            return 0;
        }
        finally
        {
            try
            {
                type.InvokeMember("JVClose", BindingFlags.InvokeMethod, null, jv, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Decides by the two-byte kind at the start of raw. A null array, fewer than two bytes, or rc
    /// below 2 all return true, so such input is kept rather than filtered. Otherwise only listed
    /// kinds pass; for example, a record starting with SE is kept exactly when StoredRecords
    /// contains SE.
    /// </summary>
    private static bool KeepsRecord(byte[] raw, int rc)
    {
        if (raw == null || rc < 2 || raw.Length < 2)
        {
            return true;
        }
        return StoredRecords.Contains(Ascii(raw, 0, 2));
    }

    /// <summary>
    /// Routes one record by its first two ASCII bytes, and ignores unlisted kinds without any skip
    /// note. O2 through O6 share TakeOdds. KS and CH share TakeNamed, each with its own table and
    /// numeric argument.
    /// </summary>
    private static void Dispatch(byte[] rec)
    {
        string kind = Ascii(rec, 0, 2);
        if (kind == "RA")
        {
            TakeRace(rec);
            // Called even when TakeRace returned early without storing a row, with the key
            // computed again from the raw bytes.
            AttachHeld(RaceKey(rec));
        }
        else if (kind == "SE")
        {
            TakeEntry(rec);
        }
        else if (kind == "WH")
        {
            TakeWeight(rec);
        }
        else if (kind == "HR")
        {
            TakePay(rec);
        }
        else if (kind == "O1")
        {
            TakeO1(rec);
        }
        else if (kind == "O2" || kind == "O3" || kind == "O4" || kind == "O5" || kind == "O6")
        {
            TakeOdds(rec, kind);
        }
        else if (kind == "UM")
        {
            TakeHorse(rec);
        }
        else if (kind == "HN")
        {
            TakeBreed(rec);
        }
        else if (kind == "SK")
        {
            TakeOffspring(rec);
        }
        else if (kind == "BT")
        {
            TakeStrain(rec);
        }
        else if (kind == "KS")
        {
            TakeNamed(rec, Jockeys, 139, "騎手");
        }
        else if (kind == "CH")
        {
            TakeNamed(rec, Trainers, 105, "調教師");
        }
        else if (kind == "WF")
        {
            TakeWin5(rec);
        }
        else if (kind == "HC" || kind == "WC")
        {
            TakeWork(rec);
        }
    }

    /// <summary>
    /// Parses an HC or WC work record using its WorkHeads layout. Any of these drops the record
    /// without a skip note: an unknown kind, a record shorter than MinLength, a change byte other
    /// than 0 or 1, or a failing WorkKey. Change 0 stores a deletion marker; change 1 creates or
    /// updates a row field by field.
    /// </summary>
    private static void TakeWork(byte[] rec)
    {
        if (rec == null || rec.Length < 2)
        {
            return;
        }
        string kind = Ascii(rec, 0, 2);
        WorkHead head = new WorkHead();
        bool known = false;
        for (int i = 0; i < WorkHeads.Length; i++)
        {
            if (WorkHeads[i].Kind == kind)
            {
                head = WorkHeads[i];
                known = true;
                break;
            }
        }
        if (!known || rec.Length < head.MinLength)
        {
            return;
        }
        string change = Ascii(rec, 2, 1);
        if (change != "0" && change != "1")
        {
            return;
        }
        string center = Ascii(rec, head.Center, 1);
        string day = Ascii(rec, head.Date, 8);
        string clock = Ascii(rec, head.Clock, 4);
        string blood = Ascii(rec, head.Blood, 10);
        if (!WorkKey(center, day, clock, blood))
        {
            return;
        }
        string key = blood + "|" + day + "|" + clock + "|" + center + "|" + kind;
        // A deletion replaces whatever row was under the key, whether it was live or already
        // deleted.
        if (change == "0")
        {
            WorkRow deleted = new WorkRow();
            deleted.Deleted = true;
            deleted.Blood = blood;
            deleted.Day = day;
            deleted.Clock = clock;
            deleted.Center = center;
            deleted.Kind = kind;
            Works[key] = deleted;
            return;
        }
        WorkRow got;
        // A live row is updated in place. Only a non-blank course or turn and only positive times
        // overwrite, so a later record with blanks keeps the earlier values. A row that follows a
        // deletion marker starts fresh with Replaced set, so earlier times are not carried over.
        bool wasDeleted = Works.TryGetValue(key, out got) && got.Deleted;
        if (!Works.ContainsKey(key) || wasDeleted)
        {
            got = new WorkRow();
            got.Replaced = wasDeleted;
            // Sized to WorkTimeColumns so that every WorkTimePlaces.Index addresses a slot; all
            // slots start as null.
            got.Tenths = new int?[WorkTimeColumns.Length];
            got.Blood = blood;
            got.Day = day;
            got.Clock = clock;
            got.Center = center;
            got.Kind = kind;
            Works[key] = got;
        }
        string course = WorkCode(rec, head.Course);
        string turn = WorkCode(rec, head.Turn);
        if (course != null)
        {
            got.Course = course;
        }
        if (turn != null)
        {
            got.Turn = turn;
        }
        for (int i = 0; i < WorkTimePlaces.Length; i++)
        {
            WorkTimePlace place = WorkTimePlaces[i];
            if (place.Kind != kind)
            {
                continue;
            }
            // WorkTenths returns null for zero or negative values, so a zero field never erases a
            // time stored earlier.
            int? tenths = WorkTenths(rec, place.At, place.Length);
            if (tenths != null)
            {
                got.Tenths[place.Index] = tenths;
            }
        }
    }

    /// <summary>
    /// Accepts only center 0 or 1, a real calendar date in yyyyMMdd form, a four-digit clock from
    /// 0000 to 2359, and a ten-character blood made of ASCII letters or digits that is not all
    /// zeros. For example, clock 2460 passes the digit test but fails on hour 24.
    /// </summary>
    private static bool WorkKey(string center, string day, string clock, string blood)
    {
        if (center != "0" && center != "1")
        {
            return false;
        }
        DateTime date;
        if (day == null || day.Length != 8 || !DateTime.TryParseExact(day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return false;
        }
        // A negative result from Digits on the clock bytes rejects it before the hour and minute
        // are split out.
        if (clock == null || clock.Length != 4 || Digits(Encoding.ASCII.GetBytes(clock), 0, 4) < 0)
        {
            return false;
        }
        int hour = Digits(Encoding.ASCII.GetBytes(clock), 0, 2);
        int minute = Digits(Encoding.ASCII.GetBytes(clock), 2, 2);
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
        {
            return false;
        }
        if (blood == null || blood.Length != 10 || blood == "0000000000")
        {
            return false;
        }
        for (int i = 0; i < blood.Length; i++)
        {
            char c = blood[i];
            bool isDigit = c >= '0' && c <= '9';
            bool isUpper = c >= 'A' && c <= 'Z';
            bool isLower = c >= 'a' && c <= 'z';
            if (!isDigit && !isUpper && !isLower)
            {
                return false;
            }
        }
        return true;
    }

    // 空白のコースや回りは不明のままにする。
    private static string WorkCode(byte[] rec, int at)
    {
        // A negative position, or one past the end of rec, gives null rather than reading outside
        // the array.
        if (at < 0 || rec.Length < at + 1)
        {
            return null;
        }
        string text = Ascii(rec, at, 1).Trim();
        if (text.Length == 0)
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Reads length digits starting at at. Zero or a negative result from Digits becomes null, so
    /// 0000 means no time rather than a time of zero.
    /// </summary>
    private static int? WorkTenths(byte[] rec, int at, int length)
    {
        int value = Digits(rec, at, length);
        if (value <= 0)
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Parses a WF record into a Win5Row keyed by its day in yyyy-MM-dd form. The 7213-byte minimum
    /// is where the last payout slot ends: 166 + 243 × 29 = 7213. Change 0 stores a deletion
    /// marker, codes 1, 2, 3, 7 and 9 are parsed, and any other code is skipped with a note. A
    /// complete row replaces any earlier row for the same day.
    /// </summary>
    private static void TakeWin5(byte[] rec)
    {
        if (rec.Length < 7213)
        {
            SkipOnce("重勝式が短い", "WF");
            return;
        }
        string change = Ascii(rec, 2, 1);
        string year = Ascii(rec, 11, 4);
        string monthDay = Ascii(rec, 15, 4);
        DateTime day;
        // Year and month-day are joined and must parse as a real date; otherwise the record is
        // skipped with a note.
        if (!DateTime.TryParseExact(year + monthDay, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
        {
            SkipOnce("重勝式の日付が不正", year + monthDay);
            return;
        }
        string key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (change == "0")
        {
            Win5Row deleted = new Win5Row();
            deleted.Deleted = true;
            deleted.Day = key;
            Win5s[key] = deleted;
            return;
        }
        if (change != "1" && change != "2" && change != "3" && change != "7" && change != "9")
        {
            SkipOnce("重勝式のデータ区分が表に無い", key + change);
            return;
        }
        Win5Leg[] legs = new Win5Leg[5];
        for (int i = 0; i < 5; i++)
        {
            // Each leg takes 8 bytes from offset 21: course 2, round 2, meet day 2, race number 2,
            // so the fifth leg starts at 21 + 4 × 8 = 53. One bad leg rejects the whole record,
            // not just that leg.
            int at = 21 + i * 8;
            string course = Ascii(rec, at, 2);
            int round = Digits(rec, at + 2, 2);
            int meetDay = Digits(rec, at + 4, 2);
            int raceNo = Digits(rec, at + 6, 2);
            if (!IsCentral(course) || round < 1 || meetDay < 1 || raceNo < 1 || raceNo > 12)
            {
                SkipOnce("重勝式の対象レースが表に無い", key);
                return;
            }
            Win5Leg leg = new Win5Leg();
            leg.Course = course;
            leg.Round = round;
            leg.MeetDay = meetDay;
            leg.RaceNo = raceNo;
            // The per-leg field is 11 bytes at 78 + 11i, so the five legs sit at 78, 89, 100, 111
            // and 122.
            leg.Valid = SpacedLong(rec, 78 + i * 11, 11);
            legs[i] = leg;
        }
        // For change code 1, Win5Flag is called with announced false, so the three flags stay null
        // rather than false.
        bool settled = change != "1";
        Win5Row row = new Win5Row();
        row.Day = key;
        row.Kubun = change;
        row.Sales = SpacedLong(rec, 67, 11);
        row.CarryInitial = SpacedLong(rec, 136, 15);
        row.CarryBalance = SpacedLong(rec, 151, 15);
        row.Refund = Win5Flag(rec, 133, settled);
        row.Failed = Win5Flag(rec, 134, settled);
        row.NoWinner = Win5Flag(rec, 135, settled);
        row.Legs = legs;
        row.Pays = new List<Win5Pay>();
        // 243 slots of 29 bytes starting at offset 166: a 10-character combination, a 9-byte yen
        // amount and a 10-byte hit count. A blank combination is an empty slot. A slot with an
        // unparsable part is noted and skipped while the loop continues.
        for (int i = 0; i < 243; i++)
        {
            int at = 166 + i * 29;
            string combo = Ascii(rec, at, 10).Trim();
            if (combo.Length == 0)
            {
                continue;
            }
            // Five two-digit horse numbers: 0102030405 becomes 1, 2, 3, 4, 5.
            int[] numbers = Win5Horses(combo);
            long? yen = SpacedLong(rec, at + 10, 9);
            long? hits = SpacedLong(rec, at + 19, 10);
            if (numbers == null || !yen.HasValue || !hits.HasValue)
            {
                SkipOnce("重勝式の払戻が表に無い", key);
                continue;
            }
            // 買い目が全て 0 の行は特払として金額だけを残す。
            bool special = true;
            for (int k = 0; k < 5; k++)
            {
                if (numbers[k] != 0)
                {
                    special = false;
                    break;
                }
            }
            if (special)
            {
                // If several all-zero slots exist, the amount from the last one wins.
                row.CancelYen = yen;
                continue;
            }
            // Each number must be 1 to 18; a single out-of-range number drops only this slot.
            bool inRange = true;
            for (int k = 0; k < 5; k++)
            {
                if (numbers[k] < 1 || numbers[k] > 18)
                {
                    inRange = false;
                    break;
                }
            }
            if (!inRange)
            {
                SkipOnce("重勝式の馬番が表に無い", key + combo);
                continue;
            }
            Win5Pay pay = new Win5Pay();
            pay.Horses = numbers;
            pay.Yen = yen.Value;
            pay.Hits = hits.Value;
            row.Pays.Add(pay);
        }
        Win5s[key] = row;
    }

    /// <summary>
    /// Returns null when the result is not announced, when at is past the end of rec, or when the
    /// byte is neither '1' nor '0'.
    /// </summary>
    private static bool? Win5Flag(byte[] rec, int at, bool announced)
    {
        if (!announced || rec.Length <= at)
        {
            return null;
        }
        if (rec[at] == '1')
        {
            return true;
        }
        if (rec[at] == '0')
        {
            return false;
        }
        return null;
    }

    /// <summary>
    /// Needs exactly 10 characters, all ASCII digits; any other character returns null instead of a
    /// partial array.
    /// </summary>
    private static int[] Win5Horses(string combo)
    {
        if (combo == null || combo.Length != 10)
        {
            return null;
        }
        int[] numbers = new int[5];
        for (int i = 0; i < 5; i++)
        {
            int value = 0;
            for (int j = 0; j < 2; j++)
            {
                char c = combo[i * 2 + j];
                if (c < '0' || c > '9')
                {
                    return null;
                }
                value = value * 10 + (c - '0');
            }
            numbers[i] = value;
        }
        return numbers;
    }

    /// <summary>
    /// Builds a RaceRow from an RA record of at least 891 bytes. Checks run in order: key, date
    /// window, stored course, data code, distance, track code, then round, meet day and race
    /// number. A missing key or an unstored course drops the record silently, and a record outside
    /// the window is counted by NoteDiscarded. The remaining failures are noted with SkipOnce.
    /// </summary>
    private static void TakeRace(byte[] rec)
    {
        if (rec.Length < 891)
        {
            Skip("レース詳細が短い");
            return;
        }
        string key = RaceKey(rec);
        if (key == null)
        {
            return;
        }
        string course = Ascii(rec, 19, 2);
        if (!InWindow(rec))
        {
            NoteDiscarded();
            return;
        }
        if (!CourseStored(rec))
        {
            return;
        }
        string kubun = Ascii(rec, 2, 1);
        if (!IsRaceKubun(kubun))
        {
            SkipOnce("レースのデータ区分が表に無い", key + kubun);
            return;
        }
        // Four digits at offset 697; zero or a negative value drops the record.
        int distance = Digits(rec, 697, 4);
        if (distance <= 0)
        {
            SkipOnce("距離が無い", key);
            return;
        }
        string track = Ascii(rec, 705, 2);
        if (track.Length != 2)
        {
            SkipOnce("トラックコードが無い", key);
            return;
        }
        int round = Digits(rec, 21, 2);
        int meetDay = Digits(rec, 23, 2);
        int raceNo = Digits(rec, 25, 2);
        bool central = IsCentral(course);
        // A race number of at least 1 is always required. Round and meet day must also be at least
        // 1, but only for central courses, so other courses pass with zeros there.
        if (raceNo < 1 || (central && (round < 1 || meetDay < 1)))
        {
            SkipOnce("開催回またはレース番号が無い", key);
            return;
        }
        RaceRow row = new RaceRow();
        row.Year = Ascii(rec, 11, 4);
        row.MonthDay = Ascii(rec, 15, 4);
        row.Course = course;
        row.Round = round;
        row.MeetDay = meetDay;
        row.RaceNo = raceNo;
        row.Kubun = kubun;
        row.Distance = distance;
        // Several fields come in pairs read from neighbouring offsets: distance at 697 and 701,
        // track at 705 and 707, course code at 709 and 711, and post clock at 873 and 877.
        row.DistanceBefore = PositiveOrNull(rec, 701, 4);
        row.Track = track;
        row.TrackBefore = TrackBefore(rec, 707);
        row.Turf = Going(rec, 888, "芝馬場状態", "RA " + key);
        row.Dirt = Going(rec, 889, "ダート馬場状態", "RA " + key);
        row.Weather = Weather(rec, 887);
        row.CourseKubun = CourseKubun(rec, 709);
        row.CourseKubunBefore = CourseKubun(rec, 711);
        row.Post = Clock(rec, 873);
        row.PostBefore = Clock(rec, 877);
        row.Registered = CountOrNull(rec, 881);
        row.Ran = CountOrNull(rec, 883);
        row.Grade = GradeCode(rec);
        row.Name = RaceName(rec);
        row.Special = SpecialNumber(rec);
        row.Category = RaceCategory(rec);
        row.Condition = RaceCondition(rec);
        FillPace(rec, row);
        // Merges with the earlier row for the same key. Text fields that are null in the new row
        // take the old value. A missing Early3 brings back the old Early3. If the new record did
        // not read the early section at all, Early4 and EarlyRead also come from the old row. A
        // record that read the section but found no Early3 keeps its own Early4.
        RaceRow old;
        if (Races.TryGetValue(key, out old))
        {
            if (row.Name == null)
            {
                row.Name = old.Name;
            }
            if (row.Special == null)
            {
                row.Special = old.Special;
            }
            if (row.Category == null)
            {
                row.Category = old.Category;
            }
            if (row.Condition == null)
            {
                row.Condition = old.Condition;
            }

            // ラップ・前半タイム・コーナー順位が無い更新は、前の行の値を残す。
            if (row.Laps == null || row.Laps.Count == 0)
            {
                row.Laps = old.Laps;
                if (!row.LapsRead)
                {
                    row.LapsRead = old.LapsRead;
                }
            }
            if (!row.Early3.HasValue)
            {
                row.Early3 = old.Early3;
                if (!row.EarlyRead)
                {
                    row.Early4 = old.Early4;
                    row.EarlyRead = old.EarlyRead;
                }
            }
            if (row.Corners == null || row.Corners.Count == 0)
            {
                row.Corners = old.Corners;
                if (!row.CornersRead)
                {
                    row.CornersRead = old.CornersRead;
                }
            }
        }
        // Stored after the merge, so the dictionary holds one row per race key: the latest record
        // plus the fields carried over.
        Races[key] = row;
    }
}
