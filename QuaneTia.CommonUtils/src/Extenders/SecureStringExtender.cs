using System;
using System.Runtime.InteropServices;
using System.Security;

namespace QuaneTia.CommonUtils.Extenders
{
    /// <summary>
    /// SecureString extension methods.
    /// </summary>
    public static class SecureStringExtender
    {
        /// <summary>
        /// Converts SecureString to string.
        /// </summary>
        /// <param name="securePassword">SecureString to be converted.</param>
        /// <returns>Password in string.</returns>
        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            // Null gives an empty string instead of throwing. Token's SecureString constructor
            // depends on this for a null password.
            if (securePassword == null)
            {
                return string.Empty;
            }
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // This runs even if the conversion throws. It zeroes the unmanaged copy of the
                // password before freeing it.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        /// <summary>
        /// Converts string to SecureString.
        /// </summary>
        /// <param name="password">String to be converted.</param>
        /// <returns>Password in SecureString format.</returns>
        public static SecureString ConvertToSecureString(this string password)
        {
            if (password == null)
            {
                // Null gives an empty SecureString that is not read-only, unlike the non-null
                // path.
                return new SecureString();
            }

            var secureString = new SecureString();
            foreach (var c in password)
            {
                secureString.AppendChar(c);
            }
            // The result is read-only, so callers cannot append to it.
            secureString.MakeReadOnly();
            return secureString;
        }
    }
}
