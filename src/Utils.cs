/*
 * Static helpers with no shared state. They cover log writing with size-based rotation and names
 * that never overwrite, and lowercase-hex MD5 and SHA-256 digests. They also include a
 * background-thread runner that hands results to Loom and small date, byte and size-formatting
 * conversions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RoboSim;
using UnityEngine;
using UnityEngine.Networking;

public class Utils
{
    /// <summary>
    /// Creates the parent folder if needed and writes to a name from GetPath, so an existing file
    /// is never overwritten.
    /// </summary>
    public static void WriteLogFile(string logPath, byte[] log)
    {
        string dirPath = Path.GetDirectoryName(logPath);
        if (!Directory.Exists(dirPath)) Directory.CreateDirectory(Path.GetDirectoryName(logPath));

        File.WriteAllBytes(GetPath(logPath), log);
    }

    public static void WriteScoreLog(byte[] log)
    {
        // The name is timestamped to the second, so two calls in the same second get a (1) suffix
        // from GetPath.
        WriteLogFile(Application.persistentDataPath + "/Temp/" + DateTime.Now.ToString("yyyy_MM_dd HH_mm_ss") + "sc.log",
            log);
    }

    public enum LogType
    {
        Log,
        Warning,
        Error
    }

    /// <summary>
    /// Appends a time line and a message line, to err_log.txt by default. Once the file passes 10
    /// MB it is copied over err_log_backup.txt and deleted before appending, so one older
    /// generation is kept. The backup path stays under persistentDataPath even when logPath is
    /// given. IO errors go to the Unity console instead of propagating.
    /// </summary>
    public static void WriteLog(string log, string logPath = null)
    {
        try
        {
            if (logPath == null)
                logPath = Application.persistentDataPath + "/err_log.txt";
            if (!Directory.Exists(Path.GetDirectoryName(logPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));

            if (File.Exists(logPath) && new FileInfo(logPath).Length > 10*1024*1024)
            {
                var backupPath = Application.persistentDataPath + "/err_log_backup.txt";
                File.Copy(logPath, backupPath, true);
                File.Delete(logPath);
            }

            File.AppendAllText(logPath, "[time]:" + DateTime.Now + "\r\n");
            File.AppendAllText(logPath, "[log]:" + log + "\r\n");
        }
        catch (Exception e)
        {
            Debug.LogError("写log错误：\n" + e);
        }
    }

    /// <summary>
    /// Inserts (1) before the extension until the name is free, recursing on the new name: a.log
    /// becomes a(1).log, then a(1)(1).log.
    /// </summary>
    private static string GetPath(string path)
    {
        if (File.Exists(path))
        {
            string dirPath = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            string ext = Path.GetExtension(path);
            path = dirPath + "/" + Path.GetFileNameWithoutExtension(name) + "(1)" + ext;
            return GetPath(path);
        }

        return path;
    }


    #region 文件校验

    /// <summary>
    /// Returns 32 lowercase hex chars, or an empty string if the file cannot be opened or read.
    /// </summary>
    public static string GetMD5HashFromFile(string fileName)
    {
        try
        {
            var file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            var output = new MD5CryptoServiceProvider().ComputeHash(file);
            file.Close();
            var sb = new StringBuilder();
            for (var i = 0; i < output.Length; i++)
                sb.Append(output[i].ToString("x2"));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
            return "";
        }
    }

    /// <summary>
    /// Uses the same format as GetMD5HashFromFile, so a file's hash and its bytes' hash compare
    /// equal as strings.
    /// </summary>
    public static string GetMD5HashFromByte(byte[] data)
    {
        try
        {
            var output = new MD5CryptoServiceProvider().ComputeHash(data);
            var sb = new StringBuilder();
            for (var i = 0; i < output.Length; i++)
                sb.Append(output[i].ToString("x2"));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
            return "";
        }
    }

    #endregion

    /// <summary>
    /// Runs action with ss on a new thread, then hands the result to Loom.QueueOnMainThread; a null
    /// Callback is skipped.
    /// </summary>
    public static void DoAsync(Func<string[], object> action, Action<object> Callback, params string[] ss)
    {
        new Thread(() =>
        {
            var r = action(ss);
            Loom.QueueOnMainThread(() => { Callback?.Invoke(r); });
        }).Start();
    }

    #region 数值或数据格式转换

    /// <summary>
    /// Treats value as seconds since the Unix epoch in UTC, at 10,000,000 ticks per second, so
    /// 86400 gives exactly one day after the epoch. The result's Kind is Unspecified.
    /// </summary>
    public static DateTime TicksToDateTime(long value)
    {
        var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return new DateTime(start.Ticks + (value*10000000));
    }

    public static string DTToMyTS(DateTime dt)
    {
        return dt.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of data with SHA-256 and returns 64 lowercase hex chars.
    /// </summary>
    public static string GetHCRSHA256(string data)
    {
        var crypt = SHA256.Create();
        return HexEncode(crypt.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    public static string HexEncode(byte[] data)
    {
        var sb = new StringBuilder();
        foreach (var t in data)
            sb.Append(t.ToString("x2"));
        return sb.ToString();
    }

    public static byte[] String2ByteArray(string content, Encoding encode)
    {
        return encode.GetBytes(content);
    }

    /// <summary>
    /// Formats in binary units with two decimals, in the current culture. Sizes up to and including
    /// 1024 stay in bytes: 1024 gives 1024B, 1536 gives 1.50K and 1572864 gives 1.50M.
    /// </summary>
    public static string HandleDataSize(long size)
    {
        var kb = 1024f;
        var m = kb*kb;
        var g = m*kb;
        if (size <= kb)
            return size + "B";
        if (size < m)
            return (size/kb).ToString("f2") + "K";
        if (size < g)
            return (size/m).ToString("f2") + "M";
        return (size/g).ToString("f2") + "G";
    }

    #endregion
}
