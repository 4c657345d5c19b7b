/*
 * Starts and stops the Samba test DC through shell scripts kept in the repository, and gives tests
 * helpers to run ldap-utils tools against it. xUnit creates one instance for the "Samba DC"
 * collection. The constructor runs start-dc on a folder under TestEnvironment.Root and loads
 * seed.ldif, and Dispose runs stop-dc on the same folder. Every external process goes through Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuaneTia.Tests
{
    /// <summary>
    /// The test domain controller: a Samba AD DC started once per test run through
    /// stubs/samba/start-dc into a temporary folder, and seeded with stubs/samba/seed.ldif.
    /// </summary>
    public sealed class SambaDc : IDisposable
    {
        public const string Server = "qtdc.qt.test";
        public const string User = "Administrator@qt.test";
        public const string Password = "Qt-Admin-Pass1";
        public const string BaseDn = "DC=qt,DC=test";

        /// <summary>
        /// The folder sits under the per-run temporary root that also holds the redirected registry
        /// and event log.
        /// </summary>
        private readonly string _folder = Path.Combine(TestEnvironment.Root, "dc");

        public SambaDc()
        {
            Run("bash", Quote(Path.Combine(RepoRoot, "stubs", "samba", "start-dc")) + " " + Quote(_folder), null);
            // ldapadd's -c flag keeps going after an entry fails, so one bad entry does not stop
            // the rest of the seed.
            Ldap("ldapadd -c", File.ReadAllText(Path.Combine(RepoRoot, "stubs", "samba", "seed.ldif")));
        }

        public static string RepoRoot
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test binaries' folder until it finds Security.sln. TrimEnd is
                // needed because BaseDirectory ends in a slash, and GetDirectoryName of "a/b/"
                // returns "a/b" rather than "a".
                while (!File.Exists(Path.Combine(dir, "Security.sln")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        /// <summary>
        /// Runs an ldap-utils tool (ldapadd, ldapmodify, ldapdelete) as the DC's administrator.
        /// </summary>
        public static void Ldap(string tool, string input)
        {
            var parts = tool.Split(new[] { ' ' }, 2);
            Run(parts[0], (parts.Length > 1 ? parts[1] + " " : "") + "-x -H ldap://127.0.0.2 -D " + User + " -w " + Password, input);
        }

        /// <summary>
        /// Seeds a copy of seed.ldif under its own OU (names prefixed with it) and returns the OU's DN.
        /// </summary>
        public static string SeedOu(string ou)
        {
            // Prefixes every name with the OU. With ou "Run1", "OU=Staff" becomes "OU=Run1" and
            // "sAMAccountName: x" becomes "sAMAccountName: Run1x", so several copies can coexist
            // in one directory.
            Ldap("ldapadd", File.ReadAllText(Path.Combine(RepoRoot, "stubs", "samba", "seed.ldif"))
                .Replace("OU=Staff", "OU=" + ou).Replace("ou: Staff", "ou: " + ou)
                .Replace("sAMAccountName: ", "sAMAccountName: " + ou).Replace("userPrincipalName: ", "userPrincipalName: " + ou));
            return "OU=" + ou + "," + BaseDn;
        }

        public void Dispose()
        {
            Run("bash", Quote(Path.Combine(RepoRoot, "stubs", "samba", "stop-dc")) + " " + Quote(_folder), null);
        }

        private static void Run(string file, string arguments, string input)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Stdin is written and closed before any reading, so a tool that reads stdin sees
                // end of input. Null input becomes an empty write.
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                // Stdout is read asynchronously while stderr is read to the end, so neither pipe
                // can fill up and block the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Non-zero exits of ldap tools are ignored, so an entry that already exists does
                // not fail a test. Other commands throw with their output.
                if (process.ExitCode != 0 && !file.StartsWith("ldap"))
                {
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + output.Result + error);
                }
            }
        }

        private static string Quote(string path)
        {
            // Single quotes make bash take a path containing spaces as one argument.
            return "'" + path + "'";
        }
    }

    /// <summary>
    /// Shares one SambaDc among all test classes in the "Samba DC" collection. It is created before
    /// the first of them and disposed after the last.
    /// </summary>
    [CollectionDefinition("Samba DC")]
    public class SambaDcCollection : ICollectionFixture<SambaDc>
    {
    }
}
