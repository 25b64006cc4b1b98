/*
 * Polls the network address every Timeout seconds and switches the current user's proxy setting to
 * match it. Run gets the address from GetConnectedIPAddress. Only when that address differs from
 * the last one seen does it pick a rule, pass the rule's proxy to ApplySettings and report through
 * AddMessage. Rules is the same list object the constructor received, not a copy, so the loop
 * reads any later edits the caller makes to it. Run ends when Stop clears Running, when the thread
 * is aborted, or on any other exception.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Microsoft.Win32;
using IEProxyManagerWin.Utils;
using IEProxyManagerWin.Configuration;

namespace IEProxyManagerWin
{
    public enum MessageType
    {
        Info,
        Warning,
        Error
    }

    public class Worker
    {
        public delegate void MessageDelegate(MessageType msgType, string message);

        public bool Running { get; protected set; }
        public List<RuleElement> Rules { get; protected set; }
        public MessageDelegate AddMessage { get; protected set; }
        public int Timeout { get; protected set; }

        public Worker(List<RuleElement> rules, int timeout, MessageDelegate addMessage)
        {
            Rules = rules;
            Timeout = timeout;
            AddMessage = addMessage;
        }

        public void Run()
        {
            Running = true;

            try
            {
                // Starting from an empty string means even a null first result counts as a change,
                // so a first poll with no connection still sends the warning.
                string current = "";
                while (Running)
                {
                    string addr = GetConnectedIPAddress();

                    // Repeated equal results, including repeated null, send nothing and leave the
                    // registry untouched.
                    if (addr != current)
                    {
                        if (addr != null)
                        {
                            string msg = "IP Address: " + addr + "\r\n";

                            int selectedRule = -1;
                            for (int i = 0; i < Rules.Count; i++)
                            {
                                RuleElement r = Rules[i];
                                if (r.IpFilter == "*" || addr.StartsWith(r.IpFilter))
                                {
                                    if ((selectedRule == -1) || (r.IpFilter.Length > Rules[selectedRule].IpFilter.Length))
                                    {
                                        selectedRule = i;
                                    }
                                }
                            }

                            // This happens only when no rule uses "*" and no prefix matches, and
                            // the proxy is then left as it was.
                            if (selectedRule == -1)
                            {
                                msg += "Rule: Not Found";
                            }
                            else
                            {
                                RuleElement r = Rules[selectedRule];
                                ApplySettings(r.Proxy);
                                msg += "Rule: " + r.Name + " (" + (String.IsNullOrEmpty(r.Proxy) ? "Proxy Disabled" : r.Proxy) + ")";
                            }

                            AddMessage(MessageType.Info, msg);
                        }
                        else
                        {
                            AddMessage(MessageType.Warning, "No Internet Connection");
                        }

                        current = addr;
                    }

                    // Stop takes effect only after this sleep ends and the loop condition is read
                    // again.
                    System.Threading.Thread.Sleep(Timeout * 1000);
                }
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception ex)
            {
                // The failure is reported as an Error, and monitoring ends with Running false.
                AddMessage(MessageType.Error, ex.Message);
            }

            Running = false;
        }

        public void Stop()
        {
            Running = false;
        }

        /// <summary>
        /// ProxyEnable is written as 1 or 0 under HKEY_USERS for the SID returned by
        /// Regedit.GetCurrentSID. An empty or null proxy disables the proxy and leaves the old
        /// ProxyServer value in place.
        /// </summary>
        protected void ApplySettings(string proxyServer)
        {
            string registryLocation = "HKEY_USERS";
            string path = Regedit.GetCurrentSID() + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            string fullRegistryLocation = registryLocation + "\\" + path;

            bool enableProxy = (!String.IsNullOrEmpty(proxyServer));

            Registry.SetValue(fullRegistryLocation, "ProxyEnable", enableProxy, RegistryValueKind.DWord);
            if (enableProxy)
            {
                Registry.SetValue(fullRegistryLocation, "ProxyServer", proxyServer, RegistryValueKind.String);
            }

            IESettings.Refresh();
        }

        /// <summary>
        /// The query leaves out adapters made by Microsoft and those whose PNPDeviceID begins with
        /// ROOT\. If the query fails, the method returns whatever was gathered so far, possibly
        /// nothing, instead of throwing.
        /// </summary>
        protected List<ManagementObject> GetPhysicalNetworkAdapters()
        {
            List<ManagementObject> physicalAdapters = new List<ManagementObject>();

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM   Win32_NetworkAdapter 
                                                     WHERE  Manufacturer != 'Microsoft' 
                                                     AND NOT PNPDeviceID LIKE 'ROOT\\%'");

            try
            {
                using ManagementObjectCollection results = searcher.Get();
                foreach (ManagementObject queryObj in results) { physicalAdapters.Add(queryObj); }
            }
            catch (Exception) { return physicalAdapters; }

            return physicalAdapters;
        }

        /// <summary>
        /// Only the first adapter reporting connected is used. If its configuration lookup fails,
        /// finds no row, or gives an empty or null IPAddress array, the method returns null rather
        /// than trying another adapter.
        /// </summary>
        protected string GetConnectedIPAddress()
        {
            foreach (ManagementObject queryObj in GetPhysicalNetworkAdapters())
            {
                // Status 2 is the connected state. An adapter that reports no status reads as null
                // and counts as not connected.
                if ((queryObj.Properties["NetConnectionStatus"].Value as ushort?) == 2)
                {
                    string macAddress = (string)queryObj.Properties["MACAddress"].Value;

                    using ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(@"SELECT IPAddress FROM Win32_NetworkAdapterConfiguration
                                                             WHERE MACAddress = '" + macAddress + "'");
                    try
                    {
                        using ManagementObjectCollection results2 = searcher2.Get();
                        foreach (ManagementBaseObject queryObj2 in results2)
                        {
                            string[] strIPList = (string[])(queryObj2["IPAddress"]);
                            return strIPList[0];
                        }
                        break;
                    }
                    catch (Exception) { break; }
                }
            }

            return null;
        }
    }
}
