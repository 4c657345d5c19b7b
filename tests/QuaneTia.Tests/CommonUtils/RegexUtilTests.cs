/*
 * Checks that a DN with an escaped comma and spaces after its separators is accepted, and that a
 * UPN-style name is rejected.
 */
using QuaneTia.CommonUtils.RegexUtil;
using Xunit;

namespace QuaneTia.Tests.CommonUtils
{
    public class RegexUtilTests
    {
        [Theory]
        [InlineData(@"CN=Doe\, Jane, OU=Staff, DC=qt, DC=test", true)]
        [InlineData("administrator@qt.test", false)]
        public void DistinguishedName(string value, bool valid)
        {
            Assert.Equal(valid, RegexUtil.IsDistinguishedName(value));
        }
    }
}
