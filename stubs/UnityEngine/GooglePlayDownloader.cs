// Stand-in for the Google Play expansion-file (OBB) plug-in, answering from this machine: the environment variable
// EXTERNAL_STORAGE names the device's external storage, whose Android/obb folder holds the expansion files.
// FetchOBB can reach no store here: it only says that it was asked.
using System;
using System.IO;

public static class GooglePlayDownloader
{
    public static string GetExpansionFilePath()
    {
        string storage = Environment.GetEnvironmentVariable("EXTERNAL_STORAGE");
        return string.IsNullOrEmpty(storage) || !Directory.Exists(storage) ? null : Path.Combine(storage, "Android", "obb");
    }

    public static string GetMainOBBPath(string expansionFilePath)
    {
        string[] found = Directory.Exists(expansionFilePath) ? Directory.GetFiles(expansionFilePath, "main.*.obb") : new string[0];
        return found.Length > 0 ? found[0] : null;
    }

    public static void FetchOBB()
    {
        Console.WriteLine("GooglePlayDownloader.FetchOBB: no store to fetch the OBB from here");
    }
}
