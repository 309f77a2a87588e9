/*
 * Holds a folder enum whose member equals Environment.SpecialFolder.InternetCache, so it can be
 * cast straight back. Also holds a port search over one snapshot of the machine's active TCP
 * listeners.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Utils
{
    public static class Interop
    {
        public enum KnownFolder
        {
            InternetCache = Environment.SpecialFolder.InternetCache
        }

        public static class Win32API
        {
            // the first of attempts ports from first on that nothing listens on, else -1
            public static int GetNextVacantPort(int first, uint attempts)
            {
                IPEndPoint[] listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                // With first 8081 and attempts 10, ports 8081 to 8090 are checked. If only 8081 is
                // busy, 8082 is returned.
                for (int port = first; port < first + attempts; port++)
                {
                    // Only the port is compared, so a listener on any address makes the port count
                    // as taken.
                    if (!listeners.Any(listener => listener.Port == port))
                    {
                        return port;
                    }
                }
                return -1;
            }
        }
    }
}
