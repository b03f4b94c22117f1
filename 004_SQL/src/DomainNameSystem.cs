/*
 * Answers simple network questions about a host name using .NET name resolution and ICMP: whether
 * the name resolves, whether its first address answers a ping, and what that first address is as
 * text. Each method reports failure by returning false or an empty string instead of throwing. Two
 * of them return that result at once when no network interface is up. SQLUniversal calls
 * ResolveIPfromDNS to put an address into its connection strings.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace SQL
{
    public class DomainNameSystem
    {
        public DomainNameSystem()
        {

        }
        /// <summary>
        /// Returns true whenever Dns.GetHostEntry completes without an exception, whatever
        /// addresses it returns. Returns false if no network is available or the lookup throws.
        /// </summary>
        public bool CheckForDNSRecord(string hostname)
        {
            bool returnValue = false;
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                IPHostEntry host;
                try
                {
                    host = Dns.GetHostEntry(hostname);
                    returnValue = true;
                }
                catch
                {
                    returnValue = false;
                }
                host = null;
            }
            return returnValue;
        }

        /// <summary>
        /// Resolution runs before the network check, so a lookup is still attempted with no
        /// network. An empty AddressList makes the [0] index throw, which the catch turns into
        /// false.
        /// </summary>
        public bool PingHost(string hostname)
        {
            bool returnValue = false;
            string ipAddress = "";
            try
            {
                IPHostEntry host = Dns.GetHostEntry(hostname);
                ipAddress = host.AddressList[0].ToString(); // returns first ip address
                returnValue = true;
            }
            catch
            {
                returnValue = false;
            }

            if (returnValue == true)
            {
                returnValue = false;

                // The ping uses TTL 128 with the don't-fragment flag set, a 32-byte zeroed payload
                // and a 1000 ms timeout. Only a reply with IPStatus.Success counts as reachable.
                PingOptions options = new PingOptions(128, true);

                Ping pingSender = new Ping();
                byte[] dataBuffer = new byte[32];
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    try
                    {
                        PingReply reply = pingSender.Send(ipAddress, 1000, dataBuffer, options);
                        if (reply != null)
                        {
                            if (reply.Status == IPStatus.Success)
                            {
                                returnValue = true;
                            }
                            else
                            {
                                returnValue = false;
                            }
                        }
                        else
                        {
                            returnValue = false;
                        }
                        reply = null;
                    }
                    catch
                    {
                        returnValue = false;
                    }
                }
                dataBuffer = null;
                pingSender.Dispose();
                pingSender = null;
            }
            GC.Collect();
            return returnValue;
        }

        /// <summary>
        /// Returns the text of the first resolved address, in whatever order the resolver lists
        /// them. It returns an empty string when no network is available or resolution throws.
        /// </summary>
        public string ResolveIPfromDNS(string hostname)
        {

            string returnValue = "";
            if (NetworkInterface.GetIsNetworkAvailable())
            { 
                IPHostEntry host;
                try
                {
                    host = Dns.GetHostEntry(hostname);
                    returnValue = host.AddressList[0].ToString(); // returns first ip address
                }
                catch
                {
                    returnValue = "";
                }
                host = null;
            }            
            return returnValue;
        }
    }
}
