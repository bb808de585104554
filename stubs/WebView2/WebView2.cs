// STAND-IN for Microsoft's WebView2 browser runtime (package Microsoft.Web.WebView2), a host that
// runs only on Windows. It has only the members SuEtut calls, with the package's names and
// signatures. No browser runs: a loopback HTTP port (http://127.0.0.1:PORT/, PORT from
// WEBVIEW2_PORT, default 8780) takes the browser's place. Each request on it becomes one
// WebResourceRequested event on the thread that created the CoreWebView2, and the response set
// on the event is written back, so any browser or curl is the page. PrintToPdfAsync writes a
// one-page PDF naming the page's address, as no renderer runs here.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// The real property reports the installed browser runtime's version, while this stub
        /// returns a fixed text.
        /// </summary>
        public string BrowserVersionString => "stand-in (loopback HTTP)";

        /// <summary>
        /// browserExecutableFolder is ignored and no browser starts. The real call starts the
        /// browser from that folder or from the installed runtime, and it fails when none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers) =>
            new CoreWebView2WebResourceResponse
            {
                Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeaderText = Headers
            };

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public sealed class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        private readonly NameValueCollection _headers;
        internal CoreWebView2HttpRequestHeaders(NameValueCollection headers) => _headers = headers;
        public bool Contains(string name) => _headers[name] != null;
        public string GetHeader(string name) => _headers[name];
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public Stream Content { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string HeaderText { get; set; }
    }

    public sealed class CoreWebView2Deferral
    {
        private readonly Action _complete;
        internal CoreWebView2Deferral(Action complete) => _complete = complete;
        public void Complete() => _complete();
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        private bool _deferred;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            _deferred = true;
            return new CoreWebView2Deferral(() => Done.TrySetResult(true));
        }

        // Without a deferral the response is taken as soon as the handlers return.
        internal void HandlersReturned()
        {
            if (!_deferred) Done.TrySetResult(true);
        }
    }

    public sealed class CoreWebView2
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private HttpListener _listener;
        private string _filterBase;
        private string _source;
        private int _inFlight;
        internal Action<string> Shown;

        internal CoreWebView2() { }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        internal static string LoopbackBase =>
            "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEBVIEW2_PORT") ?? "8780") + "/";

        // Only "scheme://host/*" filters are used; the port opens with the first one.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // Each call replaces the single kept prefix and ResourceContext is ignored, whereas
            // the real control keeps every filter added and matches requests to each one by its
            // context.
            _filterBase = uri.TrimEnd('*').TrimEnd('/');
            if (_listener != null) return;
            _listener = new HttpListener();
            _listener.Prefixes.Add(LoopbackBase);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Navigate(string uri)
        {
            // No page loads and no navigation events are raised, because the address is only
            // printed and shown; the real control would start loading the page.
            _source = uri;
            string address = LoopbackBase.TrimEnd('/') + uri.Substring(_filterBase?.Length ?? 0);
            Console.WriteLine(address);
            Shown?.Invoke(address);
        }

        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
        {
            var s = printSettings ?? new CoreWebView2PrintSettings();
            bool landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape;
            double w = (landscape ? s.PageHeight : s.PageWidth) * 72, h = (landscape ? s.PageWidth : s.PageHeight) * 72;
            string text = (_source ?? "about:blank").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string content = FormattableString.Invariant($"BT /F1 12 Tf 36 {h - 48:0.##} Td ({text}) Tj ET");
            string[] objects =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                FormattableString.Invariant($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {w:0.##} {h:0.##}]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>"),
                "<</Length " + content.Length + ">>\nstream\n" + content + "\nendstream",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10")).Append(" 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int start = pdf.Length;
            pdf.Append(xref).Append("trailer\n<</Size 6/Root 1 0 R>>\nstartxref\n").Append(start).Append("\n%%EOF\n");
            try { File.WriteAllText(ResultFilePath, pdf.ToString(), Encoding.ASCII); }
            catch (Exception) { return Task.FromResult(false); }
            return Task.FromResult(true);
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext http;
                try { http = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = AnswerAsync(http);
            }
        }

        private async Task AnswerAsync(HttpListenerContext http)
        {
            Interlocked.Increment(ref _inFlight);
            try
            {
                var request = new CoreWebView2WebResourceRequest
                {
                    Uri = _filterBase + http.Request.RawUrl,
                    Method = http.Request.HttpMethod,
                    Headers = new CoreWebView2HttpRequestHeaders(http.Request.Headers)
                };
                if (http.Request.HasEntityBody)
                {
                    var body = new MemoryStream();
                    http.Request.InputStream.CopyTo(body);
                    body.Position = 0;
                    request.Content = body;
                }
                var args = new CoreWebView2WebResourceRequestedEventArgs(request);
                void Raise()
                {
                    WebResourceRequested?.Invoke(this, args);
                    args.HandlersReturned();
                }
                // Without a synchronization context the handlers run on a thread-pool thread,
                // whereas the real control always raises this event on the thread that owns it.
                if (_context != null) _context.Post(_ => Raise(), null);
                else Raise();
                await args.Done.Task;

                var response = args.Response;
                var output = http.Response;
                // Here a request that no handler answered gets 404, while the real control lets
                // such a request go on to the network.
                if (response == null)
                {
                    output.StatusCode = 404;
                }
                else
                {
                    output.StatusCode = response.StatusCode;
                    output.StatusDescription = response.ReasonPhrase;
                    foreach (string line in (response.HeaderText ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) output.AddHeader(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                    }
                    if (response.Content != null) await response.Content.CopyToAsync(output.OutputStream);
                }
                output.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("WebView2 stand-in: " + ex.Message);
                try { http.Response.Abort(); } catch (Exception) { }
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        // Answers already on their way are finished before the port closes.
        internal void Close()
        {
            if (_listener == null) return;
            SpinWait.SpinUntil(() => _inFlight == 0, 2000);
            _listener.Close();
            _listener = null;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // The control shows the loopback address of the page it opened.
    public class WebView2 : Control
    {
        private readonly Label _address = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public WebView2() => Controls.Add(_address);

        public CoreWebView2 CoreWebView2 { get; private set; }

        // The environment only holds the user data folder here, so one is not made when none is given.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // environment is ignored and no browser process starts, whereas the real method starts
            // the browser using the given environment or a default one.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2 { Shown = a => _address.Text = a };
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
