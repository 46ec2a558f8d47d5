// Stand-in for the outside hosts QuaveRia.Core calls, on one local HTTP port:
//  - the connectivity probe (any GET outside the paths below answers 200),
//  - the MyFitnessPal link service: /app/mfp/check_link/?email= and /app/mfp/revoke/?email=,
//    over an in-memory set of linked e-mails,
//  - an S3 bucket endpoint, path style: GET /<bucket>/?prefix=&marker= lists the files of
//    <folder>/<bucket> as a ListBucketResult, GET /<bucket>/<key> serves a file. Requests
//    without an S3 Authorization header are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace CoreHosts
{
    public class CoreHostsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _linkedEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _bucketsFolder;

        public CoreHostsServer(int port, string bucketsFolder)
        {
            _bucketsFolder = bucketsFolder;
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "CoreHosts" }.Start();
        }

        public string Url { get; private set; }

        public void Link(string email)
        {
            lock (_linkedEmails) _linkedEmails.Add(email);
        }

        public bool IsLinked(string email)
        {
            lock (_linkedEmails) return _linkedEmails.Contains(email);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var email = request.QueryString["email"] ?? string.Empty;

            if (path == "/app/mfp/check_link/")
            {
                Write(context.Response, 200, "application/json", Encoding.UTF8.GetBytes("{\"is_linked\":" + (IsLinked(email) ? 1 : 0) + "}"));
                return;
            }

            if (path == "/app/mfp/revoke/")
            {
                bool revoked;
                lock (_linkedEmails) revoked = _linkedEmails.Remove(email);
                Write(context.Response, 200, "application/json", Encoding.UTF8.GetBytes("{\"result\":\"" + (revoked ? "success" : "not_linked") + "\"}"));
                return;
            }

            var segments = path.Trim('/').Split(new[] { '/' }, 2);
            var bucket = segments[0].Length > 0 ? Path.Combine(_bucketsFolder, segments[0]) : null;
            if (bucket == null || !Directory.Exists(bucket))
            {
                Write(context.Response, 200, "text/plain", Encoding.UTF8.GetBytes("OK"));
                return;
            }

            if (!(request.Headers["Authorization"] ?? string.Empty).StartsWith("AWS "))
            {
                S3Error(context.Response, 403, "AccessDenied", "Access Denied");
                return;
            }

            if (segments.Length == 1 || segments[1].Length == 0)
            {
                var prefix = request.QueryString["prefix"] ?? string.Empty;
                var marker = request.QueryString["marker"] ?? string.Empty;
                var keys = Directory.GetFiles(bucket).Select(Path.GetFileName)
                    .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(key, marker) > 0)
                    .OrderBy(key => key, StringComparer.Ordinal);
                var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">");
                xml.Append("<Name>").Append(SecurityElement.Escape(segments[0])).Append("</Name><Prefix>").Append(SecurityElement.Escape(prefix)).Append("</Prefix><IsTruncated>false</IsTruncated>");
                foreach (var key in keys)
                    xml.Append("<Contents><Key>").Append(SecurityElement.Escape(key)).Append("</Key><Size>").Append(new FileInfo(Path.Combine(bucket, key)).Length).Append("</Size></Contents>");
                Write(context.Response, 200, "application/xml", Encoding.UTF8.GetBytes(xml.Append("</ListBucketResult>").ToString()));
                return;
            }

            var file = Path.Combine(bucket, Uri.UnescapeDataString(segments[1]));
            if (!File.Exists(file))
            {
                S3Error(context.Response, 404, "NoSuchKey", "The specified key does not exist.");
                return;
            }
            Write(context.Response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        private static void S3Error(HttpListenerResponse response, int status, string code, string message)
        {
            Write(response, status, "application/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Error><Code>" + code + "</Code><Message>" + message + "</Message></Error>"));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
