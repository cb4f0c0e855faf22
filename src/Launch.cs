/*
 * Launcher screen that checks for updates to the RoboBuilder program and then starts it. Start
 * picks platform-specific paths and an update URL, shows the local version, and runs the
 * CheckVersion coroutine. That coroutine downloads the version JSON and compares it with the local
 * version file. It either launches the program at once or shows a changelog panel and waits for
 * StartUpdate or Skip. StartUpdate hands the download to robosimUpdate and drives the slider and
 * labels through its callbacks. Update turns the size reported by those callbacks into a speed
 * once per second while downloading is set.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

public class Launch : Translatable
{
    /// <summary>
    /// Normal progress fill colour; ShowErrMsg switches the fill to errorFillColor and CheckVersion
    /// restores this one.
    /// </summary>
    private Color fillColor = new Color(252f / 255, 216f / 255, 4f / 255);

    private Color errorFillColor = new Color(211f / 255, 0 / 255, 90f / 255);
    [SerializeField] private Slider slider;
    [SerializeField] private Image progressFillImage;
    [SerializeField] private RawImage retry;
    [SerializeField] private Text retryText;
    [SerializeField] private RawImage skip;
    [SerializeField] private Text skipText;
    [SerializeField] private Text speedText;
    [SerializeField] private Text sizeText;
    [SerializeField] private Text versionText;
    [SerializeField] private CanvasGroup changelogUI;
    [SerializeField] private Text changelogVersionText;
    [SerializeField] private Text firstChangeLogText;
    [SerializeField] private Text updateBtnText;
    [SerializeField] private Text notUpdateBtnText;
    /// <summary>
    /// These static paths are set once in Start for the current platform and are read by
    /// GetLocalVersion, CheckVersion and StartMainDelay.
    /// </summary>
    public static string updateUrl;
    public static string robobuilderPath;
    public static string executablePath;
    public static string versionFile;
    /// <summary>
    /// A new instance is created on each CheckVersion. StartUpdate needs it, and it also needs
    /// updateVersion.
    /// </summary>
    private RobosimUpdate robosimUpdate;
    private RoboSimUpdate.RoboSimVersionJson updateVersion;

    /// <summary>
    /// downloading gates the speed sampling in Update. downloadSize is written by the progress
    /// callback, and lastDownloadSize/lastTime hold the previous sample.
    /// </summary>
    private bool downloading = false;
    private long lastDownloadSize;
    private long downloadSize;
    private float lastTime;

    private void Start()
    {
        retryText.text = T("Retry");
        skipText.text = T("Update later");
        updateBtnText.text = T("Update");
        notUpdateBtnText.text = T("Not updated for now");

        // Loom.Initialize is called before any update work begins.
        Loom.Initialize();
        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                robobuilderPath = Path.Combine(Application.streamingAssetsPath, "RoboBuilder");
                versionFile = Path.Combine(robobuilderPath, "RoboBuilder_Data", "StreamingAssets", "version");
                executablePath = Path.Combine(robobuilderPath, "RoboBuilder.exe");
                updateUrl = "https://updates.example/robobuilder/Client/win/update_robobuilder_win.json";
                break;
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                // On macOS the program runs from persistentDataPath. The bundled copy in
                // StreamingAssets is copied there on first run, and a failed copy stops Start
                // before any version check.
                robobuilderPath = Path.Combine(Application.persistentDataPath, "RoboBuilder.app");
                versionFile = Path.Combine(robobuilderPath, "Contents", "Resources", "Data", "StreamingAssets", "version");
                executablePath = Path.Combine(robobuilderPath, "Contents/MacOS/RoboBuilder");
                updateUrl = "https://updates.example/robobuilder/Client/mac/update_robobuilder_osx.json";
                if (!EnsureMainAppExists(robobuilderPath, "RoboBuilder.app"))
                {
                    sizeText.text = T("Initialization failed");
                    return;
                }
                break;
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                robobuilderPath = Path.Combine(Application.streamingAssetsPath, "RoboBuilder");
                versionFile = Path.Combine(robobuilderPath, "RoboBuilder_Data", "StreamingAssets", "version");
                executablePath = Path.Combine(robobuilderPath, "RoboBuilder.x86_64");
                updateUrl = "https://updates.example/robobuilder/Client/linux/update_robobuilder_linux.json";
                break;
            default:
                // The method returns without a version check, so paths stay unset and no launch
                // happens.
                Debug.LogError("Unsupported platform");
                return;
        }
        string localVersion = GetLocalVersion();
        if (localVersion == null)
        {
            // A missing or blank version file is shown as "-".
            localVersion = "-";
        }
        versionText.text = T("Version") + localVersion;
        StartCoroutine(CheckVersion());
    }

    private void Update()
    {
        if (downloading)
        {
            float time = Time.realtimeSinceStartup;
            if (time - lastTime > 1f)
            {
                // Example: 5,000,000 now, 3,000,000 at the last sample, 1.25 seconds apart gives
                // 1,600,000 per second in the units of the reported size.
                float speed = (downloadSize - lastDownloadSize) / (time - lastTime);
                lastDownloadSize = downloadSize;
                lastTime = time;
                speedText.text = Utils.HandleDataSize((long)speed) + "/s";
            }
        }
    }

    private IEnumerator CheckVersion()
    {
        // Every run, including a Retry, first resets state. This clears the old version, progress,
        // error colour, buttons, speed, and any cloned changelog lines.
        updateVersion = null;
        slider.SetValueWithoutNotify(0f);
        progressFillImage.color = fillColor;
        downloading = false;
        ResetDownloadStats();
        retry.gameObject.SetActive(false);
        skip.gameObject.SetActive(false);
        ClearChangeLogs();
        SetChangelogVisible(false);
        speedText.text = "";
        sizeText.text = T("Check for updates");

        robosimUpdate = new RobosimUpdate();

        using UnityWebRequest request = UnityWebRequest.Get(updateUrl);
        yield return request.SendWebRequest();
        if (!string.IsNullOrEmpty(request.error))
        {
            ShowErrMsg(T("check update failed"));
            Utils.WriteLog("download err: " + request.error);
        }
        else
        {
            try
            {
                // JsonUtility exceptions land here. updateVersion then stays null, so the else
                // branch further down also runs and writes its own message and log entry.
                updateVersion = JsonUtility.FromJson<RoboSimUpdate.RoboSimVersionJson>(request.downloadHandler.text);
            }
            catch (Exception ex)
            {
                retry.gameObject.SetActive(true);
                skip.gameObject.SetActive(true);
                ShowErrMsg(T("server data err"));
                Utils.WriteLog("download err: " + ex.Message);
            }

            // The server data is accepted only if it has a non-blank version and a non-blank
            // filesUrl.
            if (updateVersion != null && !string.IsNullOrWhiteSpace(updateVersion.version) && !string.IsNullOrWhiteSpace(updateVersion.filesUrl))
            {
                Debug.Log("服务器版本号: " + updateVersion.version);
                string localVersion = GetLocalVersion();
                if (localVersion == null)
                {
                    // A missing local version gives an error with Retry but no Skip. Writing "0"
                    // means a later Retry reads a non-blank version instead of failing here again.
                    ShowErrMsg(T("Wrong file"), false);
                    File.WriteAllText(versionFile, "0");
                    yield break;
                }
                // Both versions must parse before IsNewVersion compares them; otherwise the check
                // ends with a server data error.
                if (!RobosimUpdate.TryParseVersion(localVersion, out _) ||
                    !RobosimUpdate.TryParseVersion(updateVersion.version, out _))
                {
                    ShowErrMsg(T("server data err"));
                    Utils.WriteLog("version format error, local: " + localVersion + ", server: " + updateVersion.version);
                    yield break;
                }
                // When IsNewVersion is true, nothing downloads yet. The panel is shown and the
                // launcher waits for the public StartUpdate or Skip to be called.
                if (RobosimUpdate.IsNewVersion(localVersion, updateVersion.version))
                {
                    changelogVersionText.text = string.Format(T("New version"), updateVersion.version);
                    retry.gameObject.SetActive(false);
                    skip.gameObject.SetActive(false);
                    string[] changelogs = GetLocalizedChangeLogs(updateVersion);
                    firstChangeLogText.text = T("Changelog");
                    if (changelogs != null && changelogs.Length > 0)
                    {
                        Color color = new Color(90f / 255, 108f / 255, 118f / 255);
                        foreach (var value in changelogs)
                        {
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                // Each non-blank entry becomes a clone of firstChangeLogText under
                                // the same parent. The template itself stays as the header, and
                                // ClearChangeLogs removes the clones on the next check.
                                Text changelogValue = Instantiate(firstChangeLogText.gameObject, firstChangeLogText.transform.parent).GetComponent<Text>();
                                changelogValue.text = value;
                                changelogValue.color = color;
                            }
                        }
                    }
                    SetChangelogVisible(true);
                }
                else
                {
                    sizeText.text = T("Already the latest version");
                    // If the local version is not older, the program starts without showing the
                    // panel.
                    StartMainProgram();
                }
            }
            else
            {
                ShowErrMsg(T("server data err"));
                Utils.WriteLog("update version json missing required fields");
            }
        }
    }

    /// <summary>
    /// This works only after a CheckVersion that found a new version; otherwise it shows an error.
    /// The callbacks run in this order: start, progress with (fraction, size text, total text,
    /// size), error, and complete. Complete launches the program.
    /// </summary>
    public void StartUpdate()
    {
        if (robosimUpdate == null || updateVersion == null)
        {
            ShowErrMsg(T("check update failed"));
            return;
        }
        SetChangelogVisible(false);
        sizeText.text = T("downloading");
        robosimUpdate.StartDownload(this, updateVersion, () =>
        {
            // StartUpdate时启动下载，清空进度和速度
            slider.value = 0f;
            speedText.text = "";
            ResetDownloadStats();
            downloading = true;
            progressFillImage.color = fillColor;
        }, (p, downloadedSize, totalLengthStr, size) =>
        {
            // Reaching a fraction of 1 stops speed sampling even before the complete callback
            // arrives.
            if (p == 1f)
            {
                downloading = false;
            }
            slider.value = p;
            sizeText.text = T("downloading") + " <color=#FCD804>" + downloadedSize + "</color>/" + totalLengthStr;
            downloadSize = size;
        }, err =>
        {
            Utils.WriteLog("download err: " + err);
            ShowErrMsg(err);
            downloading = false;
        }, () =>
        {
            sizeText.text = T("update complete");
            downloading = false;
            StartMainProgram();
        });
    }

    public void ShowErrMsg(string errmsg)
    {
        ShowErrMsg(errmsg, true);
    }

    /// <summary>
    /// An error fills the slider fully in the error colour and always offers Retry. Skip appears
    /// only when allowed. Speed sampling stops and the changelog panel is hidden.
    /// </summary>
    public void ShowErrMsg(string errmsg, bool allowSkip)
    {
        slider.SetValueWithoutNotify(1f);
        progressFillImage.color = errorFillColor;
        sizeText.text = errmsg;
        retry.gameObject.SetActive(true);
        skip.gameObject.SetActive(allowSkip);
        downloading = false;
        SetChangelogVisible(false);
    }

    private void StartMainProgram()
    {
        StartCoroutine(StartMainDelay());
    }

    private IEnumerator StartMainDelay()
    {
        // The half-second wait lets the final status text render before the launcher quits.
        yield return new WaitForSeconds(0.5f);

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The launcher quits only after Process.Start succeeds. On an exception it stays open
            // with a message so the user can Retry.
            Process.Start(startInfo);
            Application.Quit();
        }
        catch (Exception ex)
        {
            sizeText.text = T("Failed to start the program. Please try again");
            Utils.WriteLog("start error: " + ex.Message);
            Debug.LogError("Failed to launch program: " + ex.Message);
        }
    }

    /// <summary>
    /// Any running download is cancelled before the check restarts, so two downloads never report
    /// into the same UI.
    /// </summary>
    public void Retry()
    {
        if (robosimUpdate != null)
        {
            robosimUpdate.CancelDownload();
        }
        StartCoroutine(CheckVersion());
    }

    /// <summary>
    /// Returns the trimmed content of versionFile, or null when the file is blank or cannot be
    /// read; the read error is logged.
    /// </summary>
    public string GetLocalVersion()
    {
        try
        {
            string content = File.ReadAllText(versionFile);
            return string.IsNullOrWhiteSpace(content) ? null : content.Trim();
        }
        catch (Exception ex)
        {
            Utils.WriteLog("GetLocalVersion error:" + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Starts the installed program as it is, without downloading the newer version.
    /// </summary>
    public void Skip()
    {
        StartMainProgram();
    }
    
    private void ResetDownloadStats()
    {
        lastDownloadSize = 0;
        downloadSize = 0;
        // lastTime is set to now so the first speed sample measures from the reset rather than
        // from an older time.
        lastTime = Time.realtimeSinceStartup;
    }

    private void SetChangelogVisible(bool visible)
    {
        // All three settings change together, so a hidden panel is invisible and also passes
        // clicks through.
        changelogUI.alpha = visible ? 1 : 0;
        changelogUI.interactable = visible;
        changelogUI.blocksRaycasts = visible;
    }

    private void ClearChangeLogs()
    {
        if (firstChangeLogText == null || firstChangeLogText.transform.parent == null)
        {
            return;
        }

        Transform parent = firstChangeLogText.transform.parent;
        // The loop runs backwards over the children and keeps only the template. Destroy takes
        // effect at frame end, so the new clones added afterwards are unaffected.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            if (child != firstChangeLogText.transform)
            {
                Destroy(child.gameObject);
            }
        }

        firstChangeLogText.text = T("Changelog");
    }

    /// <summary>
    /// For zh-CN the Chinese changelog is tried first, then the English one; every other language
    /// uses the reverse order. An empty array is returned when both are null.
    /// </summary>
    private string[] GetLocalizedChangeLogs(RoboSimUpdate.RoboSimVersionJson versionInfo)
    {
        if (versionInfo == null)
        {
            return Array.Empty<string>();
        }

        if (RoboSim.SingletonObject<LocalizationManager>.instance.GetDefaultLanguage() == "zh-CN")
        {
            return versionInfo.changelogsZh ?? versionInfo.changelogsEn ?? Array.Empty<string>();
        }

        return versionInfo.changelogsEn ?? versionInfo.changelogsZh ?? Array.Empty<string>();
    }

    /// <summary>
    /// This is the hover colour; BtnPointExit restores the fixed resting colour.
    /// </summary>
    public void BtnPointEnter(Text text)
    {
        text.color = Color.white;
    }

    public void BtnPointExit(Text text)
    {
        text.color = new Color(4f / 255, 153f / 255, 215f / 255);
    }

    /// <summary>
    /// Any existing file or directory at the target counts as present, with no check of its
    /// contents. The method returns false if there is no bundled source or if any step of the copy
    /// throws.
    /// </summary>
    public bool EnsureMainAppExists(string targetAppPath, string sourceAppName)
    {
        if (Directory.Exists(targetAppPath) || File.Exists(targetAppPath))
        {
            return true;
        }

        sizeText.text = T("Initializing");

        string sourceAppPath = Path.Combine(Application.streamingAssetsPath, sourceAppName);
        if (!Directory.Exists(sourceAppPath) && !File.Exists(sourceAppPath))
        {
            return false;
        }

        try
        {
            string targetParent = Path.GetDirectoryName(targetAppPath);
            if (!Directory.Exists(targetParent))
            {
                Directory.CreateDirectory(targetParent);
            }

            if (Directory.Exists(sourceAppPath))
            {
                CopyDirectory(sourceAppPath, targetAppPath);
            }
            else if (File.Exists(sourceAppPath))
            {
                File.Copy(sourceAppPath, targetAppPath, true);
                // Setting Normal clears attributes such as read-only on the copied file.
                File.SetAttributes(targetAppPath, FileAttributes.Normal);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies recursively, and every copied file is set to Normal attributes. Because overwrite is
    /// false, a file that already exists throws, which EnsureMainAppExists turns into false.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        DirectoryInfo sourceDirectory = new DirectoryInfo(sourceDir);

        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        foreach (FileInfo file in sourceDirectory.GetFiles())
        {
            string destFilePath = Path.Combine(destDir, file.Name);
            file.CopyTo(destFilePath, false);
            File.SetAttributes(destFilePath, FileAttributes.Normal);
        }

        foreach (DirectoryInfo subDir in sourceDirectory.GetDirectories())
        {
            string destSubDirPath = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, destSubDirPath);
        }
    }
}
