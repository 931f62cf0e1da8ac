// Stand-in for the game: what the launcher prefab's script does once instantiated. It reports to Launcher.Inst that it
// loads its main part, then preloads its resources with rising progress, then that it has started.
using System.Collections;
using PRIBETRO.Engine;
using UnityEngine;

public class GameLauncher : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(LaunchCoroutine());
    }

    IEnumerator LaunchCoroutine()
    {
        Launcher.Inst.Status = EnumLauncherStatus.LoadMain;
        yield return null;
        Launcher.Inst.Status = EnumLauncherStatus.PreloadResource;
        for (int i = 1; i <= 4; i++)
        {
            Launcher.Inst.PreloadResourceProgress = i / 4f;
            yield return null;
        }
        Launcher.Inst.Result = EnumLauncherResult.SUCCEEDED;
        Launcher.Inst.Status = EnumLauncherStatus.Done;
    }
}
