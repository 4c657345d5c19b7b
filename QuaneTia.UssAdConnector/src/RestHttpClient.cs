/*
 * Synchronous REST client for a cloud service. It exchanges configured account passwords for
 * bearer tokens, fetches and reports domain data, pushes full and incremental object syncs, and
 * takes or releases a connector lock. Public operations first resolve a token, either by user name
 * or through the domain-id-to-user map that GetDomains fills. They then call Post, Put, Get or
 * Delete, which all funnel into GenericRequest; it retries failed calls and turns error responses
 * into exceptions through HandleErrors. GetDomains must succeed for an account before domain-based
 * calls can attach that account's token; until then those calls are sent without an Authorization
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using QuaneTia.Uss.ConnectorCommon;
using QuaneTia.Uss.ConnectorCommon.Models;

using QuaneTia.CommonUtils.Extenders;

using QuaneTia.Aspects;

using QuaneTia.Uss.AdConnector.Exceptions;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.AdConnector.TokenStorage;

using Token = QuaneTia.Uss.AdConnector.TokenStorage.Token;

using QuaneTia.CommonUtils.Pattern;

using QuaneTia.AdConnector;

namespace QuaneTia.Uss.AdConnector
{
    using Environment = System.Environment;
    using ConDomains = IDictionary<string, DomainCollection>;

    /// <summary>
    /// One instance holds one HttpClient and the domain-to-account map, so every call on it shares
    /// the same connection pool and token lookup.
    /// </summary>
    internal class RestHttpClient : IRestHttpClient
    {
        public const string PingApi = "api/v1/ping";
        private const string JsonMediaType = "application/json";
        /// <summary>
        /// Same path as AdConnectorLockApi: DeleteAccountInfo sends DELETE to it, while
        /// TakeAdConnectorLock sends POST.
        /// </summary>
        private const string DeleteAdConnectorIdApi = "api/v1/adconnectorlock";
        private const string TokenApi = "api/v1/token";
        private const string DomainApi = "api/v2/domain";
        private const string AdObjectsApi = "api/v1/adobjects";
        private const string AdConnectorLockApi = "api/v1/adconnectorlock";

        private readonly EventLogHelper _eventLog;
        private readonly ITokenStore _tokenStore;
        private readonly IUSSSettings _settings;
        private readonly IMachineIdentifier _machineIdentifier;

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Upper bound on tries per request in GenericRequest; with zero or less the loop never
        /// runs, no request is sent and an exception is thrown at once.
        /// </summary>
        private readonly int _numberOfAttempts;

        /// <summary>
        /// Domain id to the account user name whose token serves that domain; GetDomains replaces
        /// the whole dictionary instead of editing it.
        /// </summary>
        private Dictionary<long, string> _domainIdsToUserName;

        public string BaseUrl => _httpClient.BaseAddress.OriginalString;

        public RestHttpClient(
            Uri baseUri,
            ITokenStore tokenStore,
            IUSSSettings settings,
            IMachineIdentifier machineIdentifier,
            TimeSpan httpTimeout,
            int numberOfAttempts)
        {
            _tokenStore = tokenStore;
            _settings = settings;
            _machineIdentifier = machineIdentifier;

            _numberOfAttempts = numberOfAttempts;

            _eventLog = EventLogHelper.Instance;

            _domainIdsToUserName = new Dictionary<long, string>();

            // ServicePointManager settings are process-wide, so the connection limit and added
            // protocols affect every HTTP connection in the process, not just this client.
            ServicePointManager.DefaultConnectionLimit = 16;
            // The |= keeps whatever protocols were already enabled and adds TLS 1.1 and 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var servicePoint = ServicePointManager.FindServicePoint(baseUri);

            // Connections to this endpoint are closed and reopened after 120000 ms even while in
            // use, instead of being kept alive indefinitely.
            servicePoint.ConnectionLeaseTimeout = (int) TimeSpan.FromMinutes(2).TotalMilliseconds;

            _httpClient = new HttpClient
            {
                Timeout = httpTimeout,
                BaseAddress = baseUri
            };
        }

        /// <summary>
        /// Returns null when no password is configured for the user; otherwise the stored token, a
        /// renewed one, or a new one, any of which may be null if the token request fails.
        /// </summary>
        public Token Authenticate(string username)
        {
            var password = GetPassword(username);

            if (password == null)
            {
                return null;
            }

            return Authenticate(username, password);
        }

        public DomainSyncInfoCollection GetDomains(string username, bool syncPushDomains, Token token)
        {
            DomainSyncInfoCollection result = null;

            try
            {
                // Get the latest domains from the USS
                var response = Get(
                    $"{DomainApi}/{_machineIdentifier.GetFingerprint()}/?syncPushDomains={syncPushDomains}",
                    token?.AccessToken,
                    "application/x-www-form-urlencoded");

                result = Read<DomainSyncInfoCollection>(response.Content);

                // The token is saved only after the domain list was read successfully, which is
                // where a newly issued token first enters the store.
                _tokenStore.SaveToken(username, token);

                // Rebuilds the map: this user's old entries are dropped, other users' are kept,
                // then the returned domains are added. Example: {1:"a", 2:"b"} with user "a"
                // returning domain 3 gives {2:"b", 3:"a"}, so domain 1 loses its token lookup.
                var domainIdsToUserName = new Dictionary<long, string>(_domainIdsToUserName.Where(x => x.Value != username).ToDictionary(pair => pair.Key,
                   pair => pair.Value));

                foreach (var domain in result.Domains)
                {
                    domainIdsToUserName[domain.Domain.DomainId] = username;
                }

                // Swapped in only at the end, so a failure while reading leaves the previous map
                // untouched.
                _domainIdsToUserName = domainIdsToUserName;
                Trace.Debug(() => TraceHelper.DomainCollectionToString(result));
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown; whatever was assigned to result before the
                // failure, possibly null, is returned.
                _eventLog.FatalError(null, "Retrieving domains failed.", ex);
            }

            return result;
        }

        public Domain GetDomain(long domainId)
        {
            Domain result = null;

            // Called outside the try, so a failed token renewal propagates to the caller instead
            // of being logged here.
            var token = GetTokenByDomainId(domainId);

            try
            {
                var response = Get($"{DomainApi}/{domainId}", token?.AccessToken, "application/x-www-form-urlencoded");

                result = Read<Domain>(response.Content);

                Trace.Debug(() => TraceHelper.DomainToString(result));
            }
            catch (Exception ex)
            {
                _eventLog.FatalError(null, "Retrieving domain failed.", ex);
            }

            return result;
        }

        public void SyncFailureMessage(long domainId, SyncStatus syncStatus)
        {
            try
            {
                Trace.Debug(() => TraceHelper.SyncStatusToString(syncStatus));
                var token = GetTokenByDomainId(domainId);
                // Sends PUT to api/v2/domain/{domainId}/{fingerprint} with the sync status
                // serialized as JSON; any failure, including token renewal, is only logged.
                Put(DomainApi, domainId, _machineIdentifier.GetFingerprint(), syncStatus, token?.AccessToken,
                    JsonMediaType);
            }
            catch (Exception ex)
            {
                _eventLog.FatalError(null, "Forwarding sync result failed.", ex);
            }
        }

        public void SetNetBiosName(long domainId, string netBiosName)
        {
            try
            {
                var token = GetTokenByDomainId(domainId);

                // Sends PUT to api/v2/domain/{domainId}/netbiosname; the name is serialized as a
                // JSON string, so CORP is sent as "CORP" in quotes.
                Put(DomainApi, domainId, "netbiosname", netBiosName, token?.AccessToken, JsonMediaType);
            }
            catch (Exception ex)
            {
                _eventLog.FatalError(null, "Setting netbios name failed.", ex);
            }
        }

        public DateTime FullSync(UssAdObject[] ussAdObjects, bool forceSync)
        {
            var result = DateTime.MinValue;

            Trace.Debug(() => TraceHelper.UssObjectsToString(ussAdObjects));

            // The domain id comes from the first object only; a null or empty array sends nothing
            // and returns DateTime.MinValue. Request errors are not caught here.
            long? domainId = ussAdObjects?.FirstOrDefault()?.DomainId;

            if (domainId.HasValue)
            {
                var token = GetTokenByDomainId(domainId.Value);

                // The force flag becomes the last path segment through bool.ToString, e.g.
                // api/v1/adobjects/42/True.
                var response = Post(AdObjectsApi, domainId.Value, forceSync.ToString(), ussAdObjects, token?.AccessToken,
                    JsonMediaType);

                // The response body is read as a JSON date and returned to the caller.
                result = Read<DateTime>(response.Content);
            }

            return result;
        }

        public DateTime IncrementalSync(List<UssAdObject> ussAdObjects)
        {
            var result = DateTime.MinValue;

            Trace.Debug(() => TraceHelper.UssObjectsToString(ussAdObjects.ToArray()));

            // As in FullSync, the first object decides the domain and an empty list sends nothing
            // and returns DateTime.MinValue.
            var domainId = ussAdObjects?.FirstOrDefault()?.DomainId;

            if (domainId.HasValue)
            {
                var token = GetTokenByDomainId(domainId.Value);

                // PUT to api/v1/adobjects/{domainId} with the objects as a JSON array; no suffix
                // is appended.
                var response = Put(AdObjectsApi, domainId: domainId.Value, urlSuffix: null, obj: ussAdObjects.ToArray(),
                    token: token?.AccessToken, mediaType: JsonMediaType);

                result = Read<DateTime>(response.Content);
            }

            return result;
        }

        public string Ping(bool rethrow = false)
        {
            string result = null;

            try
            {
                // Sent without a token, so it works before any account has authenticated.
                var response = Get(PingApi, null, "application/x-www-form-urlencoded");

                result = Read<string>(response.Content);
            }
            catch (Exception ex)
            {
                // With rethrow set, a user-facing message is logged and the exception propagates;
                // otherwise the failure is logged and null is returned.
                if (rethrow)
                {
                    _eventLog.FatalError(
                        "Initialization takes longer than expected. Reason: No connection to the QuaneTia USS cloud service (" +
                        BaseUrl + "api/v1/ping)." + Environment.NewLine +
                        "Please check the connection if this error keeps appearing.", "Ping failed.", ex);
                    throw;
                }

                _eventLog.FatalError(null, "Ping failed.", ex);
            }

            return result;
        }

        public void DeleteAccountInfo(string connectorId, ConDomains domains)
        {
            foreach (var pair in domains)
            {
                // Dictionary keys are account user names; the stored token is used as is, without
                // renewal, and accounts with no stored token are skipped.
                var token = _tokenStore.GetToken(pair.Key);

                if (token != null)
                {
                    var ids = new List<long>();
                    
                    foreach (var domain in pair.Value.Domains)
                    {
                        ids.Add(domain.DomainId);
                    }

                    try
                    {
                        if (ids.Count > 0)
                        {
                            // Domain ids are joined with semicolons into one path, e.g. ids 5 and
                            // 7 give api/v1/adconnectorlock/{connectorId}/5;7.
                            Delete($"{DeleteAdConnectorIdApi}/{connectorId}/{string.Join(";", ids)}",
                                token.AccessToken,
                                JsonMediaType);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one account is only traced, and the loop continues with
                        // the next account.
                        Trace.Warn(
                            $"Failed to delete locks for AD Connect ID for account: '{pair.Key}'. Details: {ex.Message}");
                    }
                }
            }
        }

        public bool TakeAdConnectorLock(long domainId)
        {
            bool result;

            try
            {
                var token = GetTokenByDomainId(domainId);
                // The machine fingerprint is posted as a JSON string body to
                // api/v1/adconnectorlock/{domainId}.
                var response = Post(AdConnectorLockApi, domainId, urlSuffix: null, obj: _machineIdentifier.GetFingerprint(),
                    token: token?.AccessToken, mediaType: JsonMediaType);

                result = Read<bool>(response.Content);
            }
            catch (Exception ex)
            {
                _eventLog.FatalError(null, "AD Connect lock failed.", ex);
                // Unlike most public methods here, a failure is logged and then rethrown, so
                // callers must handle it.
                throw;
            }

            return result;
        }

        private Token Authenticate(string username, string password)
        {
            var token = _tokenStore.GetToken(username);
            // Only a stored token that must be renewed is updated in the store here. A brand-new
            // token is returned unsaved and is saved later by GetDomains.
            var renew = token != null && token.ShouldRenew;

            if (token == null || renew)
            {
                var response = ValidateUserAndGetToken(username, password);
                if (response != null)
                {
                    // expires_in is in seconds: 3600 gives an expiration one hour after the
                    // response arrived, measured in UTC.
                    var lifetime = TimeSpan.FromSeconds(response.expires_in);

                    var expiration = DateTime.UtcNow + lifetime;

                    token = new Token(response.access_token, expiration);
                    if (renew)
                    {
                        _tokenStore.UpdateToken(username, token);
                    }
                }
            }

            return token;
        }

        private Token GetTokenByDomainId(long domainId)
        {
            Token token = null;

            // An unknown domain id yields a null token without error, so the request goes out
            // unauthenticated.
            if (_domainIdsToUserName.TryGetValue(domainId, out var username))
            {
                token = _tokenStore.GetToken(username);
                if (token == null || token.ShouldRenew)
                {
                    token = Authenticate(username);
                    if (token == null)
                    {
                        // Authenticate returns null when no password is configured or the token
                        // request failed; this turns both cases into an exception.
                        throw new Exception("Token renewal failed");
                    }
                }
            }

            return token;
        }

        private string GetPassword(string userName)
        {
            string result = null;

            // Accounts are rebuilt from settings on every call and matched case-insensitively;
            // ToDictionary throws if two entries share a user name that differs only in case.
            Dictionary<string, AccountToken> accounts = _settings.UssAccounts.Default.Token?
                .Select(x => new AccountToken(x)).ToDictionary(x => x.UserName, StringComparer.OrdinalIgnoreCase);

            if (accounts != null && accounts.TryGetValue(userName, out AccountToken account))
            {
                result = account.Password.ConvertToUnsecureString();
            }

            return result;
        }

        private QuaneTia.Uss.ConnectorCommon.Models.Token ValidateUserAndGetToken(string userName, string password)
        {
            QuaneTia.Uss.ConnectorCommon.Models.Token token = null;

            try
            {

                var versionInfo = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo;
                var actualVersion = $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}";
                // Validate the user name
                var response = Post(TokenApi, null, null,
                    "grant_type=password&username=" + Uri.EscapeDataString(userName ?? "") + "&password=" + Uri.EscapeDataString(password ?? "") + "&scope=AdConnector&version=" + actualVersion,
                    null, "application/x-www-form-urlencoded");

                token = Read<QuaneTia.Uss.ConnectorCommon.Models.Token>(response.Content);
                // Prints only whether an access token arrived, never the token itself.
                Console.WriteLine("OAuth Token : " + (token?.access_token != null ? "received" : "none"));
            }
            catch (AuthenticationException)
            {
                // A 401 from the token request ends here; this and the other handlers all leave
                // token null, so callers see null instead of an exception.
                _eventLog.AuthenticationWarning(userName);
            }
            catch (VersionException ex)
            {
                _eventLog.FatalError(
                    "This version of the AD Connect is no longer supported. Please update to the latest version.", null,
                    ex);
            }
            catch (Exception ex)
            {
                _eventLog.FatalError(null, "Getting token for a user failed.", ex, userName);
            }

            return token;
        }

        /// <summary>
        /// Builds the body and the URL. JSON media type serializes obj; any other type uses
        /// obj.ToString(), as with the form string in ValidateUserAndGetToken. Example: api
        /// "api/v2/domain", id 42, suffix "netbiosname" gives "api/v2/domain/42/netbiosname".
        /// </summary>
        private void PrepareRequest<T>(string api, long? domainId, string urlSuffix, string mediaType, T obj, out HttpContent content, out string url)
        {
            content = null;

            if (obj != null)
            {
                string data;

                if (mediaType == JsonMediaType)
                {
                    data = JsonConvert.SerializeObject(obj);
                }
                else
                {
                    data = obj.ToString();
                }

                content = new StringContent(data, Encoding.UTF8, mediaType);
            }

            url = api ?? "";
            if (domainId.HasValue)
            {
                url += $"/{domainId.Value}";
            }

            if (!string.IsNullOrEmpty(urlSuffix))
            {
                url += "/" + urlSuffix;
            }
        }

        private HttpResponseMessage Post<T>(string api, long? domainId, string urlSuffix, T obj, string token, string mediaType = JsonMediaType)
        {
            return GenericRequest(HttpMethod.Post, api, mediaType, token, domainId, urlSuffix, obj);
        }

        private HttpResponseMessage Put<T>(string api, long? domainId, string urlSuffix, T obj, string token,
            string mediaType = JsonMediaType)
        {
            return GenericRequest(HttpMethod.Put, api, mediaType, token, domainId, urlSuffix, obj);
        }

        private HttpResponseMessage Get(string api, string token, string mediaType = JsonMediaType)
        {
            return GenericRequest<string>(HttpMethod.Get, api, mediaType, token);
        }

        private void Delete(string api, string token, string mediaType = JsonMediaType)
        {
            GenericRequest<string>(HttpMethod.Delete, api, mediaType, token);
        }

        private HttpResponseMessage GenericRequest<T>(HttpMethod httpMethod, string api, string mediaType,
            string token, long? domainId = null, string urlSuffix = null, T objectContent = default(T))
        {
            HttpResponseMessage result = null;

            string error = null;
            int tries = 0;

            Exception ex = null;
            // Retries immediately with no delay. The error text comes from the last failure, while
            // ex holds the last thrown exception, which may come from an earlier attempt if later
            // tries got error responses.
            while (result == null && tries++ < _numberOfAttempts)
            {
                try
                {
                    // Request builds new content and a new message on every try, which is needed
                    // because a sent HttpRequestMessage cannot be sent again.
                    var response = Request(httpMethod, api, mediaType, token, domainId, urlSuffix, objectContent);
                    if (response.IsSuccessStatusCode)
                    {
                        result = response;
                    }
                    else
                    {
                        HandleErrors(response, out error);
                    }
                }
                catch (VersionException)
                {
                    // Version and authentication failures are not retried; they propagate at once.
                    throw;
                }
                catch (AuthenticationException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    ex = e;

                    error = $"Web service request failed.{Environment.NewLine}{e}";
                }
            }

            if (result == null)
            {
                // Thrown after all attempts fail, e.g. three tries with 500 responses give the
                // message for the third 500.
                throw new Exception(error, ex);
            }

            return result;
        }

        private HttpResponseMessage Request<T>(HttpMethod httpMethod, string api, string mediaType, string token,
            long? domainId, string urlSuffix, T objectContent)
        {
            HttpResponseMessage response = null;

            try
            {
                string apiUrl = api;
                HttpContent content = null;

                // Domain id and suffix are only appended when there is a body; Get and Delete pass
                // a prebuilt path and no body, so api is used unchanged.
                if (objectContent != null)
                {
                    PrepareRequest(api, domainId, urlSuffix, mediaType, objectContent, out content, out apiUrl);
                }

                HttpRequestMessage requestMessage = CreateRequestMessage(httpMethod, apiUrl, mediaType, token, content);

                // Blocks on the async send; GetAwaiter().GetResult() rethrows the original
                // exception rather than an AggregateException.
                response = _httpClient.SendAsync(requestMessage).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                // If an AggregateException does arrive, the handler throws its first inner
                // exception out of Handle.
                ae.Handle(x => { throw x; });
            }

            return response;
        }

        private HttpRequestMessage CreateRequestMessage(HttpMethod httpMethod, string api, string mediaType, string token,
            HttpContent content = null)
        {
            var result = new HttpRequestMessage(httpMethod, api);

            // Accept is set to the given media type; a Content-Type header exists only when
            // content was supplied.
            result.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));

            if (!string.IsNullOrEmpty(token))
            {
                result.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            if (content != null)
            {
                result.Content = content;
            }

            return result;
        }

        private T Read<T>(HttpContent content)
        {
            // Blocks for the body and expects JSON, so even Ping's string result must arrive as a
            // quoted JSON string.
            return JsonConvert.DeserializeObject<T>(content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Throws VersionException for 400 with the NotUpToDateEx code header and
        /// AuthenticationException for any 401; otherwise it only builds a message. Example: 503
        /// with ErrorDescription "busy" gives "Request {uri} failed. Status Code:
        /// ServiceUnavailable. Details: busy".
        /// </summary>
        private static void HandleErrors(HttpResponseMessage response, out string errorMsg)
        {
            var details = string.Empty;

            var headers = response?.Headers;

            HttpReturnCodeEx? codeEx = null;
            if (headers != null)
            {
                if (headers.TryGetValues("ErrorDescription", out IEnumerable<string> values))
                {
                    details = values?.FirstOrDefault();
                }

                if (headers.TryGetValues("HttpReturnErrorCodeEx", out IEnumerable<string> exValue))
                {
                    string error = exValue?.FirstOrDefault();

                    // An empty or unrecognized code header leaves codeEx null, so a 400 without it
                    // falls through to the plain message.
                    if (!string.IsNullOrWhiteSpace(error) &&
                        Enum.TryParse(error, out HttpReturnCodeEx parsedCodeEx))
                    {
                        codeEx = parsedCodeEx;
                    }
                }
            }

            // Validate status code
            var status = response?.StatusCode;

            if (status == System.Net.HttpStatusCode.BadRequest && codeEx == HttpReturnCodeEx.NotUpToDateEx)
            {
                throw new VersionException(details);
            }

            if (status == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException(details);
            }

            errorMsg = $@"Request {response?.RequestMessage?.RequestUri} failed. Status Code: {status}";
            if (!string.IsNullOrWhiteSpace(details))
            {
                errorMsg += ". Details: " + details;
            }
        }
    }
}
