using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using PRIBETRO.Engine;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The player on a temporary folder: its data folder, StreamingAssets and SD card, and a copy of the patch server's
// sample folder served on free loopback ports. Each Run is a start of the program, with the screen it shows.
public sealed class Player : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("launcher").FullName;
    public readonly int Port = FreePort(), BackupPort = FreePort();
    readonly List<PatchServer> m_Servers = new List<PatchServer>();

    public string Data { get { return Root + "/data"; } }
    public string Patch { get { return Data + "/patch/"; } }
    public string Streaming { get { return Root + "/StreamingAssets"; } }
    public string Served { get { return Root + "/server"; } }
    public LaunchScene Scene { get; private set; }

    public Player()
    {
        CopyDir(AppContext.BaseDirectory + "StreamingAssets", Streaming);
        CopyDir(AppContext.BaseDirectory + "sample", Served);
        File.WriteAllText(Streaming + "/build_config.txt", string.Format("OPEN_LOG=1\nversion_url=http://127.0.0.1:{0}/get_version\nversion_backup_url=http://127.0.0.1:{1}/get_version\n" +
            "package_url=http://127.0.0.1:{0}/get_channel_package_url?channel={{0}}\npackage_backup_url=http://127.0.0.1:{1}/get_channel_package_url?channel={{0}}\n", Port, BackupPort));
        Directory.CreateDirectory(Root + "/sdcard");
        Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Root + "/sdcard");
        Application.persistentDataPath = Data;
        Application.streamingAssetsPath = Streaming;
        CClientVersion.g_VersionInfo = "100";
        Screen.width = 1280;
        Screen.height = 720;
    }

    public void Serve(int port)
    {
        m_Servers.Add(new PatchServer(Served, port));
    }

    // A new process: fresh singletons, which read the player's folders once, and the log on.
    public void NewProcess()
    {
        foreach (Type type in new[] { typeof(PatchMgr), typeof(Launcher) })
            type.GetField("s_Inst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(type, true));
        UnityEngine.Debug.logger.logEnabled = true;
    }

    // Starts the program; each input line is asked for when a message box is open. Returns the screen.
    public string Run(params Func<string>[] input)
    {
        NewProcess();
        TextWriter console = Console.Out;
        StringWriter screen = new StringWriter();
        Console.SetOut(screen);
        try
        {
            Scene = new LaunchScene();
            Scene.Run(new Script(input));
        }
        finally
        {
            Console.SetOut(console);
        }
        return screen.ToString();
    }

    public void Dispose()
    {
        m_Servers.ForEach(s => s.Stop());
        Directory.Delete(Root, true);
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void CopyDir(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    sealed class Script : TextReader
    {
        readonly Queue<Func<string>> m_Lines;

        public Script(Func<string>[] lines)
        {
            m_Lines = new Queue<Func<string>>(lines);
        }

        public override string ReadLine()
        {
            return m_Lines.Count > 0 ? m_Lines.Dequeue()() : null;
        }
    }
}
