// Stand-in for the device plug-in that reports the network state: read from this machine's network interfaces.
using System.Linq;
using System.Net.NetworkInformation;

namespace OutGame
{
    public enum NetworkInfo { NotReachable, ReachableViaLocalAreaNetwork }

    public static class NativeUtility
    {
        public static NetworkInfo GetNetworkInfo()
        {
            bool up = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return up ? NetworkInfo.ReachableViaLocalAreaNetwork : NetworkInfo.NotReachable;
        }
    }
}
