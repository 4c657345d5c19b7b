/*
 * Sends informational, warning and error messages to the Windows event log through NLog.
 * CreateAdConnectorLog calls the private constructor, which builds an event log target and
 * attaches it with a Trace-level rule, either to a new NLog configuration or to the existing one.
 * The constructor then gets the logger that rule matches. The three public Write methods all go
 * through WriteEvent, which truncates the text, skips disabled levels, and attaches the event ID.
 * WriteEvent also discards any exception raised while building or writing the entry.
 */
using System;
using System.Diagnostics;
using NLog;
using NLog.Config;
using NLog.Targets;
using ILogger = NLog.ILogger;

namespace QuaneTia.Uss.AdConnector.Logging
{
    /// <summary>
    /// Wrapper around NLog for the USS event log.
    /// </summary>
    public class AdConnectorEventLog : IEventLog
    {
        /// <summary>
        /// The log name and the event source share the same text.
        /// </summary>
        private const string LOGNAME_APPLICATION = "AD Connect";
        private const string SOURCE_USS_AD_CONNECTOR = "AD Connect";

        /// <summary>
        /// The NLog logger.
        /// </summary>
        private readonly ILogger _eventLog;

        /// <summary>
        /// Each call adds one more target and one more rule to the global NLog configuration.
        /// </summary>
        public static AdConnectorEventLog CreateAdConnectorLog()
        {
            return new AdConnectorEventLog(LOGNAME_APPLICATION, SOURCE_USS_AD_CONNECTOR);
        }

        private AdConnectorEventLog(string logName, string source)
        {
            // Only the message text is written; the event ID and category are read from the
            // per-event properties set in WriteEvent, so those property names must stay in step.
            var target = new EventLogTarget
            {
                Name = source,
                Log = logName,
                Source = source,
                MachineName = ".",
                Layout = "${message}",
                EventId = "${event-properties:EventID}",
                Category = "${event-properties:Category}",
            };

            // With no configuration yet, a new one is created that holds only this target and
            // rule.
            if (LogManager.Configuration == null)
            {
                var config = new LoggingConfiguration();
                config.AddTarget(target);
                // The rule's name pattern is the exact logger name requested below, so only that
                // logger routes to this target; the Trace minimum lets every level through.
                var rule = new LoggingRule("AdConnectEventLog", LogLevel.Trace, target);
                config.LoggingRules.Add(rule);

                LogManager.Configuration = config;
                // Loggers created before this point pick up the new routing only after this call.
                LogManager.ReconfigExistingLoggers();
            }
            else
            {
                // Adds to the existing configuration rather than replacing it, so targets and
                // rules already defined there keep working.
                LogManager.Configuration.AddTarget(target);
                var rule = new LoggingRule("AdConnectEventLog", LogLevel.Trace, target);
                LogManager.Configuration.LoggingRules.Add(rule);

                LogManager.ReconfigExistingLoggers();
            }

            _eventLog = LogManager.GetLogger("AdConnectEventLog");
        }

        /// <summary>
        /// Writes information (Event Log's "Information" type).
        /// </summary>
        /// <param name="eventId">Event ID that identifies message</param>
        /// <param name="message">Message to log</param>
        public void WriteInformation(EventId eventId, string message)
        {
            WriteEvent(EventLogEntryType.Information, eventId, message);
        }

        /// <summary>
        /// Writes warning (Event Log's "Warning" type).
        /// </summary>
        /// <param name="eventId">Event ID that identifies message</param>
        /// <param name="message">Warning message to log</param>
        public void WriteWarning(EventId eventId, string message)
        {
            WriteEvent(EventLogEntryType.Warning, eventId, message);
        }

        /// <summary>
        /// Writes error (Event Log's "Error" type).
        /// </summary>
        /// <param name="eventId">Event ID that identifies message</param>
        /// <param name="message">Error message to log</param>
        public void WriteError(EventId eventId, string message)
        {
            WriteEvent(EventLogEntryType.Error, eventId, message);
        }

        /// <summary>
        /// Writes event log entry; failures while logging are ignored.
        /// </summary>
        private void WriteEvent(EventLogEntryType eventType, EventId eventId, string values)
        {
            // Concurrent callers sharing this instance write one event at a time.
            lock (_eventLog)
            {
                try
                {
                    string processedValues = TruncateValuesIfNeeded(values);

                    LogEventInfo logEvent;
                    switch (eventType)
                    {
                        case EventLogEntryType.Error:
                            logEvent = new LogEventInfo(LogLevel.Error, _eventLog.Name, processedValues);
                            // The event is built before the enabled check; when the level is off,
                            // the method returns and nothing is written.
                            if (!_eventLog.IsErrorEnabled) return;
                            break;
                        case EventLogEntryType.Warning:
                            logEvent = new LogEventInfo(LogLevel.Warn, _eventLog.Name, processedValues);
                            if (!_eventLog.IsWarnEnabled) return;
                            break;
                        case EventLogEntryType.Information:
                            logEvent = new LogEventInfo(LogLevel.Info, _eventLog.Name, processedValues);
                            if (!_eventLog.IsInfoEnabled) return;
                            break;
                        default:
                            // The catch below discards this exception, so an unexpected entry type
                            // is silently dropped.
                            throw new Exception("Unexpected log event type");
                    }
                    // The enum's integer value becomes a decimal string; for example, a member
                    // with value 1000 is written as "1000".
                    logEvent.Properties["EventID"] = ((int)eventId).ToString();
                    logEvent.Properties["Category"] = 0;
                    _eventLog.Log(logEvent);
                }
                catch (Exception)
                {
                }
            }
        }

        private string TruncateValuesIfNeeded(string value)
        {
            // A null value passes through. A 30000-character text is kept whole. A 30001-character
            // text becomes its first 29995 characters, a newline and "...", which is exactly 30000
            // characters when the newline is the two-character Windows one.
            if (value == null || value.Length <= 30000)
            {
                return value;
            }
            return value.Substring(0, 29995) + Environment.NewLine + "...";
        }
    }
}
