/*
 * Keeps a remote REST service in step with the organizational units, persons and groups of one
 * Active Directory domain, reading them over LDAP and sending them as full or incremental batches.
 * Init must succeed first: it negotiates an LDAP bind method, resolves the service user, finds the
 * base DN, checks the Deleted Objects container and loads the domain controllers. Sync is then
 * called repeatedly: it polls the API for the outcome of the last batch, picks a controller, reads
 * that controller's highest committed USN and invocation ID, and lets DoSync choose between a full
 * and an incremental update. The previous USN, invocation ID and controller are stored only after
 * DoSync reports success, and they decide whether the next run can be incremental. An in-memory
 * object cache, rebuilt on each successful full sync, narrows incremental changes to what it
 * reports as changed or cached. A shared error handler schedules forced full syncs and waits after
 * failures.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using QuaneTia.Aspects;
using QuaneTia.Aspects.SpecificImplementations;
using QuaneTia.Aspects.SafeRun;
using QuaneTia.CommonUtils.Ad;
using QuaneTia.CommonUtils.Enum;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.CommonUtils.RegexUtil;
using QuaneTia.CommonUtils.String;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.ConnectorCommon;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.AdConnector;

namespace QuaneTia.Uss.AdConnector
{
    internal class UssAdSync : IUssAdSync
    {
        /// <summary>
        /// Upper bound, in hours, on how long a batch that the API reports without a status is
        /// waited for. HandleTriggeredSync compares TotalHours with it strictly: a SyncDateTime 61
        /// minutes old (1.02 h) counts as timed out, but one exactly 60 minutes old does not.
        /// </summary>
        private const int MaxSyncWaitTimeHours = 1;
        private readonly AdUtilsWrapper _adHelper;
        /// <summary>
        /// Assigned by the using statement in Sync and disposed when that block ends.
        /// GetLdapObjects and the group member retrieval in ConvertToUssAdObject read it, so they
        /// only work while a Sync is inside that block.
        /// </summary>
        private LdapConnection _ldapConnection;
        private readonly DomainControllerUtils _domainControllerUtils;
        private readonly IDomainData _domainData;
        /// <summary>
        /// _previousUsn, _previousInvocationId and _previousDc form the watermark of the last sync
        /// that DoSync reported as done. Sync updates all three together, and UpdateFullSyncReason
        /// compares them with the current controller state. A _previousUsn of 0 means this instance
        /// has not completed such a sync yet.
        /// </summary>
        private long _previousUsn;
        private Guid _previousInvocationId;
        private string _previousDc;
        private readonly FullSyncOnErrorHandler _forceFullSyncOnErrorHandler;
        /// <summary>
        /// Set by IncrementalSyncWebRequest when an OU change is detected, and cleared by
        /// UpdateFullSyncReason only when it picks OUChange as the reason.
        /// </summary>
        private bool _orgUnitChanged;
        /// <summary>
        /// _syncInProgressLocal stops a second Sync from running on this instance while one is
        /// still working. _syncInProgressInApi tells HandleTriggeredSync that a batch was sent and
        /// that its result must be polled from the API.
        /// </summary>
        private bool _syncInProgressLocal;
        private bool _syncInProgressInApi;
        private bool _initialized;
        private bool _isServiceStarting;
        private readonly string _accountName;
        private readonly IRestHttpClient _restHttpClient;
        private readonly AdObjectCache _adObjectCache;
        private readonly EventLogHelper _eventLog;
        /// <summary>
        /// Timing marks for the event log entries. DateTime.MinValue means unset;
        /// ResetEventLogProperties restores that value, and HandleTriggeredSync and the error path
        /// of Sync test for it.
        /// </summary>
        private DateTime _syncStartTime;
        private DateTime _collectingFinishTime;
        private DateTime _forwardingFinishTime;
        private DateTime _remoteUpdateStartTime;
        /// <summary>
        /// Objects of the last batch sent, kept until HandleTriggeredSync learns the batch
        /// finished, so that the success entry can list them.
        /// </summary>
        private List<UssAdObject> _allObjectsToBeUpdated;
        private FullSyncReason _fullSyncReason;
        /// <summary>
        /// _currentUsn and _currentInvocationId hold the values read during the running Sync.
        /// IncrementalSyncWebRequest reuses them when it escalates to a full sync through DoSync.
        /// </summary>
        private long _currentUsn;
        private Guid _currentInvocationId;
        /// <summary>
        /// Substrings are stripped from phone numbers in list order. Each two-character entry comes
        /// before its one-character form, so a slash or comma followed by a space loses the space
        /// as well.
        /// </summary>
        private readonly List<string> _charsToRemoveFromPhoneNumber;

        #region Constructors

        /// <summary>
        /// Called once directly after Windows service starts or when the Domain gets changed through onUpdate call
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="accountName"></param>
        /// <param name="restHttpClient"></param>
        /// <param name="settings"></param>
        /// <param name="forceFullSyncOnErrorHandler"></param>
        /// <param name="isServiceStarting"></param>
        [Trace]
        public UssAdSync(Domain domain, string accountName, IRestHttpClient restHttpClient, IUSSSettings settings,
            FullSyncOnErrorHandler forceFullSyncOnErrorHandler, bool isServiceStarting)
        {
            _syncInProgressLocal = false;
            // Starting as true makes the first HandleTriggeredSync ask the API for the domain's
            // sync state, so a batch still running from before this instance was built is waited
            // for.
            _syncInProgressInApi = true;

            Domain = domain;
            _accountName = accountName;
            _restHttpClient = restHttpClient;
            _previousUsn = 0;
            _currentUsn = 0;
            _previousInvocationId = Guid.Empty;
            _currentInvocationId = Guid.Empty;
            // Used once by UpdateFullSyncReason: the first zero-watermark full sync is reported as
            // ServiceStart, and later ones as DomainChange.
            _isServiceStarting = isServiceStarting;
            _forceFullSyncOnErrorHandler = forceFullSyncOnErrorHandler;

            // The helper is bound to the configured server and credentials. Each connection opened
            // later also reads Domain.ResolvedPort and the authentication type that
            // NegotiateAuthProtocol stored on the helper.
            _adHelper = new AdUtilsWrapper(Domain.Server, Domain.NetBiosName, Domain.User, Domain.Password,
                settings.LDAPPort, settings.LDAPSPort, settings.LDAPTimeout, Domain.UseSSL);

            _domainControllerUtils = new DomainControllerUtils();
            // Both arguments take the NetBIOS name as it is configured at construction. A name
            // found later by HandleDomainNetBiosName is written to Domain and the API, not passed
            // here again.
            _domainData = new DomainData(Domain.NetBiosName, Domain.NetBiosName);
            _adObjectCache = new AdObjectCache();
            _eventLog = SingletonBase<EventLogHelper>.Instance;

            _charsToRemoveFromPhoneNumber = new List<string> { "-", "/ ", "/", ", ", ",", "(", ")" };

            // Sets the timing marks to DateTime.MinValue, so no sync-completion entry is logged
            // until this instance has started a sync of its own.
            ResetEventLogProperties();
        }

        #endregion Constructors 

        #region Private Methods

        /// <summary>
        /// Do the comprehensive sync
        /// </summary>
        /// <returns></returns>
        [Trace]
        private bool DoFullUpdate()
        {
            var syncDone = false;

            // We rely on class based filter only
            var ldapObjects = GetLdapObjects("(|(objectclass=organizationalUnit)(objectclass=person)(objectclass=group))");

            // Collection ends here. The conversion below, which may fetch group members, falls
            // into the forwarding interval of the event log.
            _collectingFinishTime = DateTime.UtcNow;

            // convert to array before sending to REST API.
            var objectsArray = ConvertToUssAdObject(ldapObjects, true).ToArray();

            // If lock for this domain could be taken then perform a full update.
            // Otherwise, turn system into Disabled state
            var lockTaken = AdConnectorLockWebRequest(Domain.DomainId);
            // The lock result has three states. True lets this instance send the full batch, false
            // means another connector holds the domain lock, and null comes back when the API
            // could not be reached.
            if (lockTaken is bool)
            {
                if ((bool)lockTaken)
                {
                    FullSyncWebRequest(objectsArray);
                    // syncDone records that the lock was taken. Failures of the request itself are
                    // handled inside FullSyncWebRequest through the error trigger and leave this
                    // value as it is.
                    syncDone = true;
                }
                else
                {
                    // Disabled is only set here and has a private setter, so from now on
                    // ValidateSync rejects every Sync of this instance.
                    Disabled = true;
                    _eventLog.LockIsTakenAlready(Domain.DnsName, _accountName);
                }
            }
            else // API Server Availability issue
                _forceFullSyncOnErrorHandler.SetTrigger(false);

            // False when the lock was refused or the API was unreachable. Sync then keeps the
            // previous watermark, so the next run evaluates the full-sync reason against the same
            // values.
            return syncDone;
        }

        /// <summary>
        /// Do the differential update (some objects (OU and gruops) need all their members sent)
        /// </summary>
        [Trace]
        private void DoIncrementalUpdate()
        {
            // We use USN to fetch relevant objects first,
            // then filter those out with ou, user, group
            var changedObjects = GetLdapObjects(string.Format("(&(|(objectclass=organizationalUnit)(objectclass=person)(objectclass=group))(uSNChanged>={0}))", _previousUsn + 1),
                                            AdUtils.GetDomainDistinguishedName(GetBaseDn()), false);

            // The changed-object search above starts at the domain root rather than the base DN,
            // so objects moved out of the base DN are still seen. Tombstones are searched under
            // CN=Deleted Objects of that root with deleted-object visibility on. With _previousUsn
            // 5000, both filters read uSNChanged>=5001.
            var deletedObjects = GetLdapObjects(string.Format("(&(|(objectclass=organizationalUnit)(objectclass=person)(objectclass=group))(uSNChanged>={0})(isDeleted=TRUE))",
                _previousUsn + 1), "CN=Deleted Objects," + AdUtils.GetDomainDistinguishedName(GetBaseDn()), true);

            List<UssAdObject> objectsToAddOrModify;
            List<UssAdObject> objectsToDelete;

            // Changed objects inside the base DN become adds or modifications, and those outside
            // it are treated as deletions. The tombstones are then appended to the same delete
            // list, converted without member lookup.
            GetRelevantObjects(ConvertToUssAdObject(changedObjects, true), out objectsToAddOrModify, out objectsToDelete);
            objectsToDelete.AddRange(ConvertToUssAdObject(deletedObjects, false));

            _collectingFinishTime = DateTime.UtcNow;

            // Both lists are passed on unfiltered; IncrementalSyncWebRequest decides against the
            // cache what is actually sent.
            IncrementalSyncWebRequest(objectsToAddOrModify, objectsToDelete);
        }

        /// <summary>
        /// For differential update, identify which objects are
        /// - included in base DN
        /// - Other objects
        /// </summary>
        /// <param name="allChangedObjects"></param>
        /// <param name="objectsToAddOrModify"></param>
        /// <param name="objectsToDelete"></param>
        [Trace]
        private void GetRelevantObjects(List<UssAdObject> allChangedObjects, out List<UssAdObject> objectsToAddOrModify, out List<UssAdObject> objectsToDelete)
        {
            objectsToAddOrModify = new List<UssAdObject>();
            objectsToDelete = new List<UssAdObject>();

            // const results don't change within loop in such simple comparison
            var baseDn = GetBaseDn().ToLower();
            // The test is a case-insensitive substring match anywhere in the DN. With base DN
            // OU=Staff,DC=corp,DC=local, CN=A,OU=Staff,DC=corp,DC=local is kept, while
            // CN=B,OU=Sales,DC=corp,DC=local goes to the delete list.
            foreach (var obj in allChangedObjects)
            {
                // The base dn needs to be in the object's distinguished-name
                if (obj.DistinguishedName.ToLower().Contains(baseDn))
                {
                    objectsToAddOrModify.Add(obj);
                }
                // Objects outside the base dn are removed
                else
                {
                    objectsToDelete.Add(obj);
                }
            }
        }

        /// <summary>
        /// Returns the configured base DN. When none is set, it asks the server on first use and
        /// writes the result back into Domain.BaseDn, so later calls skip the request.
        /// </summary>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private string GetBaseDn()
        {
            if (StringUtil.IsNullOrEmpty(Domain.BaseDn))
            {
                Domain.BaseDn = RequestBaseDn();
            }

            return Domain.BaseDn;
        }

        /// <summary>
        /// This method is invoked indirectly from Init, which already provides LDAP port number if configured to SSL by user.
        /// No need to account for that again.
        /// </summary>
        /// <returns></returns>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private string RequestBaseDn()
        {
            // Opens and binds a separate short-lived connection to the configured server instead
            // of using _ldapConnection, so it also works during Init, before any Sync has opened
            // one. The connection is disposed before the method returns.
            using (var connection = _adHelper.GetLdapConnection(Domain.Server, Domain.ResolvedPort, _adHelper.Credentials, Domain.UseSSL, _adHelper.AuthenticationType))
            {
                _adHelper.LdapConnectionBind(connection);
                return AdUtils.GetBaseDn(string.Empty, connection);
            }
        }

        /// <summary>
        /// An object counts as an OU when its ou attribute is non-empty, whatever its objectClass
        /// says.
        /// </summary>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private bool IsOrganizationalUnit(UssAdObject adObject)
        {
            return !StringUtil.IsNullOrEmpty(adObject.Ou);
        }

        /// <summary>
        /// Check if any organizational unit changed.
        /// If an org unit changed, we need to find out affected users.
        /// It could be done via AD operation.
        /// Here we use an easier workaround: force full sync
        /// </summary>
        /// <param name="changedObjects"></param>
        /// <returns></returns>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private bool DidOrganizationalUnitsChange(ICollection<UssAdObject> changedObjects)
        {
            // True as soon as one OU in the list is reported changed by the cache; Any stops at
            // the first match.
            return changedObjects.Any(adObject => IsOrganizationalUnit(adObject) && _adObjectCache.HasChanges(adObject));
        }

        /// <summary>
        /// Convert the object returned from the LDAP query to a class object.
        /// Some of the main attributes are extracted and the remaining attributes are saved dynamically.
        /// The list of attributes with their values are saved as a dictionary. This is not very efficient but easy to maintain and 
        /// work on since new attributes could be included later quickly.
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="getMembersForGroups">true if member list of a group should be retrieved from AD. 
        /// The member attribute returned via LDAP is very limited and we need to iterate to get each member.
        /// This logic can be disabled so that users sync is done as fast as possible</param>
        /// <returns></returns>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private List<UssAdObject> ConvertToUssAdObject(List<Dictionary<string,string[]>> objects, bool getMembersForGroups)
        {
            var friendlyObjects = new List<UssAdObject>();

            // Some general considerations:
            // 1. When syncing users get members for groups. When syncing deleted users, don't
            // 2. Only one domain is allowed now for Ad Connector

            // These two considerations improve the performance of the execution

            var validationWarnings = new List<Validator.Warning>();

            // Each entry becomes one object, in input order. Phone and email are set before
            // validation, so validation runs on the values that will be sent.
            foreach (var entry in objects)
            {
                UssAdObject ussAdObj = new UssAdObject(Domain.DomainId, entry);

                SetPhoneNumberAndEmail(ussAdObj, entry);

                // The object is passed by reference, so the validator may replace it. The
                // replacement is what gets member lookup and is returned.
                Validator.ValidateUssAdObject(ref ussAdObj, Domain.PhoneNumberDefaultPrefix, ref validationWarnings);

                // Group members are fetched only when requested and when the search returned no
                // member values. The range retrieval reads through _ldapConnection, so callers
                // outside Sync, such as ResolveDnUser, pass false.
                if (getMembersForGroups)
                {
                    // Convert to recursive search
                    if (ussAdObj.Member == null && ussAdObj.ObjectClass.Contains("group"))
                    {
                        var membersList = LdapSearchResultEntryHelper.AttributeRangeRetrieve(_ldapConnection, ussAdObj.DistinguishedName, "member", new List<string>());
                        ussAdObj.Member = membersList.ToArray();
                    }
                }

                friendlyObjects.Add(ussAdObj);
            }

            if (validationWarnings.Any())
            {
                _eventLog.AttributeValidationWarning(_accountName, Domain.DnsName, validationWarnings);
            }

            return friendlyObjects;
        }

        /// <summary>
        /// Copies the first value of the configured phone and email attributes onto the object. An
        /// empty attribute name is skipped and leaves the property as it was; a name missing from
        /// the entry sets the property to null.
        /// </summary>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private void SetPhoneNumberAndEmail(UssAdObject ussAdObj, Dictionary<string, string[]> d)
        {
            var phoneNumberAttr = Domain.LdapAttributePhoneNumber;
            var emailAttr = Domain.LdapAttributeEmail;

            if (!String.IsNullOrEmpty(phoneNumberAttr))
            {
                // GetRelevantLdapAttributes requests this attribute only when a default prefix is
                // configured as well. The stripping below runs in list order, so (030) 123-45/ 67
                // becomes 030 1234567. A null number stays null through the ?. calls.
                ussAdObj.PhoneNumber = d.ContainsKey(phoneNumberAttr) ? d[phoneNumberAttr].First() : null;
                // Process the phone numbers. The processing should be configurable.
                _charsToRemoveFromPhoneNumber.ForEach(m => ussAdObj.PhoneNumber = ussAdObj.PhoneNumber?.Replace(m, string.Empty));
                Trace.Debug(() => "PhoneNumber was set to " + ussAdObj.PhoneNumber);
            }

            if (!String.IsNullOrEmpty(emailAttr))
            {
                ussAdObj.Email = d.ContainsKey(emailAttr) ? d[emailAttr].First() : null;
                Trace.Debug(() => "Email was set to " + ussAdObj.Email);
            }
        }

        /// <summary>
        /// Call the full update API using the JSON string
        /// </summary>
        /// <param name="adObjects"></param>
        [Trace]
        private void FullSyncWebRequest(UssAdObject[] adObjects)
        {
            // An empty batch returns before anything is sent or changed, leaving the cache and
            // _syncInProgressInApi as they were.
            if (!adObjects.Any())
                return;

            // Set before the call so that HandleTriggeredSync polls the API for the outcome; it
            // also stays set if the call fails.
            _syncInProgressInApi = true;

            try
            {
                // Tells the API whether this full sync follows one that UpdateFullSyncReason
                // classified as timed out.
                bool isPreviousSyncTimeout = _fullSyncReason == FullSyncReason.PreviousSyncTimeout;
                _remoteUpdateStartTime = _restHttpClient.FullSync(adObjects, isPreviousSyncTimeout);
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                _forwardingFinishTime = DateTime.UtcNow;

                // The event entry carries the collection interval and the forwarding interval up
                // to the failure.
                SyncEventLogInfo errorSyncEventLogInfo = new SyncEventLogInfo(
                    new List<Tuple<DateTime, DateTime>>
                    {
                        new Tuple<DateTime, DateTime>( _syncStartTime, _collectingFinishTime),
                        new Tuple<DateTime, DateTime>(_collectingFinishTime, _forwardingFinishTime)
                    },
                    _domainData.PreferableDomainControllerData?.Fqdn,
                    _accountName,
                    Domain.DnsName);

                _eventLog.SyncErrorDuringForwarding(errorSyncEventLogInfo, "Full sync request failed.", exc, _forceFullSyncOnErrorHandler.FullSyncIntervalAfterErrorInSeconds);

                // if authentication failed => Trigger a full sync and increase the wait
                // otherwise log an error and continue
                if (exc is AuthenticationException)
                {
                    _forceFullSyncOnErrorHandler.SetTriggerAndIncreaseWait();
                }

                // Every failure reports status -1 to the API and calls SetTrigger through
                // SyncFailureMessage; only authentication failures call SetTriggerAndIncreaseWait
                // first. The cache is left unchanged.
                SyncFailureMessage(StatusText.GetFailureStatusText("Synchronization error"));
                return;
            }

            _forwardingFinishTime = DateTime.UtcNow;
            // The batch is kept for the success log entry, and the cache is rebuilt from it, so
            // later incremental runs compare against what was last sent in full.
            _allObjectsToBeUpdated = new List<UssAdObject>(adObjects);

            _adObjectCache.Clear();
            _adObjectCache.AddObjects(adObjects);
        }

        [Trace]
        private void IncrementalSyncWebRequest(List<UssAdObject> addUpdateObjects, List<UssAdObject> deleteObjects)
        {
            // Escalates to a full sync when the cache reports a changed OU, or when the deletions
            // include an OU and at least one deleted object is cached. The two Any calls are
            // independent, so the cached object need not be the OU itself. _orgUnitChanged makes
            // UpdateFullSyncReason pick OUChange unless an earlier reason applies. The current USN
            // and invocation ID are reused, and the nested result is not returned, so the outer
            // DoSync still reports the run as done.
            if (DidOrganizationalUnitsChange(addUpdateObjects) ||
                    (deleteObjects.Any(IsOrganizationalUnit) &&
                        deleteObjects.Any(x => _adObjectCache.GetObject(x) != null)))
            {
                // Hack: trigger a full sync because org unit structure changed
                // any of currentDN can be the same with existing objects in cache
                _orgUnitChanged = true;
                DoSync(_currentUsn, _currentInvocationId);
                return;
            }

            // Only objects the cache reports as changed, and only deletions of objects it holds,
            // go into the batch; other deletions are not sent.
            var cachedObjectsChanged = _adObjectCache.GetChangedObjects(addUpdateObjects);
            var cachedObjectsToDelete = _adObjectCache.GetCached(deleteObjects);

            if (cachedObjectsChanged.Any() || cachedObjectsToDelete.Any())
            {
                foreach (var obj in cachedObjectsChanged)
                {
                    obj.AdObjectChangeType = AdObjectChangeType.Modified;
                }
                foreach (var obj in cachedObjectsToDelete)
                {
                    obj.AdObjectChangeType = AdObjectChangeType.Deleted;
                }

                // Deleted entries are appended to the changed list, which then forms the single
                // batch that is sent and logged.
                cachedObjectsChanged.AddRange(cachedObjectsToDelete);

                // Marks a batch as pending so HandleTriggeredSync polls its result. The no-change
                // branch below leaves this flag untouched.
                _syncInProgressInApi = true;
                try
                {
                    _remoteUpdateStartTime = _restHttpClient.IncrementalSync(cachedObjectsChanged);
                }
                catch (Exception exc)
                {
                    Trace.Error(exc.Message);
                    _forwardingFinishTime = DateTime.UtcNow;

                    SyncEventLogInfo errorSyncEventLogInfo = new SyncEventLogInfo(
                        new List<Tuple<DateTime, DateTime>>
                        {
                            new Tuple<DateTime, DateTime>( _syncStartTime, _collectingFinishTime),
                            new Tuple<DateTime, DateTime>(_collectingFinishTime, _forwardingFinishTime)
                        },
                        _domainData.PreferableDomainControllerData?.Fqdn,
                        _accountName,
                        Domain.DnsName);

                    // Unlike the full path, a failed incremental request does not call
                    // SetTriggerAndIncreaseWait. SyncFailureMessage below still calls
                    // SetTrigger(false), and the cache keeps its deleted entries.
                    _eventLog.SyncErrorDuringForwarding(errorSyncEventLogInfo, "Incremental sync request failed.", exc);
                    SyncFailureMessage(StatusText.GetFailureStatusText("Synchronization error"));

                    return;
                }

                _allObjectsToBeUpdated = cachedObjectsChanged;

                // Deleted objects are removed from the cache only after confirming that rest sync has succeeded
                foreach (var obj in cachedObjectsToDelete)
                {
                    _adObjectCache.RemoveObject(obj);
                }
                _forwardingFinishTime = DateTime.UtcNow;
            }
            else
            {
                // Nothing to send: the no-change entry covers only the collection interval, and
                // the handler's wait interval is reset.
                _eventLog.SuccessNoChange(new SyncEventLogInfo(
                    new List<Tuple<DateTime, DateTime>>
                    {
                        new Tuple<DateTime, DateTime>( _syncStartTime, _collectingFinishTime)
                    },
                    _domainData.PreferableDomainControllerData?.Fqdn,
                    _accountName,
                    Domain.DnsName));

                _forceFullSyncOnErrorHandler.ResetWaitInterval();
            }
        }

        /// <summary>
        /// Call the lock API for the domain
        /// </summary>
        /// <param name="domainId"></param>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private bool? AdConnectorLockWebRequest(long domainId)
        {
            // The loop walks to the innermost exception only to classify it; a SocketException
            // there yields null, meaning no connection. The bare throw rethrows the exception
            // originally caught, not the inner one, with its stack trace intact.
            try
            {
                return _restHttpClient.TakeAdConnectorLock(domainId);
            }
            catch (Exception exc)
            {
                // get the final inner exception mostly containing complete information on exception
                while (exc.InnerException != null) exc = exc.InnerException;

                // In case of no connection, we return null
                if (exc is SocketException)
                {
                    return null;
                }
                
                // this exception is rethrown
                throw;
            }
        }

        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private void SyncFailureMessage(string statusText)
        {
            // StatusCode -1 marks failure; HandleTriggeredSync treats any negative status read
            // back from the API as a failed batch.
            _restHttpClient.SyncFailureMessage(Domain.DomainId,
                new SyncStatus() { StatusCode = -1, StatusMessage = statusText });

            // Every reported failure also calls SetTrigger(false). Callers that then call
            // SetTriggerAndIncreaseWait end up with both calls made.
            _forceFullSyncOnErrorHandler.SetTrigger(false);
        }

        [Trace]
        private void HandleSyncError(SyncEventLogInfo eventLogInfo, string errorMsg, Exception ex, string detailedReason = null)
        {
            SyncFailureMessage(StatusText.GetFailureStatusText(errorMsg));

            // If sync is not successful (not due to unchanged data), increase wait interval in order to avoid subsequent failure

            var completeErrorMessage = string.IsNullOrEmpty(detailedReason) ? errorMsg + "." : errorMsg + ". " + detailedReason + ".";

            // The interval is read before SetTriggerAndIncreaseWait runs below, so the entry shows
            // the value from that moment.
            _eventLog.SyncErrorDuringCollection(eventLogInfo, completeErrorMessage, ex,
                _forceFullSyncOnErrorHandler.FullSyncIntervalAfterErrorInSeconds);

            _forceFullSyncOnErrorHandler.SetTriggerAndIncreaseWait();

            // Favor another DC for the next sync
            _domainControllerUtils.ChoosePreferableDomainController(_domainData, true);
        }

        /// <summary>
        /// Return ldap objects with it's attributes from AD where filter applies. 
        /// We could request all the attributes, but that would require a lot memory (even if we dispose them afterwards).
        /// We only request the atrributes we need
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private List<Dictionary<string, string[]>> GetLdapObjects(string filter)
        {
            // Searches below the base DN through _ldapConnection, so it can only be used inside
            // the connection block of Sync.
            return GetLdapObjects(filter, GetBaseDn(), false);
        }

        [Trace]
        private string[] GetRelevantLdapAttributes()
        {
            // Setting the attributes to be requested helps a lot in reducing bandwidth

            var relevantLdapAttributes = new List<string>();

            // Always needed
            relevantLdapAttributes.AddRange(
                new[] {"objectGUID","distinguishedName","objectcategory","objectClass","sAMAccountName","userPrincipalName",
                    "proxyaddresses","ou","cn","member","primarygrouptoken", "primarygroupid","displayName","givenName",
                    "initials","middleName","sn"
                });

            // User can configure these two attributes by regarding them optional.
            // Check for their fully property initialization before inclusion
            if (!StringUtil.IsNullOrEmpty(Domain.PhoneNumberDefaultPrefix) && !StringUtil.IsNullOrEmpty(Domain.LdapAttributePhoneNumber))
            {
                // The phone attribute needs both a default prefix and an attribute name; if either
                // is empty, the attribute is not requested.
                relevantLdapAttributes.Add(Domain.LdapAttributePhoneNumber);
            }

            // The email attribute is added whenever its name is not null, even if it is empty,
            // while SetPhoneNumberAndEmail skips an empty name.
            if (Domain.LdapAttributeEmail != null) relevantLdapAttributes.Add(Domain.LdapAttributeEmail);

            Trace.Debug(() => "Relevant Attributes: " + StringUtil.Flatten(relevantLdapAttributes, ", "));

            return relevantLdapAttributes.ToArray();
        }

        /// <summary>
        /// Search AD with provided filter, searchbase, scope etc and return the list of resulting objects
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="baseDn"></param>
        /// <param name="searchDeleted"></param>
        /// <returns></returns>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private List<Dictionary<string, string[]>> GetLdapObjects(string filter, string baseDn, bool searchDeleted)
        {
            // A subtree search of baseDn with the shared attribute list; the predicate returns
            // true for every entry. searchDeleted is true only for the Deleted Objects query in
            // DoIncrementalUpdate.
            return _adHelper.LdapSearchEx(_ldapConnection, baseDn, filter, SearchScope.Subtree,
                attributes => true,
                _adHelper.LdapSearchAttributesResultFull,
                GetRelevantLdapAttributes(),
                returnLinkRangeAttribute: true,
                searchDeleted: searchDeleted);
        }

        [Trace]
        private void HandleDomainNetBiosName()
        {
            // The name is read from AD only when none is configured. A name that is found is
            // stored on Domain and sent to the API; a blank result changes nothing.
            if (string.IsNullOrWhiteSpace(Domain.NetBiosName))
            {
                var netBiosName = _adHelper.GetNetBiosName();
                if (!string.IsNullOrWhiteSpace(netBiosName))
                {
                    Domain.NetBiosName = netBiosName;
                    _restHttpClient.SetNetBiosName(Domain.DomainId, Domain.NetBiosName);
                }
            }
        }

        [Trace]
        private void UpdateFullSyncReason(Guid invocationId, long currentUsn)
        {
            // Reasons are checked in priority order and the first match wins: error trigger, GC
            // protocol, no watermark, different DC, new invocation ID, USN below the watermark,
            // then OU change. For example, with _previousUsn 7000 and a current USN of 6500 on the
            // same DC and invocation ID, the reason is UnexpectedUSN.
            _fullSyncReason = FullSyncReason.None;

            if (_forceFullSyncOnErrorHandler.IsTriggerSet)
            {
                // IsTimeout selects PreviousSyncTimeout, which FullSyncWebRequest passes to the
                // API as its timeout flag.
                _fullSyncReason = _forceFullSyncOnErrorHandler.IsTimeout
                    ? FullSyncReason.PreviousSyncTimeout : FullSyncReason.PreviousSyncError;
            }
            else if (Domain.Protocol == AdProtocol.GC)
            {
                // For the GC protocol this branch is reached whenever no trigger is set, so the
                // watermark checks below never apply to it.
                _fullSyncReason = FullSyncReason.GC;
            }
            else if (_previousUsn == 0)
            {
                if (_isServiceStarting)
                {
                    _fullSyncReason = FullSyncReason.ServiceStart;
                    // Cleared here, so only the first zero-watermark sync after service start
                    // counts as ServiceStart.
                    _isServiceStarting = false;
                }
                else
                    _fullSyncReason = FullSyncReason.DomainChange;
            }
            else if (_previousDc != _domainData.PreferableDomainControllerData?.Fqdn)
            {
                // USN values are kept separately by each domain controller, so a watermark taken
                // from another DC cannot be compared with this one.
                _fullSyncReason = FullSyncReason.DcChange;
            }
            else if (_previousInvocationId != invocationId)
            {
                _fullSyncReason = FullSyncReason.InvocationIdChange;
            }
            else if (_previousUsn > currentUsn)
            {
                _fullSyncReason = FullSyncReason.UnexpectedUSN;
            }
            else if (_orgUnitChanged)
            {
                _fullSyncReason = FullSyncReason.OUChange;
                // The flag is cleared only here. If a higher-priority reason wins, it stays set
                // and produces OUChange on a later run.
                _orgUnitChanged = false;
            }

            Trace.Debug(() => $"full sync reason was set to: {_fullSyncReason}");
        }

        /// <summary>
        /// Check if the in-progress sync from last time is done.
        /// It could be one of the following:
        ///     1. Done successfully in last sync
        ///     2. Failed in last sync
        ///     3. Timed out in last sync
        /// </summary>
        /// <returns></returns>
        [Trace]
        private bool HandleTriggeredSync()
        {
            // Polls the API only when a batch is pending and no error trigger is set; otherwise
            // domain stays null and the method returns false.
            Domain domain = null;
            if (_syncInProgressInApi && !_forceFullSyncOnErrorHandler.IsTriggerSet)
            {
                domain = _restHttpClient.GetDomain(Domain.DomainId);
                if (domain != null)
                {
                    var syncStatus = domain.SyncStatus;
                    var syncDateTime = domain.SyncDateTime;

                    // A null SyncStatus means the API has not finished the batch yet.
                    _syncInProgressInApi = syncStatus == null;

                    if (_syncInProgressInApi)
                    {
                        // check for the timeout of a sync
                        if (syncDateTime != null)
                        {
                            // Example: a SyncDateTime two hours old gives TotalHours 2, which is
                            // above 1, so the error handler's trigger is set with its timeout
                            // argument.
                            var timeDiff = DateTime.UtcNow - syncDateTime.Value;
                            if (timeDiff.TotalHours > MaxSyncWaitTimeHours)
                            {
                                _forceFullSyncOnErrorHandler.SetTrigger(true);
                            }
                        }
                    }
                    // If the sync finished, log its result
                    else
                    if (_syncStartTime != DateTime.MinValue)
                    {
                        // Reached only when the API reports a status and this instance started the
                        // sync, because the constructor and each logged completion reset
                        // _syncStartTime to MinValue. The third interval runs from the remote
                        // start to the API's SyncDateTime, or to now if that value is missing.
                        SyncEventLogInfo completeSyncEventLogInfo = new SyncEventLogInfo(
                            new List<Tuple<DateTime, DateTime>>
                            {
                                new Tuple<DateTime, DateTime>( _syncStartTime, _collectingFinishTime),
                                new Tuple<DateTime, DateTime>(_collectingFinishTime, _forwardingFinishTime),
                                new Tuple<DateTime, DateTime>(_remoteUpdateStartTime, syncDateTime ?? DateTime.UtcNow)
                            },
                            _domainData.PreferableDomainControllerData?.Fqdn,
                            _accountName,
                            Domain.DnsName);

                        var status = syncStatus.Value;

                        // Negative statuses, such as the -1 sent by SyncFailureMessage, count as
                        // failures and call SetTriggerAndIncreaseWait.
                        if (status < 0)
                        {
                            _eventLog.SyncErrorDuringForwarding(completeSyncEventLogInfo, "Error while forwarding sync result.", null, _forceFullSyncOnErrorHandler.FullSyncIntervalAfterErrorInSeconds);
                            _forceFullSyncOnErrorHandler.SetTriggerAndIncreaseWait();
                        }
                        else
                        {
                            // A run whose reason required a full sync is logged as full, together
                            // with its reason; an incremental run is logged only when objects were
                            // sent.
                            if (FullSyncReasonExtender.IsFullSyncRequired(_fullSyncReason))
                            {
                                completeSyncEventLogInfo.FullSyncReason = _fullSyncReason.DisplayName();
                                _eventLog.SuccessFull(completeSyncEventLogInfo, _allObjectsToBeUpdated);
                            }
                            else if (_allObjectsToBeUpdated?.Count > 0)
                            {
                                _eventLog.SuccessIncremental(completeSyncEventLogInfo, _allObjectsToBeUpdated);
                            }

                            _forceFullSyncOnErrorHandler.ResetWaitInterval();
                        }

                        // Clears the timing marks and the batch list, so this completion is logged
                        // only once.
                        ResetEventLogProperties();
                    }
                }
            }

            // True only while the API still reports the batch as running and supplied a
            // SyncDateTime; Sync uses this result to decide whether to postpone.
            return _syncInProgressInApi && domain != null && domain.SyncDateTime.HasValue;
        }

        [Trace,Safe(SafetyLevel.FunctionOrComponent)]
        private void HandleGeneralInitializationFailure(string failureStatusText, string errorMessage, Exception ex = null)
        {
            // Reports the status text to the API and logs the init failure without timing
            // intervals, then calls SetTriggerAndIncreaseWait. Init checks IsTriggerWaiting first
            // on its next call.
            SyncFailureMessage(failureStatusText);

            var eventLogInfo = new SyncEventLogInfo(null, null, _accountName, Domain.DnsName);
            _eventLog.DomainInitFailure(eventLogInfo, Domain, errorMessage, ex, _forceFullSyncOnErrorHandler.FullSyncIntervalAfterErrorInSeconds);

            _forceFullSyncOnErrorHandler.SetTriggerAndIncreaseWait();
        }

        [Trace]
        private void HandleInitializationFailure(string rawFailureStatusText, string errorMessage, Exception ex = null)
        {
            // Turns the short reason into the API's failure status text. The internal-error path
            // in Init builds its own text and calls the general method directly.
            var failureStatusText = StatusText.GetFailureStatusText(rawFailureStatusText);
            HandleGeneralInitializationFailure(failureStatusText, errorMessage, ex);
        }

        [Trace, Safe, SafeErrorHandling(PropagateException = false, IgnoreException = false)]
        private bool IsDeletedObjectsContainerAccessible(string baseDn)
        {
            // Example: baseDn DC=corp,DC=local gives CN=Deleted Objects,DC=corp,DC=local. Init
            // passes the base DN read from the server, not a configured Domain.BaseDn.
            string deletedObjectsContainer = $"CN=Deleted Objects,{baseDn}";
            bool isDeletedContainerAccessible;

            using (var connection = _adHelper.GetLdapConnection(Domain.Server, Domain.ResolvedPort, _adHelper.Credentials, Domain.UseSSL, _adHelper.AuthenticationType))
            {
                // The container counts as accessible when at least one container entry is visible
                // with deleted-object search on; a null result counts as not accessible.
                isDeletedContainerAccessible = _adHelper.LdapSearchEx(connection, deletedObjectsContainer, "(objectclass=container)", SearchScope.Subtree,
                attributes => true,
                _adHelper.LdapSearchAttributesResultFull,
                new[] { "cn" },
                returnLinkRangeAttribute: true,
                searchDeleted: true)?.Count > 0;
            }

            return isDeletedContainerAccessible;
        }

        [Trace]
        private void ResolveDnUser()
        {
            // Only a user name in distinguished-name form is resolved; for other forms ServiceUser
            // is left as it was.
            if (RegexUtil.IsDistinguishedName(_adHelper.Credentials.UserName))
            {
                // Basic authentication is used for this lookup whatever type NegotiateAuthProtocol
                // chose.
                using (var connection = _adHelper.GetLdapConnection(Domain.Server, Domain.ResolvedPort, _adHelper.Credentials, Domain.UseSSL, AuthType.Basic))
                {
                    _adHelper.LdapConnectionBind(connection);

                    // A Base-scope search at the user's own DN returns only that entry.
                    var userEntries = _adHelper.LdapSearchEx(connection, _adHelper.Credentials.UserName, "(distinguishedName=*)", SearchScope.Base,
                        attributes => true,
                        _adHelper.LdapSearchAttributesResultFull,
                        GetRelevantLdapAttributes(),
                        returnLinkRangeAttribute: true);

                    // Converted without member lookup because _ldapConnection is not open during
                    // Init. The user principal name of the entry becomes the helper's ServiceUser.
                    var user = ConvertToUssAdObject(userEntries, false);
                    if (user.Any())
                    {
                        _adHelper.ServiceUser = user[0].UserPrincipalName;
                    }
                }
            }
        }

        /// <summary>
        /// Detect and apply proper authentication&protocol version combination 
        /// </summary>
        [Safe, Trace]
        private void NegotiateAuthProtocol()
        {
            // The types are tried in this order, each with LDAP version 3. The first type that
            // binds stays set on the helper and is used by all later connections.
            var authenticationTypes = new Queue<AuthType>(new[] { AuthType.Negotiate, AuthType.Basic, AuthType.External, AuthType.Digest });

            while (true)
            {
                try
                {
                    _adHelper.ProtocolVersion = 3;
                    _adHelper.AuthenticationType = authenticationTypes.Dequeue();

                    using (var connection = _adHelper.GetLdapConnection(Domain.Server, Domain.ResolvedPort, _adHelper.Credentials, Domain.UseSSL, _adHelper.AuthenticationType))
                    {
                        _adHelper.LdapConnectionBind(connection);
                    }
                    break;
                }
                catch (DirectoryOperationException)
                {
                    // Only a DirectoryOperationException moves on to the next type, and it is
                    // rethrown once all four have failed. Any other exception type leaves the loop
                    // at once.
                    if (authenticationTypes.Count == 0) throw;
                }
            }
        }

        #endregion Private Methods

        #region IUssAdSync Members

        [Trace, SafeErrorHandling(PropagateException = false)]
        public bool Init()
        {
            // Reset first, so a failed re-initialization leaves the instance closed to Sync until
            // a later Init succeeds.
            _initialized = false;
            
            // While the error handler is waiting, Init returns false without reporting anything.
            if (_forceFullSyncOnErrorHandler.IsTriggerWaiting)
                return false;

            // Each check below reports its failure to the API and the event log and returns false,
            // so each step runs only after all earlier ones have passed.
            if (_adHelper.Credentials == null)
            {
                HandleInitializationFailure("AD credentials not provided", "AD credentials not provided. Please check the domain settings.");
                return false;
            }
            try
            {
                // Must run first, because every later connection uses the authentication type
                // chosen here.
                NegotiateAuthProtocol();
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure(
                    "AD Connect could not connect to server",
                    "AD Connect could not connect to server. Fail to negotiate authentication protocol. Please check the domain settings.",
                    exc);
               
                return false;
            }

            try
            {
                ResolveDnUser();
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure("AD User retrieving error", "AD User retrieving error. Please check the domain settings.", exc);

                return false;
            }

            string baseDn;
            try
            {
                // A configured Domain.BaseDn is kept and the server's value only fills an empty
                // one. The server's value is still used for the Deleted Objects check below.
                baseDn = RequestBaseDn();

                if (StringUtil.IsNullOrEmpty(Domain.BaseDn))
                {
                    Domain.BaseDn = baseDn;
                }
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure("Base DN retrieving or verifying error", "Base DN retrieving or verifying error. Please check the domain settings.", exc);
                
                return false;
            }

            // Deleted Objects & NTDS Quotas container and its children are hidden from normal LDAP queries (in AD or LDS),
            // so they're not really normal objects even if they're of class container. An appropriate change audit policy should be setup
            // to audit deleted container if necessary. A distinct permission is likewise required under this container.
            try
            {
                if (!IsDeletedObjectsContainerAccessible(baseDn))
                {
                    HandleInitializationFailure("Deleted Objects container not accessible", @"Deleted Objects container is not accessible in AD. Make sure the user account defined for domain in USS has access to this container.");
                    return false;
                }
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure("Deleted Objects container not accessible", @"Error during search for Deleted Objects container: ", exc);
                return false;
            }

            try
            {
                using (var connection = _adHelper.GetLdapConnection(Domain.Server, Domain.ResolvedPort, _adHelper.Credentials, Domain.UseSSL, _adHelper.AuthenticationType))
                {
                    // A Base-scope search on the effective base DN whose result is discarded; only
                    // an exception counts as failure.
                    _adHelper.LdapSearchEx(connection, GetBaseDn(), "(|(objectclass=organizationalUnit)(objectclass=person)(objectclass=group))", SearchScope.Base,
                        attributes => true,
                        _adHelper.LdapSearchAttributesResultFull,
                        new[] { "distinguishedName" },
                        returnLinkRangeAttribute: true);
                }
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure("Base DN error", "Base DN error. Please check the domain settings.", exc);
                
                return false;
            }

            IEnumerable<IDomainControllerData> dataCollection;
            try
            {
                // Controllers are looked up under the DN that AdUtils.GetDomainDistinguishedName
                // derives from the base DN, the same root that DoIncrementalUpdate searches.
                var domainName = AdUtils.GetDomainDistinguishedName(GetBaseDn());
                dataCollection = _domainControllerUtils.FindAllDomainControllers(_adHelper, domainName);
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                HandleInitializationFailure("Domain controller error", "Domain controller error. Please check the domain settings.", exc);
                
                return false;
            }

            try
            {
                IEnumerable<IDomainControllerData> domainControllerDatas = null;
                if (dataCollection != null)
                {
                    // Materialized once, so the emptiness check and the loop do not enumerate the
                    // source twice.
                    domainControllerDatas = dataCollection as IDomainControllerData[] ?? dataCollection.ToArray();
                }

                if (domainControllerDatas == null || !domainControllerDatas.Any())
                {
                    HandleInitializationFailure("No domain controllers found", "No domain controllers found. Please check the domain settings.");

                    return false;
                }

                foreach (var dc in domainControllerDatas)
                {
                    Trace.Info(() => "DC found:" + dc.DsServerName);
                    _domainData.AddDomainController(dc);
                }

                // Runs only after every check above has passed and the controllers are registered.
                HandleDomainNetBiosName();

                var basicEventLogInfo = new SyncEventLogInfo(null, null, _accountName, Domain.DnsName);
                _eventLog.DomainInitSuccess(basicEventLogInfo, Domain);

                _initialized = true;
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                // Any unexpected error in this last block is reported as an internal
                // initialization error that carries the exception text.
                HandleGeneralInitializationFailure(StatusText.GetInternalErrorStatusText("initialization", exc.Message), "Internal error: ", exc);
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called by timer periodically
        /// </summary>
        [Trace, SafeErrorHandling(PropagateException = false)]
        public void Sync()
        {
            // Skipped, with only a trace entry, when the instance is not initialized, is already
            // running, or is disabled.
            if (!ValidateSync())
                return;

            try
            {
                // Set before polling and cleared in finally, so ValidateSync turns away a second
                // call on this instance while this one runs.
                _syncInProgressLocal = true;
                var globalSyncInProgress = HandleTriggeredSync();

                // Postponed while the error handler is waiting, or while the API still reports an
                // earlier batch running and no trigger is set. A set trigger lets the sync go
                // ahead even though a batch is running.
                if (_forceFullSyncOnErrorHandler.IsTriggerWaiting || (!_forceFullSyncOnErrorHandler.IsTriggerSet && globalSyncInProgress))
                {
                    Trace.Info(() => "Sync is postponed because the previous sync is in progress " +
                                     string.Format("or full sync is triggered to happen later. Global sync in progress: {0}", globalSyncInProgress));
                    return;
                }

                // The start time is set only after the postponement check, so a postponed call
                // leaves the marks of the pending batch for HandleTriggeredSync to log.
                _syncStartTime = DateTime.UtcNow;

                // Favor the first AD server (which is usually same with domain name) from the available DCs
                _domainControllerUtils.ChoosePreferableDomainController(_domainData, false);
                Trace.Info(() => "Preferred DC: " + _domainData.PreferableDomainControllerData?.Fqdn);

                var port = Domain.ResolvedPort;

                // _ldapConnection lives exactly as long as this block, which covers every LDAP
                // read made by DoSync, including group member retrieval.
                using (_ldapConnection = _adHelper.GetLdapConnection(_domainData.PreferableDomainControllerData?.Fqdn, port,
                                                                     _adHelper.Credentials, Domain.UseSSL, _adHelper.AuthenticationType))
                {
                    _currentUsn = _adHelper.GetHighestCommittedUsn(_ldapConnection);

                    _currentInvocationId = _adHelper.GetInvocationID(_ldapConnection, _domainData.PreferableDomainControllerData?.DsServerName);

                    // A zero USN or an empty invocation ID is treated as a failed connection;
                    // HandleSyncError then also favors another DC for the next run.
                    if (_currentUsn != 0 && _currentInvocationId != Guid.Empty)
                    {
                        // Makes sure Domain.BaseDn is set before DoSync builds its search bases
                        // from it.
                        GetBaseDn(); // initialize BaseDN

                        //Event log sync starts
                        var syncStartEventLogInfo = new SyncEventLogInfo(null, _domainData.PreferableDomainControllerData?.Fqdn, _accountName, Domain.DnsName);

                        _eventLog.SyncStart(syncStartEventLogInfo, Domain);

                        // Gather all the sync related information into Sync class object
                        if (DoSync(_currentUsn, _currentInvocationId))
                        {
                            // DoSync returns false only when DoFullUpdate did not get the lock, so
                            // after a refused or unreachable lock the old watermark stays.
                            _previousInvocationId = _currentInvocationId;
                            _previousDc = _domainData.PreferableDomainControllerData?.Fqdn;
                            _previousUsn = _currentUsn;
                        }

                        Trace.Info(() => "Current highest USN: " + _currentUsn);
                    }
                    else
                    {
                        var errorSyncEventLogInfo = new SyncEventLogInfo(
                            new List<Tuple<DateTime, DateTime>>
                            {
                                new Tuple<DateTime, DateTime>(
                                    _syncStartTime == DateTime.MinValue ? DateTime.UtcNow : _syncStartTime, DateTime.UtcNow
                                )
                            },
                            _domainData.PreferableDomainControllerData?.Fqdn,
                            _accountName,
                            Domain.DnsName);

                        HandleSyncError(errorSyncEventLogInfo, "No LDAP connection", null, "Could not retrieve USN or Invocation ID");
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Error(exc.Message);
                // Fallbacks for marks still at MinValue: a missing start becomes now, and a
                // missing collection end equals the start, which gives a zero-length interval.
                var startTime = _syncStartTime == DateTime.MinValue ? DateTime.UtcNow : _syncStartTime;
                var endTime = _collectingFinishTime == DateTime.MinValue ? startTime : _collectingFinishTime;

                var errorSyncEventLogInfo = new SyncEventLogInfo(
                    new List<Tuple<DateTime, DateTime>>
                    {
                        new Tuple<DateTime, DateTime>(startTime, endTime)
                    },
                    _domainData.PreferableDomainControllerData?.Fqdn,
                    _accountName,
                    Domain.DnsName);

                // Any exception during the run goes through HandleSyncError, which reports the
                // failure status, calls SetTriggerAndIncreaseWait and favors another DC for the
                // next run.
                HandleSyncError(errorSyncEventLogInfo, "Synchronization error", exc);
            }
            finally
            {
                // Cleared even after an exception or a postponement, so the next call can run.
                _syncInProgressLocal = false;
            }
        }

        /// <summary>
        /// general validation to check if the ad connect is initialized, configured and is ready to perform AD sync
        /// </summary>
        /// <returns>True if the ad connect
        /// </returns>
        [Trace]
        private bool ValidateSync()
        {
            var valid = true;

            // Checked in this order, and the first failing condition decides the trace message.
            if (!_initialized || Domain == null)
            {
                Trace.Info("Sync is skipped because system is not initialized");
                valid = false;
            }
            else if (_syncInProgressLocal)
            {
                Trace.Info(() => "Sync is postponed because the previous sync is in progress or full sync is triggered to happen later. Sync is in progress locally.");
                valid = false;
            }
            else if (Disabled)
            {
                Trace.Info("Sync is skipped (disabled). Probably because it's locked by another AD Connect");
                valid = false;
            }

            return valid;
        }

        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private bool DoSync(long currentUsn, Guid invocationId)
        {
            // Starts as true, so an incremental run always counts as done; only the full path can
            // report false.
            var syncDone = true;

            UpdateFullSyncReason(invocationId, currentUsn);
            if (FullSyncReasonExtender.IsFullSyncRequired(_fullSyncReason))
            {
                // The trigger is reset before the full update, so a failure inside it sets a new
                // trigger instead of leaving the old one in place.
                _forceFullSyncOnErrorHandler.ResetTrigger();
                syncDone = DoFullUpdate();
            }
            else
            {
                DoIncrementalUpdate();
            }

            return syncDone;
        }

        /// <summary>
        /// Restores the MinValue marks, empties the batch list and sets the reason to None. It is
        /// called at construction and after HandleTriggeredSync logs a finished batch.
        /// </summary>
        [Trace, Safe(SafetyLevel.FunctionOrComponent)]
        private void ResetEventLogProperties()
        {
            _syncStartTime = DateTime.MinValue;
            _collectingFinishTime = DateTime.MinValue;
            _forwardingFinishTime = DateTime.MinValue;
            _remoteUpdateStartTime = DateTime.MinValue;
            _allObjectsToBeUpdated = new List<UssAdObject>();
            _fullSyncReason = FullSyncReason.None;
        }

        /// <summary>
        /// Domain to be processed
        /// </summary>
        public Domain Domain
        {
            // Assigned only in the constructor, but its BaseDn and NetBiosName are still written
            // by GetBaseDn, Init and HandleDomainNetBiosName.
            [Trace, Safe(SafetyLevel.FunctionOrComponent)]
            get;
        }

        /// <summary>
        /// Returns _initialized, which is true only after the most recent Init passed every check.
        /// </summary>
        public bool IsInitialized
        {
            [Trace, Safe(SafetyLevel.FunctionOrComponent)]
            get => _initialized;
        }

        private bool _disabled = false;

        /// <summary>
        /// Set to true only by DoFullUpdate when another connector holds the domain lock. Nothing
        /// in this class sets it back, so ValidateSync blocks every later Sync of this instance.
        /// </summary>
        public bool Disabled
        {
            [Trace, Safe(SafetyLevel.FunctionOrComponent)]
            get => _disabled;
            [Trace, Safe(SafetyLevel.FunctionOrComponent)]
            private set => _disabled = value;
        }

        #endregion IUssAdSync Members
    }
}
