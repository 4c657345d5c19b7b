using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneTia.Tests
{
    /// <summary>
    /// Base of every test class: before any test runs, Mono's registry and event log are pointed at
    /// a temporary folder, so tests never touch the machine's own.
    /// </summary>
    public abstract class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "quanetia-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
        }
    }
}
