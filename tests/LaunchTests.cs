/*
 * Exercises Launch end to end through a Scene. Each test makes one in a using block and may
 * arrange an update server answer or files on disk. It then calls Start, pumps frames with
 * RunUntil until some visible state appears, and checks label texts, installed files and
 * Application.quitCalled. Launch's StartUpdate, Retry, Skip and hover methods are called directly
 * in place of clicks. Application.platform and Application.quitCalled are static, so every test
 * shares them.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LaunchTests
{
    [Theory]
    [InlineData(RuntimePlatform.LinuxPlayer, "RoboBuilder.x86_64", "linux/update_robobuilder_linux.json")]
    [InlineData(RuntimePlatform.WindowsPlayer, "RoboBuilder.exe", "win/update_robobuilder_win.json")]
    public void Start_TranslatesLabels_ShowsVersion_AndChecks(RuntimePlatform platform, string executable, string url)
    {
        using var scene = new Scene();
        Application.platform = platform;
        scene.Start();
        Assert.Equal(scene.Installed(executable), Launch.executablePath);
        Assert.EndsWith(url, Launch.updateUrl);
        Assert.Equal("Retry", scene.Text("retryText"));
        Assert.Equal("Not updated for now", scene.Text("notUpdateBtnText"));
        Assert.Equal("Version 1.0.0", scene.Text("versionText"));
        Assert.Equal("Checking for updates...", scene.Text("sizeText"));
    }

    [Fact]
    public void UpToDate_StartsMainProgram_AndQuits()
    {
        using var scene = new Scene();
        // The served version matches the installed 1.0.0, so the launcher starts the main program
        // and quits without offering an update.
        scene.Serve("1.0.0");
        scene.Start();
        scene.RunUntil(() => Application.quitCalled);
        Assert.Equal("Already the latest version", scene.Text("sizeText"));
        Assert.Contains("version 1.0.0", scene.MainProgramSaid());
    }

    [Theory]
    [InlineData("en-US", "New version 2.0.0", new[] { "Faster start", "New parts" })]
    [InlineData("zh-CN", "发现新版本 2.0.0", new[] { "启动更快", "新零件" })]
    public void NewVersion_ShowsChangelogInTheUiLanguage(string language, string title, string[] lines)
    {
        using var scene = new Scene(language);
        scene.Serve();
        scene.Start();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        Assert.Equal(title, scene.Text("changelogVersionText"));
        Transform list = scene.Get<Text>("firstChangeLogText").transform.parent;
        // The list holds one child per changelog line plus firstChangeLogText. With two lines
        // there are three children, and lines[1] sits at index 2, after firstChangeLogText at 0
        // and lines[0] at 1.
        Assert.Equal(lines.Length + 1, list.childCount);
        Assert.Equal(lines[1], list.GetChild(2).GetComponent<Text>().text);
        Assert.False(Application.quitCalled);
    }

    [Fact]
    public void StartUpdate_DownloadsOnlyChangedFiles_InstallsThem_AndStartsTheNewVersion()
    {
        using var scene = new Scene();
        scene.Serve();
        // Served with the manifest, but unchanged: a download of it would fail.
        File.Delete(Path.Combine(scene.release, "RoboBuilder.x86_64"));
        scene.Start();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        scene.launch.StartUpdate();
        scene.RunUntil(() => Application.quitCalled);
        Assert.Equal("Update complete", scene.Text("sizeText"));
        Assert.Equal(1f, scene.Get<Slider>("slider").value);
        Assert.Equal("new parts", File.ReadAllText(scene.Installed("RoboBuilder_Data/parts.txt")));
        Assert.Equal("2.0.0", scene.InstalledVersion);
        Assert.Contains("version 2.0.0", scene.MainProgramSaid());
        // The Temp folder under persistentDataPath must be gone once the install is done.
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "Temp")));
    }

    [Fact]
    public void NoServer_ShowsCheckFailed_WithRetryAndSkip()
    {
        using var scene = new Scene();
        scene.Start();
        scene.RunUntil(() => scene.Shown("retry"));
        Assert.Equal("check update failed", scene.Text("sizeText"));
        Assert.Equal(1f, scene.Get<Slider>("slider").value);
        // The failure colour is RGB 211, 0, 90 out of 255, compared field by field with no
        // tolerance.
        Assert.Equal(new Color(211f / 255, 0, 90f / 255), scene.Get<Image>("progressFillImage").color);
        Assert.True(scene.Shown("skip"));
    }

    /// <summary>
    /// These are three ways the version answer can be bad: JSON cut off after its first key, a
    /// version with no filesUrl, and a version string that does not parse.
    /// </summary>
    [Theory]
    [InlineData("{\"version\": ")]
    [InlineData("{\"version\": \"2.0.0\"}")]
    [InlineData("{\"version\": \"2.0.x\", \"filesUrl\": \"http://127.0.0.1/files.json\"}")]
    public void BadServerData_ShowsServerDataErr(string body)
    {
        using var scene = new Scene();
        scene.Answer(body);
        scene.Start();
        scene.RunUntil(() => scene.Shown("retry"));
        Assert.Equal("server data err", scene.Text("sizeText"));
        Assert.True(scene.Shown("skip"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" \n")]
    public void MissingOrBlankLocalVersion_ShowsWrongFile_OnlyRetry_AndWritesZero(string content)
    {
        using var scene = new Scene();
        string versionFile = scene.Installed("RoboBuilder_Data/StreamingAssets/version");
        File.Delete(versionFile);
        if (content != null)
        {
            File.WriteAllText(versionFile, content);
        }
        scene.Serve();
        scene.Start();
        // This is shown at once, before any frame: a missing or blank version file gives a dash.
        Assert.Equal("Version -", scene.Text("versionText"));
        scene.RunUntil(() => scene.Shown("retry"));
        Assert.Equal("Wrong file", scene.Text("sizeText"));
        Assert.False(scene.Shown("skip"));
        // Unlike the server errors, Skip stays hidden here, and the version file is rewritten as
        // 0.
        Assert.Equal("0", scene.InstalledVersion);
    }

    [Fact]
    public void PatchWithWrongMd5_FailsTheDownload_AndLeavesTheInstallAlone()
    {
        using var scene = new Scene();
        scene.Serve();
        // The file is rewritten after Serve, so the bytes served no longer match the manifest's
        // MD5 for parts.txt and that download fails.
        File.WriteAllText(Path.Combine(scene.release, "RoboBuilder_Data", "parts.txt"), "changed after the manifest");
        scene.Start();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        scene.launch.StartUpdate();
        scene.RunUntil(() => scene.Shown("retry"));
        Assert.Equal("[3] Download failed: parts.txt", scene.Text("sizeText"));
        Assert.False(File.Exists(scene.Installed("RoboBuilder_Data/parts.txt")));
        Assert.Equal("1.0.0", scene.InstalledVersion);
    }

    [Fact]
    public void CopyFailure_RestoresReplacedFiles_AndKeepsTheVersion()
    {
        using var scene = new Scene();
        File.WriteAllText(scene.Installed("RoboBuilder_Data/old.txt"), "old");
        File.WriteAllText(Path.Combine(scene.release, "RoboBuilder_Data", "old.txt"), "new");
        // A folder where the last file of the manifest goes makes its copy throw.
        Directory.CreateDirectory(scene.Installed("RoboBuilder_Data/parts.txt"));
        scene.Serve();
        scene.Start();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        scene.launch.StartUpdate();
        scene.RunUntil(() => scene.Shown("retry"));
        Assert.Equal("Failed to decompress, please try again", scene.Text("sizeText"));
        // old.txt sorts before parts.txt in the manifest, so it was already replaced when the copy
        // into the folder threw, and it must read old again.
        Assert.Equal("old", File.ReadAllText(scene.Installed("RoboBuilder_Data/old.txt")));
        Assert.Equal("1.0.0", scene.InstalledVersion);
    }

    [Fact]
    public void StartUpdate_BeforeAnyCheck_ShowsCheckFailed()
    {
        using var scene = new Scene();
        // The scene is built without Start, so no check has run; the asserts follow StartUpdate
        // with no frame in between.
        scene.launch = Program.BuildScene();
        scene.launch.StartUpdate();
        Assert.Equal("check update failed", scene.Text("sizeText"));
        Assert.True(scene.Shown("retry"));
    }

    [Fact]
    public void MainProgramThatCannotStart_ShowsTheMessage_AndDoesNotQuit()
    {
        using var scene = new Scene();
        File.Delete(scene.Installed("RoboBuilder.x86_64"));
        scene.Serve("1.0.0");
        scene.Start();
        scene.RunUntil(() => scene.Text("sizeText") == "Failed to start the program. Please try again");
        // One more frame runs after the message, to confirm the failure doesn't lead to a quit on
        // the next step.
        PlayerLoop.RunFrame();
        Assert.False(Application.quitCalled);
    }

    [Fact]
    public void Retry_ChecksAgain_AndClearsTheOldChangelog()
    {
        using var scene = new Scene();
        scene.Start();
        scene.RunUntil(() => scene.Shown("retry"));
        scene.Serve();
        scene.launch.Retry();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        Transform list = scene.Get<Text>("firstChangeLogText").transform.parent;
        // There are three children, as in the English case above: firstChangeLogText and the two
        // served entries.
        Assert.Equal(3, list.childCount);
        scene.launch.Retry();
        // Retry clears the list down to firstChangeLogText at once, before any frame runs; the
        // next check refills it.
        Assert.Equal(1, list.childCount);
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        Assert.Equal(3, list.childCount);
    }

    [Fact]
    public void Skip_StartsMainProgram_WithoutUpdating()
    {
        using var scene = new Scene();
        scene.Serve();
        scene.Start();
        scene.RunUntil(() => scene.Get<CanvasGroup>("changelogUI").alpha == 1);
        scene.launch.Skip();
        scene.RunUntil(() => Application.quitCalled);
        Assert.Contains("version 1.0.0", scene.MainProgramSaid());
    }

    [Fact]
    public void Speed_IsBytesPerSecond_OverTheLastSecondOrMore()
    {
        using var scene = new Scene();
        scene.Start();
        // Set is given names of Launch fields: a download in progress with 3,000,000 bytes counted
        // since a lastTime 1.5 s back. One frame then turns that into speedText, a number from
        // 1.85 to 1.91 followed by M/s.
        scene.Set("downloading", true);
        scene.Set("downloadSize", 3_000_000L);
        scene.Set("lastTime", Time.realtimeSinceStartup - 1.5f);
        PlayerLoop.RunFrame();
        string speed = scene.Text("speedText");
        Assert.EndsWith("M/s", speed);
        // speed[..^3] drops the M/s suffix, and the invariant culture parses the decimal point the
        // same way in any locale.
        Assert.InRange(double.Parse(speed[..^3], System.Globalization.CultureInfo.InvariantCulture), 1.85, 1.91);
    }

    [Fact]
    public void Hover_TurnsTheTextWhite_AndBackToBlue()
    {
        using var scene = new Scene();
        scene.Start();
        Text text = scene.Get<Text>("updateBtnText");
        scene.launch.BtnPointEnter(text);
        Assert.Equal(Color.white, text.color);
        scene.launch.BtnPointExit(text);
        // Leaving restores the blue RGB 4, 153, 215 out of 255.
        Assert.Equal(new Color(4f / 255, 153f / 255, 215f / 255), text.color);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MacFirstRun_CopiesTheAppToPersistentData_OrShowsInitializationFailed(bool appShipped)
    {
        using var scene = new Scene();
        Application.platform = RuntimePlatform.OSXPlayer;
        // This is the path of the version file inside the app bundle, relative to both
        // streamingAssetsPath and persistentDataPath.
        string version = "RoboBuilder.app/Contents/Resources/Data/StreamingAssets/version";
        if (appShipped)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Application.streamingAssetsPath, version)));
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, version), "1.0.0");
        }
        scene.Start();
        // On macOS, Start copies the shipped app into persistentDataPath; without it, the first
        // message is Initialization failed instead of the update check.
        Assert.Equal(appShipped, File.Exists(Path.Combine(Application.persistentDataPath, version)));
        Assert.Equal(appShipped ? "Checking for updates..." : "Initialization failed", scene.Text("sizeText"));
    }
}
