/*
 * Exercises the launcher's helper parts one at a time: the window sizing adapter, singleton
 * lookup, localization tables, the Utils helpers for sizes, hashes, time, logging and background
 * work, gzip and key-based byte encryption, and version comparison. Tests that touch files, the
 * screen or the player loop first open a Scene. The Scene gives them temporary StreamingAssets and
 * data folders and a fresh loop, and the test disposes it at the end so nothing carries into the
 * next test. Pure helpers such as HandleDataSize, GZipData and the version checks run without one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RoboSim;
using RoboSimUpdate;
using UnityEngine;
using Xunit;

public class PartsTests
{
    [Fact]
    public void Window_IsSizedFromTheScreenHeight_AndReappliedOnChange()
    {
        using var scene = new Scene();
        var adapter = new GameObject("Window").AddComponent<CrossPlatformResolutionAdapter>();
        // The Scene sets the current resolution to 1920x1080, so the adapter's first size is
        // 1600x900: five sixths of 1080 is 900 high, and a 16:9 width for 900 is 1600.
        Assert.Equal((1600, 900), (Screen.width, Screen.height));
        adapter.updateInterval = -1;
        // With a 2560x1440 screen, one frame is enough to resize: 1440 * 5/6 = 1200 high and 1200
        // * 16/9 = 2133.3, cut to 2133 wide.
        Screen.currentResolution = new Resolution { width = 2560, height = 1440 };
        PlayerLoop.RunFrame();
        Assert.Equal((2133, 1200), (Screen.width, Screen.height));
        // A direct resize does not stick: after the next frame the window is back at the size the
        // adapter chose.
        Screen.SetResolution(800, 600, FullScreenMode.Windowed);
        PlayerLoop.RunFrame();
        Assert.Equal((2133, 1200), (Screen.width, Screen.height));
        // 225 high gives 400 wide, too narrow: the last size stays.
        Screen.currentResolution = new Resolution { width = 480, height = 270 };
        PlayerLoop.RunFrame();
        Assert.Equal((2133, 1200), (Screen.width, Screen.height));
    }

    [Fact]
    public void Singletons_FindAnExistingComponent_BeforeCreatingOne()
    {
        using var scene = new Scene();
        // Two lookups of the same type give one object.
        Assert.Same(SingletonObject<LocalizationManager>.instance, SingletonObject<LocalizationManager>.instance);
        var existing = new GameObject("Window").AddComponent<CrossPlatformResolutionAdapter>();
        // A component added by hand is what the lookup returns; no second one is made.
        Assert.Same(existing, CrossPlatformResolutionAdapter.instance);
        // After PlayerLoop.Reset the earlier component is no longer returned, so the lookup makes
        // a new object named with the (Singleton) prefix and the type name, and later lookups
        // return that one.
        PlayerLoop.Reset();
        var created = CrossPlatformResolutionAdapter.instance;
        Assert.NotSame(existing, created);
        Assert.Equal("(Singleton)CrossPlatformResolutionAdapter", created.name);
        Assert.Same(created, CrossPlatformResolutionAdapter.instance);
    }

    [Fact]
    public void Localization_ReadsLanguageFiles_AndJson_ByTheirRules()
    {
        using var scene = new Scene();
        string folder = Path.Combine(Application.streamingAssetsPath, "language");
        // The first line in brackets gives the display name, and a line starting with // is
        // skipped. The value runs from the first '=' to the end, and the key keeps its spaces. A
        // repeated key keeps its first value, and a literal backslash-n becomes a newline.
        File.WriteAllLines(Path.Combine(folder, "test.txt"),
            new[] { "[Test]", "//a=comment", "a=b=c", "a=second", "b =spaced", "two=one\\ntwo" });
        // A file without a bracketed first line is left out of the language list checked below.
        File.WriteAllText(Path.Combine(folder, "plain.txt"), "no=name");
        var manager = new LocalizationManager();
        manager.LoadLocalesFile("test");
        Assert.Equal("b=c", manager.GetString("a"));
        // A key with no entry comes back unchanged, which is how the skipped comment line shows.
        Assert.Equal("//a", manager.GetString("//a"));
        Assert.Equal("spaced", manager.GetString("b "));
        Assert.Equal("one\ntwo", manager.GetString("two"));
        // Loading a file that does not exist keeps the table already loaded.
        manager.LoadLocalesFile("missing");
        Assert.Equal("b=c", manager.GetString("a"));
        // Each file name is paired with its bracketed name, including the en-US and zh-CN files
        // the Scene copied in.
        Assert.Equal(new Dictionary<string, string> { ["en-US"] = "English", ["test"] = "Test", ["zh-CN"] = "简体中文" },
            manager.GetLanguageNamePairs());
        // JSON data replaces the file's table, so a is no longer found, and as with files the
        // first of two equal keys wins.
        manager.SetLanguageData("{\"data\":[{\"key\":\"k\",\"value\":\"first\"},{\"key\":\"k\",\"value\":\"second\"}]}");
        Assert.Equal("first", manager.GetString("k"));
        Assert.Equal("a", manager.GetString("a"));
        // The default stays test: neither the failed load nor the JSON data changed it.
        Assert.Equal("test", manager.GetDefaultLanguage());
    }

    [Theory]
    [InlineData("zh-CN", "重试")]
    [InlineData("fr-FR", "Retry")]
    public void Localization_LoadsTheSystemLanguage_OnFirstUse(string culture, string retry)
    {
        using var scene = new Scene();
        CultureInfo previous = CultureInfo.CurrentUICulture;
        // A fresh manager picks its table from the current UI culture on first use; a culture with
        // no file, such as fr-FR, gets the English text.
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try
        {
            Assert.Equal(retry, new LocalizationManager().GetString("Retry"));
        }
        finally
        {
            // Restored in finally so a failing assertion cannot leave the changed culture for
            // later tests.
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Theory]
    [InlineData(1024, "1024B")]
    [InlineData(1025, "1.00K")]
    [InlineData(1024 * 1024 - 1, "1024.00K")]
    [InlineData(1024 * 1024, "1.00M")]
    [InlineData(1024L * 1024 * 1024, "1.00G")]
    public void HandleDataSize_SwitchesUnitsAtItsBounds(long size, string text)
    {
        // Exactly 1024 stays in bytes, while exactly 1024*1024 is already 1.00M. The value 1048575
        // is 1023.999K, which two decimals print as 1024.00K.
        Assert.Equal(text, Utils.HandleDataSize(size));
    }

    [Fact]
    public void Hashes_OfBytesFilesAndStrings()
    {
        using var scene = new Scene();
        string file = Path.Combine(scene.root, "abc");
        File.WriteAllText(file, "abc");
        // The file and byte array forms give the same lowercase hex digest for the same content.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.GetMD5HashFromFile(file));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.GetMD5HashFromByte(Encoding.UTF8.GetBytes("abc")));
        // A missing file yields an empty string instead of an exception.
        Assert.Equal("", Utils.GetMD5HashFromFile(file + ".missing"));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utils.GetHCRSHA256("abc"));
        // Encoding.Unicode is UTF-16 little-endian, so one 'a' becomes 0x61 followed by 0x00.
        Assert.Equal(new byte[] { 0x61, 0 }, Utils.String2ByteArray("a", Encoding.Unicode));
    }

    [Fact]
    public void TicksToDateTime_CountsSecondsFrom1970()
    {
        // The argument is counted in seconds, so 86400 lands exactly one day after the Unix epoch.
        Assert.Equal("1970-01-02", Utils.DTToMyTS(Utils.TicksToDateTime(86400)));
    }

    [Fact]
    public void WriteLog_AppendsTimedLines_AndRotatesPastTenMegabytes()
    {
        using var scene = new Scene();
        string log = Path.Combine(Application.persistentDataPath, "err_log.txt");
        // Each entry starts with a [time]: stamp and ends with [log]:, the message and CRLF.
        Utils.WriteLog("first");
        Assert.EndsWith("[log]:first\r\n", File.ReadAllText(log));
        // A log one byte over 10 MiB is moved whole to err_log_backup.txt on the next write, and
        // the new entry starts a fresh err_log.txt.
        File.WriteAllBytes(log, new byte[10 * 1024 * 1024 + 1]);
        Utils.WriteLog("second");
        Assert.Equal(10 * 1024 * 1024 + 1, new FileInfo(Path.Combine(Application.persistentDataPath, "err_log_backup.txt")).Length);
        Assert.StartsWith("[time]:", File.ReadAllText(log));
        Assert.EndsWith("[log]:second\r\n", File.ReadAllText(log));
    }

    [Fact]
    public void WriteLogFile_KeepsAnExistingFile_AndScoreLogsGoToTemp()
    {
        using var scene = new Scene();
        string path = Path.Combine(scene.root, "logs", "a.log");
        // The logs folder does not exist yet, so the first write also creates it.
        Utils.WriteLogFile(path, new byte[] { 1 });
        // A second write to the same path leaves the first file alone and saves under the name
        // with (1) before the extension.
        Utils.WriteLogFile(path, new byte[] { 2 });
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(path));
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(scene.root, "logs", "a(1).log")));
        // Score logs land in a Temp folder under persistentDataPath with a name ending in sc.log.
        Utils.WriteScoreLog(new byte[] { 3 });
        Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Temp"), "*sc.log"));
    }

    [Fact]
    public void DoAsync_RunsOffTheLoop_AndCallsBackOnItThroughLoom()
    {
        using var scene = new Scene();
        // Loom is initialized on the loop's thread before DoAsync; the assertions below show the
        // callback arriving on that thread.
        Loom.Initialize();
        int loop = Environment.CurrentManagedThreadId, worker = 0, callback = 0;
        object result = null;
        // The trailing arguments reach the worker as one array, here a and b, and its return value
        // is handed to the callback.
        Utils.DoAsync(args =>
        {
            worker = Environment.CurrentManagedThreadId;
            return args[0] + args[1];
        }, r =>
        {
            callback = Environment.CurrentManagedThreadId;
            result = r;
        }, "a", "b");
        // The callback only runs when frames run, so the loop is pumped until the result appears.
        scene.RunUntil(() => result != null);
        Assert.Equal("ab", result);
        Assert.NotEqual(loop, worker);
        Assert.Equal(loop, callback);
    }

    [Fact]
    public void GZip_RoundTripsBytesAndBase64Strings()
    {
        byte[] data = Encoding.UTF8.GetBytes(new string('x', 1000) + "y");
        // A thousand repeated characters compress well, so the packed form must be shorter than
        // the 1001 input bytes.
        byte[] packed = GZipData.Compress(data);
        Assert.True(packed.Length < data.Length);
        Assert.Equal(data, GZipData.Decompress(packed));
        // The string overloads round-trip non-ASCII text, and their packed form is Base64, so text
        // that is not Base64 fails with FormatException.
        Assert.Equal("launcher 启动器", GZipData.Decompress(GZipData.Compress("launcher 启动器")));
        Assert.Throws<FormatException>(() => GZipData.Decompress("not base64!"));
    }

    [Fact]
    public void EncryptAndDecode_RoundTripsWithCharAndStringKeys()
    {
        char[] key = EncryptAndDecode.GetKeyList();
        // Without an argument the key has 10 to 19 ASCII letters or digits; with one it has
        // exactly that many characters.
        Assert.InRange(key.Length, 10, 19);
        Assert.All(key, c => Assert.True(char.IsAsciiLetterOrDigit(c)));
        Assert.Equal(5, EncryptAndDecode.GetKeyList(5).Length);
        byte[] data = Encoding.UTF8.GetBytes("RoboBuilder patch 0123456789");
        byte[] encrypted = EncryptAndDecode.SetEncryptorBytes(data, key);
        Assert.NotEqual(data, encrypted);
        Assert.Equal(data, EncryptAndDecode.GetDecryptionBytes(encrypted, key));
        string keyString = new string(key);
        // The char array and string forms use the key the same way: string encryption gives
        // identical bytes, and either decryption recovers the data.
        Assert.Equal(encrypted, EncryptAndDecode.SetEncryptorBytes2(data, keyString));
        Assert.Equal(data, EncryptAndDecode.GetDecryptionBytes2(encrypted, keyString));
        Assert.Equal(data, EncryptAndDecode.GetDecryptionBytes(encrypted, keyString));
    }

    [Theory]
    [InlineData("1.2", "1.10", true)]
    [InlineData("2.0", "1.9.9", false)]
    [InlineData("1.0", "1.0.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0", "x", false)]
    public void IsNewVersion_ComparesNumericSegments(string local, string server, bool newer)
    {
        // Segments compare as numbers, so 1.10 is newer than 1.2. A server version equal to the
        // local one but with an extra segment counts as newer even when that segment is 0. An
        // unparsable server version is not newer.
        Assert.Equal(newer, RobosimUpdate.IsNewVersion(local, server));
    }

    [Theory]
    [InlineData(" 1. 2 ", new[] { 1, 2 })]
    [InlineData("1..2", null)]
    [InlineData(" ", null)]
    [InlineData("1.-", null)]
    public void TryParseVersion_TakesTrimmedNumbersBetweenDots(string version, int[] segments)
    {
        // The whole string and each segment are trimmed; an empty segment, a blank string or a
        // non-number fails and leaves parsed null.
        Assert.Equal(segments != null, RobosimUpdate.TryParseVersion(version, out int[] parsed));
        Assert.Equal(segments, parsed);
    }
}
