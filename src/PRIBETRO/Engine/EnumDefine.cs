/*
 * Values for a file's patch state, the stage the game launcher reports, and its final result.
 */
namespace PRIBETRO.Engine
{
    public enum EnumFilePatchStatus
    {
        NotPatched,
        Patched,
        Deleted
    }

    public enum EnumLauncherStatus
    {
        LoadGameLauncher,
        LoadCommon,
        LoadMain,
        PreloadResource,
        Done
    }

    public enum EnumLauncherResult
    {
        SUCCEEDED,
        Failed
    }
}
