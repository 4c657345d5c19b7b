/*
 * Builds structured text messages for each connector event and writes them through one
 * AdConnectorEventLog, created when the instance is constructed. Events covered are sync start and
 * completion, sync failures, domain initialization, settings fetches, updates and warnings. Each
 * method chains formatter sections, usually an "Event" section with account, domain, type and
 * result, then sections for durations, affected objects, settings or error text. It then picks an
 * event ID and a severity. Durations come from stage indexes in the log info: stage 1 is labeled
 * as collecting, stages 2 and 3 as forwarding, and 1 to 3 as the total. Private helpers supply
 * placeholders for missing values, render protocol and change type, and assemble error text with
 * exception details and the retry delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.CommonUtils.TimeUtils;
using QuaneTia.EventLogFormatter;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnector.Logging
{
    internal class EventLogHelper : SingletonBase<EventLogHelper>
    {
        /// <summary>
        /// Shown in place of a missing domain controller or user ("&lt;empty&gt;") and of a missing
        /// server ("&lt;default&gt;").
        /// </summary>
        private const string Empty = "<empty>";
        private const string Default = "<default>";

        private const string Event = "Event";
        private const string Duration = "Duration";
        private const string UssAccount = "USS Account";
        private const string Domain = "Domain";
        private const string Type = "Type";
        private const string Result = "Result";
        private const string Outcome = "Outcome";
        private const string Dc = "DC";
        private const string ObjectsAffected = "Objects affected";
        private const string ErrorMessage = "Error message";
        private const string CollectingChanges = "Collecting changes";
        private const string ForwardingChanges = "Forwarding changes";
        private const string Total = "TOTAL";
        private const string Username = "Username";
        private const string SettingsUsedStr = "Settings used";
        private const string DomainsReceived = "Domains received";
        private const string AdSynchronizationCompleted = "AD synchronization completed";
        private const string Success = "Success";
        private const string Failure = "Failure";
        private const string Warning = "Warning";

        /// <summary>
        /// Created once in the constructor and shared by every event method.
        /// </summary>
        private readonly IEventLog _nLogger;

        private EventLogHelper()
        {
            _nLogger = AdConnectorEventLog.CreateAdConnectorLog();
        }

        /// <summary>
        /// No changes were found, so only the collecting stage is timed.
        /// </summary>
        internal void SuccessNoChange(SyncEventLogInfo eventLogInfo)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, AdSynchronizationCompleted)
                        .Value(Result, Success)
                        .Value(Outcome, "No changes")
                        .Value(Dc, GetDomainController(eventLogInfo)))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1))).ToString();

            _nLogger.WriteInformation(EventId.SuccessfulSyncNoChange, message);
        }

        /// <summary>
        /// Unlike the full-sync message, this one lists each changed object.
        /// </summary>
        internal void SuccessIncremental(SyncEventLogInfo eventLogInfo, ICollection<UssAdObject> changedObjects)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, AdSynchronizationCompleted)
                        .Value(Result, Success)
                        .Value(Outcome, "Changes detected (Incremental sync)")
                        .Value(Dc, GetDomainController(eventLogInfo)))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1))
                        .Value(ForwardingChanges, eventLogInfo.CombinedStageDurationString(new[] { 2, 3 }))
                        .Value(Total, eventLogInfo.CombinedStageDurationString(new[] { 1, 2, 3 })))
                .Section(ObjectsAffected, s =>
                {
                    // One line per object, keyed by its distinguished name; for example, a deleted
                    // object appears as "DN: <name>" with the value "[removed]".
                    foreach (var changedObj in changedObjects)
                    {
                        s.Value($"DN: {changedObj.DistinguishedName}", $"[{EnumChangeTypeToString(changedObj.AdObjectChangeType)}]");
                    }
                }).ToString();

            _nLogger.WriteInformation(EventId.SuccessfulIncrementalSyncChangedObjects, message);
        }

        /// <summary>
        /// The result line carries the number of collected objects instead of a per-object list,
        /// and the outcome includes the recorded full-sync reason.
        /// </summary>
        internal void SuccessFull(SyncEventLogInfo eventLogInfo, ICollection<UssAdObject> changedObjects)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, AdSynchronizationCompleted)
                        .Value(Result, $"Success ({changedObjects.Count} objects collected)")
                        .Value(Outcome, $"Full sync (reason: {eventLogInfo.FullSyncReason})")
                        .Value(Dc, GetDomainController(eventLogInfo)))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1))
                        .Value(ForwardingChanges, eventLogInfo.CombinedStageDurationString(new[] { 2, 3 }))
                        .Value(Total, eventLogInfo.CombinedStageDurationString(new[] { 1, 2, 3 }))).ToString();

            _nLogger.WriteInformation(EventId.SuccessfulFullSync, message);
        }

        /// <summary>
        /// Writes a warning, not an error, even though the type text speaks of validation errors;
        /// each warning's message is listed under its object's distinguished name.
        /// </summary>
        internal void AttributeValidationWarning(string accountName, string domainName, ICollection<Validator.Warning> warnings)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, accountName)
                        .Value(Domain, domainName)
                        .Value(Type, $"One or more LDAP attribute validation errors occured"))
                .Section(ObjectsAffected, s =>
                {
                    foreach (var warn in warnings)
                    {
                        s.Value($"DN: {warn.AffectedObject.DistinguishedName}", warn.Message);
                    }
                }).ToString();

            _nLogger.WriteWarning(EventId.AttrValidationWarning, message);
        }

        /// <summary>
        /// The domain's connection settings are shown under the "Settings used" section.
        /// </summary>
        internal void SyncStart(SyncEventLogInfo eventLogInfo, Domain domain)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, "Start of AD synchronization"))
                .Section(SettingsUsedStr, SettingsUsed(domain)).ToString();

            _nLogger.WriteInformation(EventId.SyncStart, message);
        }

        /// <summary>
        /// The interval defaults to 0, which leaves out the delayed-retry note; collecting is
        /// marked as succeeded and forwarding as failed.
        /// </summary>
        internal void SyncErrorDuringForwarding(SyncEventLogInfo eventLogInfo, string errorMsg, Exception ex, double fullSyncIntervalAfterErrorInSeconds = 0)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, AdSynchronizationCompleted)
                        .Value(Result, Failure)
                        .Value(Dc, GetDomainController(eventLogInfo)))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1) + "\t[success]")
                        .Value(ForwardingChanges, eventLogInfo.CombinedStageDurationString(new[] { 2, 3 }) + "\t[failed]"))
                .Section(ErrorMessage, s =>
                    s.Text(GetCombinedErrorMessage(errorMsg, ex, fullSyncIntervalAfterErrorInSeconds))).ToString();

            _nLogger.WriteError(EventId.FailedSyncDuringForward, message);
        }

        /// <summary>
        /// Only the collecting stage is reported, marked as failed, because forwarding never
        /// started.
        /// </summary>
        internal void SyncErrorDuringCollection(SyncEventLogInfo eventLogInfo, string errorMsg, Exception ex, double fullSyncIntervalAfterErrorInSeconds)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, AdSynchronizationCompleted)
                        .Value(Result, Failure)
                        .Value(Dc, GetDomainController(eventLogInfo)))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1) + "\t[failed]"))
                .Section(ErrorMessage, s =>
                    s.Text(GetCombinedErrorMessage(errorMsg, ex, fullSyncIntervalAfterErrorInSeconds))).ToString();

            _nLogger.WriteError(EventId.FailedSyncDuringCollection, message);
        }

        /// <summary>
        /// A null or empty message is replaced by a default connection-failure text. If both the
        /// details and the exception are null, GetCombinedErrorMessage returns "Unknown error", so
        /// that line still follows the message.
        /// </summary>
        internal void FatalError(string errorMessage = null, string errorDetails = null, Exception ex = null, string username = null)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = $"Cannot connect to the USS cloud service";
            }
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(Type, $"Fatal error")
                        .Value(Username, username))
                .Section(ErrorMessage, s => 
                    s.Text(errorMessage).Text(GetCombinedErrorMessage(errorDetails, ex)))
                .ToString();

            _nLogger.WriteError(EventId.FatalError, message);
        }

        /// <summary>
        /// Follows the same message and defaulting rules as FatalError, under a different event ID
        /// and type.
        /// </summary>
        internal void UpdateError(string errorMessage = null, string errorDetails = null, Exception ex = null)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = $"Cannot connect to the USS cloud service";
            }
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(Type, $"Update error"))
                .Section(ErrorMessage, s =>
                    s.Text(errorMessage).Text(GetCombinedErrorMessage(errorDetails, ex)))
                .ToString();

            _nLogger.WriteError(EventId.UpdateFailed, message);
        }

        /// <summary>
        /// The given text is placed in a section with the same title as the error events use.
        /// </summary>
        internal void UpdateInformation(string infoMessage)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(Type, Success))
                .Section(ErrorMessage, s =>
                    s.Text(infoMessage))
                .ToString();

            _nLogger.WriteInformation(EventId.UpdateInformation, message);
        }

        /// <summary>
        /// The domains are read to build the message before the null check below.
        /// </summary>
        internal void DomainSettingsFetched(StagesEventLogInfo eventLogInfo, FilteredDomainCollection domains, TimeSpan syncInterval)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, domains.AccountName)
                        .Value(Type, "Fetching domain settings from USS"))
                .Section(Duration, s =>
                    s.Value(CollectingChanges, eventLogInfo.StageDurationString(1)))
                .Section(DomainsReceived, sub =>
                {
                    // Each domain is listed by its DNS name with its state text; with no domains,
                    // the section says "None".
                    if (domains.GetAll().Any())
                    {
                        foreach (var d in domains.GetAll())
                        {
                            sub.Value(d.Domain.DnsName, d.GetStateString());
                        }
                    }
                    else
                    {
                        sub.Text("None");
                    }
                })
                .Section("Refresh information", s =>
                {
                    // TotalMinutes can be fractional; for example, a 90-second interval reads "1.5
                    // minute(s)".
                    s.Text($"The next refresh of domain settings will occur in {syncInterval.TotalMinutes} minute(s).")
                        .Text("To force a refresh, use the 'Refresh' button in the AD Connect Setup Tool.");
                })
                .ToString();

            // Writes at Information level when at least one domain arrived, and at Warning level
            // when none did; the event ID is the same either way.
            if (domains != null && domains.GetAll().Any())
            {
                _nLogger.WriteInformation(EventId.FetchingNewSetting, message);
            }
            else
            {
                _nLogger.WriteWarning(EventId.FetchingNewSetting, message);
            }
        }

        /// <summary>
        /// Includes the settings used, so the failing connection parameters appear next to the
        /// error text.
        /// </summary>
        internal void DomainInitFailure(SyncEventLogInfo eventLogInfo, Domain domain, string errorMsg, Exception ex, double fullSyncIntervalAfterErrorInSeconds)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, "Domain Initialization")
                        .Value(Result, Failure))
                .Section(SettingsUsedStr, SettingsUsed(domain))
                .Section(ErrorMessage,
                    s => s.Text(GetCombinedErrorMessage(errorMsg, ex, fullSyncIntervalAfterErrorInSeconds))).ToString();

            _nLogger.WriteError(EventId.DomainInitFailure, message);
        }

        internal void DomainInitSuccess(SyncEventLogInfo eventLogInfo, Domain domain)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s =>
                    s.Value(UssAccount, eventLogInfo.AccountName)
                        .Value(Domain, eventLogInfo.DomainName)
                        .Value(Type, "Domain Initialization")
                        .Value(Result, Success))
                .Section(SettingsUsedStr, SettingsUsed(domain)).ToString();

            _nLogger.WriteInformation(EventId.DomainInitSuccess, message);
        }

        /// <summary>
        /// The empty default, like any null or whitespace text, selects the built-in message about
        /// missing accounts.
        /// </summary>
        internal void NoAccountsWarning(string message = "")
        {
            string text = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s => s.Value(Type, Warning))
                .Section(ErrorMessage, s =>
                    s.Text(string.IsNullOrWhiteSpace(message)
                        ? "No USS account has been specified. Please start the AD Connect Setup Tool and enter credentials for at least one USS account."
                        : message)).ToString();

            _nLogger.WriteWarning(EventId.NoAccountsWarning, text);
        }

        internal void AuthenticationWarning(string accountAdminName)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s => s.Value(Type, "Authentication error").Value(Username, accountAdminName))
                .Section(ErrorMessage, s => s.Text("Invalid USS credentials.")).ToString();

            _nLogger.WriteWarning(EventId.InvalidCredentials, message);
        }

        /// <summary>
        /// Written at Information level because the sync was skipped, not failed.
        /// </summary>
        internal void LockIsTakenAlready(string domainName, string accountName)
        {
            string message = new EventLogFormatter.EventLogFormatter()
                .Section(Event, s => s
                    .Value(UssAccount, accountName)
                    .Value(Domain, domainName)
                    .Value(Type, "Synchronization Request")
                    .Value(Result, "Skipped"))
                .Section("Reason", s => s.Text("Synchronization was taken by another AD Connect."))
                .ToString();

            _nLogger.WriteInformation(EventId.LockIsTakenAlreadyInfo, message);
        }

        /// <summary>
        /// Returns a delegate so the same settings section can be reused by the sync-start and
        /// domain-initialization messages. An exception from GetProtocol reaches the caller of the
        /// public method, because messages are built outside the logger's catch.
        /// </summary>
        private Action<SubSectionBuilder> SettingsUsed(Domain domain)
        {
            return s =>
                s.Value("Domain/Host", string.IsNullOrEmpty(domain.Server) ? Default : domain.Server)
                    .Value("NETBIOS domain", domain.NetBiosName)
                    .Value("Protocol", GetProtocol(domain))
                    .Value("Port", domain.ResolvedPort.ToString())
                    .Value("Base DN", domain.BaseDn)
                    .Value("User", GetUser(domain));
        }

        /// <summary>
        /// A null or empty domain controller is shown as "&lt;empty&gt;".
        /// </summary>
        private static string GetDomainController(SyncEventLogInfo eventLogInfo)
        {
            if (!string.IsNullOrEmpty(eventLogInfo.DomainController))
            {
                return eventLogInfo.DomainController;
            }
            return Empty;
        }

        private static string GetUser(Domain domain)
        {
            if (!string.IsNullOrEmpty(domain.User))
            {
                return domain.User;
            }
            return Empty;
        }

        /// <summary>
        /// GC is reported whatever UseSSL says; LDAP becomes "LDAPS" when UseSSL is set. Any other
        /// protocol throws.
        /// </summary>
        private static string GetProtocol(Domain domain)
        {
            if (domain.Protocol == CommonUtils.Enum.AdProtocol.GC)
            {
                return "GC";
            }
            if (domain.Protocol == CommonUtils.Enum.AdProtocol.LDAP)
            {
                if (domain.UseSSL)
                {
                    return "LDAPS";
                }
                return "LDAP";
            }
            throw new Exception("Unknown protocol");
        }

        /// <summary>
        /// Only Modified and Deleted have their own words; every other change type is shown as
        /// "other".
        /// </summary>
        private string EnumChangeTypeToString(AdObjectChangeType changeType)
        {
            string result;
            switch (changeType)
            {
                case AdObjectChangeType.Modified:
                    result = "modified";
                    break;
                case AdObjectChangeType.Deleted:
                    result = "removed";
                    break;
                default:
                    result = "other";
                    break;
            }
            return result;
        }

        /// <summary>
        /// For example, with the text "Bind failed", an exception and an interval of 300, the
        /// result is the text, a blank line, the delay and restart sentences, another blank line,
        /// "Error details:" and the exception's ToString. With a null text but an exception, only
        /// the details part remains. With neither text nor exception, "Unknown error" is returned.
        /// </summary>
        private string GetCombinedErrorMessage(string errorMsg, Exception ex, double fullSyncIntervalAfterErrorInSeconds = 0)
        {
            if (fullSyncIntervalAfterErrorInSeconds > 0)
            {
                errorMsg += $"{Environment.NewLine}{Environment.NewLine}Due to failure, the next AD sync attempt is delayed and will occur in approximately {fullSyncIntervalAfterErrorInSeconds} seconds.{Environment.NewLine}";
                errorMsg += $"To force a sync, restart the QuaneTia AD Connect Service.";
            }
            string eMsg = ex != null ? $"{errorMsg}{Environment.NewLine}{Environment.NewLine}Error details:{Environment.NewLine}{ex}" : errorMsg;
            string combinedMsg = string.IsNullOrEmpty(eMsg) ? $"{ex}" : eMsg;
            if (!string.IsNullOrEmpty(combinedMsg))
            {
                return combinedMsg;
            }
            return "Unknown error";
        }
    }
}
