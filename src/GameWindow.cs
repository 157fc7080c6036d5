using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CastleBattle
{
    // The game in WebView2, read from the local copy wherever the updater
    // vouches for a file, with a strip below that says what the updater does.
    internal sealed class GameWindow : Form
    {
        private readonly Options opt;
        private readonly Updater up;
        private readonly StatusStrip strip = new StatusStrip();
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private CoreWebView2Environment env;
        private CoreWebView2Controller view;
        private bool navigated, restarting;

        public GameWindow(Options opt)
        {
            this.opt = opt;
            Text = "Castle Battle";
            ClientSize = new Size(1280, 720);
            BackColor = ColorTranslator.FromHtml(Brand.Ground);
            up = new Updater(opt);
            // Changed fires on worker threads. BeginInvoke, not Invoke: Stop waits for
            // those workers on this thread.
            up.Changed += delegate { if (IsHandleCreated) BeginInvoke((Action)Report); };
            var repair = new ToolStripStatusLabel("Repair") { IsLink = true };
            repair.Click += delegate { up.Start(true); };
            strip.Items.Add(status);
            strip.Items.Add(repair);
            Controls.Add(strip);
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            up.Start(false);
            // The loader is unpacked with the wrapper, not beside the exe.
            CoreWebView2Environment.SetLoaderDllFolderPath(Runtime.Bin);
            string args = opt.DebugPort > 0 ? "--remote-debugging-port=" + opt.DebugPort : null;
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(opt.Data, "webview"), new CoreWebView2EnvironmentOptions(args));
            view = await env.CreateCoreWebView2ControllerAsync(Handle);
            view.DefaultBackgroundColor = BackColor;
            Fit();
            view.CoreWebView2.AddWebResourceRequestedFilter(opt.Origin + "/*", CoreWebView2WebResourceContext.All);
            view.CoreWebView2.WebResourceRequested += FromCopy;
            Report();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Fit();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            up.Stop();
            if (view != null) view.Close();
            base.OnFormClosed(e);
        }

        private void Fit()
        {
            if (view != null) view.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height - strip.Height);
        }

        // A file the updater vouches for is answered from disk; anything else is
        // left without a response, so WebView2 fetches it live.
        private void FromCopy(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string rel = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath).Substring(1);
            // The updater fetches index.html as the site root.
            if (rel == "") rel = "index.html";
            string file;
            if (!up.Serve(rel, out file)) return;
            // Delete sharing lets a commit move a newer copy in while this one is read.
            var body = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            e.Response = env.CreateWebResourceResponse(body, 200, "OK", "Content-Type: " + MimeMapping.GetMimeMapping(rel));
        }

        private void Report()
        {
            if (up.Restart)
            {
                if (restarting) return;
                restarting = true;
                Program.Release();
                Process.Start(new ProcessStartInfo(Install.Exe, "--updated" + opt.Pass) { UseShellExecute = false, WorkingDirectory = Install.Dir });
                Close();
                return;
            }
            // Past Check and Self the updater knows what it may serve.
            if (view != null && !navigated && up.Phase > Phase.Self)
            {
                navigated = true;
                view.CoreWebView2.Navigate(opt.Origin + "/");
            }
            status.Text = Say();
        }

        private string Say()
        {
            switch (up.Phase)
            {
                case Phase.Check: return "Checking for updates";
                case Phase.Self: return "Updating the launcher";
                case Phase.Fetch:
                    long pct = up.Need > 0 ? up.Got * 100 / up.Need : 0;
                    return "Build " + up.Build + ": downloading " + pct + "% (" + up.Files + " of " + up.Of + " files)";
                case Phase.Ready: return "Build " + up.Build + " ready";
                case Phase.Live: return "Playing live from the server";
                case Phase.Offline: return up.Holds ? "Offline: playing the copy on this computer" : "Offline: nothing downloaded yet";
                default: return "Update failed: see launcher.log in " + opt.Data;
            }
        }
    }
}
