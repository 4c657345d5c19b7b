/*
 * Singleton store for settings under HKEY_LOCAL_MACHINE. Every read opens the key read-only and
 * disposes it at once. Every write goes through CreateSubKey, so missing keys are created first.
 * Typed getters build on GetValue: DWORDs feed integers, booleans and durations, and multi-strings
 * feed plain and encrypted lists. A secure list is encrypted element by element on write and
 * decrypted element by element on read.
 */
using System;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using QuaneTia.CommonUtils.Extenders;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.CommonUtils.String;

namespace QuaneTia.CommonUtils.RegistryUtils
{
    /// <summary>
    /// Reads and writes settings under HKEY_LOCAL_MACHINE. A missing key or value gives the default
    /// (null for strings and lists); a value outside its range is clamped.
    /// </summary>
    public sealed class RegistryAccess : SingletonBase<RegistryAccess>, IRegistryAccess
    {
        /// <summary>
        /// The constructor is private, so the only instance is the one SingletonBase creates
        /// through Activator with nonPublic set.
        /// </summary>
        private RegistryAccess()
        {
        }

        public string GetString(string path, string name)
        {
            // A value of another kind, such as a DWORD, also gives null.
            return GetValue(path, name) as string;
        }

        public int GetDword(string path, string name, int defaultValue = 0, int min = int.MinValue, int max = int.MaxValue)
        {
            var value = GetValue(path, name);
            // Only a stored DWORD is clamped, not the default. With min 1 and max 60, a stored 0
            // gives 1 and 90 gives 60, while a missing value or a string value gives defaultValue
            // unchanged.
            return value is int ? Math.Min(Math.Max((int)value, min), max) : defaultValue;
        }

        public bool GetBool(string path, string name, bool defaultValue = false)
        {
            // Any nonzero DWORD reads as true. A missing value falls back to the default, mapped
            // to 1 or 0.
            return GetDword(path, name, defaultValue ? 1 : 0) != 0;
        }

        public void SetBool(string path, string name, bool value)
        {
            // The value is stored as DWORD 1 or 0, the form GetBool reads back.
            SetValue(path, name, value ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Reads a duration stored as a whole number of unit ("s", "m" or "h").
        /// </summary>
        public TimeSpan GetTimeSpan(string path, string name, TimeSpan defaultValue, string unit, TimeSpan? min = null, TimeSpan? max = null)
        {
            var value = GetValue(path, name);
            // Here the default is clamped too. A stored 90 with unit "m" and max of one hour gives
            // 60 minutes.
            var result = value is int ? IntToTimeSpan((int)value, unit) : defaultValue;
            if (min.HasValue && result < min.Value)
            {
                result = min.Value;
            }
            if (max.HasValue && result > max.Value)
            {
                result = max.Value;
            }
            return result;
        }

        public TimeSpan IntToTimeSpan(int value, string unit)
        {
            // Units are matched with case, so "S" throws. When the value is missing this method is
            // never called, and an unknown unit goes unnoticed.
            switch (unit)
            {
                case "s":
                    return TimeSpan.FromSeconds(value);
                case "m":
                    return TimeSpan.FromMinutes(value);
                case "h":
                    return TimeSpan.FromHours(value);
                default:
                    throw new ArgumentException("Unknown time unit: " + unit, "unit");
            }
        }

        public string[] GetMultiString(string path, string name)
        {
            // Only a multi-string value comes back as an array; any other kind gives null.
            return GetValue(path, name) as string[];
        }

        /// <summary>
        /// Stores the list; a null list removes the value.
        /// </summary>
        public void SetMultiString(string path, string name, string[] values = null)
        {
            SetValue(path, name, values, RegistryValueKind.MultiString);
        }

        /// <summary>
        /// Reads a list whose values are kept protected with the local machine key.
        /// </summary>
        public SecureString[] GetMultiSecureString(string path, string subKey, string name)
        {
            // A missing value stays null through the ?. operator. Each element is decrypted, read
            // as Unicode text and turned into a SecureString, and a null or empty subKey just
            // means path itself.
            return GetMultiString(CombinePath(path, subKey), name)?
                .Select(x => Crypto.Crypto.ProtectedStorage.LocalMachine.Decrypt(x).UnicodeBytesToString().ConvertToSecureString())
                .ToArray();
        }

        public void SetMultiSecureString(string path, string subKey, string name, SecureString[] values = null)
        {
            // This mirrors GetMultiSecureString: each element becomes Unicode bytes and is
            // encrypted. A null array passes null on, which deletes the value.
            SetMultiString(CombinePath(path, subKey), name, values?
                .Select(x => Crypto.Crypto.ProtectedStorage.LocalMachine.Encrypt(x.ConvertToUnsecureString().StringToUnicodeBytes()))
                .ToArray());
        }

        public string[] GetSubKeys(string registryPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                // A missing key gives an empty array, not null.
                return key?.GetSubKeyNames() ?? new string[0];
            }
        }

        public void AddSubKey(string registryPath, string subKeyName)
        {
            // CreateSubKey also opens an existing key, so adding twice is harmless; the handle is
            // released at once.
            Registry.LocalMachine.CreateSubKey(CombinePath(registryPath, subKeyName))?.Dispose();
        }

        public void RemoveSubKey(string registryPath, string subKeyName)
        {
            // With throwOnMissingSubKey false, removing an absent key does nothing.
            Registry.LocalMachine.DeleteSubKeyTree(CombinePath(registryPath, subKeyName), false);
        }

        public bool KeyExists(string path, bool isWritable = false)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path, isWritable))
            {
                return key != null;
            }
        }

        public string CombinePath(params string[] paths)
        {
            // Null or empty parts are skipped, and leading and trailing backslashes are trimmed.
            // CombinePath(@"SOFTWARE\App\", null, @"\Accounts") gives @"SOFTWARE\App\Accounts".
            return string.Join(@"\", paths.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim('\\')));
        }

        private static object GetValue(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                // A missing key gives null here, which the typed getters turn into their defaults.
                return key?.GetValue(name);
            }
        }

        private static void SetValue(string path, string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey runs even when deleting, so clearing a value leaves the key in place or
            // creates it.
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                if (value != null)
                {
                    key.SetValue(name, value, kind);
                }
                else
                {
                    // With throwOnMissingValue false, deleting an absent value is not an error.
                    key.DeleteValue(name, false);
                }
            }
        }
    }
}
