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
            var target = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target);
            LogManager.Configuration = config;

            Trace.Debug(() => "not recorded");
            Trace.Info("sync started");
            Trace.Error(() => "sync failed", Component.AdConnect);

            Assert.Equal(2, target.Logs.Count);
            Assert.Contains("Info|", target.Logs[0]);
            Assert.Contains("sync started", target.Logs[0]);
            Assert.Contains("Error|", target.Logs[1]);
            Assert.Contains("AD Connect", target.Logs[1]);
            Assert.Contains("sync failed", target.Logs[1]);
        }
    }
}
