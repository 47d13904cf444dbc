/*
 * Runs the program end to end for tests. Each Program instance makes its own temporary data folder
 * and points the child's environment at it. Write fills that folder with record files, and Run
 * starts stubs/run under bash, storing output, error text and exit code for Lines and FetchLog to
 * read. Sql and ResetDatabase reach a local PostgreSQL database through psql, and tests run one at
 * a time because the assembly turns off parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built program the way a user does, through stubs/run, with the stand-in's data in a
/// folder of the test's own.
/// </summary>
public sealed class Program
{
    public static readonly string Root = FindRoot();
    public static readonly Encoding Cp932 = Encoding.GetEncoding(932);

    /// <summary>
    /// Copied into the child's environment on every Run, so a test can change entries after
    /// construction and before running.
    /// </summary>
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public readonly string Data;
    public string Out, Err;
    public int Code;

    public Program()
    {
        // The GUID in "N" format is 32 hex digits with no dashes, giving each instance a separate
        // folder.
        Data = Path.Combine(Path.GetTempPath(), "loadjvsince-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        Env["JV_LINK_DATA"] = Data;
        Env["JV_LINK_SERVICE_KEY"] = "test-key";
        Env["BOON_FETCH_CANCEL"] = "";
        // The fetch log goes under the local application data folder, here the test's own.
        Env["XDG_DATA_HOME"] = Data;
    }

    // The day's fetch log file that the program writes.
    public string FetchLog
    {
        // Reads only the first file the logs folder lists, and throws if the folder does not exist
        // yet.
        get { return System.IO.File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "boon-horse-racing-value", "logs"))[0]); }
    }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "run"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public Program Run(params string[] args)
    {
        var psi = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        var all = new StringBuilder(Quote(Path.Combine(Root, "stubs", "run")));
        // Quoting each argument lets spaces and quotes reach the script unchanged.
        foreach (string a in args) all.Append(' ').Append(Quote(a));
        psi.Arguments = all.ToString();
        foreach (var pair in Env) psi.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process p = Process.Start(psi))
        {
            // Reading standard error in the background while standard output is read keeps a full
            // error pipe from stalling the child.
            var err = p.StandardError.ReadToEndAsync();
            Out = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Err = err.Result;
            Code = p.ExitCode;
        }
        // Returns the instance so a test can chain Run with its checks.
        return this;
    }

    private static string Quote(string a)
    {
        // For example, it's becomes 'it'\''s'.
        return "'" + a.Replace("'", "'\\''") + "'";
    }

    public string[] Lines
    {
        // Dropping CR makes CRLF and LF output split the same way, and blank lines are removed.
        get { return Out.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
    }

    /// <summary>
    /// Writes a stand-in file: JV_LINK_DATA/spec/name with the records, each ending in CRLF.
    /// </summary>
    public void Write(string spec, string name, params Rec[] records)
    {
        Directory.CreateDirectory(Path.Combine(Data, spec));
        using (var f = System.IO.File.Create(Path.Combine(Data, spec, name)))
            foreach (Rec r in records) f.Write(r.Bytes, 0, r.Bytes.Length);
    }

    /// <summary>
    /// Runs SQL on the test database through psql and returns its rows, one per line.
    /// </summary>
    public static string Sql(string sql)
    {
        // -X skips the user's psqlrc, -A and -t give bare rows, and ON_ERROR_STOP makes a failed
        // statement end psql with a nonzero exit code.
        var psi = new ProcessStartInfo("psql", "-X -q -A -t -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 55432 -U boon_app -d boon_horse_racing")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        using (Process p = Process.Start(psi))
        {
            var input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
            input.Write(sql);
            // Closing standard input ends psql's script.
            input.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(err.Result);
            return output.Trim();
        }
    }

    public static void ResetDatabase()
    {
        // RESTART IDENTITY resets the tables' sequences, and CASCADE also empties tables that
        // reference these.
        Sql("TRUNCATE race, race_lap, race_corner_passage, race_entry, payout, odds_win_place, odds_record, jockey, trainer, breeding_horse, strain, horse, offspring, training_work, win5, win5_leg, win5_payout, meeting_condition, import_file, fetch_time, prediction_save RESTART IDENTITY CASCADE;");
    }
}
