/*
 * Checks that TryResolve returns false for a name under the reserved .invalid domain and hands
 * that name back unchanged.
 */
using QuaneTia.CommonUtils.Dns;
using Xunit;

namespace QuaneTia.Tests.CommonUtils
{
    public class DnsUtilTests
    {
        [Fact]
        public void UnresolvableHostIsNotReportedResolved()
        {
            Assert.False(DnsUtil.Instance.TryResolve("no-such-host.invalid", out var resolved));
            Assert.Equal("no-such-host.invalid", resolved);
        }
    }
}
