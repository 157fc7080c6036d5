/*
 * Publishes an index page, lets a GameWindow update and show it, then changes the live file
 * without republishing and shows it again. Both times the page must be the downloaded copy,
 * because the window answers from the files the updater vouches for and not from the server.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;

namespace CastleBattle.Tests
{
    public class PlayTests
    {
        [Fact]
        public void TheWindowShowsTheVerifiedCopyNotTheLiveFile()
        {
            using (var origin = new TestOrigin())
            {
                origin.Put("index.html", "kept copy");
                origin.Publish();
                Options opt = Sandbox.Use("--data=" + Sandbox.Folder(), "--origin=" + origin.Url);
                // The resolver is hooked and the runtime unpacked before Play is called, so
                // WebView2 can be found when Play loads it.
                AppDomain.CurrentDomain.AssemblyResolve += Runtime.Resolve;
                Runtime.Unpack(opt.Data);
                Assert.Equal("kept copy", Play(opt));
                origin.Put("index.html", "live change");   // its manifest entry stays
                Assert.Equal("kept copy", Play(opt));
            }
        }

        // Kept out of line, as Program.Play is, so that WebView2 loads only
        // after the resolver is hooked and the runtime is unpacked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Play(Options opt)
        {
            using (var w = new GameWindow(opt))
            {
                w.Show();
                // Items[0] is the status label, which GameWindow adds to the strip before the
                // Repair link.
                ToolStripItem status = w.Controls.OfType<StatusStrip>().Single().Items[0];
                DateTime end = DateTime.UtcNow.AddSeconds(30);
                // The page is read from the text box that the WebView2 stub adds as its browser.
                // SingleOrDefault gives null when there is none.
                Func<string> page = () => w.Controls.OfType<TextBox>().Select(b => b.Text).SingleOrDefault();
                while (!(status.Text.EndsWith(" ready") && page() != "") && DateTime.UtcNow < end) Application.DoEvents();
                Assert.EndsWith(" ready", status.Text);
                string shown = page();
                // Closing stops the updater and closes the view before the form is disposed.
                w.Close();
                return shown;
            }
        }
    }
}
