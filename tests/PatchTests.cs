/*
 * Drives the launcher's patch flow from start to end. Each test builds a Player on a fresh
 * temporary folder, serves its copy of the sample server folder, and calls Run. Run's arguments
 * answer the message boxes in order, and the test checks the returned screen text and the files
 * under the patch folder. Inputs written as lambdas change the served files at the moment a box is
 * answered, so the next download sees different data. The last three tests serve nothing and call
 * PatchMgr or Launcher directly.
 */
using System;
using System.IO;
using PRIBETRO.Engine;
using Xunit;
using static LaunchTests;

// Jobs 8-11 and 14-16 of shared/DESIGN.md.
public class PatchTests
{
    [Fact]
    public void PatchListFetchesTheManifestDeletesWhatTheServerDroppedAndOkRetriesAFailure()
    {
        using Player player = new Player();
        // Taking the version-101 manifest off the server means the first fetch finds nothing, so
        // the retry box appears.
        File.Move(player.Served + "/101/android/Android", player.Root + "/Android");
        Directory.CreateDirectory(player.Patch + "assets/data");
        // A patched file that the 101 manifest no longer lists, which the run has to delete.
        File.WriteAllText(player.Patch + "assets/data/old.bd", "old 100\n");
        player.Serve(player.Port);
        string screen = player.Run(() =>
        {
            // The first answer puts the manifest back before saying ok, so the retried fetch can
            // succeed.
            File.Move(player.Root + "/Android", player.Served + "/101/android/Android");
            return "ok";
        }, Cancel);
        Assert.Contains(L("LaunchText13") + "\n[ok / cancel]\n", screen);
        Assert.Contains(string.Format(L("LaunchText4"), "0.1"), screen);
        Assert.Equal("manifest 101\n", File.ReadAllText(player.Patch + "Android"));
        Assert.False(File.Exists(player.Patch + "assets/data/old.bd"));
    }

    [Fact]
    public void ConfirmShowsTheSizeInKbOrMbAndCancelQuits()
    {
        using Player player = new Player();
        player.Serve(player.Port);
        string screen = player.Run(Cancel);
        // With the sample unchanged, the confirm shows 0.1 and 10%, and cancelling makes
        // Application.Quit the last line.
        Assert.EndsWith(string.Format(L("LaunchText4"), "0.1") + "\n10%\n[ok / cancel]\nApplication.Quit\n", screen);
        // 3 << 20 is 3,145,728 bytes, which is 3.0 in megabytes, so the other size text is shown.
        File.WriteAllBytes(player.Served + "/101/android/assets/data/big.bd", new byte[3 << 20]);
        Assert.Contains(string.Format(L("LaunchText5"), "3.0"), player.Run(Cancel));
    }

    [Fact]
    public void DownloadResumesAfterAWrongSizeAndTheNextStartLaunchesThePatch()
    {
        using Player player = new Player();
        string assets = player.Served + "/101/android/assets/";
        // Serving the same code bundle as StreamingAssets keeps it out of the patch, so its status
        // below is NotPatched.
        File.Copy(player.Streaming + "/assets/res/code.bytes.bd", assets + "res/code.bytes.bd", true);
        // Ten 100-byte files add 1000 bytes, which lifts the shown size from 0.1 to 1.1.
        for (int i = 0; i < 10; i++)
            File.WriteAllBytes(assets + "data/f" + i + ".bd", new byte[100]);
        player.Serve(player.Port);
        // Says ok only after appending to a served file, so that file no longer matches what the
        // confirm counted and a retry box follows.
        Func<string> growThenOk(string file) => () =>
        {
            File.AppendAllText(assets + file, "grown");
            return "ok";
        };
        string screen = player.Run(growThenOk("data/f0.bd"), Ok, growThenOk("data/new.bd"), Ok, Ok);
        // Two retry boxes split the screen into exactly three pieces, and the third confirm shows
        // only the 0.1 left after the earlier tries.
        string[] tries = screen.Split(L("LaunchText15") + "\n[ok / cancel]\n");
        Assert.Equal(3, tries.Length);
        Assert.Contains(string.Format(L("LaunchText4"), "1.1"), tries[0]);
        Assert.Contains(L("LaunchText6").Split('{')[0], tries[0]);
        Assert.Contains(string.Format(L("LaunchText4"), "1.1"), tries[1]);
        Assert.Contains(string.Format(L("LaunchText4"), "0.1"), tries[2]);
        Assert.EndsWith(L("LaunchText21") + "\n", screen);
        // The copy grown during the second try is the one kept in the patch.
        Assert.Equal("new 101\ngrown", File.ReadAllText(player.Patch + "assets/data/new.bd"));
        Assert.Equal("101", File.ReadAllText(player.Patch + "version.txt"));
        Assert.False(File.Exists(player.Patch + "patching.txt"));

        // A second start with the server still up offers no patch and launches with code 3.
        screen = player.Run();
        Assert.DoesNotContain(L("LaunchText3"), screen);
        Assert.Contains("[log] Launcher11 launchCode = 3", screen);
        Assert.EndsWith(L("LaunchText21") + "\n", screen);
        // Files that were downloaded are Patched, with a path under the patch folder. old.bd is
        // Deleted and has no path.
        PatchMgr mgr = PatchMgr.Inst;
        Assert.Equal(EnumFilePatchStatus.Patched, mgr.GetFilePatchStatus("assets/fblobby/gamelauncher.prefab.bd"));
        Assert.Equal(player.Patch + "assets/fblobby/gamelauncher.prefab.bd", mgr.GetBundlePathInLocalPatchedDict("assets/fblobby/gamelauncher.prefab.bd"));
        Assert.Equal(EnumFilePatchStatus.Deleted, mgr.GetFilePatchStatus("assets/data/old.bd"));
        Assert.Null(mgr.GetBundlePathInLocalPatchedDict("assets/data/old.bd"));
        Assert.Equal(EnumFilePatchStatus.NotPatched, mgr.GetFilePatchStatus("assets/res/code.bytes.bd"));
        Assert.Equal("101", mgr.GameVersion);
    }

    [Fact]
    public void ChangedCodeBundleIsDownloadedThenAsksForARelaunch()
    {
        using Player player = new Player();
        string code = player.Served + "/101/android/assets/res/code.bytes.bd";
        player.Serve(player.Port);
        Func<string> serveThenOk(string text) => () =>
        {
            // Each answer rewrites the served code bundle first, so the first download gets code
            // 666 and ends in a retry, and the second gets code 101.
            File.WriteAllText(code, text);
            return "ok";
        };
        string screen = player.Run(serveThenOk("code 666\n"), serveThenOk("code 101\n"), Ok, Ok);
        Assert.Contains(L("LaunchText15") + "\n[ok / cancel]\n", screen);
        // A new code bundle ends the run with the relaunch box and a quit instead of launching.
        Assert.EndsWith(L("LaunchText1") + "\n[ok / cancel]\nApplication.Quit\n", screen);
        Assert.Equal("code 101\n", File.ReadAllText(player.Patch + "assets/res/code.bytes.bd"));
        Assert.EndsWith(L("LaunchText21") + "\n", player.Run());
    }

    [Fact]
    public void GameQueriesAnswerFromTheBuildItsConfigAndItsFolders()
    {
        using Player player = new Player();
        // Resets the singletons without starting the launcher, so the queries see only what Player
        // set up.
        player.NewProcess();
        PatchMgr mgr = PatchMgr.Inst;
        Assert.Equal(100, mgr.EngineVersion);
        Assert.Equal("android", mgr.GetChannelName());
        // True while GameData/Version.txt is missing. Writing 100 there, which equals
        // EngineVersion, turns it false.
        Assert.True(mgr.NeedCopySyncLoadResource());
        mgr.AddFile("GameData/Version.txt", "100");
        Assert.False(mgr.NeedCopySyncLoadResource());

        mgr.AddFile("patch/build_config.txt", "ONLINE_TEST=1");
        // LoadBuildConfig is an enumerator, and it is run to its end so the ONLINE_TEST flag is
        // read before the channel is asked for.
        for (var config = mgr.LoadBuildConfig(); config.MoveNext();) { }
        Assert.Equal("online_test_android", mgr.GetChannelName());

        // A version that is not a number gives EngineVersion -1 and makes the copy needed again.
        CClientVersion.g_VersionInfo = "DevelopmentBuild";
        Assert.Equal(-1, mgr.EngineVersion);
        Assert.Equal("DevelopmentBuild", mgr.GameVersion);
        Assert.True(mgr.NeedCopySyncLoadResource());
    }

    [Fact]
    public void FilesAndFoldersUnderThePersistentFolderAreAddedAndRemoved()
    {
        using Player player = new Player();
        player.NewProcess();
        // The path is relative to persistentDataPath, which Player points at Data.
        PatchMgr.Inst.AddFile("saves/a.txt", "slot");
        Assert.Equal("slot", File.ReadAllText(player.Data + "/saves/a.txt"));
        PatchMgr.Inst.RemoveFile("saves/a.txt");
        Assert.False(File.Exists(player.Data + "/saves/a.txt"));
        PatchMgr.Inst.AddFile("saves/b.txt", "slot");
        // Removes the folder even though b.txt is still in it.
        PatchMgr.Inst.RemoveDir("saves");
        Assert.False(Directory.Exists(player.Data + "/saves"));
    }

    [Fact]
    public void CodeBytesRoundTripAndLuaDecryptTakesOnlyDataWithItsHead()
    {
        byte[] code = System.Text.Encoding.UTF8.GetBytes("print('hello')");
        // A copy is encrypted so that code stays the plaintext to compare with.
        byte[] encrypted = Launcher.Inst.Encrypt((byte[])code.Clone());
        Assert.NotEqual(code, encrypted);
        Assert.Equal(code, Launcher.Inst.Decrypt(encrypted));
        // Data without the head comes back as the very same array.
        Assert.Same(code, Launcher.Inst.LuaDecrypt(code));
        byte[] headed = System.Text.Encoding.UTF8.GetBytes("163.@LUAHEAD\0\0\0");
        Assert.Equal(new byte[] { 0x55, 0xAA, 0x54 }, Launcher.Inst.LuaDecrypt(headed));
    }
}
