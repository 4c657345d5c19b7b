// Stand-in for the USS connector API, the cloud server the AD Connect program talks to, which
// can't be had here. It serves the routes RestHttpClient calls from a JSON data file, keeps its
// state in memory and writes one line per request to stdout. It also serves the update feed and
// installer the tray asks for, from its update folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace UssConnectorApi
{
    public class ApiData
    {
        /// <summary>Connectors that send a lower major.minor version are refused; null accepts all.</summary>
        public string MinimumVersion { get; set; }
        public List<ApiAccount> Accounts { get; set; } = new List<ApiAccount>();
    }

    public class ApiAccount
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public long AccountId { get; set; }
        public string AccountName { get; set; }
        public TimeSpan DomainsSyncInterval { get; set; }
        public List<ApiDomain> Domains { get; set; } = new List<ApiDomain>();
    }

    public class ApiDomain : Domain
    {
        /// <summary>Fingerprint of the connector that holds the domain's lock, if any.</summary>
        public string LockHolder { get; set; }

        [JsonIgnore]
        public Dictionary<string, UssAdObject> Objects { get; } = new Dictionary<string, UssAdObject>();
    }

    public class UssConnectorApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, ApiAccount> _tokens = new Dictionary<string, ApiAccount>();
        private readonly object _lock = new object();

        public UssConnectorApiServer(string dataFile, string prefix = "http://127.0.0.1:5080/")
        {
            Data = JsonConvert.DeserializeObject<ApiData>(File.ReadAllText(dataFile));
            _listener.Prefixes.Add(prefix);
        }

        public ApiData Data { get; }

        /// <summary>Written once per request, as on stdout.</summary>
        public event Action<string> RequestLogged = Console.WriteLine;

        public static void Main(string[] args)
        {
            using (var server = new UssConnectorApiServer(args.Length > 0 ? args[0] : "data.json", args.Length > 1 ? args[1] : "http://127.0.0.1:5080/"))
            {
                server.Start();
                Console.WriteLine("USS connector API stand-in listening on " + server._listener.Prefixes.First());
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            var line = request.HttpMethod + " " + request.Url.AbsolutePath;
            int status = 200;
            object reply = null;
            try
            {
                lock (_lock)
                {
                    reply = Route(request, path, body, ref line, context.Response);
                }
            }
            catch (ApiError e)
            {
                status = e.Status;
            }
            catch (Exception e)
            {
                status = 500;
                line += " " + e.Message;
            }

            RequestLogged?.Invoke(line + " -> " + status);
            context.Response.StatusCode = status;
            var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(status == 200 ? JsonConvert.SerializeObject(reply) : "");
            context.Response.ContentType = reply is byte[] ? "application/octet-stream" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(HttpListenerRequest request, string[] path, string body, ref string line, HttpListenerResponse response)
        {
            var route = request.HttpMethod + " " + string.Join("/", path.Take(3));
            if (route == "GET api/v1/ping")
            {
                return "OK";
            }
            if (route == "POST api/v1/token")
            {
                return IssueToken(body, response);
            }
            if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "update")
            {
                // The update feed and the installer it names, from the update folder beside the program.
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", Path.GetFileName(path[1]));
                if (!File.Exists(file))
                {
                    throw new ApiError(404);
                }
                return File.ReadAllBytes(file);
            }

            var account = Authorize(request);
            switch (route)
            {
                case "GET api/v2/domain" when request.Url.AbsolutePath.EndsWith("/"):
                    return new DomainSyncInfoCollection
                    {
                        AccountName = account.AccountName,
                        AccountId = account.AccountId.ToString(),
                        DomainsSyncInterval = account.DomainsSyncInterval,
                        Domains = account.Domains.Select(x => new DomainSyncInfo { Domain = x, ConnectorId = x.LockHolder }).ToList()
                    };
                case "GET api/v2/domain":
                    return FindDomain(account, path[3]);
                case "PUT api/v2/domain" when path[4] == "netbiosname":
                    FindDomain(account, path[3]).NetBiosName = JsonConvert.DeserializeObject<string>(body);
                    line += " " + body;
                    return null;
                case "PUT api/v2/domain":
                    var syncStatus = JsonConvert.DeserializeObject<SyncStatus>(body);
                    var failed = FindDomain(account, path[3]);
                    failed.SyncStatus = syncStatus.StatusCode;
                    failed.SyncDateTime = DateTime.UtcNow;
                    line += " status " + syncStatus.StatusCode + ": " + syncStatus.StatusMessage;
                    return null;
                case "POST api/v1/adconnectorlock":
                    var domain = FindDomain(account, path[3]);
                    var fingerprint = JsonConvert.DeserializeObject<string>(body);
                    var taken = domain.LockHolder == null || domain.LockHolder == fingerprint;
                    if (taken)
                    {
                        domain.LockHolder = fingerprint;
                    }
                    line += taken ? " taken" : " held by " + domain.LockHolder;
                    return taken;
                case "DELETE api/v1/adconnectorlock":
                    foreach (var id in path[4].Split(';'))
                    {
                        var locked = FindDomain(account, id);
                        if (locked.LockHolder == path[3])
                        {
                            locked.LockHolder = null;
                        }
                    }
                    return null;
                case "POST api/v1/adobjects":
                case "PUT api/v1/adobjects":
                    return Upload(FindDomain(account, path[3]), request.HttpMethod == "POST", JsonConvert.DeserializeObject<UssAdObject[]>(body), ref line);
                default:
                    throw new ApiError(404);
            }
        }

        private object IssueToken(string body, HttpListenerResponse response)
        {
            var form = body.Split('&').Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1].Replace('+', ' ')) : "");
            if (Data.MinimumVersion != null && (!Version.TryParse(form["version"], out var version) || version < Version.Parse(Data.MinimumVersion)))
            {
                response.AddHeader("HttpReturnErrorCodeEx", HttpReturnCodeEx.NotUpToDateEx.ToString());
                response.AddHeader("ErrorDescription", "AD Connect " + Data.MinimumVersion + " or later is required.");
                throw new ApiError(400);
            }
            var account = Data.Accounts.FirstOrDefault(x => string.Equals(x.UserName, form["username"], StringComparison.OrdinalIgnoreCase) && x.Password == form["password"]);
            if (account == null)
            {
                throw new ApiError(401);
            }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = account;
            return new Token { access_token = token, expires_in = 3600 };
        }

        private ApiAccount Authorize(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header.Substring(7), out var account))
            {
                throw new ApiError(401);
            }
            return account;
        }

        private static ApiDomain FindDomain(ApiAccount account, string id)
        {
            return account.Domains.FirstOrDefault(x => x.DomainId.ToString() == id) ?? throw new ApiError(404);
        }

        /// <summary>
        /// A full upload replaces the domain's objects, an incremental one applies modifications and
        /// deletions. Either answers with the sync's start time and records it as finished.
        /// </summary>
        private static DateTime Upload(ApiDomain domain, bool full, UssAdObject[] objects, ref string line)
        {
            var started = DateTime.UtcNow;
            if (full)
            {
                domain.Objects.Clear();
            }
            foreach (var adObject in objects)
            {
                if (adObject.AdObjectChangeType == AdObjectChangeType.Deleted)
                {
                    domain.Objects.Remove(adObject.ObjectGuid);
                }
                else
                {
                    domain.Objects[adObject.ObjectGuid] = adObject;
                }
            }
            line += " " + objects.Length + " objects" + string.Concat(objects.Select(x => Environment.NewLine + "  " + x.DistinguishedName + " [" + x.AdObjectChangeType + "]"));
            domain.SyncStatus = 0;
            domain.SyncDateTime = DateTime.UtcNow;
            return started;
        }

        private class ApiError : Exception
        {
            public ApiError(int status)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}
