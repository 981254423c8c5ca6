// Stand-in for the Pure Access server: the REST endpoints that the AD Pod calls, with basic
// authentication, keeping what it is sent in memory. It logs one line per request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PureAccessServer
{
    public class Server : IDisposable
    {
        private const string Api = "/api/v0/activedirectory/";
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject seed;
        private readonly Dictionary<string, JArray> fullSyncChunks = new Dictionary<string, JArray>();

        public Server(string seedPath, int port)
        {
            seed = JObject.Parse(File.ReadAllText(seedPath));
            Configuration = seed["configuration"] as JObject;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        // What the server keeps, readable by a test that runs it in-process.
        public JObject Configuration { get; private set; }
        public JArray Fields { get; private set; }
        public JArray Groups { get; private set; } = new JArray();
        public JArray GroupFields { get; private set; }
        public JArray Users { get; private set; } = new JArray();
        public List<string> Messages { get; } = new List<string>();

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            bool isJson = body.TrimStart().StartsWith("{");
            JObject json = isJson ? JObject.Parse(body) : new JObject();
            NameValueCollection form = isJson ? new NameValueCollection() : HttpUtility.ParseQueryString(body);
            Func<string, string> parameter = key => (string)json[key] ?? form[key] ?? request.QueryString[key];

            int status = 200;
            string reply = "";
            string kept = "";
            string path = request.Url.AbsolutePath;
            string name = path.StartsWith(Api) ? path.Substring(Api.Length) : path;
            try
            {
                if (!IsAuthorized(request))
                {
                    status = 401;
                }
                else if (request.HttpMethod == "GET")
                {
                    switch (name)
                    {
                        case "getTenantForActiveDirectoryByUser":
                            reply = seed["tenant"].ToString();
                            break;
                        case "getADConfigurationByTenantId":
                            status = Configuration == null ? 404 : 200;
                            reply = Configuration?.ToString() ?? "";
                            break;
                        case "getADFieldMapping":
                            reply = Mapping("adFieldMapping", seed["fieldMapping"]);
                            break;
                        case "getADGroupMapping":
                            reply = Mapping("adGroupMapping", seed["groupMapping"]);
                            break;
                        default:
                            status = 404;
                            break;
                    }
                }
                else if (request.HttpMethod == "POST")
                {
                    switch (name)
                    {
                        case "/api/v0/authentication/pingPureAccessForADConnect":
                            break;
                        case "updateADConfig":
                            Configuration = Configuration ?? new JObject
                            {
                                ["id"] = 1, ["tenantId"] = seed["tenant"]["id"], ["pollInterval"] = 5, ["synchInterval"] = 24,
                                ["compileThreshold"] = 0, ["updateCount"] = 0, ["update"] = true
                            };
                            reply = Configuration.ToString();
                            break;
                        case "updateADFields":
                            seed["fieldMapping"]["update"] = true;
                            break;
                        case "updateADGroups":
                            seed["groupMapping"]["update"] = true;
                            break;
                        case "saveADFields":
                            Fields = JArray.Parse(parameter("adFields"));
                            seed["fieldMapping"]["update"] = false;
                            kept = "kept " + Fields.Count + " fields";
                            break;
                        case "saveADGroups":
                            JArray groups = JArray.Parse(parameter("groups"));
                            // A first chunk starts a new upload; later chunks add to it.
                            Groups = bool.Parse(parameter("isFirstGroupChunk")) ? groups : new JArray(Groups.Concat(groups));
                            seed["groupMapping"]["update"] = false;
                            kept = "kept " + Groups.Count + " groups";
                            break;
                        case "saveADGroupFields":
                            GroupFields = JArray.Parse(parameter("fields"));
                            kept = "kept " + GroupFields.Count + " group fields";
                            break;
                        case "doADFullSyncChunk":
                            kept = KeepFullSyncChunk((JArray)json["adUserList"], (bool)json["isFullSyncComplete"], (string)json["requestUUID"]);
                            break;
                        case "doADPartialSync":
                            JArray changed = JArray.Parse(parameter("users"));
                            foreach (JObject user in changed)
                            {
                                Users.Where(u => (string)u["adGUID"] == (string)user["adGUID"]).ToList().ForEach(u => u.Remove());
                                Users.Add(user);
                            }
                            kept = "kept " + changed.Count + " changed users for tenant " + parameter("tenantId");
                            break;
                        case "postADMessage":
                            Messages.Add(parameter("message"));
                            kept = "kept message " + parameter("message");
                            break;
                        default:
                            status = 404;
                            break;
                    }
                }
                else
                {
                    status = 404;
                }
            }
            catch (Exception e)
            {
                status = 400;
                reply = e.Message;
            }

            Console.WriteLine(request.HttpMethod + " " + path + " " + status + (kept.Length > 0 ? " " + kept : ""));
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private bool IsAuthorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic "))
            {
                return false;
            }
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            return pair == seed["username"] + ":" + seed["password"];
        }

        /// <summary>
        /// The mapping list goes as a quoted JSON string, beside its update flag.
        /// </summary>
        private static string Mapping(string key, JToken mapping)
        {
            return new JObject { [key] = mapping["list"].ToString(Formatting.None), ["update"] = mapping["update"] }.ToString();
        }

        /// <summary>
        /// Gathers the chunks of one request; the complete one makes them the tenant's users and
        /// clears the configuration's update flag.
        /// </summary>
        private string KeepFullSyncChunk(JArray users, bool isComplete, string requestUUID)
        {
            JArray gathered;
            if (!fullSyncChunks.TryGetValue(requestUUID, out gathered))
            {
                fullSyncChunks[requestUUID] = gathered = new JArray();
            }
            foreach (JToken user in users)
            {
                gathered.Add(user);
            }
            if (!isComplete)
            {
                return "kept " + users.Count + " users, request " + requestUUID;
            }
            fullSyncChunks.Remove(requestUUID);
            Users = gathered;
            if (Configuration != null)
            {
                Configuration["update"] = false;
            }
            return "kept " + gathered.Count + " users, request " + requestUUID + ", full sync complete";
        }
    }
}
