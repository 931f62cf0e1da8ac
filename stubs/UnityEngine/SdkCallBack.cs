// Stand-in for the tracking SDK's callback: there is no tracking service here, so an event goes nowhere.
public static class SdkCallBack
{
    public static void DownLoad_ForTrack(int step, string eventName) { }
}
