// Stand-in for the kit cloud, the REST API that TalleRix (LBCloud, LBCloudManager, LBDataSource) talks to.
// A small HTTP server on 127.0.0.1 that keeps everything in memory: accounts (login and the MD5 password the
// client sends), owner profiles and images, owner JSON documents by label, uploaded acts served back by tlocal,
// default thresholds and firmware check answers. It is not the real service; its replies are what TalleRix's
// callers read. /check_app_id always refuses (INACTIVE): the app-id check is a licence check and stays in force.
// On the same port it also stands in for the other hosts the code names (QuaveRia.Core's HostSettings point them
// here): the connectivity probe (GET / answers 200), the MyFitnessPal link service (/app/mfp/check_link/?email=
// and /app/mfp/revoke/?email=, over in-memory linked e-mails) and a path-style S3 endpoint for the bucket folders
// under BucketsFolder (GET /<bucket>/?prefix=&marker= lists a folder, GET /<bucket>/<key> serves a file; requests
// without an S3 Authorization header are refused).
// Start by hand: mono stubs/Cloud/bin/Debug/net48/Cloud.exe [port [buckets folder [linked e-mail ...]]];
// tests start CloudServer in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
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
        readonly HashSet<string> linkedEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Default classification thresholds handed to every app.</summary>
        public readonly Dictionary<string, string> Thresholds = new Dictionary<string, string> {
            { "posture_lower_threshold", "0.35" }, { "posture_upper_threshold", "0.65" },
            { "movement_lower_threshold", "600" }, { "movement_upper_threshold", "1800" } };

        /// <summary>Newest firmware the firmware check offers.</summary>
        public string FirmwareBaseRevision = "2.0", FirmwareRevision = "2.0";

        public int Port { get; private set; }
        public string BaseAddress { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Folder whose subfolders are served as S3 buckets, or null for none.</summary>
        public string BucketsFolder { get; private set; }

        public CloudServer(int port, string bucketsFolder = null)
        {
            Port = port;
            BucketsFolder = bucketsFolder;
            listener.Prefixes.Add(BaseAddress + "/");
        }

        public static void Main(string[] args)
        {
            var server = new CloudServer(args.Length > 0 ? int.Parse(args[0]) : 8642, args.Length > 1 ? args[1] : null);
            for (int i = 2; i < args.Length; i++) server.Link(args[i]);
            server.Start();
            Console.WriteLine("cloud stand-in listening on " + server.BaseAddress + "/ (Ctrl-C ends it)");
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

        /// <summary>Links an e-mail to MyFitnessPal, as if its owner had connected it.</summary>
        public void Link(string email)
        {
            lock (this) linkedEmails.Add(email);
        }

        public bool IsLinked(string email)
        {
            lock (this) return linkedEmails.Contains(email);
        }

        public static int Now { get { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        void Handle(HttpListenerContext context)
        {
            string reply;
            try {
                string path = context.Request.Url.AbsolutePath.Trim('/');
                if (ServeBucket(path, context))
                    return;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var fields = ParseForm(context.Request.Url.Query.TrimStart('?'));
                if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                    foreach (var field in ParseForm(body)) fields[field.Key] = field.Value;
                Cookie session = context.Request.Cookies["session"];
                lock (this) reply = Answer(path, fields, body, session == null ? null : session.Value, context.Response);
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

        /// <summary>Answers GET /bucket/?prefix=&amp;marker= and GET /bucket/key for a folder under BucketsFolder.</summary>
        bool ServeBucket(string path, HttpListenerContext context)
        {
            string[] segments = path.Split(new[] { '/' }, 2);
            string bucket = BucketsFolder == null || segments[0].Length == 0 ? null : Path.Combine(BucketsFolder, segments[0]);
            if (bucket == null || !Directory.Exists(bucket))
                return false;
            var request = context.Request;
            XNamespace s3 = "http://s3.amazonaws.com/doc/2006-03-01/";
            string file = segments.Length > 1 ? Path.Combine(bucket, Uri.UnescapeDataString(segments[1])) : null;
            int status = 200;
            byte[] bytes;
            if (!(request.Headers["Authorization"] ?? "").StartsWith("AWS ")) {
                status = 403;
                bytes = S3Error("AccessDenied", "Access Denied");
            } else if (file == null) {
                string prefix = request.QueryString["prefix"] ?? "", marker = request.QueryString["marker"] ?? "";
                var keys = Directory.GetFiles(bucket).Select(Path.GetFileName)
                    .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(key, marker) > 0)
                    .OrderBy(key => key, StringComparer.Ordinal);
                bytes = Encoding.UTF8.GetBytes(new XElement(s3 + "ListBucketResult", new XElement(s3 + "Name", segments[0]),
                    new XElement(s3 + "Prefix", prefix), new XElement(s3 + "IsTruncated", "false"),
                    keys.Select(key => new XElement(s3 + "Contents", new XElement(s3 + "Key", key),
                        new XElement(s3 + "Size", new FileInfo(Path.Combine(bucket, key)).Length)))).ToString());
            } else if (!File.Exists(file)) {
                status = 404;
                bytes = S3Error("NoSuchKey", "The specified key does not exist.");
            } else {
                bytes = File.ReadAllBytes(file);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return true;
        }

        static byte[] S3Error(string code, string message)
        {
            return Encoding.UTF8.GetBytes(new XElement("Error", new XElement("Code", code), new XElement("Message", message)).ToString());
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
            string email;
            f.TryGetValue("email", out email);
            Account account;
            accounts.TryGetValue(login, out account);

            switch (endpoint) {
                case "":
                    return "OK"; // the connectivity probe
                case "app/mfp/check_link":
                    return "{\"is_linked\":" + (linkedEmails.Contains(email ?? "") ? 1 : 0) + "}";
                case "app/mfp/revoke":
                    return "{\"result\":\"" + (linkedEmails.Remove(email ?? "") ? "success" : "not_linked") + "\"}";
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
