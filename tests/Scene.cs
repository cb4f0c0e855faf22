/*
 * Builds a throwaway launcher environment for each test and removes it on Dispose. The constructor
 * resets the player loop and points Application paths at a new temporary folder. It then copies
 * the built StreamingAssets there, loads a language, prepares a release folder and picks a
 * loopback port for the update address. Tests then call Serve or Answer to listen on that port,
 * Start to build the launcher, and Get, Set, Text and Shown to read its private fields by
 * reflection. Application, Screen and environment state are process-wide, so the assembly turns
 * test parallelization off.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using RoboSim;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The launcher as the program builds it, in a temp folder with the built StreamingAssets (language
/// files and the RoboBuilder stand-in), against an update server on a free loopback port.
/// </summary>
public sealed class Scene : IDisposable
{
    public readonly string root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Files the update server offers: a copy of the installed program with its version set to
    /// 2.0.0 and parts.txt changed.
    /// </summary>
    public readonly string release;
    public readonly int port;
    public Launch launch;
    private UpdateServer server;
    private HttpListener answer;

    public Scene(string language = "en-US")
    {
        // Reset first so objects and queued work from an earlier test are gone before this one
        // builds anything.
        PlayerLoop.Reset();
        Application.platform = RuntimePlatform.LinuxPlayer;
        Screen.currentResolution = new Resolution { width = 1920, height = 1080 };
        // Paths are set before the copy and the language load, which both use streamingAssetsPath.
        Application.streamingAssetsPath = Path.Combine(root, "StreamingAssets");
        Application.persistentDataPath = Path.Combine(root, "data");
        Copy(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), Application.streamingAssetsPath);
        SingletonObject<LocalizationManager>.instance.LoadLocalesFile(language);
        release = Path.Combine(root, "release");
        Copy(Installed(""), release);
        File.WriteAllText(Path.Combine(release, "RoboBuilder_Data", "StreamingAssets", "version"), "2.0.0");
        File.WriteAllText(Path.Combine(release, "RoboBuilder_Data", "parts.txt"), "new parts");
        // Binding to port 0 lets the OS assign a port, which is read and then released for the
        // server to use later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The value pairs the https update prefix with this loopback port, where Serve or Answer
        // listens.
        Environment.SetEnvironmentVariable("URL_REWRITE", $"https://updates.example/=http://127.0.0.1:{port}/");
    }

    public string Installed(string path)
    {
        return Path.Combine(Application.streamingAssetsPath, "RoboBuilder", path);
    }

    public string InstalledVersion
    {
        get { return File.ReadAllText(Installed("RoboBuilder_Data/StreamingAssets/version")); }
    }

    public void Serve(string version = "2.0.0")
    {
        server = new UpdateServer(port, version, release, new[] { "Faster start", " ", "New parts" }, new[] { "启动更快", "新零件" });
        server.Start();
    }

    // Answers every request with the same body, for server data that the stand-in never sends.
    public void Answer(string body)
    {
        answer = new HttpListener();
        answer.Prefixes.Add($"http://127.0.0.1:{port}/");
        answer.Start();
        // GetContext handles one request at a time, and every path gets the same body while the
        // listener is listening.
        Task.Run(() =>
        {
            while (answer.IsListening)
            {
                var context = answer.GetContext();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public Launch Start()
    {
        // One frame runs after building so the launcher's first-frame work is done before the test
        // inspects it.
        launch = Program.BuildScene();
        PlayerLoop.RunFrame();
        return launch;
    }

    public T Get<T>(string field)
    {
        return (T)Field(field).GetValue(launch);
    }

    public void Set(string field, object value)
    {
        Field(field).SetValue(launch, value);
    }

    private static FieldInfo Field(string name)
    {
        // Only private instance fields of Launch are found; a wrong name gives null here and a
        // NullReferenceException in Get or Set.
        return typeof(Launch).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public string Text(string field)
    {
        return Get<Text>(field).text;
    }

    public bool Shown(string field)
    {
        // activeSelf is the object's own flag, so a hidden parent does not make this false.
        return Get<Component>(field).gameObject.activeSelf;
    }

    public void RunUntil(Func<bool> until)
    {
        // The condition is checked again afterwards, so stopping at the limit fails the test with
        // "timed out".
        PlayerLoop.Run(until, 10);
        Assert.True(until(), "timed out");
    }

    /// <summary>What the started RoboBuilder stand-in said, waiting a little for it.</summary>
    public string MainProgramSaid()
    {
        string log = Installed("RoboBuilder.log");
        // Polls up to 100 times, 50 ms apart, for about five seconds, and returns null if the log
        // never appears.
        for (int i = 0; i < 100 && !File.Exists(log); i++)
        {
            System.Threading.Thread.Sleep(50);
        }
        return File.Exists(log) ? File.ReadAllText(log) : null;
    }

    public static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // File.Copy without overwrite throws if a target already exists.
            File.Copy(file, target);
        }
    }

    public void Dispose()
    {
        // The servers are closed and the loop is reset before root is deleted recursively, which
        // removes the release and data folders with it.
        server?.Stop();
        answer?.Close();
        PlayerLoop.Reset();
        Directory.Delete(root, true);
    }
}
