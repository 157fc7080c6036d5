// A stand-in for the WebView2 browser on machines without it (here: Mono). It
// holds only the members the launcher's GameWindow calls, with the signatures of
// Microsoft.Web.WebView2.Core 1.0.4129.50. It renders nothing and runs no
// scripts: the "browser" is a read-only text box that shows what a navigation
// got, from the host's WebResourceRequested handler or over HTTP.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0 }

    public class CoreWebView2CustomSchemeRegistration
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only the browser arguments are kept. Language, target version, single sign-on and custom
        /// schemes are dropped, while the real options object holds each of them.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        internal CoreWebView2Environment() { }

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // As the real one, nothing starts without the native loader.
            string loader = Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
            if (!File.Exists(loader)) throw new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll': " + loader);
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            Console.WriteLine("webview: user data " + userDataFolder + ", arguments " + (options == null ? "" : options.AdditionalBrowserArguments));
            return Task.FromResult(new CoreWebView2Environment());
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            var box = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, ForeColor = Color.White };
            Control.FromHandle(ParentWindow).Controls.Add(box);
            return Task.FromResult(new CoreWebView2Controller(box));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // The status code, reason phrase and headers are thrown away. Only the body stream
            // reaches Navigate, while a real response carries all four.
            return new CoreWebView2WebResourceResponse { content = Content };
        }
    }

    public class CoreWebView2Controller
    {
        private readonly TextBox box;

        internal CoreWebView2Controller(TextBox box)
        {
            this.box = box;
            CoreWebView2 = new CoreWebView2(box);
        }

        public CoreWebView2 CoreWebView2 { get; }

        public Rectangle Bounds { get { return box.Bounds; } set { box.Bounds = value; } }

        public Color DefaultBackgroundColor { get { return box.BackColor; } set { box.BackColor = value; } }

        public void Close() { box.Dispose(); }
    }

    public class CoreWebView2
    {
        private readonly TextBox box;
        private readonly List<string> filters = new List<string>();

        internal CoreWebView2(TextBox box) { this.box = box; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// The resource context is ignored, so every filter applies to all requests. The real
        /// filter matches only the contexts it was given.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { filters.Add(uri); }

        public void Navigate(string uri)
        {
            // Only the navigated address itself passes through the handler. The real browser also
            // raises WebResourceRequested for each subresource the page loads.
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            // A trailing '*' matches any rest.
            if (filters.Any(f => f.EndsWith("*") ? uri.StartsWith(f.TrimEnd('*'), StringComparison.Ordinal) : uri == f))
                WebResourceRequested?.Invoke(this, args);
            if (args.Response != null)
            {
                using (var r = new StreamReader(args.Response.content, Encoding.UTF8)) Show(uri, "from host", r.ReadToEnd());
                return;
            }
            var web = new WebClient { Encoding = Encoding.UTF8 };
            web.DownloadStringCompleted += (s, e) => box.BeginInvoke((Action)(() =>
            {
                if (e.Error == null) Show(uri, "from network", e.Result);
                else Show(uri, "failed", e.Error.Message);
            }));
            web.DownloadStringAsync(new Uri(uri));
        }

        private void Show(string uri, string how, string text)
        {
            box.Text = text;
            Console.WriteLine("webview: " + uri + " " + how + ", " + text.Length + " characters");
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs() { }

        public CoreWebView2WebResourceRequest Request { get; internal set; }

        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }

        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream content;

        internal CoreWebView2WebResourceResponse() { }
    }
}
