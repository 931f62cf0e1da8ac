// Stand-in for the game's version and patch server, serving a folder on a loopback port (shared/DESIGN.md):
//   GET /get_version                    {"min_ver", "max_ver", "resource_url"}: max_ver is the highest version folder,
//                                       min_ver that folder's min_ver.txt, resource_url this server's address
//   GET /get_channel_package_url?channel=C  {"package_url"} of packages/C.apk, when the folder holds it
//   GET /<ver>/android/assets/checksum.asset.bd  a checksum bundle built from the files under <ver>/android/assets/
//   any other path                      the file the folder holds there, else 404
// Start: PatchServer FOLDER PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

public class PatchServer
{
    const string CHECKSUM_BUNDLE = "/android/assets/checksum.asset.bd";

    readonly HttpListener m_Listener = new HttpListener();
    readonly string m_Folder;
    readonly string m_Address;

    public PatchServer(string folder, int port)
    {
        m_Folder = Path.GetFullPath(folder);
        m_Address = "http://127.0.0.1:" + port + "/";
        m_Listener.Prefixes.Add(m_Address);
        m_Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        PatchServer server = new PatchServer(args[0], int.Parse(args[1]));
        Console.WriteLine("PatchServer serves " + server.m_Folder + " at " + server.m_Address);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Stop()
    {
        m_Listener.Close();
    }

    void Serve()
    {
        while (m_Listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = m_Listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            byte[] body;
            try
            {
                body = Answer(context.Request);
            }
            catch (Exception)
            {
                body = null;
            }
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    byte[] Answer(HttpListenerRequest request)
    {
        string path = request.Url.AbsolutePath;
        if (path == "/get_version")
        {
            int max = Directory.GetDirectories(m_Folder).Select(Path.GetFileName).Where(n => int.TryParse(n, out _)).Max(int.Parse);
            string min = File.ReadAllText(Path.Combine(m_Folder, max.ToString(), "min_ver.txt")).Trim();
            return Json(new Dictionary<string, object> { ["min_ver"] = min, ["max_ver"] = max, ["resource_url"] = m_Address });
        }
        if (path == "/get_channel_package_url")
        {
            string package = "packages/" + request.QueryString["channel"] + ".apk";
            return File.Exists(Path.Combine(m_Folder, package)) ? Json(new Dictionary<string, object> { ["package_url"] = m_Address + package }) : null;
        }
        string file = m_Folder + path;
        if (path.EndsWith(CHECKSUM_BUNDLE))
            return ChecksumBundle(file.Substring(0, file.Length - "checksum.asset.bd".Length), path.Split('/')[1]);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    static byte[] ChecksumBundle(string assetsDir, string version)
    {
        if (!Directory.Exists(assetsDir)) return null;
        CResourceCheckSumData data = new CResourceCheckSumData();
        foreach (string file in Directory.GetFiles(assetsDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            byte[] bytes = File.ReadAllBytes(file);
            string name = "assets/" + Path.GetRelativePath(assetsDir, file).Replace('\\', '/');
            data.AddNewData(name, bytes.Length, Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(), string.Empty, int.Parse(version), 0);
        }
        return Json(new Dictionary<string, object> { ["checksum.asset"] = data });
    }

    static byte[] Json(object value)
    {
        return JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { IncludeFields = true });
    }
}
