using System.Text.RegularExpressions;

namespace QuaneTia.CommonUtils.RegexUtil
{
    public static class RegexUtil
    {
        // Attribute type, '=', value; commas and equal signs inside a value are escaped with '\'.
        private static readonly Regex DistinguishedName = new Regex(@"^\s*[A-Za-z][\w-]*=(\\.|[^,=\\])+(\s*,\s*[A-Za-z][\w-]*=(\\.|[^,=\\])+)*\s*$");

        // A number as the connector leaves it: digits and spaces, with an optional leading '+'.
        private static readonly Regex PhoneNumber = new Regex(@"^\+?[0-9 ]*[0-9][0-9 ]*$");

        private static readonly Regex Email = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        public static bool IsDistinguishedName(string value)
        {
            return value != null && DistinguishedName.IsMatch(value);
        }

        public static bool IsPhoneNumber(string value)
        {
            return value != null && PhoneNumber.IsMatch(value);
        }

        public static bool IsEmail(string value)
        {
            return value != null && Email.IsMatch(value);
        }
    }
}
