// Stand-in for JV-Link, the data service's 32-bit Windows COM client, which can't be had here.
// It serves records from files: stored data from JV_LINK_DATA/<spec>/<file>, realtime data from
// JV_LINK_DATA/<spec>/<key>, each file holding Shift_JIS records that end in CRLF. The service key
// is JV_LINK_SERVICE_KEY. LoadJvSince reaches this class through BOON_JV_LINK_DLL by its CLSID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

[ComVisible(true)]
[Guid("2AB1774D-0C41-11D7-916F-0003479BEB3F")]
public class JVLink
{
    private readonly List<string> files = new List<string>();
    private int fileAt;
    private List<byte[]> records;
    private int recordAt;

    public string m_JVLinkVersion
    {
        get { return "stand-in 1.0"; }
    }

    public string m_servicekey
    {
        get { return Environment.GetEnvironmentVariable("JV_LINK_SERVICE_KEY") ?? ""; }
    }

    private static string Folder(string spec)
    {
        return Path.Combine(Environment.GetEnvironmentVariable("JV_LINK_DATA") ?? "", spec);
    }

    // The file's time: the last 14 digits of the longest digit run in its name.
    private static string NameTime(string path)
    {
        string best = "";
        foreach (Match m in Regex.Matches(Path.GetFileName(path), "[0-9]+"))
            if (m.Value.Length > best.Length) best = m.Value;
        return best.Length >= 14 ? best.Substring(best.Length - 14) : "";
    }

    public int JVInit(string sid)
    {
        JVClose();
        return 0;
    }

    public int JVSetUIProperties()
    {
        return 0;
    }

    public int JVOpen(string spec, string fromTime, int option, ref int readCount, ref int downloadCount, out string lastFileTime)
    {
        JVClose();
        lastFileTime = "";
        if (m_servicekey.Trim().Length == 0) return -303;
        if (Directory.Exists(Folder(spec)))
        {
            foreach (string path in Directory.GetFiles(Folder(spec)))
                if (string.CompareOrdinal(NameTime(path), fromTime) > 0) files.Add(path);
        }
        files.Sort(StringComparer.Ordinal);
        readCount = files.Count;
        downloadCount = files.Count;
        if (files.Count == 0) return -1;
        lastFileTime = NameTime(files[files.Count - 1]);
        return 0;
    }

    public int JVRTOpen(string spec, string key)
    {
        JVClose();
        string path = Path.Combine(Folder(spec), key);
        if (!File.Exists(path)) return -1;
        files.Add(path);
        return 0;
    }

    public int JVStatus()
    {
        return files.Count;
    }

    /// <summary>
    /// The next record and its file's name; -1 after a file's last record, 0 after the last file.
    /// </summary>
    public int JVGets(ref byte[] buff, int size, out string fileName)
    {
        fileName = "";
        if (records == null)
        {
            if (fileAt >= files.Count) return 0;
            records = Split(File.ReadAllBytes(files[fileAt]));
            recordAt = 0;
        }
        fileName = Path.GetFileName(files[fileAt]);
        if (recordAt >= records.Count)
        {
            records = null;
            fileAt++;
            return -1;
        }
        buff = records[recordAt++];
        return buff.Length;
    }

    // Records end in CRLF, which each keeps.
    private static List<byte[]> Split(byte[] data)
    {
        List<byte[]> list = new List<byte[]>();
        int start = 0;
        for (int i = 0; i + 1 < data.Length; i++)
        {
            if (data[i] != '\r' || data[i + 1] != '\n') continue;
            byte[] rec = new byte[i + 2 - start];
            Buffer.BlockCopy(data, start, rec, 0, rec.Length);
            list.Add(rec);
            start = i + 2;
            i++;
        }
        return list;
    }

    // Drops the rest of the current file; the next read ends it.
    public void JVSkip()
    {
        if (records != null) recordAt = records.Count;
    }

    public void JVCancel()
    {
        JVClose();
    }

    public int JVClose()
    {
        files.Clear();
        fileAt = 0;
        records = null;
        return 0;
    }
}
