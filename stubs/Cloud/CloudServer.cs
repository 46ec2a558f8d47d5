// Stand-in for the kit cloud, the REST API that TalleRix (LBCloud, LBCloudManager, LBDataSource) talks to.
// A small HTTP server on 127.0.0.1 that keeps everything in memory: accounts (login and the MD5 password the
// client sends), owner profiles and images, owner JSON documents by label, uploaded acts served back by tlocal,
// default thresholds and firmware check answers. It is not the real service; its replies are what TalleRix's
// callers read. /check_app_id always refuses (INACTIVE): the app-id check is a licence check and stays in force.
// Start by hand: mono stubs/Cloud/bin/Debug/net48/Cloud.exe [port]; tests start CloudServer in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    public class CloudServer : IDisposable
    {
        /// <summary>Largest user image accepted, in bytes (the app's ImageSizeMax of 32 kB).</summary>
        public const int ImageSizeLimit = 32 * 1024;

        class Account { public string Passwd; public JObject Metadata = new JObject(); public byte[] Image; }
        class Act { public string Owner; public int TUpload; public JObject Json; }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Tuple<int, string>> documents = new Dictionary<string, Tuple<int, string>>();
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly List<Act> acts = new List<Act>();

        /// <summary>Default classification thresholds handed to every app.</summary>
        public readonly Dictionary<string, string> Thresholds = new Dictionary<string, string> {
            { "posture_lower_threshold", "0.35" }, { "posture_upper_threshold", "0.65" },
            { "movement_lower_threshold", "600" }, { "movement_upper_threshold", "1800" } };

        /// <summary>Newest firmware the firmware check offers.</summary>
        public string FirmwareBaseRevision = "2.0", FirmwareRevision = "2.0";

        public int Port { get; private set; }
        public string BaseAddress { get { return "http://127.0.0.1:" + Port; } }

        public CloudServer(int port)
        {
            Port = port;
            listener.Prefixes.Add(BaseAddress + "/");
        }

        public static void Main(string[] args)
        {
            var server = new CloudServer(args.Length > 0 ? int.Parse(args[0]) : 8642);
            server.Start();
            Console.WriteLine("kit cloud stand-in listening on " + server.BaseAddress + "/ (Ctrl-C ends it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true, Name = "Cloud stand-in" }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>Acts uploaded for an owner, as stored.</summary>
        public IList<JObject> ActsOf(string owner)
        {
            lock (this) return acts.Where(a => a.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)).Select(a => a.Json).ToList();
        }

        /// <summary>Stores acts as if a sensor of the owner had uploaded them at tUpload (UTC seconds).</summary>
        public void AddActs(string owner, IEnumerable<JObject> records, int tUpload)
        {
            lock (this) acts.AddRange(records.Select(r => new Act { Owner = owner, TUpload = tUpload, Json = r }));
        }

        /// <summary>The owner JSON document stored under label, or null.</summary>
        public string Document(string label)
        {
            Tuple<int, string> document;
            lock (this) return documents.TryGetValue(label, out document) ? document.Item2 : null;
        }

        /// <summary>Stores an owner JSON document under label, as of now.</summary>
        public void StoreDocument(string label, string json)
        {
            lock (this) documents[label] = Tuple.Create(Now, json);
        }

        public static int Now { get { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        void Handle(HttpListenerContext context)
        {
            string reply;
            try {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var fields = ParseForm(context.Request.Url.Query.TrimStart('?'));
                if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                    foreach (var field in ParseForm(body)) fields[field.Key] = field.Value;
                Cookie session = context.Request.Cookies["session"];
                lock (this) reply = Answer(context.Request.Url.AbsolutePath.Trim('/'), fields, body, session == null ? null : session.Value, context.Response);
            } catch (Exception e) {
                reply = "ERROR: " + e.Message;
            }
            try {
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            } catch (Exception) {
                // the client went away or the server was stopped
            }
        }

        static Dictionary<string, string> ParseForm(string text)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                int eq = pair.IndexOf('=');
                if (eq > 0) fields[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return fields;
        }

        string Answer(string endpoint, Dictionary<string, string> f, string body, string session, HttpListenerResponse response)
        {
            string login, passwd;
            f.TryGetValue("login", out login);
            f.TryGetValue("passwd", out passwd);
            login = login ?? "";
            Account account;
            accounts.TryGetValue(login, out account);

            switch (endpoint) {
                case "check_app_id":
                    return "INACTIVE";
                case "default_thresholds":
                    return new JObject(Thresholds.Select(t => new JProperty(t.Key, t.Value))).ToString(Formatting.None);
                case "create_account":
                    if (!login.Contains("@") || string.IsNullOrEmpty(passwd))
                        return "error_creating_account";
                    if (account != null)
                        return account.Passwd == passwd ? "file_already_exists" : "bad_account";
                    accounts[login] = new Account { Passwd = passwd };
                    return "account_created";
                case "reset_password":
                    return account != null ? "password_reset_ok" : "email_not_found";
                case "upload":
                    string owner;
                    if (session == null || !sessions.TryGetValue(session, out owner))
                        return "ERROR: not_logged_in";
                    JArray records = (JArray)JObject.Parse(f["activities"])["records"];
                    AddActs(owner, records.Cast<JObject>(), Now);
                    return "inserted " + records.Count + " records";
            }

            // Everything below acts for an owner and needs the owner's login.
            string denied = account == null ? "not_found" : account.Passwd != passwd ? "bad_account" : null;
            if (denied != null)
                return endpoint == "login" ? denied : endpoint.EndsWith("_json") ? "error: " + denied : "ERROR: " + denied;
            string token = Guid.NewGuid().ToString("N");
            sessions[token] = login;
            response.SetCookie(new Cookie("session", token, "/"));

            switch (endpoint) {
                case "login":
                    return "able2lock";
                case "change_password":
                    account.Passwd = f["new_passwd"];
                    return "ok";
                case "retrieve_owner_metadata":
                    var metadata = (JObject)account.Metadata.DeepClone();
                    metadata["owner"] = login;
                    return metadata.ToString(Formatting.None);
                case "store_owner_metadata":
                    account.Metadata = JObject.Parse(body);
                    return "ok";
                case "retrieve_owner_image":
                    return account.Image == null ? "ERROR: no_image" : Convert.ToBase64String(account.Image);
                case "store_owner_image":
                    byte[] image = Convert.FromBase64String(f["image"]);
                    if (image.Length > ImageSizeLimit)
                        return "ERROR: too_large";
                    account.Image = image;
                    return "ok";
                case "check_firmware":
                    bool current = f["base_revision"] == FirmwareBaseRevision && f["revision"] == FirmwareRevision;
                    return new JObject { { "update", current ? "0" : "1" }, { "base_revision", FirmwareBaseRevision }, { "revision", FirmwareRevision } }.ToString(Formatting.None);
                case "retrieve_owner_json":
                case "store_owner_json":
                    string label = f["label"];
                    if (!label.StartsWith(login + "#", StringComparison.OrdinalIgnoreCase))
                        return "error: bad_label";
                    if (endpoint == "store_owner_json") {
                        JToken.Parse(body);
                        StoreDocument(label, body);
                        return "ok";
                    }
                    Tuple<int, string> document;
                    return documents.TryGetValue(label, out document) && document.Item1 > int.Parse(f["t_upload"]) ? document.Item2 : "no_change";
                case "download_act_before":
                    int before = int.Parse(f["tlocal"]);
                    return Page(Owned(login).Where(a => TLocal(a) < before).OrderByDescending(TLocal), int.Parse(f["max_rows"]), "smallest_tlocal", before);
                case "download_act_upl_since":
                    int after = int.Parse(f["min_tlocal"]), since = int.Parse(f["t_upload"]);
                    return Page(Owned(login).Where(a => TLocal(a) > after && a.TUpload >= since).OrderBy(TLocal), int.Parse(f["max_rows"]), "largest_tlocal", after);
            }
            return "ERROR: unknown endpoint " + endpoint;
        }

        IEnumerable<Act> Owned(string owner)
        {
            return acts.Where(a => a.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase));
        }

        static int TLocal(Act act)
        {
            return (int)act.Json["tlocal"];
        }

        /// <summary>
        /// One page of acts in the given order: at least maxRows of them, never splitting the acts of one tlocal
        /// slot, with the tlocal where the next page goes on and over=1 once nothing is left after it.
        /// </summary>
        static string Page(IEnumerable<Act> ordered, int maxRows, string continueKey, int from)
        {
            var all = ordered.ToList();
            int count = Math.Min(maxRows, all.Count);
            while (count > 0 && count < all.Count && TLocal(all[count]) == TLocal(all[count - 1])) count++;
            return new JObject {
                { "acts", new JArray(all.Take(count).Select(a => a.Json)) },
                { continueKey, count > 0 ? TLocal(all[count - 1]) : from },
                { "over", count == all.Count ? 1 : 0 } }.ToString(Formatting.None);
        }
    }
}
