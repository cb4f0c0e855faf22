// Stand-in for the update server, which can't be had here: on 127.0.0.1 it serves the version JSON,
// the patch manifest computed from a folder of the new version's files, and each file gzipped.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RoboSimUpdate;

public class UpdateServer
{
    private static readonly string[] versionPaths =
    {
        "/robobuilder/Client/win/update_robobuilder_win.json",
        "/robobuilder/Client/mac/update_robobuilder_osx.json",
        "/robobuilder/Client/linux/update_robobuilder_linux.json"
    };

    private readonly HttpListener listener = new HttpListener();
    private readonly string folder;
    private readonly string versionJson;
    private readonly string manifestJson;

    public UpdateServer(int port, string version, string folder, string[] changelogsEn, string[] changelogsZh)
    {
        string root = "http://127.0.0.1:" + port + "/";
        this.folder = folder;
        versionJson = JsonConvert.SerializeObject(new RoboSimVersionJson(version, root + "files.json")
        {
            changelogsEn = changelogsEn,
            changelogsZh = changelogsZh
        });
        var patchs = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(file =>
        {
            byte[] data = File.ReadAllBytes(file);
            byte[] gzip = GZipData.Compress(data);
            return new UpdatePatch(Path.GetRelativePath(folder, file).Replace('\\', '/'),
                Utils.GetMD5HashFromByte(data), Utils.GetMD5HashFromByte(gzip), gzip.Length);
        });
        manifestJson = JsonConvert.SerializeObject(new RoboSimUpdateJson(root + "patch/", patchs.ToArray()));
        listener.Prefixes.Add(root);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }

            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            string file = path.StartsWith("/patch/") ? Path.Combine(folder, path.Substring("/patch/".Length)) : null;
            byte[] body = versionPaths.Contains(path) ? Encoding.UTF8.GetBytes(versionJson)
                : path == "/files.json" ? Encoding.UTF8.GetBytes(manifestJson)
                : File.Exists(file) ? GZipData.Compress(File.ReadAllBytes(file))
                : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                context.Response.OutputStream.Write(body);
            }
            context.Response.Close();
        }
    }

    /// <summary>Arguments: port, version, folder, then the English and the Chinese changelog, entries split at '|'.</summary>
    public static void Main(string[] args)
    {
        new UpdateServer(int.Parse(args[0]), args[1], Path.GetFullPath(args[2]),
            args.ElementAtOrDefault(3)?.Split('|'), args.ElementAtOrDefault(4)?.Split('|')).Start();
        Console.WriteLine($"Update server for version {args[1]} on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }
}
