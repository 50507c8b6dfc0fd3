// The start's HTTP part, as IIS hosts SharePoint: the ASP.NET application domain over the web root that the build
// lays out (WebRoot.targets), HTTP listeners on 127.0.0.1, and the worker request handing each request to HttpRuntime.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace RenmeTo.Example
{
    public class WebHost : MarshalByRefObject
    {
        // A new ASP.NET application domain over webRoot with a host of type T (found in webRoot/bin) in it.
        public static T Create<T>(string webRoot) where T : WebHost =>
            (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", Path.GetFullPath(webRoot));

        // Mono's WCF prints exceptions to its domain's console: they go to standard error, not among command output.
        public WebHost()
        {
            Console.SetOut(Console.Error);
            Encoding.RegisterProvider(new SystemCodePage());
        }

        // Windows tells the system's code page (0) itself. Mono has no kernel32 to ask, so the code pages provider that
        // HtmlSanitizer's parser registers fails on it, and an HttpListener started after that answers nothing: the host
        // answers it first.
        private sealed class SystemCodePage : EncodingProvider
        {
            public override Encoding GetEncoding(int codepage) => codepage == 0 ? Encoding.UTF8 : null;
            public override Encoding GetEncoding(string name) => null;
        }

        public override object InitializeLifetimeService() => null;

        // The command shell of this domain: commands and requests share its farm.
        public CommandShell NewShell(TextWriter output, TextWriter error) => new CommandShell(output, error);

        // SharePoint's log (ULS): this domain's diagnostics lines, the web front end's and the command shell's, go to
        // the file as they are written.
        public void Log(string file) => System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(new StreamWriter(file) { AutoFlush = true }));

        public void Listen(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Reply(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Reply(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var answer = Process(context.Request.HttpMethod, context.Request.Url.ToString(), context.Request.Headers, body.ToArray());
            var response = context.Response;
            response.StatusCode = answer.Status;
            foreach (string name in answer.Headers)
            {
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    response.ContentType = answer.Headers.GetValues(name).Last();
                else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    foreach (string value in answer.Headers.GetValues(name))
                        response.AppendHeader(name, value);
            }
            response.ContentLength64 = answer.Body.Length;
            response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            response.Close();
        }

        // One request through HttpRuntime, answered in full.
        public Answer Process(string method, string url, NameValueCollection headers = null, byte[] body = null)
        {
            // Mono's WCF fails on its own thread on a POST without a body, and the service then stops answering.
            if (method == "POST" && (body == null || body.Length == 0) && url.Contains(".svc/"))
                return new Answer { Status = 400, Body = Encoding.UTF8.GetBytes("The request has no body.") };
            var worker = new Worker(method, new Uri(url), headers ?? new NameValueCollection(), body ?? new byte[0]);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            return worker.Answer;
        }

        [Serializable]
        public sealed class Answer
        {
            public int Status = 200;
            public NameValueCollection Headers = new NameValueCollection();
            public byte[] Body;
            public string Text => Encoding.UTF8.GetString(Body);
        }

        private sealed class Worker : SimpleWorkerRequest
        {
            private readonly string method, filePath, pathInfo, query;
            private readonly Uri url;
            private readonly NameValueCollection headers;
            private readonly byte[] body;
            private readonly MemoryStream output = new MemoryStream();
            public readonly Answer Answer = new Answer();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public Worker(string method, Uri url, NameValueCollection headers, byte[] body)
                : base(url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), TextWriter.Null)
            {
                this.method = method;
                this.url = url;
                this.headers = new NameValueCollection(headers) { ["Host"] = url.Authority };
                if (body.Length > 0)
                    this.headers["Content-Length"] = body.Length.ToString();
                this.body = body;
                query = url.Query.TrimStart('?');
                // The file is the path up to the first segment with a handler's extension; the rest is path info.
                var match = Regex.Match(Uri.UnescapeDataString(url.AbsolutePath), @"^(.*?\.(?:aspx|svc|asmx|ashx|axd))(/.*)?$", RegexOptions.IgnoreCase);
                filePath = match.Success ? match.Groups[1].Value : Uri.UnescapeDataString(url.AbsolutePath);
                pathInfo = match.Success ? match.Groups[2].Value : "";
            }

            public override string GetHttpVerbName() => method;
            public override string GetHttpVersion() => "HTTP/1.1";
            public override string GetUriPath() => filePath + pathInfo;
            public override string GetFilePath() => filePath;
            public override string GetFilePathTranslated() => MapPath(filePath);
            public override string GetPathInfo() => pathInfo;
            public override string GetQueryString() => query;
            public override string GetRawUrl() => url.PathAndQuery;
            public override string GetServerName() => url.Host;
            public override int GetLocalPort() => url.Port;
            public override string GetProtocol() => url.Scheme;
            public override string GetKnownRequestHeader(int index) => headers[GetKnownRequestHeaderName(index)];
            public override string GetUnknownRequestHeader(string name) => headers[name];

            public override string[][] GetUnknownRequestHeaders() =>
                headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, headers[k] }).ToArray();

            public override byte[] GetPreloadedEntityBody() => body;
            public override int GetPreloadedEntityBodyLength() => body.Length;
            public override int GetTotalEntityBodyLength() => body.Length;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override void SendStatus(int statusCode, string statusDescription) => Answer.Status = statusCode;
            public override void SendKnownResponseHeader(int index, string value) => Answer.Headers.Add(GetKnownResponseHeaderName(index), value);
            public override void SendUnknownResponseHeader(string name, string value) => Answer.Headers.Add(name, value);
            public override void SendResponseFromMemory(byte[] data, int length) => output.Write(data, 0, length);

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (var file = File.OpenRead(filename))
                {
                    file.Seek(offset, SeekOrigin.Begin);
                    var buffer = new byte[length < 0 ? file.Length - offset : length];
                    output.Write(buffer, 0, file.Read(buffer, 0, buffer.Length));
                }
            }

            public override void EndOfRequest()
            {
                Answer.Body = output.ToArray();
                Done.Set();
            }
        }
    }
}
