/*
 * Runs Worker against this machine's real address and checks both its first report and the proxy
 * values it writes to the registry kept by Sandbox. A subclass exposes GetConnectedIPAddress, and
 * FirstReport runs one Worker on its own thread just long enough to collect its first callback.
 */
using System.Collections.Generic;
using System.Threading;
using IEProxyManagerWin.Configuration;
using IEProxyManagerWin.Utils;
using Microsoft.Win32;
using Xunit;

namespace IEProxyManagerWin.Tests
{
    public class WorkerTests : Sandbox
    {
        const string INTERNET_SETTINGS = @"HKEY_USERS\S-1-1-0\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        class AddressProbe : Worker
        {
            /// <summary>
            /// Passes null rules, a zero timeout and no callback, since the probe only uses the
            /// address lookup.
            /// </summary>
            public AddressProbe() : base(null, 0, null) { }

            public string Address { get { return GetConnectedIPAddress(); } }
        }

        public static string Address()
        {
            string address = new AddressProbe().Address;
            Assert.NotNull(address);
            return address;
        }

        static string FirstReport(List<RuleElement> rules)
        {
            List<string> reports = new List<string>();
            Worker worker = new Worker(rules, 1, (msgType, message) => { lock (reports) { reports.Add(message); } });
            Thread thread = new Thread(worker.Run);
            thread.Start();
            // Waits up to 200 × 50 ms, that is 10 seconds, for the first report.
            for (int i = 0; i < 200 && reports.Count == 0; i++) { Thread.Sleep(50); }
            // Abort ends the worker's loop and Join waits for it, so the registry reads that
            // follow see its final writes.
            thread.Abort();
            thread.Join();
            // With no report in time the list is empty and indexing it throws, failing the test.
            lock (reports) { return reports[0]; }
        }

        static RuleElement Rule(string name, string ipFilter, string proxy)
        {
            return new RuleElement() { Name = name, IpFilter = ipFilter, Proxy = proxy };
        }

        [Fact]
        public void MonitoringAppliesTheLongestMatchingRule()
        {
            string address = Address();
            string[] parts = address.Split('.');

            List<RuleElement> rules = new List<RuleElement>() {
                Rule("Short", parts[0] + ".", "short:8080"),
                Rule("Long", parts[0] + "." + parts[1] + ".", "long:8080"),
                Rule("Default", "*", "default:8080") };
            Assert.Equal("IP Address: " + address + "\r\nRule: Long (long:8080)", FirstReport(rules));
            Assert.Equal(1, Registry.GetValue(INTERNET_SETTINGS, "ProxyEnable", null));
            Assert.Equal("long:8080", Registry.GetValue(INTERNET_SETTINGS, "ProxyServer", null));

            // An empty proxy on the matching rule turns the proxy off instead of falling back to
            // Default's.
            rules = new List<RuleElement>() { Rule("Direct", address, ""), Rule("Default", "*", "default:8080") };
            Assert.Equal("IP Address: " + address + "\r\nRule: Direct (Proxy Disabled)", FirstReport(rules));
            Assert.Equal(0, Registry.GetValue(INTERNET_SETTINGS, "ProxyEnable", null));
        }

        [Fact]
        public void StartupWithWindowsWritesAndRemovesTheRunValue()
        {
            Regedit.SetStartup(true);
            Assert.True(Regedit.GetStartup());
            // The Run value holds the path of the program's assembly.
            Assert.Equal(typeof(Worker).Assembly.Location, Registry.GetValue(@"HKEY_USERS\S-1-1-0\Software\Microsoft\Windows\CurrentVersion\Run", "IEProxyManager", null));

            Regedit.SetStartup(false);
            Assert.False(Regedit.GetStartup());
        }
    }
}
