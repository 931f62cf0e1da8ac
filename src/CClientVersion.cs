// The engine version this build ships as; "DevelopmentBuild" skips patching.
public class CClientVersion
{
    public static string g_VersionInfo = "100";
}
