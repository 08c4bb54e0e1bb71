using System.Net;

namespace RalvaNex
{
    /// <summary>
    /// Network functions for probing network status
    /// </summary>
    internal class Network
    {
        /// <summary>
        /// Are we connected to the network?
        /// </summary>
        /// <returns>true if we appear to have an ip address</returns>
        public static bool IsConnected()
        {
            // Only the first address of the host entry is checked; any lookup failure counts as
            // not connected.
            try
            {
                string ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
                // The loopback address means no adapter has an address of its own.
                return ip != "127.0.0.1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Are we connected to ActiveSync?
        /// </summary>
        /// <returns>true if we appear to be using ip from ActiveSync.</returns>
        public static bool IsActiveSync()
        {
            try
            {
                string ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
                // The docking link is recognised only by these two fixed addresses on the first
                // entry.
                return ip == "169.254.2.1" || ip == "192.168.55.101"; // 169.254.2.1 is for WM5 while 192.168.55.101 is for WM6.
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Can we access internet?
        /// </summary>
        /// <returns>true if we are connected to internet</returns>
        public static bool IsInternet()
        {
            try
            {
                // Any response at all counts as internet access; the second site is tried only
                // when the first request throws.
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create("http://www.google.com/");
                HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                response.Close();
                return true;
            }
            catch
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest) WebRequest.Create("http://www.yahoo.com/");
                    HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                    response.Close();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
