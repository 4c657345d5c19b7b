/*
 * Sends the Trace helper's output to an in-memory NLog target and checks that Info and Error reach
 * it while Debug does not, and that the component is named in the error text.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using QuaneTia.Aspects;
using Xunit;

namespace QuaneTia.Tests.Aspects
{
    public class TraceTests
    {
        [Fact]
        public void TraceReachesAnNLogTarget()
        {
            // Added to the configuration in force, so the event log target other tests rely on stays.
            var target = new MemoryTarget { Layout = "${level}|${message}" };
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            var rule = new LoggingRule("QuaneTia", LogLevel.Info, target);
            config.LoggingRules.Add(rule);
            LogManager.Configuration = config;
            try
            {
                // The rule's minimum level is Info, so this message must be filtered out. That is
                // why two entries are expected and not three.
                Trace.Debug(() => "not recorded");
                Trace.Info("sync started");
                Trace.Error(() => "sync failed", Component.AdConnect);
            }
            finally
            {
                // Removing the rule and reconfiguring stops existing loggers from writing to the
                // memory target after this test. The asserts still work because target.Logs keeps
                // what it already captured.
                LogManager.Configuration.LoggingRules.Remove(rule);
                LogManager.ReconfigExistingLoggers();
            }

            Assert.Equal(2, target.Logs.Count);
            Assert.Contains("Info|", target.Logs[0]);
            Assert.Contains("sync started", target.Logs[0]);
            Assert.Contains("Error|", target.Logs[1]);
            // Component.AdConnect must appear in the output as the text "AD Connect".
            Assert.Contains("AD Connect", target.Logs[1]);
            Assert.Contains("sync failed", target.Logs[1]);
        }
    }
}
