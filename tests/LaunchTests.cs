/*
 * Runs the whole launch through the launch scene and checks what reaches standard output, along
 * with files on disk and the window's state. Each test makes a Player, changes its folders, served
 * files, version or screen, and runs it. Ok, Cancel or a lambda supplies each line typed at the
 * message box, and a lambda can change the setup before it answers. Expected texts come through L,
 * so they follow the loaded language table.
 */
using System;
using System.IO;
using System.IO.Compression;
using OutGame;
using UnityEngine;
using Xunit;

// Jobs 1-7, 12 and 13 of shared/DESIGN.md, through the launch scene as the example builds it.
public class LaunchTests
{
    public static readonly Func<string> Ok = () => "ok", Cancel = () => "cancel";

    /// <summary>
    /// GetString gives back the key itself when the table lacks it.
    /// </summary>
    public static string L(string key)
    {
        return LocalStringInternal.GetString(key);
    }

    static string VersionServerFailed
    {
        // The network state of this machine picks the expected text, so the tests pass with or
        // without a network.
        get { return L(NativeUtility.GetNetworkInfo() == NetworkInfo.NotReachable ? "LaunchText11" : "LaunchText12"); }
    }

    [Fact]
    public void StartShowsTheWindowScaledTo16By9AndWithoutObbAsksGooglePlayAndGoesOn()
    {
        using Player player = new Player();
        Screen.width = 2400;
        Screen.height = 1080;
        string screen = player.Run();
        Assert.True(player.Scene.Window.activeInHierarchy);
        // The canvas for 2400x1080 is 2400 * 720 / 1080 = 1600 wide, and 1600 / 1280 = 1.25.
        Assert.Equal(1.25f, player.Scene.Window.transform.localScale.x);
        Assert.Contains("GooglePlayDownloader.FetchOBB", screen);
        Assert.Contains(L("LaunchText2"), screen);
    }

    [Fact]
    public void NoPersistentDataFolderAsksForARestartAndQuits()
    {
        using Player player = new Player();
        Application.persistentDataPath = string.Empty;
        string screen = player.Run(Ok);
        // The whole output must be exactly this: one message, the prompt, then the quit.
        Assert.Equal(L("LaunchText1") + "\n[ok / cancel]\nApplication.Quit\n", screen);
    }

    [Fact]
    public void BuildConfigInThePatchFolderWinsOverStreamingAssetsAndOpenLogSwitchesTheLog()
    {
        using Player player = new Player();
        player.Serve(player.Port);
        // The first run, with no build_config.txt in the patch folder, must print log lines.
        Assert.Contains("[log]", player.Run(Cancel));
        Directory.CreateDirectory(player.Patch);
        int closed = Player.FreePort();
        // Both version URLs point at a free port where no server was started, so both requests
        // fail.
        File.WriteAllText(player.Patch + "build_config.txt", string.Format("OPEN_LOG=0\nversion_url=http://127.0.0.1:{0}/get_version\nversion_backup_url=http://127.0.0.1:{0}/get_version\n", closed));
        string screen = player.Run();
        // OPEN_LOG=0 in the patch folder must silence the log.
        Assert.DoesNotContain("[log]", screen);
        Assert.Contains(VersionServerFailed, screen);
    }

    [Fact]
    public void MainObbIsExtractedWholeOnceAndTheLaunchGoesOn()
    {
        using Player player = new Player();
        Directory.CreateDirectory(player.Root + "/sdcard/Android/obb");
        byte[] big = new byte[1500000];
        // Seeded random data is the same on every run and lets the extracted copy be compared byte
        // for byte.
        new Random(1).NextBytes(big);
        using (ZipArchive obb = ZipFile.Open(player.Root + "/sdcard/Android/obb/main.100.game.obb", ZipArchiveMode.Create))
        {
            using (Stream entry = obb.CreateEntry("assets/media/big.bin").Open())
                entry.Write(big);
            // An empty second entry makes the expected count 2 of 2.
            obb.CreateEntry("assets/media/empty.bin");
        }
        string screen = player.Run();
        Assert.Contains(string.Format(L("LaunchText33"), 2, 2), screen);
        Assert.Contains(L("LaunchText2"), screen);
        Assert.Equal(big, File.ReadAllBytes(player.Patch + "media/big.bin"));
        Assert.True(File.Exists(player.Patch + "obb.txt"));
        // A second run must not extract again from 0 of 2.
        Assert.DoesNotContain(string.Format(L("LaunchText33"), 0, 2), player.Run());
    }

    [Fact]
    public void NoExternalStorageSaysSoAndQuits()
    {
        using Player player = new Player();
        // A folder that does not exist makes the stub's GetExpansionFilePath return null.
        Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", player.Root + "/missing");
        string screen = player.Run(Ok);
        Assert.EndsWith(L("LaunchText35") + "\n[ok / cancel]\nApplication.Quit\n", screen);
    }

    [Fact]
    public void VersionCheckFailsWithBothServersDownAndOkRetriesThroughTheBackup()
    {
        using Player player = new Player();
        string screen = player.Run(() =>
        {
            // The backup server starts only when the first prompt is answered, so the first check
            // fails and the retry can reach it.
            player.Serve(player.BackupPort);
            return "ok";
        }, Cancel);
        Assert.Contains(VersionServerFailed + "\n[ok / cancel]\n", screen);
        Assert.EndsWith(string.Format(L("LaunchText4"), "0.1") + "\n10%\n[ok / cancel]\nApplication.Quit\n", screen);
    }

    [Fact]
    public void VersionAnswersThatDoNotParseFailTheVersionCheck()
    {
        using Player player = new Player();
        // A min_ver that is not a number must fail the check. The second run then points both URLs
        // at another path on the same server, which must fail too.
        File.WriteAllText(player.Served + "/101/min_ver.txt", "abc");
        player.Serve(player.Port);
        string screen = player.Run();
        Assert.Contains(VersionServerFailed, screen);
        Directory.CreateDirectory(player.Patch);
        File.WriteAllText(player.Patch + "build_config.txt", string.Format("version_url=http://127.0.0.1:{0}/101/android/Android\nversion_backup_url=http://127.0.0.1:{0}/101/android/Android\n", player.Port));
        screen = player.Run();
        Assert.Contains(VersionServerFailed, screen);
    }

    [Fact]
    public void UpToDateLaunchesFromStreamingAssetsAfterClearingAStaleGameCache()
    {
        using Player player = new Player();
        // With folder 101 removed, 101 is no longer the highest version served.
        Directory.Delete(player.Served + "/101", true);
        Directory.CreateDirectory(player.Data + "/GameCache");
        File.WriteAllText(player.Data + "/GameCache/version.txt", "99");
        File.WriteAllText(player.Data + "/GameCache/stale.txt", "stale");
        player.Serve(player.Port);
        string screen = player.Run();
        Assert.DoesNotContain(L("LaunchText3"), screen);
        Assert.Contains("[log] Launcher11 launchCode = 6", screen);
        Assert.Contains(L("LaunchText19") + "\n15%\n36%\n57%\n78%\n100%\n", screen);
        Assert.EndsWith(L("LaunchText21") + "\n", screen);
        Assert.False(player.Scene.Window.activeInHierarchy);
        Assert.False(File.Exists(player.Data + "/GameCache/stale.txt"));
        Assert.Equal("100", File.ReadAllText(player.Data + "/GameCache/version.txt"));
    }

    [Fact]
    public void DevelopmentBuildLaunchesWithNoServer()
    {
        using Player player = new Player();
        // No server is started, so this launch must not need one.
        CClientVersion.g_VersionInfo = "DevelopmentBuild";
        string screen = player.Run();
        Assert.DoesNotContain(L("LaunchText2"), screen);
        Assert.EndsWith(L("LaunchText21") + "\n", screen);
    }

    [Fact]
    public void MissingLauncherBundleFailsTheLaunch()
    {
        using Player player = new Player();
        CClientVersion.g_VersionInfo = "DevelopmentBuild";
        File.Delete(player.Streaming + "/assets/fblobby/gamelauncher.prefab.bd");
        string screen = player.Run(Ok);
        Assert.EndsWith(L("LaunchText20") + "\n[ok / cancel]\nApplication.Quit\n", screen);
    }

    [Fact]
    public void TooOldAnEngineOpensTheChannelPackageFromTheBackupServerAndQuits()
    {
        using Player player = new Player();
        File.WriteAllText(player.Served + "/101/min_ver.txt", "101");
        // min_ver 101 is above the build's 100. The package is moved away so the first lookup gets
        // a 404, and the second answer puts it back before ok, so the backup server's package URL
        // is opened.
        File.Move(player.Served + "/packages/android.apk", player.Root + "/android.apk");
        player.Serve(player.BackupPort);
        string screen = player.Run(Ok, () =>
        {
            File.Move(player.Root + "/android.apk", player.Served + "/packages/android.apk");
            return "ok";
        });
        Assert.EndsWith(L("LaunchText10") + "\n[ok / cancel]\n" + L("LaunchText10") + "\n[ok / cancel]\nApplication.OpenURL http://127.0.0.1:" + player.BackupPort + "/packages/android.apk\nApplication.Quit\n", screen);
    }
}
