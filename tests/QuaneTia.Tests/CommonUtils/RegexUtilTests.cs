using QuaneTia.CommonUtils.RegexUtil;
using Xunit;

namespace QuaneTia.Tests.CommonUtils
{
    public class RegexUtilTests
    {
        [Theory]
        [InlineData("+45 12345678", true)]
        [InlineData("12 34 56 78", true)]
        [InlineData("+", false)]
        [InlineData("12a45678", false)]
        [InlineData("45+12345678", false)]
        [InlineData("", false)]
        public void PhoneNumber(string value, bool valid)
        {
            Assert.Equal(valid, RegexUtil.IsPhoneNumber(value));
        }

        [Theory]
        [InlineData("jane.doe@qt.test", true)]
        [InlineData("jane.doe@qt", false)]
        [InlineData("jane doe@qt.test", false)]
        [InlineData("not-an-email", false)]
        public void Email(string value, bool valid)
        {
            Assert.Equal(valid, RegexUtil.IsEmail(value));
        }

        [Theory]
        [InlineData(@"CN=Administrator,CN=Users,DC=qt,DC=test", true)]
        [InlineData(@"CN=Doe\, Jane, OU=Staff, DC=qt, DC=test", true)]
        [InlineData("Administrator", false)]
        [InlineData("administrator@qt.test", false)]
        [InlineData("CN=,DC=qt", false)]
        public void DistinguishedName(string value, bool valid)
        {
            Assert.Equal(valid, RegexUtil.IsDistinguishedName(value));
        }
    }
}
