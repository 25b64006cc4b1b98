/*
 * Calls the three static validators of RulesForm directly, with no form shown, on accepted and
 * refused inputs.
 */
using Xunit;

namespace IEProxyManagerWin.Tests
{
    public class RulesFormTests
    {
        [Fact]
        public void NamesAreAlphanumeric()
        {
            Assert.True(RulesForm.IsValidName("Office2"));
            Assert.False(RulesForm.IsValidName("Home Office"));
            Assert.False(RulesForm.IsValidName("Office;"));
        }

        [Fact]
        public void IpFiltersAreFullOrPartialIPv4Addresses()
        {
            Assert.True(RulesForm.IsValidIpFilter("10."));
            Assert.True(RulesForm.IsValidIpFilter("192.168.1."));
            Assert.True(RulesForm.IsValidIpFilter("192.168.1.15"));
            Assert.True(RulesForm.IsValidIpFilter("255.0.0.0"));
            // 256 is outside the 0–255 range of one part.
            Assert.False(RulesForm.IsValidIpFilter("256."));
            // Four parts followed by a dot fits neither the partial nor the full form.
            Assert.False(RulesForm.IsValidIpFilter("192.168.1.15."));
            Assert.False(RulesForm.IsValidIpFilter("10.a."));
            Assert.False(RulesForm.IsValidIpFilter("*"));
        }

        [Fact]
        public void ProxyAddressesHaveAPort()
        {
            Assert.True(RulesForm.IsValidProxyAddress("proxy.example.com:8080"));
            // 65535 is the highest port accepted.
            Assert.True(RulesForm.IsValidProxyAddress("10.0.0.1:65535"));
            Assert.False(RulesForm.IsValidProxyAddress("proxy.example.com"));
            Assert.False(RulesForm.IsValidProxyAddress("proxy:"));
            Assert.False(RulesForm.IsValidProxyAddress("proxy:65536"));
            // The host must begin with a letter or digit, so an empty host fails.
            Assert.False(RulesForm.IsValidProxyAddress(":8080"));
        }
    }
}
