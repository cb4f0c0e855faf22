/*
 * Runs an in-place update. It fetches a patch manifest from the URL in a version record and uses
 * MD5 to find which installed files differ. It downloads those one at a time as gzip data into a
 * Temp folder under persistentDataPath and verifies both the compressed and the decompressed
 * hashes. It then copies them over the install directory with a backup for rollback, and finally
 * records the new version. All work runs as coroutines on the MonoBehaviour passed to
 * StartDownload, and outcomes reach the caller only through its callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RoboSim;
using RoboSimUpdate;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

public class RobosimUpdate
{
    /// <summary>
    /// Cleared by StartDownload and set by CancelDownload. Polled each frame during a request and
    /// before each patch.
    /// </summary>
    private bool cancel;
    /// <summary>
    /// Hosts the nested per-patch coroutines, so the outer coroutine can wait on each one in turn.
    /// </summary>
    private MonoBehaviour mono;

    /// <summary>
    /// Looks up localized text for user-facing error messages through the shared
    /// LocalizationManager.
    /// </summary>
    public string T(string key)
    {
        return SingletonObject<LocalizationManager>.instance.GetString(key);
    }

    public void Log(object msg)
    {
    }

    /// <summary>
    /// Returns immediately. ProgressAction receives the fraction done (0 to 1), the formatted done
    /// size, the formatted total size and the raw byte count.
    /// </summary>
    public void StartDownload(MonoBehaviour mono, RoboSimVersionJson json, Action PrepareAction,
        Action<float, string, string, long> ProgressAction, Action<string> ErrAction, Action DownloadResComplete)
    {
        this.mono = mono;
        cancel = false;
        mono.StartCoroutine(DownloadPatchs(json, PrepareAction, ProgressAction, ErrAction, DownloadResComplete));
    }

    private IEnumerator DownloadPatchs(RoboSimVersionJson versionJson, Action PrepareAction,
        Action<float, string, string, long> ProgressAction, Action<string> ErrAction, Action DownloadResComplete)
    {
        // Called before any validation, so it fires on every run, including runs that fail at
        // once.
        PrepareAction();
        if (versionJson == null || string.IsNullOrWhiteSpace(versionJson.filesUrl))
        {
            // The bracketed number tags the failing stage in both the user message and the log: 0
            // bad version record, 1 request error, 2 bad manifest, 3 and 5 a failed patch, 4 and 6
            // install, 7 restore, 8 cleanup.
            ErrAction("[0]" + T("server data err"));
            Utils.WriteLog("[0] version json is invalid");
            yield break;
        }

        // `using var` disposes the request when the coroutine ends, including on yield break.
        using var request = UnityWebRequest.Get(versionJson.filesUrl);
        yield return request.SendWebRequest();
        if (!string.IsNullOrEmpty(request.error))
        {
            ErrAction("[1]" + T("check update failed"));
            Utils.WriteLog("[1]" + request.error);
            yield break;
        }

        RoboSimUpdateJson updateJson;
        try
        {
            // Parse errors land in the catch. A parse that succeeds can still leave host or patchs
            // unset, which the next check rejects.
            updateJson = JsonUtility.FromJson<RoboSimUpdateJson>(request.downloadHandler.text);
        }
        catch (Exception e)
        {
            ErrAction("[2]" + T("server data err"));
            Utils.WriteLog("[2]" + e.Message);
            Log("[2] " + e);
            yield break;
        }

        if (updateJson == null || string.IsNullOrWhiteSpace(updateJson.host) || updateJson.patchs == null)
        {
            ErrAction("[2]" + T("server data err"));
            Utils.WriteLog("[2] patch manifest is invalid");
            yield break;
        }

        var totalCount = updateJson.patchs.Length;
        Log(totalCount);
        var fileList = new Dictionary<string, UpdatePatch>();
        var errFile = "";
        var success = true;

        long totalLength = 0;
        long downloadedSize = 0;
        var patchs = new List<UpdatePatch>();
        // One invalid entry aborts the whole update before anything is downloaded or Temp is
        // touched.
        foreach (var p in updateJson.patchs)
        {
            if (!IsValidPatch(p))
            {
                ErrAction("[2]" + T("server data err"));
                Utils.WriteLog("[2] invalid patch entry in manifest");
                yield break;
            }

            // A file is queued when it is missing or its MD5 differs from md51. GetMD5HashFromFile
            // returns an empty string on read errors, which never equals the non-blank md51, so
            // unreadable files are downloaded again too. Example: queued sizes 300 and 700 give a
            // totalLength of 1000.
            var localPath = Path.Combine(Launch.robobuilderPath, p.path);
            if (!File.Exists(localPath) || Utils.GetMD5HashFromFile(localPath) != p.md51)
            {
                patchs.Add(p);
                totalLength += p.size;
            }
        }

        // Temp is emptied before downloading, so each run stages into a fresh folder.
        var tempDir = Path.Combine(Application.persistentDataPath, "Temp");
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, true);
        Directory.CreateDirectory(tempDir);

        // Nothing differs, so only the version file is rewritten and completion reported, with no
        // progress callbacks.
        if (patchs.Count == 0)
        {
            var versionDir = Path.GetDirectoryName(Launch.versionFile);
            if (!string.IsNullOrEmpty(versionDir) && !Directory.Exists(versionDir))
                Directory.CreateDirectory(versionDir);
            File.WriteAllText(Launch.versionFile, versionJson.version.Trim());

            CleanupDirectory(tempDir);
            DownloadResComplete();
            yield break;
        }

        var totalLengthStr = Utils.HandleDataSize(totalLength);
        ProgressAction(0f, Utils.HandleDataSize(0), totalLengthStr, 0L);
        for (var i = 0; i < patchs.Count; i++)
        {
            var patch = patchs[i];
            if (!success || cancel) continue;
            // Patches download strictly one after another. The progress lambda adds the current
            // file's bytes to the sizes of finished files. Example: 200 bytes into the second file
            // after a 300-byte first file gives 500 of 1000, that is 0.5.
            yield return mono.StartCoroutine(DownloadpatchAsync(updateJson.host, patch, fileList, length =>
            {
                var currentBytes = length + downloadedSize;
                ProgressAction(GetProgress(currentBytes, totalLength), Utils.HandleDataSize(currentBytes),
                    totalLengthStr, currentBytes);
            }, result => { success = result; }));
            if (success)
            {
                if (cancel) continue;
                // After each success the counter moves by the manifest size rather than by the
                // bytes received, so the running total lines up with totalLength.
                downloadedSize += patch.size;
                ProgressAction(GetProgress(downloadedSize, totalLength), Utils.HandleDataSize(downloadedSize),
                    totalLengthStr, downloadedSize);
            }
            else
            {
                if (cancel) continue;
                // The first failed patch ends the run, and nothing staged in Temp is installed.
                errFile = Path.GetFileName(patch.path);

                ErrAction("[3] " + string.Format(T("download failed"), errFile));
                Utils.WriteLog("[3] " + string.Format(T("download failed"), errFile));
                yield break;
            }
        }

        // A run that saw the cancel flag exits here with nothing installed and no error or
        // completion callback.
        if (cancel) yield break;
        if (success)
        {
            try
            {
                // CopyFiles reports its own errors through ErrAction and returns false. In that
                // case the version file stays unchanged and completion is not signalled.
                if (CopyFiles(fileList, ErrAction))
                {
                    // The version file is written only after every staged file has been copied, so
                    // a failed install keeps the old version number and a later run retries.
                    var versionDir = Path.GetDirectoryName(Launch.versionFile);
                    if (!string.IsNullOrEmpty(versionDir) && !Directory.Exists(versionDir))
                        Directory.CreateDirectory(versionDir);
                    File.WriteAllText(Launch.versionFile, versionJson.version.Trim());
                    DownloadResComplete();
                }
            }
            catch (Exception e)
            {
                Log("Update Write ResErr: " + e);
                ErrAction("[4]" + T("Failed to decompress, please try again"));
                Utils.WriteLog("[4]" + e);
                yield break;
            }
        }
        else
        {
            ErrAction("[5]" + string.Format(T("download failed"), errFile));
            Utils.WriteLog("[5]" + string.Format(T("download failed"), errFile));
        }
    }

    /// <summary>
    /// Stages one patch in Temp. SetProgress gets the cumulative bytes of this file only. Each
    /// normal exit calls SetResult once. On success, fileList gains an entry keyed by patch.path,
    /// and CopyFiles later installs exactly those entries.
    /// </summary>
    private IEnumerator DownloadpatchAsync(string urlHead, UpdatePatch patch,
        Dictionary<string, UpdatePatch> fileList,
        Action<long> SetProgress, Action<bool> SetResult)
    {
        var path = Path.Combine(Application.persistentDataPath, "Temp", patch.path);
        Log("path:" + path);
        var url = BuildPatchUrl(urlHead, patch.path);
        Log(url);
        // A staged file that already matches md51 is reused without a request and counted as fully
        // downloaded.
        if (File.Exists(path))
        {
            if (Utils.GetMD5HashFromByte(File.ReadAllBytes(path)).Equals(patch.md51))
            {
                SetProgress(patch.size);
                fileList.Add(patch.path, patch);
                SetResult(true);
                yield break;
            }

            File.Delete(path);
        }

        byte[] buffer;
        using var request = UnityWebRequest.Get(url);
        // The request is polled once per frame instead of awaited. This lets a cancel abort it
        // mid-transfer and lets progress be reported while bytes arrive.
        request.SendWebRequest();
        while (!request.isDone)
        {
            if (cancel)
            {
                request.Abort();
                break;
            }
            SetProgress((long)request.downloadedBytes);
            yield return null;
        }
        Log("done:");
        if (cancel)
        {
            Log("quxiao 1");
            SetResult(false);
            yield break;
        }
        if (!string.IsNullOrEmpty(request.error))
        {
            Log("webClient Download patch: " + request.error);
            Utils.WriteLog("webClient Download patch: " + request.error);
            SetResult(false);
            yield break;
        }
        buffer = request.downloadHandler.data;
        if (buffer != null)
        {
            SetProgress((long) request.downloadedBytes);
            var md5 = Utils.GetMD5HashFromByte(buffer);
            // md52 checks the compressed bytes as received. md51 then checks the decompressed
            // content, the same hash the pre-download comparison uses on installed files.
            if (md5 == patch.md52)
            {
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var buf = GZipData.Decompress(buffer);
                var md53 = Utils.GetMD5HashFromByte(buf);
                if (md53 != patch.md51)
                {
                    Log(md53);
                    Log(patch.md51);
                    SetResult(false);
                    yield break;
                }

                // Only data that passed both hashes is written to Temp.
                File.WriteAllBytes(path, buf);
                // The stored entry records the verified hashes and the compressed length.
                fileList.Add(patch.path, new UpdatePatch(patch.path, md53, md5, buffer.Length));
            }
            else
            {
                Log(md5);
                Log(patch.md52);
                Log(patch.md51);

                SetResult(false);
                yield break;
            }
        }
        else
        {
            SetResult(false);
            yield break;
        }

        SetResult(true);
    }


    /// <summary>
    /// Compares dotted numeric versions segment by segment as integers. 1.2.9 against 1.2.10
    /// returns true, because 9 &lt; 10 numerically rather than as text. 1.2 against 1.2.1 returns
    /// true, because an equal prefix with more server segments counts as newer. 1.2.0 against 1.2
    /// returns false. Any unparsable input yields false.
    /// </summary>
    public static bool IsNewVersion(string local, string server)
    {
        if (!TryParseVersion(local, out var localSegments) || !TryParseVersion(server, out var serverSegments))
            return false;

        var len = Math.Min(localSegments.Length, serverSegments.Length);
        for (var i = 0; i < len; i++)
        {
            if (localSegments[i] < serverSegments[i]) return true;
            if (localSegments[i] > serverSegments[i]) return false;
        }

        return localSegments.Length < serverSegments.Length;
    }

    /// <summary>
    /// Splits the trimmed string on dots, and every trimmed part must parse as an int. "1..2",
    /// "1.a" or blank input fail and leave segments null; " 1 . 2 " gives [1, 2].
    /// </summary>
    public static bool TryParseVersion(string version, out int[] segments)
    {
        segments = null;
        if (string.IsNullOrWhiteSpace(version))
            return false;

        var parts = version.Trim().Split('.');
        if (parts.Length == 0)
            return false;

        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i].Trim();
            if (string.IsNullOrEmpty(part) || !int.TryParse(part, out result[i]))
                return false;
        }

        segments = result;
        return true;
    }

    /// <summary>
    /// Only sets the flag; the running coroutines notice it on their next poll.
    /// </summary>
    public void CancelDownload()
    {
        cancel = true;
    }

    /// <summary>
    /// Installs staged files. Each existing target is first copied into Backup, then overwritten
    /// from Temp. If any step throws, files already copied are put back, or removed if they were
    /// new, before the error is reported. The finally block deletes Backup and Temp in every case,
    /// including after return true.
    /// </summary>
    private bool CopyFiles(Dictionary<string, UpdatePatch> fileList, Action<string> ErrAction)
    {
        var tempDir = Path.Combine(Application.persistentDataPath, "Temp");
        var backDir = Path.Combine(Application.persistentDataPath, "Backup");
        var success = true;
        var copiedFiles = new List<string>();
        var replacedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (Directory.Exists(backDir)) Directory.Delete(backDir, true);
            Directory.CreateDirectory(backDir);
            foreach (var p in fileList.Values)
            {
                var destPath = Path.Combine(Launch.robobuilderPath, p.path);
                var sourcePath = Path.Combine(tempDir, p.path);
                var backupPath = Path.Combine(backDir, p.path);

                var destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                if (File.Exists(destPath))
                {
                    var backupDir = Path.GetDirectoryName(backupPath);
                    if (!string.IsNullOrEmpty(backupDir) && !Directory.Exists(backupDir))
                        Directory.CreateDirectory(backupDir);

                    // Backup mirrors the install directory's relative layout, so restore can find
                    // each file by p.path.
                    File.Copy(destPath, backupPath, true);
                    replacedFiles.Add(p.path);
                }

                File.Copy(sourcePath, destPath, true);
                // Recorded only after the copy succeeds; this list drives the rollback.
                copiedFiles.Add(p.path);
            }

            return true;
        }
        catch (Exception e)
        {
            success = false;
            TryRestoreFiles(copiedFiles, replacedFiles, backDir);

            ErrAction(T("Failed to decompress, please try again"));
            Utils.WriteLog("[6]" + e);
        }
        finally
        {
            CleanupDirectory(backDir);
            CleanupDirectory(tempDir);
        }

        return success;
    }

    /// <summary>
    /// Accepts an entry only with a non-blank path, both hashes and a non-negative size. The path
    /// must also stay inside both the install directory and Temp, since the same relative path is
    /// joined to each.
    /// </summary>
    private static bool IsValidPatch(UpdatePatch patch)
    {
        return patch != null &&
               !string.IsNullOrWhiteSpace(patch.path) &&
               !string.IsNullOrWhiteSpace(patch.md51) &&
               !string.IsNullOrWhiteSpace(patch.md52) &&
               patch.size >= 0 &&
               IsInsideDirectory(Launch.robobuilderPath, patch.path) &&
               IsInsideDirectory(Path.Combine(Application.persistentDataPath, "Temp"), patch.path);
    }

    /// <summary>
    /// Resolves baseDir to an absolute root ending in one separator, then combines it with the path
    /// and normalizes ".." segments. The result must start with that root and be strictly longer.
    /// sub/a.dat passes; ../a.dat, a/../../x and "." fail. The trailing separator stops a sibling
    /// such as base2 from matching base. Rooted paths and any exception from the path APIs return
    /// false.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string relativePath)
    {
        try
        {
            if (Path.IsPathRooted(relativePath))
                return false;

            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && fullPath.Length > root.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins host and path with one slash between them and forward slashes throughout: a host
    /// ending in files or files/ plus a\b.dat ends in files/a/b.dat. Without the trailing slash,
    /// Uri would resolve against the host's parent and drop its last segment.
    /// </summary>
    private static string BuildPatchUrl(string host, string patchPath)
    {
        var normalizedHost = host.TrimEnd('/') + "/";
        var normalizedPath = patchPath.Replace("\\", "/").TrimStart('/');
        return new Uri(new Uri(normalizedHost), normalizedPath).ToString();
    }

    /// <summary>
    /// Fraction done, clamped to 0..1, with a zero total counting as complete. Example: 250 of 1000
    /// gives 0.25.
    /// </summary>
    private static float GetProgress(long current, long total)
    {
        if (total <= 0)
            return 1f;
        return Mathf.Clamp01((float) current / total);
    }

    /// <summary>
    /// Rolls back one file at a time: a file that had an original gets it copied back from backup,
    /// and a new file is deleted. Each file has its own try, so one failure is logged as [7] and
    /// the rest still proceed.
    /// </summary>
    private static void TryRestoreFiles(IEnumerable<string> copiedFiles, HashSet<string> replacedFiles, string backupPath)
    {
        foreach (var relativePath in copiedFiles)
        {
            var destPath = Path.Combine(Launch.robobuilderPath, relativePath);
            var backupFilePath = Path.Combine(backupPath, relativePath);

            try
            {
                if (replacedFiles.Contains(relativePath) && File.Exists(backupFilePath))
                {
                    var destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);
                    File.Copy(backupFilePath, destPath, true);
                }
                else if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
            }
            catch (Exception restoreError)
            {
                Utils.WriteLog("[7] restore failed: " + restoreError);
            }
        }
    }

    /// <summary>
    /// Deletes the folder on a best-effort basis, logging failures as [8] instead of throwing, so
    /// finally blocks and completion paths carry on.
    /// </summary>
    private static void CleanupDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;

        try
        {
            Directory.Delete(path, true);
        }
        catch (Exception e)
        {
            Utils.WriteLog("[8] cleanup failed: " + e);
        }
    }
}
