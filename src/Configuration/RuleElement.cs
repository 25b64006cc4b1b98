/*
 * Holds one named rule: an IP filter string and a proxy string.
 */
namespace IEProxyManagerWin.Configuration
{
    public class RuleElement
    {
        public string Name { get; set; }
        public string IpFilter { get; set; }
        public string Proxy { get; set; }
    }
}
